// Stand-in for the site platform: the pages a browser reaches. The plug-in's public routes (also
// under /en), its back-office pages below /admin/p/{plugin}/, the dashboard /admin and a start
// page /; WriteAsync serves every PluginResult. Both layouts are bare HTML with the Ui renderer's
// few lines of CSS, and show an icon-only control by its label. PostsPerMinute of a route is not
// enforced: the stand-in has no rate limiting.
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace NorreRo.Plugin.Host;

internal static class Pages
{
    public const long MB = 1024 * 1024;

    /// <summary>The platform's request body limit where a route names none.</summary>
    public const int DefaultBodyMegabytes = 30;

    /// <summary>Back-office pages take uploads as large as the plug-in's own limit allows.</summary>
    public const int AdminBodyMegabytes = 256;

    private const string HostCss =
        "body{font-family:system-ui,sans-serif;margin:0;line-height:1.45}main{max-width:1100px;margin:0 auto;padding:16px 20px}\n" +
        ".host-bar{display:flex;flex-wrap:wrap;gap:14px;align-items:center;padding:8px 20px;border-bottom:1px solid #ccc;background:#f6f6f6}.host-bar .grow{flex:1}\n" +
        ".host-nav a.active{font-weight:700}.host-flash{padding:8px 12px;border:1px solid #9c9;background:#efe}.host-flash.host-error{border-color:#c99;background:#fee}\n" +
        // No icon font here: an icon-only control shows its own label (the icon's aria-label, the
        // ab-sr text beside the icon, or the button's title).
        "i.ti[aria-label]::before{content:attr(aria-label);font-style:normal}.ti+.ab-sr{position:static;width:auto;height:auto;clip:auto}\n" +
        "button[title]:has(>.ti[aria-hidden]:only-child){width:auto;padding-inline:6px;white-space:nowrap}button[title]:has(>.ti[aria-hidden]:only-child)::after{content:attr(title)}\n";

    public static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    public static void Map(WebApplication app, HostState host)
    {
        foreach (var route in host.Registry.Routes)
            foreach (var locale in HostApp.Locales)
                app.Map(host.Site.LocalePrefix(locale) + route.Pattern, http => PublicAsync(http, host, route, locale));
        foreach (var section in host.Registry.Sections)
            foreach (var page in section.Pages)
                app.Map(host.AdminBase + "/" + page.Pattern, http => AdminAsync(http, host, page));
        app.Map(host.AdminBase + "/_settings", http => SettingsForm.HandleAsync(http, host));
        app.MapGet(host.AdminBase, http =>
        {
            http.Response.Redirect(host.AdminBase + "/" + (host.Registry.Sections.SelectMany(s => s.Links).FirstOrDefault()?.Page ?? "_settings"));
            return Task.CompletedTask;
        });
        app.MapGet("/admin", http => DashboardAsync(http, host));
        app.Map("/anmelden", http => SignIn.PageAsync(http, host));
        app.Map("/anmelden/sicherheit", http => SignIn.SecurityAsync(http, host));
        app.MapGet("/", http => HomeAsync(http, host));
    }

    // ----- public routes

    private static async Task PublicAsync(HttpContext http, HostState host, RouteReg route, string locale)
    {
        var o = route.Options;
        var method = http.Request.Method;
        var get = HttpMethods.IsGet(method) || HttpMethods.IsHead(method);
        if (!(get && o.Methods.HasFlag(PluginMethod.Get) || HttpMethods.IsPost(method) && o.Methods.HasFlag(PluginMethod.Post)))
        {
            http.Response.Headers.Allow = string.Join(", ", new[] { o.Methods.HasFlag(PluginMethod.Get) ? "GET, HEAD" : null, o.Methods.HasFlag(PluginMethod.Post) ? "POST" : null }.OfType<string>());
            await StatusAsync(http, 405, "Diese Methode nimmt die Seite nicht an.");
            return;
        }
        var who = Visitor.Of(http, host.Config);
        if (o.RequireMember && who.Member is null)
        {
            ToSignIn(http, get ? Here(http) : LocalReferer(http) ?? "/");
            return;
        }
        if (!await ReadBodyAsync(http, o.MaxBodyMegabytes ?? DefaultBodyMegabytes, o.Antiforgery)) return;

        var prefix = host.Site.LocalePrefix(locale);
        var path = http.Request.Path.Value ?? "";
        var ctx = host.Context(http, who, locale, path[prefix.Length..], FormOf(http));
        var result = await route.Handler(ctx, http.RequestAborted);
        await WriteAsync(http, ctx, result, (title, body) => PublicLayout(http, host, who, locale, title, body, ctx.Request.Path));
    }

