// Stand-in for the site platform: what a plug-in handler runs with (IPluginContext and its parts):
// the request, the signed-in user or member, the site, blob files, and the answers of the
// platform's other modules to events.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Antiforgery;

namespace NorreRo.Plugin.Host;

public sealed class PluginContext : IPluginContext
{
    private readonly HostState _host;
    private readonly HttpContext? _http;
    private string? _antiforgery;

    /// <param name="http">Null for a job run by the timer.</param>
    /// <param name="path">The request path without the locale prefix.</param>
    public PluginContext(HostState host, HttpContext? http, Visitor who, string locale, string path,
        IFormCollection? form = null, string apiCaller = "")
    {
        _host = host;
        _http = http;
        Locale = locale;
        Request = new PluginRequest(http, form, path, apiCaller);
        User = new PluginUser(who.Admin is not null, who.Admin ?? "");
        // A member's second factor counts once it was confirmed in this session (/anmelden/sicherheit).
        Member = who.Member is { } m
            ? new PluginMember(m.Id, m.Name, m.Roles.Select(r => r.Trim()).Where(r => r.Length > 0).ToList(), m.TwoFactor && who.SecondFactor)
            : null;
    }

    public string T(string key, params object?[] args) => _host.T(Locale, key, args);
    public IPluginData Data => _host.Data;
    public IPluginFiles Files => _host.Files;
    public IPluginSettings Settings => _host.Settings;
    public IPluginRequest Request { get; }
    public IPluginUser User { get; }
    public IPluginMember? Member { get; }
    public IPluginSite Site => _host.Site;
    public string Locale { get; }
    public IPluginEvents Events => _host.Events;
    public IPluginBlock Block { get; init; } = new PluginBlock(null, _ => null);
    public bool IsEditorPreview { get; init; }

    /// <summary>The hidden field with ASP.NET's antiforgery request token (the cookie half is set with it).</summary>
    public string Antiforgery => _antiforgery ??= _http is null ? "" : Token(_http);

    internal static string Token(HttpContext http)
    {
        var tokens = http.RequestServices.GetRequiredService<IAntiforgery>().GetAndStoreTokens(http);
        return $"<input type=\"hidden\" name=\"{tokens.FormFieldName}\" value=\"{WebUtility.HtmlEncode(tokens.RequestToken)}\">";
    }
}

internal sealed class PluginRequest(HttpContext? http, IFormCollection? form, string path, string apiCaller) : IPluginRequest
{
    public string R(string name) => Convert.ToString(http?.GetRouteValue(name), CultureInfo.InvariantCulture) ?? "";

    public string Q(string name) =>
        http is not null && http.Request.Query.TryGetValue(name, out var v) && v.Count > 0 ? v[0] ?? "" : "";

    public string F(string name) => form is not null && form.TryGetValue(name, out var v) && v.Count > 0 ? v[0] ?? "" : "";

    public IPluginUpload? File(string field) => form?.Files.GetFile(field) is { } f ? new Upload(f) : null;

    public IReadOnlyList<IPluginUpload> Files => form?.Files.Select(f => (IPluginUpload)new Upload(f)).ToList() ?? [];

    public bool IsPost => http is not null && HttpMethods.IsPost(http.Request.Method);
    public string Action => F("action");
    public string Path => path;
    public string ApiCaller => apiCaller;

    private sealed class Upload(IFormFile file) : IPluginUpload
    {
        public string Field => file.Name;
        public string FileName => file.FileName;
        public long Length => file.Length;
        public Stream OpenRead() => file.OpenReadStream();
    }
}

internal sealed record PluginUser(bool IsAdmin, string Name) : IPluginUser;

internal sealed record PluginMember(long Id, string Name, IReadOnlyCollection<string> Roles, bool TwoFactorEnabled) : IPluginMember;

/// <summary>A block's field values: the given value, else the field's default, else "".</summary>
internal sealed class PluginBlock(BlockSpec? spec, Func<string, string?> given) : IPluginBlock
{
    public string Get(string field) =>
        given(field) ?? spec?.Fields.FirstOrDefault(f => f.Key == field)?.Default ?? "";
}

/// <summary>Blobs as files under <c>&lt;data&gt;/files/</c>.</summary>
public sealed class FileStore(string root) : IPluginFiles
{
    public bool IsValidName(string name) =>
        !string.IsNullOrEmpty(name) && name.Length <= 400 && !Path.IsPathRooted(name)
        && !name.Contains('\\') && !name.Contains(':') && !name.Any(char.IsControl)
        && name.Split('/').All(s => s.Length > 0 && s != "." && s != "..");

