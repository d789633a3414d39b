// Stand-in for the site platform: the plug-in's settings. SettingsStore keeps the saved values in
// <data>/settings.json and answers the declared default where nothing is saved; SettingsForm is
// the back-office form /admin/p/{plugin}/_settings with one field per declared setting. A file
// setting's upload is kept in <data>/uploads/, and its value is that file's name in the data
// folder, which IPluginSite.LoadImageAsync reads.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Host;

public sealed class SettingsStore : IPluginSettings
{
    private readonly string _path;
    private readonly IReadOnlyList<SettingDef> _defs;
    private readonly Lock _gate = new();
    private Dictionary<string, string> _saved;

    public SettingsStore(string path, IReadOnlyList<SettingDef> defs)
    {
        _path = path;
        _defs = defs;
        _saved = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];
    }

    public string Get(string key)
    {
        lock (_gate)
            if (_saved.TryGetValue(key, out var value)) return value;
        return _defs.FirstOrDefault(d => d.Key == key)?.Default ?? "";
    }

    public long GetInt(string key, long fallback) =>
        long.TryParse(Get(key).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    public string? Saved(string key)
    {
        lock (_gate) return _saved.GetValueOrDefault(key);
    }

    /// <summary>Writes the changes (null: back to the default) at once.</summary>
    public void Save(IReadOnlyDictionary<string, string?> changes)
    {
        lock (_gate)
        {
            var next = new Dictionary<string, string>(_saved);
            foreach (var (key, value) in changes)
                if (value is null) next.Remove(key);
                else next[key] = value;
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(next, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(_path + ".tmp", _path, overwrite: true);
            _saved = next;
        }
    }
}

internal static class SettingsForm
{
    private static readonly Regex Colour = new("^#[0-9a-fA-F]{6}$");

    public static async Task HandleAsync(HttpContext http, HostState host)
    {
        var who = Visitor.Of(http, host.Config);
        if (who.Admin is null)
        {
            Pages.ToSignIn(http, Pages.Here(http));
            return;
        }
        if (!HttpMethods.IsGet(http.Request.Method) && !HttpMethods.IsPost(http.Request.Method))
        {
            await Pages.StatusAsync(http, 405, "GET oder POST.");
            return;
        }
        if (!await Pages.ReadBodyAsync(http, Pages.DefaultBodyMegabytes, antiforgery: true)) return;
        var ctx = host.Context(http, who, HostApp.Locales[0], http.Request.Path.Value ?? "", Pages.FormOf(http));
        var defs = host.Registry.SettingDefs;
        var form = Pages.FormOf(http);
        var errors = new List<string>();

        if (form is not null)
        {
            var changes = new Dictionary<string, string?>();
            foreach (var d in defs.Where(d => d.Type != SettingType.File))
            {
                var raw = form[d.Key].ToString();
                var label = ctx.T(d.Label);
                switch (d.Type)
                {
                    case SettingType.Number when raw.Trim().Length == 0:
                        changes[d.Key] = null;
                        break;
                    case SettingType.Number:
                        if (long.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= d.Lo && n <= d.Hi)
                            changes[d.Key] = n.ToString(CultureInfo.InvariantCulture);
                        else errors.Add($"{label}: eine ganze Zahl von {d.Lo} bis {d.Hi}.");
                        break;
                    case SettingType.Choice:
                        if (d.Options.Any(o => o.Value == raw)) changes[d.Key] = raw;
                        else errors.Add($"{label}: keine der Möglichkeiten.");
                        break;
                    case SettingType.Color:
                        if (raw.Length == 0) changes[d.Key] = null;
                        else if (Colour.IsMatch(raw)) changes[d.Key] = raw.ToLowerInvariant();
                        else errors.Add($"{label}: eine Farbe wie #334155.");
                        break;
                    case SettingType.Lines:
                        changes[d.Key] = raw.Replace("\r\n", "\n").Replace('\r', '\n');
                        break;
                    default:
                        changes[d.Key] = raw;
                        break;
                }
            }
            if (errors.Count == 0)
            {
                var note = "";
                foreach (var d in defs.Where(d => d.Type == SettingType.File))
                {
                    var old = host.Settings.Saved(d.Key);
                    if (form.Files.GetFile(d.Key) is { Length: > 0 } upload)
                    {
                        var ext = Path.GetExtension(upload.FileName).ToLowerInvariant();
                        if (!Regex.IsMatch(ext, "^\\.[a-z0-9]{1,8}$")) ext = "";
                        var name = $"uploads/{d.Key}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}{ext}";
                        Directory.CreateDirectory(Path.Combine(host.DataDir, "uploads"));
                        await using (var target = File.Create(Path.Combine(host.DataDir, name)))
                        await using (var source = upload.OpenReadStream())
                            await source.CopyToAsync(target, http.RequestAborted);
                        changes[d.Key] = name;
                        if (await host.Site.LoadImageAsync(name, 600) is null)
                            note = " Hinweis: der Stand-in liest als Bild nur JPEG-Dateien.";
                    }
                    else if (form[d.Key + "__remove"] == "on") changes[d.Key] = null;
                    else continue;
                    if (old is not null && old.StartsWith("uploads/", StringComparison.Ordinal) && host.Files.IsValidName(old))
                        File.Delete(Path.Combine(host.DataDir, old));
                }
                host.Settings.Save(changes);
                Flash.Set(http, "Einstellungen gespeichert." + note, note.Length > 0);
                http.Response.Redirect(Pages.Here(http));
                return;
            }
        }

        var sb = new StringBuilder();
        if (errors.Count > 0)
            sb.Append("<div class=\"host-flash host-error\" role=\"alert\"><ul>").Append(string.Concat(errors.Select(e => "<li>" + Pages.H(e) + "</li>"))).Append("</ul></div>");
        sb.Append("<form method=\"post\" enctype=\"multipart/form-data\">").Append(ctx.Antiforgery);
        foreach (var d in defs)
        {
            if (d.Group is { } group) sb.Append("<h2>").Append(Pages.H(ctx.T(group))).Append("</h2>");
            var value = form is not null && d.Type != SettingType.File ? form[d.Key].ToString() : host.Settings.Get(d.Key);
            var key = Pages.H(d.Key);
            sb.Append("<p><label for=\"s-").Append(key).Append("\"><strong>").Append(Pages.H(ctx.T(d.Label))).Append("</strong></label><br>");
            switch (d.Type)
            {
                case SettingType.Number:
                    sb.Append($"<input type=\"number\" id=\"s-{key}\" name=\"{key}\" min=\"{d.Lo}\" max=\"{d.Hi}\" step=\"1\" value=\"{Pages.H(value)}\">");
                    break;
                case SettingType.Choice:
                    sb.Append($"<select id=\"s-{key}\" name=\"{key}\">");
                    foreach (var o in d.Options)
                        sb.Append("<option value=\"").Append(Pages.H(o.Value)).Append('"').Append(o.Value == value ? " selected" : "").Append('>')
                            .Append(Pages.H(ctx.T(o.Label))).Append("</option>");
                    sb.Append("</select>");
                    break;
                case SettingType.Lines:
                    sb.Append($"<textarea id=\"s-{key}\" name=\"{key}\" rows=\"4\" cols=\"60\">{Pages.H(value)}</textarea>");
                    break;
                case SettingType.Color:
                    sb.Append($"<input type=\"color\" id=\"s-{key}\" name=\"{key}\" value=\"{Pages.H(Colour.IsMatch(value) ? value : "#000000")}\">");
                    break;
                case SettingType.File:
                    if (value.Length > 0)
                        sb.Append("<small>").Append(Pages.H(value)).Append($"</small> <label><input type=\"checkbox\" name=\"{key}__remove\"> entfernen</label><br>");
                    sb.Append($"<input type=\"file\" id=\"s-{key}\" name=\"{key}\" accept=\"image/jpeg\">");
                    break;
                default:
                    sb.Append($"<input type=\"text\" id=\"s-{key}\" name=\"{key}\" size=\"60\" value=\"{Pages.H(value)}\">");
                    break;
            }
            if (d.Help is { } help) sb.Append("<br><small>").Append(Pages.H(ctx.T(help))).Append("</small>");
            sb.Append("</p>");
        }
        sb.Append("<p><button type=\"submit\">Speichern</button></p></form>");
        await Pages.HtmlAsync(http, errors.Count > 0 ? 400 : 200,
            Pages.AdminLayout(http, host, ctx, "_settings", Title(host, ctx), sb.ToString()));
    }

    /// <summary>The label of the plug-in's link to this form, else a plain one.</summary>
    private static string Title(HostState host, IPluginContext ctx) =>
        host.Registry.Sections.SelectMany(s => s.Links).FirstOrDefault(l => l.Page == "_settings") is { } link ? ctx.T(link.Label) : "Einstellungen";
}
