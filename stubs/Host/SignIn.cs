// Stand-in for the site platform: its sign-in. /anmelden picks a member from host.json, signs in
// an admin by name, or signs out; /anmelden/sicherheit confirms a member's second factor for the
// session (only for members whose config has "twoFactor": true). Both go back to a local returnUrl.
using System.Text;

namespace NorreRo.Plugin.Host;

internal static class SignIn
{
    public static async Task PageAsync(HttpContext http, HostState host)
    {
        if (!await StartAsync(http)) return;
        var back = ReturnUrl(http);
        string? error = null;
        if (Pages.FormOf(http) is { } form)
        {
            switch (form["action"].ToString())
            {
                case "member" when long.TryParse(form["member"], out var id) && host.Config.Member(id) is { } m:
                    await Visitor.SignInAsync(http, null, m.Id, false);
                    http.Response.Redirect(back ?? "/");
                    return;
                case "admin" when host.Config.Admin(form["name"].ToString()) is { } admin:
                    await Visitor.SignInAsync(http, admin, null, false);
                    http.Response.Redirect(back ?? "/admin");
                    return;
                case "signout":
                    await Visitor.SignInAsync(http, null, null, false);
                    http.Response.Redirect(back ?? "/anmelden");
                    return;
                default:
                    error = "Unbekanntes Mitglied oder kein Admin dieses Namens (host.json).";
                    break;
            }
        }

        var who = Visitor.Of(http, host.Config);
        var af = PluginContext.Token(http);
        var hidden = af + "<input type=\"hidden\" name=\"returnUrl\" value=\"" + Pages.H(back ?? "") + "\">";
        var sb = new StringBuilder("<h1>Anmelden</h1>");
        if (error is not null) sb.Append("<p class=\"host-flash host-error\">").Append(Pages.H(error)).Append("</p>");
        sb.Append("<p>").Append(Pages.H(who.Admin is { } a ? "Angemeldet als Admin " + a + "."
            : who.Member is { } me ? "Angemeldet als " + me.Name + (who.SecondFactor ? ", zweiter Faktor bestätigt." : ".")
            : "Niemand ist angemeldet.")).Append("</p><h2>Als Mitglied</h2><ul>");
        foreach (var m in host.Config.Members)
            sb.Append("<li><form method=\"post\">").Append(hidden)
                .Append("<input type=\"hidden\" name=\"action\" value=\"member\"><input type=\"hidden\" name=\"member\" value=\"").Append(m.Id).Append("\">")
                .Append("<button type=\"submit\">").Append(Pages.H(m.Name)).Append("</button> <small>#").Append(m.Id)
                .Append(Pages.H(" · Rollen: " + string.Join(", ", m.Roles) + " · Dienste: " + string.Join(", ", m.ServiceRoles) + (m.TwoFactor ? " · 2FA" : "")))
                .Append("</small></form></li>");
        sb.Append("</ul><h2>Als Admin</h2><form method=\"post\">").Append(hidden).Append("<input type=\"hidden\" name=\"action\" value=\"admin\">")
            .Append("<label>Name <input name=\"name\" list=\"host-admins\" required></label><datalist id=\"host-admins\">")
            .Append(string.Concat(host.Config.Admins.Select(x => "<option value=\"" + Pages.H(x) + "\">"))).Append("</datalist> <button type=\"submit\">Als Admin anmelden</button></form>")
            .Append("<h2>Abmelden</h2><form method=\"post\">").Append(hidden).Append("<input type=\"hidden\" name=\"action\" value=\"signout\"><button type=\"submit\">Abmelden</button></form>")
            .Append("<p><a href=\"/anmelden/sicherheit?returnUrl=").Append(Pages.H(Uri.EscapeDataString(back ?? "/"))).Append("\">Zweiter Faktor</a></p>");
        await Pages.HtmlAsync(http, error is null ? 200 : 400, Pages.PublicLayout(http, host, who, HostApp.Locales[0], "Anmelden", sb.ToString()));
    }

    public static async Task SecurityAsync(HttpContext http, HostState host)
    {
        if (!await StartAsync(http)) return;
        var who = Visitor.Of(http, host.Config);
        var back = ReturnUrl(http);
        var sb = new StringBuilder("<h1>Zweiter Faktor</h1>");
        if (who.Member is not { } m)
        {
            var here = "/anmelden/sicherheit?returnUrl=" + Uri.EscapeDataString(back ?? "/");
            sb.Append("<p>Der zweite Faktor gilt für angemeldete Mitglieder. <a href=\"/anmelden?returnUrl=")
                .Append(Pages.H(Uri.EscapeDataString(here))).Append("\">Als Mitglied anmelden</a></p>");
        }
        else if (!m.TwoFactor)
            sb.Append("<p>").Append(Pages.H(m.Name)).Append(" hat keinen zweiten Faktor eingerichtet (host.json: \"twoFactor\": false). ")
                .Append("Ordner, die ihn verlangen, bleiben so verschlossen.</p>");
        else if (Pages.FormOf(http) is { } form && form["action"] == "confirm")
        {
            await Visitor.SignInAsync(http, null, m.Id, true);
            http.Response.Redirect(back ?? "/");
            return;
        }
        else if (who.SecondFactor)
            sb.Append("<p>Der zweite Faktor ist für diese Sitzung bestätigt.</p>");
        else
        {
            if (http.Request.Query["pflicht"] == "1") sb.Append("<p class=\"host-flash host-error\">Diese Seite verlangt einen bestätigten zweiten Faktor.</p>");
            sb.Append("<form method=\"post\">").Append(PluginContext.Token(http)).Append("<input type=\"hidden\" name=\"returnUrl\" value=\"").Append(Pages.H(back ?? ""))
                .Append("\"><input type=\"hidden\" name=\"action\" value=\"confirm\"><p>Stand-in: der Code aus der App gilt als eingegeben.</p>")
                .Append("<button type=\"submit\">Zweiten Faktor bestätigen</button></form>");
        }
        if (back is not null) sb.Append("<p><a href=\"").Append(Pages.H(back)).Append("\">Zurück</a></p>");
        await Pages.HtmlAsync(http, 200, Pages.PublicLayout(http, host, who, HostApp.Locales[0], "Zweiter Faktor", sb.ToString()));
    }

    /// <summary>GET or POST; a POST carries the antiforgery token. False when it has answered.</summary>
    private static async Task<bool> StartAsync(HttpContext http)
    {
        if (!HttpMethods.IsGet(http.Request.Method) && !HttpMethods.IsHead(http.Request.Method) && !HttpMethods.IsPost(http.Request.Method))
        {
            await Pages.StatusAsync(http, 405, "GET oder POST.");
            return false;
        }
        return await Pages.ReadBodyAsync(http, 1, antiforgery: true);
    }

    /// <summary>The returnUrl of the form or the query, if it is a path on this site.</summary>
    private static string? ReturnUrl(HttpContext http)
    {
        var url = Pages.FormOf(http)?["returnUrl"].ToString() is { Length: > 0 } posted ? posted : http.Request.Query["returnUrl"].ToString();
        return Pages.IsLocal(url) ? url : null;
    }
}