    /// <summary>
    /// Sets the request's body limit, reads a posted form (413 past the limit) and, if asked,
    /// checks its antiforgery token (400 without a valid one). False when it has answered.
    /// </summary>
    public static async Task<bool> ReadBodyAsync(HttpContext http, int megabytes, bool antiforgery)
    {
        if (http.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit) limit.MaxRequestBodySize = megabytes * MB;
        if (!HttpMethods.IsPost(http.Request.Method)) return true;
        try
        {
            if (http.Request.HasFormContentType) await http.Request.ReadFormAsync(http.RequestAborted);
        }
        catch (Exception e) when (e is BadHttpRequestException or InvalidDataException)
        {
            await StatusAsync(http, 413, $"Die Anfrage ist zu groß (höchstens {megabytes} MB).");
            return false;
        }
        if (antiforgery && !await http.RequestServices.GetRequiredService<IAntiforgery>().IsRequestValidAsync(http))
        {
            await StatusAsync(http, 400, "Das Formular-Token fehlt oder ist ungültig (Antiforgery). Bitte die Seite neu laden.");
            return false;
        }
        return true;
    }

    public static IFormCollection? FormOf(HttpContext http) =>
        HttpMethods.IsPost(http.Request.Method) && http.Request.HasFormContentType ? http.Request.Form : null;

    // ----- back office

    private static async Task AdminAsync(HttpContext http, HostState host, AdminPageReg page)
    {
        // Every admin may open every page: the stand-in knows no finer permissions.
        var who = Visitor.Of(http, host.Config);
        if (who.Admin is null)
        {
            ToSignIn(http, Here(http));
            return;
        }
        if (!await ReadBodyAsync(http, AdminBodyMegabytes, antiforgery: true)) return;
        var ctx = host.Context(http, who, HostApp.Locales[0], http.Request.Path.Value ?? "", FormOf(http));
        var result = await page.Handler(ctx, http.RequestAborted);
        await WriteAsync(http, ctx, result, (title, body) => AdminLayout(http, host, ctx, page.Pattern, title, body));
    }

    private static async Task DashboardAsync(HttpContext http, HostState host)
    {
        var who = Visitor.Of(http, host.Config);
        if (who.Admin is null)
        {
            ToSignIn(http, Here(http));
            return;
        }
        var ctx = host.Context(http, who, HostApp.Locales[0], "/admin");
        var sb = new StringBuilder("<div class=\"host-tiles\">");
        foreach (var tile in host.Registry.Tiles) sb.Append(UiRenderer.Render(await tile(ctx, http.RequestAborted), ctx.Antiforgery));
        sb.Append("</div>");
        foreach (var section in host.Registry.Sections.OrderBy(s => s.Order))
        {
            sb.Append("<h2>").Append(H(ctx.T(section.Label))).Append("</h2><ul>");
            foreach (var link in section.Links)
                sb.Append("<li><a href=\"").Append(H(host.AdminBase + "/" + link.Page)).Append("\">").Append(H(ctx.T(link.Label))).Append("</a></li>");
            sb.Append("</ul>");
        }
        await HtmlAsync(http, 200, AdminLayout(http, host, ctx, null, "Dashboard", sb.ToString()));
    }

    public static string AdminLayout(HttpContext http, HostState host, IPluginContext ctx, string? pattern, string title, string body)
    {
        var sb = Head(host, HostApp.Locales[0], title + " · Admin");
        sb.Append("<header class=\"host-bar\"><a href=\"/admin\"><strong>").Append(H(host.Site.Name ?? "Site")).Append("</strong> · Admin</a>")
            .Append("<nav class=\"host-nav\">");
        foreach (var section in host.Registry.Sections.OrderBy(s => s.Order))
        {
            sb.Append(' ').Append(H(ctx.T(section.Label))).Append(':');
            foreach (var link in section.Links)
            {
                var active = link.Page == pattern || pattern is not null && link.ActiveOn.Contains(pattern);
                sb.Append(" <a href=\"").Append(H(host.AdminBase + "/" + link.Page)).Append('"').Append(active ? " class=\"active\"" : "")
                    .Append(link.NewTab ? " target=\"_blank\"" : "").Append('>').Append(H(ctx.T(link.Label))).Append("</a>");
            }
        }
        sb.Append("</nav><span class=\"grow\"></span><span>").Append(H(ctx.User.Name)).Append("</span> <a href=\"/\">Website</a> ")
            .Append("<a href=\"/anmelden?returnUrl=%2Fadmin\">Anmeldung</a></header><main>")
            .Append(Flash.Take(http)).Append("<h1>").Append(H(title)).Append("</h1>").Append(body);
        return sb.Append("</main></body></html>").ToString();
    }

