// Stand-in for the site platform: its configuration (host.json: the site, the admins, the members)
// and who the signed-in visitor is, carried by the data-protected sign-in cookie.
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace NorreRo.Plugin.Host;

/// <summary>host.json: read from the data folder, copied there from beside the program on first start.</summary>
public sealed class HostConfig
{
    public string Name { get; set; } = "";
    public string Origin { get; set; } = HostApp.DefaultUrls;

    /// <summary>A JPEG's name inside the data folder (what <c>IPluginSite.LogoUrl</c> gives), or empty.</summary>
    public string Logo { get; set; } = "";

    public List<string> Admins { get; set; } = [];
    public List<MemberConfig> Members { get; set; } = [];

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
    };

    public static HostConfig Load(string dataDir)
    {
        var path = Path.Combine(dataDir, "host.json");
        var beside = Path.Combine(AppContext.BaseDirectory, "host.json");
        if (!File.Exists(path) && File.Exists(beside)) File.Copy(beside, path);
        if (!File.Exists(path)) throw new FileNotFoundException($"No host.json in {dataDir} nor beside the program.", path);
        return JsonSerializer.Deserialize<HostConfig>(File.ReadAllText(path), Options) ?? new HostConfig();
    }

    public MemberConfig? Member(long id) => Members.FirstOrDefault(m => m.Id == id);

    public string? Admin(string name) =>
        Admins.FirstOrDefault(a => string.Equals(a, name.Trim(), StringComparison.OrdinalIgnoreCase));
}

public sealed class MemberConfig
{
    public long Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>The member's own roles (<c>IPluginMember.Roles</c>).</summary>
    public List<string> Roles { get; set; } = [];

    /// <summary>Roles that other modules of the platform add (the answer to <c>member.roles</c>).</summary>
    public List<string> ServiceRoles { get; set; } = [];

    /// <summary>Whether the member has a second factor set up; it counts once confirmed in the session.</summary>
    public bool TwoFactor { get; set; }
}

/// <summary>Who the request comes from: an admin (by name), a member, or nobody.</summary>
public sealed record Visitor(string? Admin, MemberConfig? Member, bool SecondFactor)
{
    public static readonly Visitor Nobody = new(null, null, false);

    public static Visitor Of(HttpContext http, HostConfig config)
    {
        var user = http.User;
        if (user.Identity?.IsAuthenticated != true) return Nobody;
        var admin = user.FindFirst("admin")?.Value is { } a ? config.Admin(a) : null;
        var member = long.TryParse(user.FindFirst("member")?.Value, out var id) ? config.Member(id) : null;
        return new Visitor(admin, member, member is not null && user.FindFirst("tf")?.Value == "1");
    }

    /// <summary>Signs in (replacing whoever was signed in) or, with neither an admin nor a member, out.</summary>
    public static Task SignInAsync(HttpContext http, string? admin, long? member, bool secondFactor)
    {
        if (admin is null && member is null) return http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, admin is not null ? "a:" + admin : "m:" + member) };
        if (admin is not null) claims.Add(new Claim("admin", admin));
        if (member is { } m) claims.Add(new Claim("member", m.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (secondFactor) claims.Add(new Claim("tf", "1"));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme));
        return http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
    }
}
