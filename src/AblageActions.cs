/*
 * Implements the document filing actions: folders, uploaded files with numbered versions, a
 * recycle bin with timed final removal, an activity log, and privacy erasure and export for one
 * member. Almost every action loads the folder tree from AblageStore, checks names and targets
 * against it, writes rows through the store's tables and then records a log entry through
 * LogAsync. File content is kept as one blob per version in ctx.Files, and the file row mirrors
 * the newest version's size, hash and number. Trashing only sets the deleted columns;
 * PurgeFolderAsync, PurgeFileAsync and PurgeExpiredAsync later remove blobs, version rows and item
 * rows for good.
 */
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Ablage;

/// <summary>
/// Die Aktionen der Ablage: Ordner, Dateien, Versionen, Papierkorb und Protokoll.
/// </summary>
public static class AblageActions
{
    /// <summary>Ereignis, über das andere Module Rollen eines Mitglieds beitragen.</summary>
    public const string RolesEvent = "member.roles";
    /// <summary>
    /// Event name used by KnownRolesAsync to ask other modules for every role they know, as opposed
    /// to RolesEvent, which asks for one member's roles.
    /// </summary>
    public const string RoleListEvent = "member.roles.list";

    /// <summary>
    /// Was die Rechte über den Betrachter wissen wollen: Rollen — die eigenen und die, die Dienste eingetragen
    /// haben — und die Zwei-Faktor-Angaben.
    /// </summary>
    public static async Task<Viewer> ViewerAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The two-factor rule is read first so that every kind of viewer built below carries it,
        // including an anonymous one.
        var rule = AblageSettings.TwoFactorRule(ctx);
        // Admins skip the role lookup entirely and always count as having two-factor enabled.
        if (ctx.User.IsAdmin) return new Viewer { Admin = true, Name = ctx.User.Name, TwoFactorRule = rule, TwoFactor = true };
        var me = ctx.Member;
        // No member means an anonymous viewer: no id, no roles, only the rule.
        if (me is null) return new Viewer { TwoFactorRule = rule };

        // Case-insensitive set, so "Editor" from the member and "editor" from a service collapse
        // into one role.
        var roles = new HashSet<string>(me.Roles, StringComparer.OrdinalIgnoreCase);
        // Every module answering the event can add roles for this member id; the answers are
        // merged with the member's own roles.
        var got = await ctx.Events.CollectAsync(RolesEvent, new JsonObject { ["member_id"] = me.Id }, ct);
        foreach (var node in got)
        {
            // Answers without a "roles" array and entries that are not strings are skipped
            // silently; blank strings are dropped and the rest trimmed.
            if (node["roles"] is JsonArray roleList) foreach (var r in roleList.OfType<JsonValue>())
                if (r.TryGetValue<string>(out var role) && role.Trim().Length > 0) roles.Add(role.Trim());
        }