    public static string PublicLayout(HttpContext http, HostState host, Visitor who, string locale, string title, string body, string? path = null)
    {
        var sb = Head(host, locale, title);
        sb.Append("<header class=\"host-bar\"><a href=\"/\"><strong>").Append(H(host.Site.Name ?? "Site")).Append("</strong></a><span class=\"grow\"></span>");
        if (path is not null)
            foreach (var other in HostApp.Locales.Where(l => l != locale))
                sb.Append("<a href=\"").Append(H(host.Site.LocalePrefix(other) + path + http.Request.QueryString)).Append("\">").Append(other.ToUpperInvariant()).Append("</a>");
        sb.Append("<span>").Append(H(who.Admin is { } a ? "Admin " + a : who.Member is { } m ? m.Name + (who.SecondFactor ? " (2FA)" : "") : ""))
            .Append("</span><a href=\"/anmelden?returnUrl=").Append(H(Uri.EscapeDataString(Here(http)))).Append("\">")
            .Append(who == Visitor.Nobody ? "Anmelden" : "Konto").Append("</a></header><main>").Append(Flash.Take(http)).Append(body);
        return sb.Append("</main></body></html>").ToString();
    }

    private static StringBuilder Head(HostState host, string locale, string title) =>
        new StringBuilder("<!doctype html><html lang=\"").Append(H(locale)).Append("\"><head><meta charset=\"utf-8\">")
            .Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>").Append(H(title))
            .Append(host.Site.Name is { } name ? " · " + H(name) : "").Append("</title><style>").Append(UiRenderer.Css).Append('\n')
            .Append(HostCss).Append("</style></head><body>");

    /// <summary>A list of the ways in, for a person who opens the host's address.</summary>
    private static Task HomeAsync(HttpContext http, HostState host)
    {
        var sb = new StringBuilder("<h1>Stand-in platform</h1><ul>");
        foreach (var route in host.Registry.Routes.Where(r => !r.Pattern.Contains('{') && r.Options.Methods.HasFlag(PluginMethod.Get)))
            foreach (var locale in HostApp.Locales)
            {
                var url = host.Site.LocalePrefix(locale) + route.Pattern;
                sb.Append("<li><a href=\"").Append(H(url)).Append("\">").Append(H(url)).Append("</a></li>");
            }
        sb.Append("<li><a href=\"/admin\">/admin</a></li><li><a href=\"/anmelden\">/anmelden</a></li>")
            .Append("<li>API: <a href=\"/api/ops\">/api/ops</a>, <a href=\"/api/blocks\">/api/blocks</a>, <a href=\"/api/links\">/api/links</a>, <a href=\"/api/jobs\">/api/jobs</a></li></ul>");
        return HtmlAsync(http, 200, PublicLayout(http, host, Visitor.Of(http, host.Config), HostApp.Locales[0], "Start", sb.ToString()));
    }

    // ----- results

