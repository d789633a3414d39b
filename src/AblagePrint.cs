/*
 * Produces letterhead PDFs. Declare adds four settings, and LetterheadAsync resolves them with
 * fallbacks to the site's name, origin host and logo. DocumentAsync combines the letterhead with a
 * file's title and facts line, and Document parses the markdown and lays out the blocks. Result
 * wraps the bytes as a download response.
 */
namespace NorreRo.Plugin.Ablage;

/// <summary>
/// Briefbogen der Ablage als PDF. Logo, Briefkopf, Fusszeile und Akzentfarbe kommen aus den
/// Einstellungen, ersatzweise aus den Angaben des Portals.
/// </summary>
public static class AblagePrint
{
    /// <summary>
    /// Setting keys shared by Declare and the reads in LetterheadAsync.
    /// </summary>
    public const string Logo = "pdfLogo";
    public const string Head = "pdfHead";
    public const string Foot = "pdfFoot";
    public const string Color = "pdfColor";

    public static void Declare(ISettingsBuilder s) =>
        s.Add(new SettingSpec(Logo, "ablage.set.pdfLogo", SettingKind.File)
        {
            Group = "ablage.set.groupPdf", Help = "ablage.set.pdfLogoHelp",
        }).Add(new SettingSpec(Head, "ablage.set.pdfHead", SettingKind.Lines)
        {
            AddLabel = "ablage.set.pdfLine", Help = "ablage.set.pdfHeadHelp",
        }).Add(new SettingSpec(Foot, "ablage.set.pdfFoot", SettingKind.Lines)
        {
            AddLabel = "ablage.set.pdfLine", Help = "ablage.set.pdfFootHelp",
        }).Add(new SettingSpec(Color, "ablage.set.pdfColor", SettingKind.Color)
        {
            Default = "#334155", Help = "ablage.set.pdfColorHelp",
        });

    // ====================================================== Briefkopf des Mandanten

    /// <summary>
    /// Briefkopf aus den Einstellungen; fehlen Zeilen, stehen dort Portalname und Host der
    /// Portaladresse.
    /// </summary>
    internal static async Task<Letterhead> LetterheadAsync(IPluginContext ctx, CancellationToken ct)
    {
        var name = ctx.Site.Name ?? "";
        var host = Uri.TryCreate(ctx.Site.Origin, UriKind.Absolute, out var u) ? u.Host : "";
        // Keeps at most seven header lines. If none are set, the name and host are used without
        // empties or duplicates, so a name equal to the host gives one line.
        var head = Lines(ctx.Settings.Get(Head), 7);
        if (head.Count == 0)
            head = new[] { name, host }.Where(x => x.Length > 0).Distinct().ToList();
        // Keeps at most three footer lines. The fallback is one line with the name, plus " · " and
        // the host when the host differs from the name.
        var foot = Lines(ctx.Settings.Get(Foot), 3);
        if (foot.Count == 0) foot = [name + (host.Length > 0 && host != name ? " · " + host : "")];
        var raw = ctx.Settings.Get(Color);
        // Accepts only '#' followed by six hex digits, so "#abc" falls back to the default. This
        // guarantees that Rgb's Substring calls have input.
        var color = raw is { Length: 7 } c && c[0] == '#' && c[1..].All(Uri.IsHexDigit) ? raw : "#334155";

        // Logo: das eigene aus den Einstellungen, sonst das des Portals. Ein nicht ladbares
        // Bild gilt als leer.
        PluginImage? logo = null;
        // Tries the configured logo first, then the site logo. An empty source is skipped, and a
        // load that throws leaves logo null so the next source is tried.
        foreach (var src in new[] { ctx.Settings.Get(Logo), SiteLogo(ctx.Site) })
        {
            if (string.IsNullOrWhiteSpace(src)) continue;
            try { logo = await ctx.Site.LoadImageAsync(src.Trim(), maxWidth: 600, ct); }
            catch { logo = null; }
            if (logo is not null) break;
        }
        return new Letterhead(name, head, foot, Rgb(color), logo);
    }