        return new Viewer { MemberId = me.Id, Name = AblageText.MemberName(me), Roles = roles, TwoFactor = me.TwoFactorEnabled, TwoFactorRule = rule };
    }

    /// <summary>Rollen, die dieses Modul kennt und denen man Rechte geben kann.</summary>
    public static async Task<IReadOnlyList<string>> KnownRolesAsync(IPluginContext ctx, FolderTree tree, CancellationToken ct)
    {
        // Sorted and case-insensitive: the list comes out alphabetical, and for case variants only
        // the first spelling added is kept.
        var all = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        // The request carries an empty object, so services answer with all roles they know rather
        // than one member's.
        var got = await ctx.Events.CollectAsync(RoleListEvent, new JsonObject(), ct);
        foreach (var node in got)
            if (node["roles"] is JsonArray list) foreach (var r in list.OfType<JsonValue>())
                if (r.TryGetValue<string>(out var role) && role.Trim().Length > 0) all.Add(role.Trim());

        // Schon vergebene Rollen gehören dazu, auch wenn die Dienste schweigen.
        foreach (var f in tree.All)
            foreach (var role in AblageRights.CleanRoles(f.ReadRoles).Concat(AblageRights.CleanRoles(f.WriteRoles))) all.Add(role);

        // Services' roles come first, so their spelling wins over that of roles already stored on
        // folders.
        return all.ToList();
    }

    // -----------------------------------------------------------------------------------------
    // Protokoll
    // -----------------------------------------------------------------------------------------

    public static Task LogAsync(AblageStore store, Actor who, string action, string kind, long itemId, string itemName,
        string detail = "", CancellationToken ct = default) =>
        store.Log.InsertAsync(new Dictionary<string, object?>
        {
            ["at"] = DateTime.UtcNow,
            ["by"] = who.By,
            ["by_name"] = who.Name,
            ["action"] = action,
            ["kind"] = kind,
            ["item_id"] = itemId,
            ["item_name"] = itemName,
            ["detail"] = AblageText.Line(detail, 400),
        }, ct);

    // -----------------------------------------------------------------------------------------
    // Ordner
    // -----------------------------------------------------------------------------------------

    /// <summary>Neuer Ordner unter <paramref name="parentId"/> (0 = Wurzel). Vergibt die Rechte aus der Form.</summary>
    public static async Task<(long Id, string? Error)> CreateFolderAsync(IPluginContext ctx, AblageStore store,
        Actor who, long parentId, string name, string description, Rights rights, CancellationToken ct = default)
    {
        // The name is passed through AblageText.Line with a limit of 120; if nothing is left, the
        // folder is refused.
        name = AblageText.Line(name, 120);
        if (name.Length == 0) return (0, ctx.T("ablage.err.nameMissing"));

        var tree = await store.TreeAsync(ct);
        // Parent 0 is the root and needs no check; any other parent must exist in the tree and
        // must not be reported by IsGone.
        if (parentId != 0 && (!tree.Exists(parentId) || tree.IsGone(parentId))) return (0, ctx.T("ablage.err.noFolder"));
        // Sibling names must be unique, ignoring case, but trashed siblings do not count, so a new
        // folder may reuse the name of one in the bin.
        if (tree.Children(parentId).Any(f => !f.IsTrashed && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
            return (0, ctx.T("ablage.err.folderExists", name));

        // Missing rights become empty modes and role lists, which the log in UpdateFolderAsync
        // shows as "inherit".
        rights ??= new Rights("", "", "", "");
        var now = DateTime.UtcNow;
        // Appends after the last sibling: with siblings sorted 10, 20 and 40 the new folder gets
        // 50; with no siblings DefaultIfEmpty yields 0, giving 10. Trashed siblings count here
        // too.
        var sort = tree.Children(parentId).Select(f => f.Sort).DefaultIfEmpty().Max() + 10;

        var id = await store.Folders.InsertAsync(new Dictionary<string, object?>
        {
            ["parent_id"] = parentId,
            ["name"] = name,
            ["description"] = AblageText.Para(description, 1000),
            ["sort"] = sort,
            ["read_mode"] = rights.ReadMode,
            ["read_roles"] = rights.ReadRoles,
            ["write_mode"] = rights.WriteMode,
            ["write_roles"] = rights.WriteRoles,
            ["created"] = now,
            ["created_by"] = who.By, ["created_name"] = who.Name,
            ["updated"] = now,
        }, ct);

        // The log detail is the parent's path, or empty for a root folder.
        await LogAsync(store, who, "folder.create", "folder", id, name, parentId == 0 ? "" : tree.PathText(parentId), ct);
        return (id, null);
    }

    /// <summary>Ändert Namen, Beschreibung, Eltern, Reihenfolge und Rechte.</summary>
    public static async Task<string?> UpdateFolderAsync(IPluginContext ctx, AblageStore store, Actor who,
        Folder f, string name, string description, long? parentId, Rights? rights, long? sort = null, CancellationToken ct = default)
    {
        // Same name rule as in CreateFolderAsync, applied even when only the rights change.
        name = AblageText.Line(name, 120);
        if (name.Length == 0) return ctx.T("ablage.err.nameMissing");

        var tree = await store.TreeAsync(ct);
        // A null parentId keeps the folder where it is.
        var parent = parentId ?? f.ParentId;
        if (parent != f.ParentId)
        {
            // The parent and loop checks run only for a real move, so an unchanged parent is not
            // checked again.
            if (parent != 0 && (!tree.Exists(parent) || tree.IsGone(parent))) return ctx.T("ablage.err.noFolder");
            // WouldLoop is asked whether the new parent would sit inside the folder itself; moving
            // a folder below its own descendant is refused.
            if (tree.WouldLoop(f.Id, parent)) return ctx.T("ablage.err.loop");
        }
        // Name uniqueness is checked among the target parent's children, leaving the folder itself
        // out so that keeping its own name is allowed.
        if (tree.Children(parent).Any(x => x.Id != f.Id && !x.IsTrashed && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            return ctx.T("ablage.err.folderExists", name);

        var values = new Dictionary<string, object?>
        {
            ["name"] = name,
            ["description"] = AblageText.Para(description, 1000),
            ["parent_id"] = parent,
            ["updated"] = DateTime.UtcNow,
        };
        // Sort order and rights are written only when given; null leaves the stored values
        // untouched.
        if (sort is { } order) values["sort"] = order;
        if (rights is not null)
        {
            values["read_mode"] = rights.ReadMode;
            values["read_roles"] = rights.ReadRoles;
            values["write_mode"] = rights.WriteMode;
            values["write_roles"] = rights.WriteRoles;
        }
        // All changes go in one update; the log entries below compare against f, which still holds
        // the old values.
        await store.Folders.UpdateAsync(f.Id, values, ct);

        // Several log entries can result from one call; a rename logs the old name as detail.
        if (name != f.Name)
            await LogAsync(store, who, "folder.rename", "folder", f.Id, name, f.Name, ct);
        // A move logs the new parent's path, or "/" for the root.
        if (parent != f.ParentId)
            await LogAsync(store, who, "folder.move", "folder", f.Id, name, parent == 0 ? "/" : tree.PathText(parent), ct);
        // A rights entry is logged only if some mode or role list differs; an empty mode is
        // written out as "inherit", e.g. "read: inherit · write: members editor".
        if (rights is not null && (rights.ReadMode != f.ReadMode || rights.ReadRoles != f.ReadRoles ||
                                  rights.WriteMode != f.WriteMode || rights.WriteRoles != f.WriteRoles))
            await LogAsync(store, who, "folder.rights", "folder", f.Id, name,
                $"read: {(rights.ReadMode.Length == 0 ? "inherit" : rights.ReadMode)} {rights.ReadRoles} · write: {(rights.WriteMode.Length == 0 ? "inherit" : rights.WriteMode)} {rights.WriteRoles}".Trim(), ct);
        // A plain edit entry is written only when the name stayed the same, since a rename entry
        // already marks the change.
        if (AblageText.Para(description, 1000) != f.Description && name == f.Name)
            await LogAsync(store, who, "folder.edit", "folder", f.Id, name, "", ct);

        return null;
    }

    /// <summary>Schaltet den Vorlagenstatus eines Ordners.</summary>
    public static async Task SetTemplatesAsync(AblageStore store, Actor who, long folderId, bool on, CancellationToken ct = default)
    {
        var f = await store.FolderAsync(folderId, ct);
        // Returns quietly when the folder is not found or already has the wanted state, so no
        // duplicate log entry appears.
        if (f is null || f.Templates == on) return;
        // The flag is stored as the number 1 or 0.
        await store.Folders.UpdateAsync(folderId, new Dictionary<string, object?> { ["templates"] = on ? 1L : 0L }, ct);
        await LogAsync(store, who, on ? "folder.templates" : "folder.notemplates", "folder", f.Id, f.Name, "", ct);
    }

    /// <summary>In den Papierkorb.</summary>
    public static async Task TrashFolderAsync(AblageStore store, Actor who, Folder f, CancellationToken ct = default)
    {
        // Trashing only stamps the deleted columns; the row, its children and its files stay in
        // place until purged or restored.
        await store.Folders.UpdateAsync(f.Id, new Dictionary<string, object?>
        {
            ["deleted"] = DateTime.UtcNow, ["deleted_by"] = who.By, ["deleted_name"] = who.Name,
        }, ct);
        await LogAsync(store, who, "trash", "folder", f.Id, f.Name, "", ct);
    }

    /// <summary>
    /// Takes a folder out of the bin; returns an error text, or null on success.
    /// </summary>
    public static async Task<string?> RestoreFolderAsync(IPluginContext ctx, AblageStore store, Actor who, Folder f, CancellationToken ct = default)
    {
        var tree = await store.TreeAsync(ct);
        // Restoring is refused while the parent still exists and IsGone reports it, so the parent
        // has to be restored first.
        if (f.ParentId != 0 && tree.Exists(f.ParentId) && tree.IsGone(f.ParentId)) return ctx.T("ablage.err.parentTrashed");

        var values = new Dictionary<string, object?> { ["deleted"] = null, ["deleted_by"] = null, ["deleted_name"] = null, ["updated"] = DateTime.UtcNow };
        // A parent that no longer exists at all is replaced by the root rather than blocking the
        // restore.
        if (f.ParentId != 0 && !tree.Exists(f.ParentId)) values["parent_id"] = 0L; // verunglückt — Wurzel ist besser als verschwunden
        await store.Folders.UpdateAsync(f.Id, values, ct);
        await LogAsync(store, who, "restore", "folder", f.Id, f.Name, "", ct);
        return null;
    }

    /// <summary>Endgültig: Unterordner, Dateien, Versionen und Blobs.</summary>
    public static async Task<int> PurgeFolderAsync(IPluginContext ctx, AblageStore store, Actor who, Folder f, CancellationToken ct = default)
    {
        // Removes the folder's whole subtree; returns how many files were removed.
        var tree = await store.TreeAsync(ct);
        // The folder itself goes last in the id list, after all its descendants from the tree.
        var ids = tree.Descendants(f.Id).Select(d => d.Id).Append(f.Id).ToList();
        var files = await store.AllFilesInAsync(ids, ct);
        // Files go first, each with its blobs and version rows, before the folder rows that
        // contain them.
        foreach (var file in files) await RemoveFileAsync(ctx, store, file, ct);
        foreach (var id in ids) await store.Folders.DeleteAsync(id, ct);
        // The detail records folder and file counts, e.g. "3 / 12" for a folder with two
        // subfolders and twelve files.
        await LogAsync(store, who, "purge", "folder", f.Id, f.Name, $"{ids.Count} / {files.Count}", ct);
        return files.Count;
    }

    // -----------------------------------------------------------------------------------------
    // Dateien und Blobs
    // -----------------------------------------------------------------------------------------

    public sealed record Rights(string ReadMode, string ReadRoles, string WriteMode, string WriteRoles)
    {
        /// <summary>
        /// Normalises raw form input: modes go through CleanRead and CleanWrite, role lists are
        /// cleaned and joined again with JoinTags.
        /// </summary>
        public static Rights Clean(string readMode, string readRoles, string writeMode, string writeRoles) => new(
            AblageRights.CleanRead(readMode), AblageText.JoinTags(AblageRights.CleanRoles(readRoles)),
            AblageRights.CleanWrite(writeMode), AblageText.JoinTags(AblageRights.CleanRoles(writeRoles)));
    }

    /// <summary>
    /// On error File is null and NewVersion false, so callers must read Error first.
    /// </summary>
    public sealed record UploadResult(FileItem File, bool NewVersion, string? Error);

    /// <summary>
    /// Nimmt eine Datei in den Ordner an — unter dem gegebenen Namen oder als neue Version der vorhandenen
    /// Datei gleichen Namens. Geprüft werden Endung, Höchstgröße und Inhaltssignatur.
    /// </summary>
    /// <param name="intoFile">Version dieser Datei statt neue Datei anzulegen; <paramref name="folderId"/> zählt dann nicht.</param>
    public static async Task<UploadResult> UploadAsync(IPluginContext ctx, AblageStore store, Actor who, long folderId,
        string fileName, Stream content, FileItem? intoFile = null, string note = "", long maxBytes = 0,
        CancellationToken ct = default, string createdAction = "upload")
    {
        // The name is cleaned and must have an extension that AllowedExt accepts; otherwise the
        // upload is refused before anything is stored.
        var name = AblageText.CleanName(fileName);
        var ext = AblageText.AllowedExt(name);
        if (name.Length == 0 || ext.Length == 0) return new UploadResult(null!, false, ctx.T("ablage.err.type", name));
        // A maxBytes of zero or less means the configured limit; RestoreVersionAsync passes
        // long.MaxValue to lift it.
        if (maxBytes <= 0) maxBytes = AblageSettings.MaxBytes(ctx);

        var tree = await store.TreeAsync(ct);
        // When a file is given, its own folder is the target and folderId is ignored.
        var target = intoFile?.FolderId ?? folderId;
        if (!tree.Exists(target) || tree.IsGone(target)) return new UploadResult(null!, false, ctx.T("ablage.err.noFolder"));

        // Dieselbe Datei erkennt der Name.
        var existing = intoFile ?? await store.FileByNameAsync(target, name, ct);
        // isNew decides later steps: whether the row is removed on failure, which name is shown
        // and which log action is written.
        var isNew = existing is null;
        var now = DateTime.UtcNow;
        long fileId;
        if (existing is null)
        {
            // The row is created with version 0 before any content is stored, because
            // StoreVersionAsync counts the version up on this row.
            fileId = await store.Files.InsertAsync(new Dictionary<string, object?>
            {
                ["folder_id"] = target,
                ["name"] = name,
                ["ext"] = ext,
                ["type"] = AblageText.TypeOf(ext),
                ["version"] = 0L,
                ["last_version"] = 0L,
                ["created"] = now, ["created_by"] = who.By, ["created_name"] = who.Name,
                ["updated"] = now, ["updated_by"] = who.By, ["updated_name"] = who.Name,
            }, ct);
        }
        else fileId = existing.Id;

        Stored stored;
        try { stored = await StoreVersionAsync(ctx, store, who, fileId, name, ext, content, note, maxBytes, ct); }
        catch
        {
            // A row created by this call is removed when storing throws too, e.g. on cancellation.
            if (isNew) await store.Files.DeleteAsync(fileId, CancellationToken.None);
            throw;
        }
        if (stored.Error is not null)
        {
            // Only a row created by this call is removed; an existing file keeps its previous
            // versions.
            if (isNew) await store.Files.DeleteAsync(fileId, ct); // eine Datei ohne jede Version ist Mist
            return new UploadResult(null!, false, stored.Error);
        }

        // A new file keeps the uploaded name; a version into a given file keeps that file's name
        // but takes the new extension; a same-name upload keeps the stored spelling of the name.
        var shownName = isNew ? name : intoFile is not null ? AblageText.WithExt(existing!.Name, ext) : existing!.Name;
        // The file row mirrors the newest version: its size, hash and number.
        await store.Files.UpdateAsync(fileId, new Dictionary<string, object?>
        {
            ["name"] = shownName,
            ["ext"] = ext,
            ["type"] = AblageText.TypeOf(ext),
            ["size"] = stored.Version.Size,
            ["sha256"] = stored.Version.Sha256,
            ["version"] = stored.Version.Version,
            ["updated"] = now, ["updated_by"] = who.By, ["updated_name"] = who.Name,
        }, ct);

        // A new file logs createdAction with the folder path; a version logs e.g. "v3 · corrected
        // figures" or just "v3" without a note.
        await LogAsync(store, who, isNew ? createdAction : "version", "file", fileId, shownName,
            isNew ? tree.PathText(target) : "v" + AblageText.I(stored.Version.Version) + (note.Length > 0 ? " · " + note : ""), ct);
        // The row is read back so the result holds the stored values.
        return new UploadResult(await store.FileAsync(fileId, ct)!, !isNew, null);
    }

    /// <summary>Einen Blob ablegen und die Version eintragen. Jeder Blob bekommt einen eigenen, zufällig ergänzten Namen.</summary>
    private static async Task<Stored> StoreVersionAsync(IPluginContext ctx, AblageStore store, Actor who, long fileId,
        string original, string ext, Stream content, string note, long maxBytes, CancellationToken ct)
    {
        // Die Nummer zählt die Datei selbst hoch.
        var version = await store.Files.IncrementAsync(fileId, "last_version", 1, null, ct);
        // A null result from IncrementAsync means there was no row to count up.
        if (version is not { } v) return new Stored(null!, ctx.T("ablage.err.noFile"));
        // Blob names follow f/{fileId}/{version}-{8 random hex digits}{ext}, e.g. "f/42/3-" plus
        // the digits plus ".pdf"; the random part keeps two blobs of one version number from
        // sharing a name.
        var name = $"f/{AblageText.I(fileId)}/{AblageText.I(v)}-{Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}{ext}";

        // CheckedStream stands between the upload and the storage, enforcing maxBytes and keeping
        // the length, the first bytes and the hash.
        using var check = new CheckedStream(content, maxBytes);
        try { await ctx.Files.SaveAsync(name, check, ct); }
        catch (TooLargeException) { return new Stored(null!, ctx.T("ablage.err.tooLarge", AblageText.Size(ctx, maxBytes))); }

        // After saving, an empty upload or one whose first bytes do not match the extension is
        // deleted again and refused.
        if (check.Length == 0 || !AblageText.LooksLike(ext, check.Head))
        {
            await ctx.Files.DeleteAsync(name, ct);
            return new Stored(null!, check.Length == 0 ? ctx.T("ablage.err.empty") : ctx.T("ablage.err.content", ext));
        }

        // The version number was already taken at the increment, so a failed upload leaves a gap
        // in the numbering.
        var now = DateTime.UtcNow;
        var sha = check.Sha256Hex();
        // If the version row cannot be written, the blob is deleted and the error passed on, so no
        // blob is left without a row.
        try
        {
            await store.Versions.InsertAsync(new Dictionary<string, object?>
            {
                ["file_id"] = fileId,
                ["version"] = v,
                ["store"] = name,
                ["original"] = AblageText.CleanName(original),
                ["ext"] = ext,
                ["type"] = AblageText.TypeOf(ext),
                ["size"] = check.Length,
                ["sha256"] = sha,
                ["note"] = AblageText.Line(note, 200),
                ["created"] = now, ["created_by"] = who.By, ["created_name"] = who.Name,
            }, ct);
        }
        catch
        {
            await ctx.Files.DeleteAsync(name, ct);
            throw;
        }

        // The returned version carries id 0, as the new row's id is not read back; callers use
        // only its size, hash and number.
        return new Stored(new FileVersion(0, fileId, v, name, original, ext, AblageText.TypeOf(ext),
            check.Length, sha, note, now, who.By, who.Name), null);
    }

    /// <summary>
    /// On error Version is null and must not be read.
    /// </summary>
    private sealed record Stored(FileVersion Version, string? Error);

    /// <summary>Alte Version nach vorn setzen = neue Version mit altem Inhalt. Nichts wird umgeschrieben; der Verlauf bleibt.</summary>
    public static async Task<string?> RestoreVersionAsync(IPluginContext ctx, AblageStore store, Actor who,
        FileItem file, long version, CancellationToken ct = default)
    {
        // Trashed files cannot get a new version this way.
        if (file.IsTrashed) return ctx.T("ablage.err.noFile");
        var old = await store.VersionAsync(file.Id, version, ct);
        if (old is null) return ctx.T("ablage.err.noVersion");

        await using var content = await ctx.Files.OpenAsync(old.Store, ct);
        // A missing blob is reported as a missing version rather than stored as empty content.
        if (content is null) return ctx.T("ablage.err.noVersion"); // Blob fehlt — keine leere neue Version

        // Restoring runs a normal upload into the same file, so the content checks still run, the
        // old extension comes back and a new version number is added; the size limit is lifted
        // with long.MaxValue so old content larger than today's limit can return.
        var result = await UploadAsync(ctx, store, who, file.FolderId, AblageText.WithExt(file.Name, old.Ext), content,
            file, ctx.T("ablage.note.restored", version), long.MaxValue, ct);
        return result.Error;
    }

    /// <summary>Metadaten der Datei ändern (Name, Titel, Beschreibung, Tags, Ordner). Versionen bleiben.</summary>
    public static async Task<string?> UpdateFileAsync(IPluginContext ctx, AblageStore store, Actor who,
        FileItem f, string name, string title, string description, string tags, long folderId, CancellationToken ct = default)
    {
        // The file's own extension is kept: a name typed with another or no extension is given
        // f.Ext through WithExt, so the stored versions still match.
        name = AblageText.CleanName(name);
        if (name.Length == 0) return ctx.T("ablage.err.nameMissing");
        if (!string.Equals(Path.GetExtension(name), f.Ext, StringComparison.OrdinalIgnoreCase)) name = AblageText.WithExt(name, f.Ext);

        var tree = await store.TreeAsync(ct);
        // The target folder is checked only when the file actually moves.
        if (folderId != f.FolderId && (!tree.Exists(folderId) || tree.IsGone(folderId))) return ctx.T("ablage.err.noFolder");
        // The clash check runs only when the name changes beyond case or the folder changes; a
        // match on the file itself is not a clash.
        if (!string.Equals(name, f.Name, StringComparison.OrdinalIgnoreCase) || folderId != f.FolderId)
        {
            var clash = await store.FileByNameAsync(folderId, name, ct);
            if (clash is not null && clash.Id != f.Id) return ctx.T("ablage.err.fileExists", name);
        }

        // Tags are split, limited to the first twenty and joined again in their stored form.
        var cleanTags = AblageText.JoinTags(AblageText.SplitTags(tags).Take(20));
        await store.Files.UpdateAsync(f.Id, new Dictionary<string, object?>
        {
            ["name"] = name,
            ["title"] = AblageText.Line(title, 200),
            ["description"] = AblageText.Para(description, 2000),
            ["tags"] = cleanTags,
            ["folder_id"] = folderId,
            ["updated"] = DateTime.UtcNow, ["updated_by"] = who.By, ["updated_name"] = who.Name,
        }, ct);

        // Title, description and tags are cleaned again for comparison, so an edit entry appears
        // only when the stored values differ.
        if (name != f.Name) await LogAsync(store, who, "rename", "file", f.Id, name, f.Name, ct);
        if (folderId != f.FolderId) await LogAsync(store, who, "move", "file", f.Id, name, tree.PathText(folderId), ct);
        if (AblageText.Line(title, 200) != f.Title || AblageText.Para(description, 2000) != f.Description || cleanTags != f.Tags)
            await LogAsync(store, who, "edit", "file", f.Id, name, "", ct);
        return null;
    }

    /// <summary>
    /// Only stamps the deleted columns; versions and blobs remain until purged.
    /// </summary>
    public static async Task TrashFileAsync(AblageStore store, Actor who, FileItem f, CancellationToken ct = default)
    {
        await store.Files.UpdateAsync(f.Id, new Dictionary<string, object?>
        {
            ["deleted"] = DateTime.UtcNow, ["deleted_by"] = who.By, ["deleted_name"] = who.Name,
        }, ct);
        await LogAsync(store, who, "trash", "file", f.Id, f.Name, "", ct);
    }

    /// <summary>
    /// The containing folder must still exist and not be reported by IsGone, and no other file
    /// there may hold the same name.
    /// </summary>
    public static async Task<string?> RestoreFileAsync(IPluginContext ctx, AblageStore store, Actor who, FileItem f, CancellationToken ct = default)
    {
        var tree = await store.TreeAsync(ct);
        if (!tree.Exists(f.FolderId)) return ctx.T("ablage.err.noFolder");
        if (tree.IsGone(f.FolderId)) return ctx.T("ablage.err.folderTrashed");
        var clash = await store.FileByNameAsync(f.FolderId, f.Name, ct);
        if (clash is not null && clash.Id != f.Id) return ctx.T("ablage.err.fileExists", f.Name);

        await store.Files.UpdateAsync(f.Id, new Dictionary<string, object?> { ["deleted"] = null, ["deleted_by"] = null, ["deleted_name"] = null }, ct);
        await LogAsync(store, who, "restore", "file", f.Id, f.Name, "", ct);
        return null;
    }

    /// <summary>Eine Datei endgültig: alle ihre Blobs und Versionen weg. Das Protokoll bleibt.</summary>
    public static async Task PurgeFileAsync(IPluginContext ctx, AblageStore store, Actor who, FileItem f, CancellationToken ct = default)
    {
        // Removal comes first; the log entry uses f's values, which stay available after the rows
        // are gone.
        await RemoveFileAsync(ctx, store, f, ct);
        await LogAsync(store, who, "purge", "file", f.Id, f.Name, "", ct);
    }

    /// <summary>
    /// Deletes every version's blob whose stored name ctx.Files.IsValidName accepts, then all
    /// version rows, then the file row; log entries are kept.
    /// </summary>
    private static async Task RemoveFileAsync(IPluginContext ctx, AblageStore store, FileItem f, CancellationToken ct)
    {
        foreach (var version in await store.VersionsOfAsync(f.Id, ct))
            if (ctx.Files.IsValidName(version.Store)) await ctx.Files.DeleteAsync(version.Store, ct);
        await store.Versions.DeleteWhereAsync(DataQuery.Everything.Eq("file_id", f.Id), ct);
        await store.Files.DeleteAsync(f.Id, ct);
    }

    /// <summary>Auftragsweg: alles, was länger als die eingestellte Zeitspanne im Papierkorb steht, vollständig.</summary>
    public static async Task<int> PurgeExpiredAsync(IPluginContext ctx, CancellationToken ct = default)
    {
        // Runs without a user, so the store is built from ctx.Data and the log actor is "job" with
        // a translated name.
        var store = new AblageStore(ctx.Data);
        var limit = AblageSettings.Days(ctx);
        // With a limit of 30 days, anything trashed earlier than now minus 30 days is removed.
        var before = DateTime.UtcNow.AddDays(-limit);
        var who = new Actor("job", ctx.T("ablage.log.job"));
        var purged = 0;

        // Folders come first, so files inside an expired folder are removed with it and are no
        // longer found by the file query below.
        foreach (var row in await store.Folders.QueryAsync(DataQuery.Everything.Where("deleted", DataOp.LessThan, before), ct))
        {
            var f = await store.FolderAsync(row.Id, ct);
            // A row that no longer loads, e.g. one removed with an earlier folder's subtree, is
            // skipped.
            if (f is null) continue;
            await PurgeFolderAsync(ctx, store, who, f, ct);
            purged++;
        }

        foreach (var row in await store.Files.QueryAsync(DataQuery.Everything.Where("deleted", DataOp.LessThan, before), ct))
        {
            var f = AblageStore.FileOf(row);
            await PurgeFileAsync(ctx, store, who, f, ct);
            purged++;
        }
        // The count covers folders and files named by the queries, not the descendants removed
        // with them.
        return purged;
    }

    /// <summary>DSGVO-Löschung eines Mitglieds: die Einträge bleiben, die Person wird daraus entfernt.</summary>
    public static async Task EraseMemberAsync(IPluginContext ctx, long memberId, CancellationToken ct = default)
    {
        var store = new AblageStore(ctx.Data);
        // Members appear in the by columns as "m:" plus their id.
        var who = "m:" + AblageText.I(memberId);
        var gone = ctx.T("ablage.deletedMember");

        // For each table every by column holding this member is set to "m:0" and its name column
        // to the translated placeholder; rows and content stay.
        foreach (var (table, cols) in new[] { (store.Folders, new[] { "created", "deleted" }), (store.Files, new[] { "created", "updated", "deleted" }), (store.Versions, new[] { "created" }) })
            foreach (var col in cols)
                await table.UpdateWhereAsync(DataQuery.Everything.Eq(col + "_by", who), new Dictionary<string, object?> { [col + "_by"] = "m:0", [col + "_name"] = gone }, ct);
        // Log entries are kept, with the member replaced the same way.
        await store.Log.UpdateWhereAsync(DataQuery.Everything.Eq("by", who), new Dictionary<string, object?> { ["by"] = "m:0", ["by_name"] = gone }, ct);
    }

    /// <summary>DSGVO-Auskunft: das Protokoll dessen, was diese Person in der Ablage getan hat. Inhalte nicht.</summary>
    public static async Task<JsonNode?> ExportMemberAsync(IPluginContext ctx, long memberId, CancellationToken ct = default)
    {
        var store = new AblageStore(ctx.Data);
        var who = "m:" + AblageText.I(memberId);
        var entries = await store.ActivityByAsync(who, ct);
        // Null signals that the member left no trace here.
        if (entries.Count == 0) return null;
        // Only log entries are exported, with times in round-trip ISO 8601 format; file contents
        // are not included.
        return new JsonObject
        {
            ["plugin"] = "ablage",
            ["data"] = new JsonObject
            {
                ["activity"] = new JsonArray(entries.Select(e => new JsonObject
                {
                    ["at"] = e.At?.ToString("o"), ["action"] = e.Action, ["kind"] = e.Kind, ["item"] = e.ItemName, ["detail"] = e.Detail, ["name"] = e.ByName,
                }).Cast<JsonNode?>().ToArray()),
            },
        };
    }
}
