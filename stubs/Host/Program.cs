// Stand-in for the site platform: the host program. It loads AblagePlugin, records what its
// Configure registers, and serves that on 127.0.0.1 (Pages.cs, Settings.cs, SignIn.cs, Api.cs).
//   dotnet run --project stubs/Host -- --urls http://127.0.0.1:5080 [--data DIR] [--no-jobs]
// --data (default ./data) holds everything it writes: host.json, the SQLite database, blobs,
// settings and their uploads, and the data-protection keys of its cookies.
using System.Globalization;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using NorreRo.Plugin.Ablage;

namespace NorreRo.Plugin.Host;

public static class HostApp
{
    public const string DefaultUrls = "http://127.0.0.1:5080";

    /// <summary>The site's languages; the first is the default one, without a path prefix.</summary>
    public static readonly IReadOnlyList<string> Locales = ["de", "en"];

    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// The host, ready to run. Options of its own: <c>--data DIR</c>, <c>--no-jobs</c> (no timed job
    /// runs); the rest goes to ASP.NET (e.g. <c>--urls</c>). <paramref name="configure"/> runs last
    /// on the builder, e.g. <c>b =&gt; b.WebHost.UseTestServer()</c>.
    /// </summary>
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var data = "data";
        var noJobs = false;
        var rest = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            else if (args[i].StartsWith("--data=", StringComparison.Ordinal)) data = args[i]["--data=".Length..];
            else if (args[i] == "--no-jobs") noJobs = true;
            else rest.Add(args[i]);
        }
        data = Path.GetFullPath(data);
        Directory.CreateDirectory(data);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [.. rest] });
        var urls = builder.Configuration["urls"] is { Length: > 0 } given ? given : DefaultUrls;
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) || !IPAddress.IsLoopback(ip))
                throw new ArgumentException($"The stand-in host listens on the loopback address only (e.g. {DefaultUrls}), not on '{url}'.");
        builder.WebHost.UseUrls(urls);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = Pages.DefaultBodyMegabytes * Pages.MB);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning).AddFilter("Microsoft.AspNetCore.DataProtection", LogLevel.Error);

        var host = HostState.Start(data, noJobs);
        builder.Services.AddSingleton(host);
        builder.Services.AddDataProtection().SetApplicationName("NorreRo.Plugin.Host")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(data, "keys")));
        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o =>
        {
            o.Cookie.Name = "host_auth";
            o.Cookie.SameSite = SameSiteMode.Lax;
        });
        builder.Services.AddAntiforgery(o => o.Cookie.Name = "host_af");
        builder.Services.Configure<FormOptions>(o =>
        {
            o.MultipartBodyLengthLimit = Pages.AdminBodyMegabytes * Pages.MB;
            o.ValueLengthLimit = 16 * (int)Pages.MB;
        });
        builder.Services.AddHostedService<JobRunner>();
        configure?.Invoke(builder);

        var app = builder.Build();
        app.UseAuthentication();
        Pages.Map(app, host);
        Api.Map(app, host);
        return app;
    }
}

/// <summary>What the host holds for the plug-in: config, registrations, data, files, settings.</summary>
public sealed class HostState
{
    public required string DataDir { get; init; }

    /// <summary>The plug-in's name in addresses, from its assembly: NorreRo.Plugin.Ablage → "ablage".</summary>
    public required string PluginId { get; init; }

    public required HostConfig Config { get; init; }
    public required Registry Registry { get; init; }
    public required SqliteData Data { get; init; }
    public required FileStore Files { get; init; }
    public required SettingsStore Settings { get; init; }
    public required HostSite Site { get; init; }
    public required HostEvents Events { get; init; }
    public bool NoJobs { get; init; }

    /// <summary>Where the back-office pages of the plug-in live, e.g. /admin/p/ablage.</summary>
    public string AdminBase => "/admin/p/" + PluginId;

    public static HostState Start(string dataDir, bool noJobs)
    {
        var config = HostConfig.Load(dataDir);
        IPlugin plugin = new AblagePlugin();
        var id = plugin.GetType().Assembly.GetName().Name!.Split('.')[^1].ToLowerInvariant();
        var data = new SqliteData(Path.Combine(dataDir, id + ".db"));
        var registry = new Registry(data);
        plugin.Configure(registry);
        data.EnsureSchema();
        return new HostState
        {
            DataDir = dataDir, PluginId = id, Config = config, Registry = registry, Data = data, NoJobs = noJobs,
            Files = new FileStore(Path.Combine(dataDir, "files")),
            Settings = new SettingsStore(Path.Combine(dataDir, "settings.json"), registry.SettingDefs),
            Site = new HostSite(config, dataDir, HostApp.Locales),
            Events = new HostEvents(config),
        };
    }

    /// <summary>
    /// The text for the locale, else the default locale's, else the key; formatted (invariant
    /// culture) only when arguments are given, so a text asked for without them stays raw.
    /// </summary>
    public string T(string locale, string key, object?[]? args)
    {
        var text = Lookup(locale, key) ?? Lookup(HostApp.Locales[0], key) ?? key;
        if (args is null || args.Length == 0) return text;
        try { return string.Format(CultureInfo.InvariantCulture, text, args); }
        catch (FormatException) { return text; }
    }

    private string? Lookup(string locale, string key) =>
        Registry.Texts.TryGetValue(locale, out var table) && table.TryGetValue(key, out var text) ? text : null;

    /// <summary>A handler's context for a request (or, without one, for a timed job).</summary>
    public PluginContext Context(HttpContext? http, Visitor who, string locale, string path, IFormCollection? form = null, string apiCaller = "") =>
        new(this, http, who, locale, path, form, apiCaller);
}