    private static string SiteLogo(IPluginSite site)
    {
        // Returns an empty string when the LogoUrl member is not available at runtime.
        try { return LogoOf(site); }
        catch (MissingMethodException) { return ""; }
    }

    /// <summary>
    /// NoInlining keeps the LogoUrl access inside its own method, so a MissingMethodException
    /// surfaces when LogoOf is prepared and is caught in SiteLogo.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static string LogoOf(IPluginSite site) => site.LogoUrl ?? "";

    /// <summary>
    /// Drops carriage returns, splits on line feeds, trims each line and removes empty ones, then
    /// keeps the first max lines. "A\r\n\r\n B " gives "A" and "B".
    /// </summary>
    private static List<string> Lines(string? s, int max) =>
        (s ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(max).ToList();

    /// <summary>
    /// Converts each hex pair to 0..1. For "#334155", 0x33 is 51, giving 0.2; 0x41 gives about
    /// 0.255 and 0x55 gives about 0.333.
    /// </summary>
    private static (double r, double g, double b) Rgb(string hex) => (
        Convert.ToInt32(hex.Substring(1, 2), 16) / 255d,
        Convert.ToInt32(hex.Substring(3, 2), 16) / 255d,
        Convert.ToInt32(hex.Substring(5, 2), 16) / 255d);

    /// <summary>Briefbogen dieses Portals fuer den Titel einer Datei.</summary>
    public static async Task<byte[]> DocumentAsync(IPluginContext ctx, FileItem file, string markdown, CancellationToken ct)
    {
        var lh = await LetterheadAsync(ctx, ct);
        // A trailing ".md" is removed in any case, so "Notes.MD" becomes "Notes", while other
        // extensions stay in the title.
        return Document(ctx, lh, file.Shown.EndsWith(AblageDocs.Ext, StringComparison.OrdinalIgnoreCase)
            ? file.Shown[..^AblageDocs.Ext.Length] : file.Shown, markdown, ctx.T("ablage.print.facts", AblageText.Day(ctx, file.Updated), AblageText.I(file.Version)));
    }

    /// <summary>Reiner Satz eines Briefbogens, ohne das Portal dafuer vorauszusetzen.</summary>
    internal static byte[] Document(IPluginContext ctx, Letterhead lh, string title, string markdown, string facts)
    {
        var blocks = AblageMarkdown.Parse(markdown);
        var doc = new DocLayout(ctx, lh, title);
        // Beginnt das Dokument selbst mit einer Ueberschrift der ersten Ebene, gilt die als
        // Titel, sonst kaeme er doppelt.
        var own = blocks.Count > 0 && blocks[0] is MdHeading { Level: 1 };
        if (own) doc.Block(blocks[0]);
        else doc.Title(title);
        // The facts line comes after the title, or after the document's own first heading, and
        // before the remaining blocks.
        doc.Facts(facts);
        foreach (var block in blocks.Skip(own ? 1 : 0)) doc.Block(block);
        return doc.ToBytes();
    }

    /// <summary>
    /// PDF als Download, nicht zwischengespeichert und nicht zu indexieren.
    /// </summary>
    public static PluginResult Result(byte[] pdf, string name) =>
        PluginResult.File(pdf, "application/pdf")
            .WithHeader("Content-Disposition", AblageText.Disposition(true, AblageText.WithExt(StripExt(name), ".pdf")))
            .WithHeader("X-Content-Type-Options", "nosniff")
            .WithHeader("Cache-Control", "private, no-store")
            .WithHeader("X-Robots-Tag", "noindex");

    public static string StripExt(string name)
    {
        var ext = Path.GetExtension(name);
        // Strips the last extension only when the name is more than that extension.
        // "report.tar.gz" gives "report.tar", while ".env" stays as it is.
        return ext.Length > 0 && ext.Length < name.Length ? name[..^ext.Length] : name;
    }

    /// <summary>
    /// Accent holds the colour channels in 0..1, and Logo is null when neither source could be
    /// loaded.
    /// </summary>
    internal sealed record Letterhead(string Name, IReadOnlyList<string> Head, IReadOnlyList<string> Foot,
        (double r, double g, double b) Accent, PluginImage? Logo);
}
