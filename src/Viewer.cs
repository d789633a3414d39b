/*
 * Describes a route's caller as init-only data: admin flag, member id, name, case-insensitive
 * roles and two-factor state, with two shared preset instances.
 */
namespace NorreRo.Plugin.Ablage;

/// <summary>Wer eine Route aufruft.</summary>
public sealed class Viewer
{
    /// <summary>
    /// Every property keeps its default, so member id 0 and not signed in.
    /// </summary>
    public static readonly Viewer Anonymous = new();
    /// <summary>
    /// Admin without a member id, so SignedIn stays false.
    /// </summary>
    public static readonly Viewer Backoffice = new() { Admin = true };

    public bool Admin { get; init; }
    public long MemberId { get; init; }
    public string Name { get; init; } = "";

    /// <summary>Seine Rollen.</summary>
    public IReadOnlySet<string> Roles { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ob seine Anfrage einen zweiten Faktor trägt.</summary>
    public bool TwoFactor { get; init; }

    /// <summary>Seine Regel für den zweiten Faktor.</summary>
    public string TwoFactorRule { get; init; } = "";

    /// <summary>
    /// Only a positive id counts; zero or negative ids are treated as not signed in.
    /// </summary>
    public bool SignedIn => MemberId > 0;
}
