/*
 * Builds every address of the filing area as a string, starting from the site's locale prefix for
 * the current language followed by "/ablage". Folder and file pages add a numeric id with
 * AblageText.I, and download, edit and PDF addresses extend the file page address. Search uses the
 * tag when one is given and the text otherwise, escaping whichever it uses.
 */
namespace NorreRo.Plugin.Ablage;

/// <summary>
/// Zentrale Routen-Generierung für Ordner, Dateien und Downloads.
/// Alle URLs werden hier erzeugt — kein String-Gefrickel in Views/Renderern.
/// </summary>
public static class AblageUrls
{
    /// <summary>Basispfad des Plugins.</summary>
    public const string Root = "/ablage";

    /// <summary>Basispfad inklusive Locale-Prefix.</summary>
    public static string Base(IPluginContext ctx)
        => ctx.Site.LocalePrefix(ctx.Locale) + Root;

    /// <summary>URL zur Ordner-Ansicht (Listing).</summary>
    public static string Folder(IPluginContext ctx, long id)
        => Base(ctx) + "/ordner/" + AblageText.I(id);

    /// <summary>URL zur Datei-Detailseite.</summary>
    public static string File(IPluginContext ctx, long id)
        => Base(ctx) + "/datei/" + AblageText.I(id);

    /// <summary>
    /// Download-URL.
    /// <paramref name="version"/> = 0 → aktuelle Version.
    /// <paramref name="inline"/> = true → Parameter inline=1.
    /// </summary>
    public static string Download(IPluginContext ctx, long id, long version = 0, bool inline = false)
    {
        // Collects the query parts in order, so that "?" and "&" are added only when at least one
        // part exists.
        var suffix = new List<string>();
        // A version of zero or below adds no parameter, which means the current version.
        if (version > 0) suffix.Add("v=" + AblageText.I(version));
        if (inline)      suffix.Add("inline=1");
        // For example, id 7, version 3 and inline true give ".../datei/7/download?v=3&inline=1",
        // while the defaults give ".../datei/7/download".
        return File(ctx, id) + "/download" + (suffix.Count > 0 ? "?" + string.Join("&", suffix) : "");
    }

    /// <summary>URL zur Suche.</summary>
    public static string Search(IPluginContext ctx, string q = "", string tag = "")
        => Base(ctx) + "/suche"
           + (tag.Length > 0 ? "?tag=" + Uri.EscapeDataString(tag)
             : q.Length > 0 ? "?q=" + Uri.EscapeDataString(q) : "");

    /// <summary>URL zum Papierkorb.</summary>
    public static string Trash(IPluginContext ctx)
        => Base(ctx) + "/papierkorb";

    /// <summary>URL zum Upload-Formular.</summary>
    public static string Upload(IPluginContext ctx)
        => Base(ctx) + "/hochladen";

    /// <summary>URL zum Bearbeitungsformular einer Datei.</summary>
    public static string Edit(IPluginContext ctx, long id)
        => File(ctx, id) + "/bearbeiten";

    /// <summary>URL zur PDF-Ansicht.</summary>
    public static string Pdf(IPluginContext ctx, long id)
        => File(ctx, id) + "/pdf";
}
