/*
 * Decides whether one viewer may open a folder or upload into it. Read and Write climb from the
 * folder through SelfAndAncestors and take the first folder whose stored mode is set. CanRead and
 * CanWrite then test that rule against the Viewer's sign-in, roles, admin flag and two-factor
 * state. Roots runs CanRead over the whole tree, and Describe turns a rule into display text.
 */
namespace NorreRo.Plugin.Ablage;

/// <summary>The things that can be decided about a folder: who may open it, and who may put files into it.</summary>
/// <remarks>
/// A folder with no setting of its own takes the setting of the nearest folder above it that has one.
/// </remarks>
public static class AblageRights
{
    public const string Public = "public";
    public const string Members = "members";
    public const string Roles = "roles";
    public const string None = "none";
    /// <summary>
    /// Resolve treats a mode of length zero as unset and keeps climbing, so this value never
    /// decides anything by itself.
    /// </summary>
    public const string Inherit = "";

    public static readonly string[] ReadModes = { Inherit, Public, Members, Roles, None };
    public static readonly string[] WriteModes = { Inherit, Roles, None };

    // ----- reading the sheet -------------------------------------------------------------------

    public static string CleanRead(string? mode) => ReadModes.Contains(mode ?? "") ? (mode ?? "") : Inherit;
    public static string CleanWrite(string? mode) => WriteModes.Contains(mode ?? "") ? (mode ?? "") : Inherit;
    public static IReadOnlyList<string> CleanRoles(string? csv) => AblageText.SplitTags(csv).Take(30).ToList();

    /// <summary>What applies to a folder once the folders above it have been asked. The nearest folder with a setting decides.</summary>
    public static Rule Read(FolderTree tree, long folderId) => Resolve(tree, folderId, f => (f.ReadMode, f.ReadRoles));
    public static Rule Write(FolderTree tree, long folderId) => Resolve(tree, folderId, f => (f.WriteMode, f.WriteRoles));

    private static Rule Resolve(FolderTree tree, long folderId, Func<Folder, (string Mode, string Roles)> pick)
    {
        foreach (var f in tree.SelfAndAncestors(folderId))
        {
            var (mode, roles) = pick(f);
            // Only the stored mode is tested; a value outside the known modes still decides, falls
            // to the closed branch of CanRead, and never counts for WriteRule.
            if (mode.Length > 0) return new Rule(mode, CleanRoles(roles), f.Id);
        }
        // With no setting anywhere above, the result is None with From 0, so an unconfigured tree
        // is closed to all but admins.
        return new Rule(None, Array.Empty<string>(), 0);
    }

    public sealed record Rule(string Mode, IReadOnlyList<string> RoleList, long From);

    /// <summary>
    /// An empty role list never matches, and a signed-out viewer never holds a role.
    /// </summary>
    private static bool Holds(Viewer v, Rule r) => v.SignedIn && r.RoleList.Any(v.Roles.Contains);

    // ----- reading -----------------------------------------------------------------------------

    /// <summary>Whether this viewer may open a folder. A folder you may write to you may also read — otherwise a writer's own upload page cannot be picked.</summary>
    public static Access CanRead(FolderTree tree, Viewer v, long folderId)
    {
        // Checked before the admin test, so a binned folder, or one under a binned folder, is
        // hidden even from admins.
        if (!tree.Exists(folderId) || tree.IsGone(folderId)) return Access.None;
        if (v.Admin) return Access.Allowed;
        var rule = Read(tree, folderId);
        var ok = rule.Mode switch
        {
            Public => true,
            Members => v.SignedIn,
            Roles => Holds(v, rule),
            _ => false,
        };
        // Example: read mode Roles with role Lehrer and write mode Roles with role Upload; a
        // viewer holding only Upload fails the switch but is let in here.
        if (!ok && WriteRule(tree, v, folderId)) ok = true;
        if (!ok) return Access.None;
        // Two-factor is demanded only under the all setting and never for a Public folder; admins
        // returned earlier and are never asked.
        return rule.Mode != Public && v.TwoFactorRule == "all" && !v.TwoFactor ? Access.NeedsTwoFactor : Access.Allowed;
    }

    // ----- writing -----------------------------------------------------------------------------

    public static Access CanWrite(FolderTree tree, Viewer v, long folderId)
    {
        if (!tree.Exists(folderId) || tree.IsGone(folderId)) return Access.None;
        return CanWriteIgnoringTrash(tree, v, folderId);
    }

    /// <summary>Whether this viewer may put something somewhere, with nothing said about the trash.</summary>
    public static Access CanWriteIgnoringTrash(FolderTree tree, Viewer v, long folderId)
    {
        // Unlike CanWrite this skips the binned check, but an unknown folder id still gives None.
        if (!tree.Exists(folderId)) return Access.None;
        if (v.Admin) return Access.Allowed;
        if (!WriteRule(tree, v, folderId)) return Access.None;
        return v.TwoFactorRule is "write" or "all" && !v.TwoFactor ? Access.NeedsTwoFactor : Access.Allowed;
    }

    private static bool WriteRule(FolderTree tree, Viewer v, long folderId)
    {
        var rule = Write(tree, folderId);
        // Only the Roles mode can grant writing; None or any other mode always refuses.
        return rule is { Mode: Roles } && Holds(v, rule);
    }

    /// <summary>The folders this viewer should see at the top — those they may open whose parent they may not, or which have nothing above them at all.</summary>
    /// <remarks>
    /// Asked of the whole tree rather than of each folder on its own, so a viewer who may open only <c>Kurs/Klasse-7</c>
    /// is not sent up to a <c>Kurs</c> they may not open.
    /// </remarks>
    public static IReadOnlyList<Folder> Roots(FolderTree tree, Viewer v)
    {
        return tree.All
            .Where(f => CanRead(tree, v, f.Id) != Access.None)
            .Where(f => f.ParentId == 0 || CanRead(tree, v, f.ParentId) == Access.None)
            .OrderBy(f => f.Sort)
            .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    // ----- telling the sheet what is in it ---------------------------------------------------

    public static string Describe(IPluginContext ctx, Rule r) => r.Mode switch
    {
        Public => ctx.T("ablage.rights.public"),
        Members => ctx.T("ablage.rights.members"),
        Roles => r.RoleList.Count == 0 ? ctx.T("ablage.rights.rolesNone") : ctx.T("ablage.rights.rolesList", string.Join(", ", r.RoleList)),
        None => ctx.T("ablage.rights.none"),
        _ => ctx.T("ablage.rights.none"),
    };
}

/// <summary>What a viewer gets at a folder.</summary>
public enum Access
{
    /// <summary>Refused: the folder is neither shown nor counted.</summary>
    None = 0,
    /// <summary>Another name for <see cref="None"/>.</summary>
    Hidden = None,
    Allowed,
    /// <summary>Allowed once the request carries a second factor; the folder stays visible.</summary>
    NeedsTwoFactor,
}