    /// <summary>Serves a handler's result; <paramref name="layout"/> wraps a page (title, body).</summary>
    public static async Task WriteAsync(HttpContext http, IPluginContext ctx, PluginResult r, Func<string, string, string> layout)
    {
        var res = http.Response;
        string? text = null;
        switch (r.Kind)
        {
            case PluginResult.ResultKind.Page:
                text = layout(r.Title ?? "", r.Node is { } node ? UiRenderer.Render(node, ctx.Antiforgery) : r.Html ?? "");
                res.ContentType = "text/html; charset=utf-8";
                break;
            case PluginResult.ResultKind.Fragment:
                text = r.Html ?? "";
                res.ContentType = "text/html; charset=utf-8";
                break;
            case PluginResult.ResultKind.NotFound:
                var en = ctx.Locale == "en";
                text = layout(en ? "Not found" : "Nicht gefunden", en ? "<p>There is no such page.</p>" : "<p>Diese Seite gibt es nicht.</p>");
                res.ContentType = "text/html; charset=utf-8";
                break;
            case PluginResult.ResultKind.Json:
                text = r.JsonBody?.ToJsonString(HostApp.Json) ?? "null";
                res.ContentType = "application/json; charset=utf-8";
                break;
            case PluginResult.ResultKind.Redirect:
                if (!string.IsNullOrEmpty(r.Message)) Flash.Set(http, r.Message, r.Error);
                res.Headers.Location = r.Url ?? "/";
                break;
            case PluginResult.ResultKind.File:
                res.ContentType = r.ContentType ?? "application/octet-stream";
                if (r.FileName is { Length: > 0 } name)
                {
                    var disposition = new ContentDispositionHeaderValue("attachment");
                    disposition.SetHttpFileName(name);
                    res.Headers.ContentDisposition = disposition.ToString();
                }
                break;
        }
        res.StatusCode = r.Kind == PluginResult.ResultKind.Redirect && r.Status is < 300 or >= 400 ? 302 : r.Status;
        foreach (var (key, value) in r.Headers) res.Headers[key] = value;

        if (text is not null) await res.WriteAsync(text, http.RequestAborted);
        else if (r.Stream is { } stream)
            await using (stream)
            {
                if (stream.CanSeek) res.ContentLength = stream.Length - stream.Position;
                await stream.CopyToAsync(res.Body, http.RequestAborted);
            }
        else if (r.Bytes is { } bytes)
        {
            res.ContentLength = bytes.Length;
            await res.Body.WriteAsync(bytes, http.RequestAborted);
        }
    }

    public static Task HtmlAsync(HttpContext http, int status, string html)
    {
        http.Response.StatusCode = status;
        http.Response.ContentType = "text/html; charset=utf-8";
        return http.Response.WriteAsync(html, http.RequestAborted);
    }

    /// <summary>A bare page for a refusal (400, 405, 413).</summary>
    public static Task StatusAsync(HttpContext http, int status, string message) =>
        HtmlAsync(http, status, $"<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>{status}</title></head><body><h1>{status}</h1><p>{H(message)}</p></body></html>");

    // ----- addresses

    /// <summary>This request's path and query.</summary>
    public static string Here(HttpContext http) => http.Request.Path + http.Request.QueryString;

    public static void ToSignIn(HttpContext http, string returnUrl) =>
        http.Response.Redirect("/anmelden?returnUrl=" + Uri.EscapeDataString(returnUrl));

    /// <summary>Only a path on this site: "/x", not "//host" nor "/\host" nor "http://...".</summary>
    public static bool IsLocal(string? url) =>
        url is { Length: > 0 } && url[0] == '/' && (url.Length == 1 || url[1] is not ('/' or '\\')) && !url.Any(char.IsControl);

    private static string? LocalReferer(HttpContext http) =>
        Uri.TryCreate(http.Request.Headers.Referer.ToString(), UriKind.Absolute, out var referer)
        && string.Equals(referer.Authority, http.Request.Host.Value, StringComparison.OrdinalIgnoreCase) ? referer.PathAndQuery : null;
}

/// <summary>A redirect's message, kept in a cookie and shown once by the next page's layout.</summary>
internal static class Flash
{
    private const string Cookie = "host_flash";

    public static void Set(HttpContext http, string message, bool error) =>
        http.Response.Cookies.Append(Cookie, WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes((error ? "!" : "+") + message)),
            new CookieOptions { Path = "/", HttpOnly = true, SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax });

    public static string Take(HttpContext http)
    {
        if (http.Request.Cookies[Cookie] is not { Length: > 0 } raw) return "";
        http.Response.Cookies.Delete(Cookie, new CookieOptions { Path = "/" });
        string text;
        try { text = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(raw)); }
        catch (FormatException) { return ""; }
        if (text.Length < 2) return "";
        var error = text[0] == '!';
        return $"<p class=\"host-flash{(error ? " host-error" : "")}\" role=\"{(error ? "alert" : "status")}\">{Pages.H(text[1..])}</p>";
    }
}