    public async Task SaveAsync(string name, Stream content, CancellationToken ct = default)
    {
        var path = PathOf(name) ?? throw new ArgumentException($"Not a valid blob name: '{name}'.", nameof(name));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            await content.CopyToAsync(file, ct);
        }
        catch
        {
            // Nothing half-written stays behind.
            File.Delete(path);
            throw;
        }
    }

    public Task<Stream?> OpenAsync(string name, CancellationToken ct = default)
    {
        var path = PathOf(name);
        try
        {
            return Task.FromResult<Stream?>(path is null ? null
                : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81920, useAsync: true));
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return Task.FromResult<Stream?>(null);
        }
    }

    public Task DeleteAsync(string name, CancellationToken ct = default)
    {
        if (PathOf(name) is { } path && File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private string? PathOf(string name) => IsValidName(name) ? Path.Combine(root, name) : null;
}

/// <summary>The site, from host.json; images are JPEG files in the data folder.</summary>
public sealed class HostSite(HostConfig config, string dataDir, IReadOnlyList<string> locales) : IPluginSite
{
    public string? Name => config.Name.Length > 0 ? config.Name : null;
    public string Origin => config.Origin;
    public string? LogoUrl => config.Logo.Length > 0 ? config.Logo : null;

    /// <summary>"" for the first (default) locale, "/en" for "en".</summary>
    public string LocalePrefix(string locale) =>
        string.Equals(locale, locales[0], StringComparison.OrdinalIgnoreCase) || locale.Length == 0 ? "" : "/" + locale.ToLowerInvariant();

    /// <summary>
    /// A JPEG stored in the data folder (a settings upload, or the config's logo) with its size read
    /// from the SOF marker; it is not scaled down to <paramref name="maxWidth"/>. A URL, a missing
    /// file or anything but a JPEG gives null.
    /// </summary>
    public async Task<PluginImage?> LoadImageAsync(string source, int maxWidth, CancellationToken ct = default)
    {
        if (!new FileStore(dataDir).IsValidName(source)) return null;
        var path = Path.Combine(dataDir, source);
        if (!File.Exists(path)) return null;
        var bytes = await File.ReadAllBytesAsync(path, ct);
        return JpegSize(bytes) is var (w, h) ? new PluginImage(bytes, w, h) : null;
    }

    internal static (int Width, int Height)? JpegSize(byte[] b)
    {
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        var i = 2;
        while (i + 4 <= b.Length)
        {
            if (b[i] != 0xFF) return null;
            var marker = b[i + 1];
            if (marker == 0xFF) { i++; continue; }
            if (marker is 0x01 or (>= 0xD0 and <= 0xD8)) { i += 2; continue; }
            if (marker == 0xDA) return null;
            var length = (b[i + 2] << 8) | b[i + 3];
            // SOF0..SOF15, except DHT (C4), JPG (C8) and DAC (CC): length, precision, height, width.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            {
                if (i + 9 > b.Length) return null;
                int h = (b[i + 5] << 8) | b[i + 6], w = (b[i + 7] << 8) | b[i + 8];
                return w > 0 && h > 0 ? (w, h) : null;
            }
            if (length < 2) return null;
            i += 2 + length;
        }
        return null;
    }
}

/// <summary>The answers of the platform's other modules, taken from host.json.</summary>
public sealed class HostEvents(HostConfig config) : IPluginEvents
{
    public Task<IReadOnlyList<JsonNode>> CollectAsync(string name, JsonNode? payload, CancellationToken ct = default)
    {
        IReadOnlyList<JsonNode> answers = name switch
        {
            // One member's roles from the platform's services: { "roles": [...] }.
            "member.roles" => payload?["member_id"] is JsonValue v && v.TryGetValue<long>(out var id) && config.Member(id) is { } m
                ? [Roles(m.ServiceRoles)]
                : [],
            // Every role the config names, the members' own and the services'.
            "member.roles.list" => [Roles(config.Members.SelectMany(x => x.Roles.Concat(x.ServiceRoles)))],
            _ => [],
        };
        return Task.FromResult(answers);
    }

    private static JsonObject Roles(IEnumerable<string> roles) => new()
    {
        ["roles"] = new JsonArray(roles.Select(r => r.Trim()).Where(r => r.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(r => (JsonNode?)JsonValue.Create(r)).ToArray()),
    };
}
