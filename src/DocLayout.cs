/*
 * Lays out parsed document blocks as an A4 PDF through PdfWriter, with y measured downward from
 * the top of the page. The constructor opens the first page with the letterhead. Title, Facts and
 * Block then stack content downward, advancing the shared cursor _y on the current _page. Need
 * switches to a new page with a running header whenever the next piece would pass Bottom. ToBytes
 * must come last: it stamps footers with "page i of n" on every page, which is only possible once
 * the total page count is final.
 */
namespace NorreRo.Plugin.Ablage;

using System.Globalization;
using System.Text;

/// <summary>Ein Dokument auf A4-Hochformat: Briefkopf auf der ersten Seite, Kopfzeile auf den
/// folgenden, Fußzeile mit Seitenzahl auf jeder Seite. Maße in Punkten.</summary>
internal sealed class DocLayout
{
    // Ein Stück einer Zeile: Text in einer Schrift und Farbe, ab X gesetzt.
    private sealed record Piece(string Text, int Font, (double, double, double)? Color, double X);

    /// <summary>
    /// Right minus Left gives Width (539 − 56 = 483); Bottom is the lowest y that body text may
    /// reach, below which the footer rule at 792 begins.
    /// </summary>
    private const double Left = 56, Right = 539, Width = 483, Bottom = 772;
    private static readonly (double, double, double) Black = (0, 0, 0), Grey = (0.40, 0.40, 0.40),
        Light = (0.82, 0.82, 0.82), Shade = (0.95, 0.95, 0.95);

    private readonly IPluginContext _ctx;
    private readonly PdfWriter _pdf;
    private readonly AblagePrint.Letterhead _lh;
    private readonly string _title;
    /// <summary>
    /// The page that receives drawing calls; NewPage replaces it, so any code that captured the old
    /// page can detect a page break by comparing references.
    /// </summary>
    private PdfPage _page;
    /// <summary>
    /// Top edge of the next block on _page; every drawing step adds its height here.
    /// </summary>
    private double _y;

    public DocLayout(IPluginContext ctx, AblagePrint.Letterhead lh, string title)
    {
        _ctx = ctx; _lh = lh; _title = title;
        _pdf = new PdfWriter { Title = title, Author = lh.Name };
        _page = _pdf.AddPage();
        // The letterhead is drawn immediately, so _y starts below its accent rule before any
        // content is added.
        _y = Letterhead();
    }

    /// <summary>Briefkopf: Logo links, auf höchstens 160 × 62 pt verkleinert, rechts daneben
    /// der Kopf, darunter die Akzentlinie. Liefert die Oberkante des ersten Fließtextblocks.</summary>
    private double Letterhead()
    {
        var foot = 40.0;
        if (_lh.Logo is { Width: > 0, Height: > 0 } logo)
        {
            // The logo keeps its aspect ratio; for example, a 400 × 100 logo gives min(0.4, 0.62)
            // = 0.4 and is drawn at 160 × 40, so foot becomes 80.
            var scale = Math.Min(160.0 / logo.Width, 62.0 / logo.Height);
            var height = logo.Height * scale;
            _page.Image(_pdf.AddImage(logo.Jpeg, logo.Width, logo.Height), Left, 40, logo.Width * scale, height);
            foot = 40 + height;
        }
        else
        {
            // Ohne Logo der Name in Fettschrift.
            foreach (var line in PdfWriter.Wrap(_lh.Name, 250, 15, 2))
            {
                _page.Text(Left, foot + 15, line, 15, 2, _lh.Accent);
                foot += 19;
            }
        }

        // The head column runs independently of the logo column: its first entry is bold at 9.5 pt
        // with 12.5 pt steps, and later entries are grey at 8.5 pt with 11 pt steps.
        var top = 40.0;
        for (var i = 0; i < _lh.Head.Count; i++)
        {
            var first = i == 0;
            var size = first ? 9.5 : 8.5;
            foreach (var line in PdfWriter.Wrap(_lh.Head[i], 240, size, first ? 2 : 1))
            {
                _page.TextRight(Right, top + 9, line, size, first ? 2 : 1, first ? Black : (0.35, 0.35, 0.35));
                top += first ? 12.5 : 11.0;
            }
        }
        // The rule sits 10 pt below whichever column reaches lower, so a long head never overlaps
        // the logo or name.
        var rule = Math.Max(foot, top) + 10;
        _page.Line(Left, rule, Right, rule, 1.2, _lh.Accent);
        return rule + 28;
    }

    /// <summary>Neue Seite mit Firmenname links und Titel rechts in der Kopfzeile.</summary>
    private void NewPage()
    {
        _page = _pdf.AddPage();
        _page.Text(Left, 44, _lh.Name, 8.5, 2, (0.35, 0.35, 0.35));
        // Am Seitenrand nur die erste Zeile — kürzen, nicht umbrechen.
        var cut = _title;
        while (cut.Length > 4 && PdfWriter.Width(cut, 8.5, 1) > 260) cut = cut[..^5] + "…";
        // The loop above shortens the title by five characters and adds an ellipsis on each pass,
        // a net loss of four, until it measures at most 260 pt or has four characters left.
        _page.TextRight(Right, 44, cut, 8.5, 1, (0.35, 0.35, 0.35));
        _page.Line(Left, 52, Right, 52, 0.8, _lh.Accent);
        // On follow pages the body starts at 76, below the header rule at 52, rather than below
        // the taller letterhead.
        _y = 76;
    }

    /// <summary>
    /// Only one page break is checked, so a height taller than a whole page still overflows on the
    /// fresh page.
    /// </summary>
    private void Need(double height)
    {
        if (_y + height > Bottom) NewPage();
    }

    /// <summary>Der Titel in Fettschrift.</summary>
    public void Title(string text)
    {
        foreach (var line in PdfWriter.Wrap(text, Width, 19, 2))
        {
            Need(24);
            _page.Text(Left, _y + 18, line, 19, 2);
            _y += 24;
        }
        // A small extra gap after the last title line; an empty title draws nothing and only adds
        // these 2 pt.
        _y += 2;
    }

    public void Facts(string text)
    {
        if (text.Length == 0) return;
        // Space is reserved for the 8.5 pt line, but the cursor advances 22 so the following block
        // starts with a gap.
        Need(16);
        _page.Text(Left, _y + 9, text, 8.5, 1, Grey);
        _y += 22;
    }

    public void Block(MdBlock b)
    {
        // Block types not listed here produce no output and leave _y unchanged.
        switch (b)
        {
            case MdHeading h:
                // Schriftgröße, Abstand davor und Akzentfarbe je Stufe.
                var (size, gap, rule) = h.Level switch
                {
                    1 => (17.0, 14.0, false),
                    2 => (13.5, 12.0, true),
                    3 => (11.5, 9.0, false),
                    _ => (10.5, 7.0, false)
                };
                _y += gap;
                var hl = Layout(h.Runs, Width, size, forceBold: true);
                // Reserves the heading lines plus 30 pt, so a heading is not left alone at the
                // bottom of a page without following text.
                Need(hl.Count * size * 1.3 + 30);
                Draw(hl, Left, size, size * 1.3, rule ? _lh.Accent : null);
                // Levels 1 and 2 get a thin grey underline; level 2 is additionally drawn in the
                // accent colour through the rule flag.
                if (h.Level <= 2) { _page.Line(Left, _y + 2, Right, _y + 2, 0.5, Light); _y += 8; }
                else _y += 3;
                break;

            case MdPara p:
                Draw(Layout(p.Runs, Width, 10.5), Left, 10.5, 14.5);
                _y += 6;
                break;

            case MdItem it:
            {
                // Each nesting level indents 16 pt; numbered items show "n.", checkbox items show
                // no text mark, and other items alternate bullet and dash by level parity.
                var indent = it.Level * 16;
                var mark = it.Number > 0 ? AblageText.I(it.Number) + "." :
                    it.Check is not null ? "" : it.Level % 2 == 0 ? "•" : "–";
                // The text column starts after the mark: a fixed 16 pt for checkboxes, otherwise
                // the measured mark plus 6 pt but at least 14 pt.
                var markW = it.Check is not null ? 16 : Math.Max(14, PdfWriter.Width(mark, 10.5, 1) + 6);
                var lines = Layout(it.Runs, Width - indent - markW, 10.5);
                Need(14.5);
                // Check is null for plain items; when set, a 9 pt square is drawn and a true value
                // adds a tick made of two line segments.
                if (it.Check is { } done)
                {
                    _page.Frame(Left + indent, _y + 2.5, 9, 9, 0.8, Black);
                    if (done)
                    {
                        _page.Line(Left + indent + 1.8, _y + 7.0, Left + indent + 3.8, _y + 9.6, 1.2, Black);
                        _page.Line(Left + indent + 3.8, _y + 9.6, Left + indent + 7.6, _y + 3.8, 1.2, Black);
                    }
                }
                else
                    _page.Text(Left + indent, _y + 11, mark, 10.5, 1);
                Draw(lines, Left + indent + markW, 10.5, 14.5);
                _y += 2;
                break;
            }

            case MdQuote q:
            {
                // Top and start page are captured before drawing so the accent bar can span
                // exactly the quote's lines.
                var top = _y;
                var start = _page;
                Draw(Layout(q.Runs, 467, 10.5), 70, 10.5, 14.5, (0.3, 0.3, 0.3));
                // The bar is only drawn when the quote stayed on its starting page; a quote broken
                // across pages gets no bar.
                if (ReferenceEquals(_page, start)) _page.Line(59, top + 1, 59, _y + 2, 2.2, _lh.Accent);
                _y += 8;
                break;
            }

            case MdCode c:
            {
                // Empty source lines become a single space so they still occupy a line, and long
                // lines wrap at the width minus 20 pt for the box padding.
                var lines = c.Text.Split('\n').SelectMany(l => PdfWriter.Wrap(l.Length == 0 ? " " : l, Width - 20, 8.8, 5)).ToList();
                _y += 2;
                for (var i = 0; i < lines.Count;)
                {
                    // 23.5 is one 11.5 pt line plus 12 pt of box padding, so each chunk holds at
                    // least one line.
                    Need(23.5);
                    // For example, at _y = 700, (772 − 700 − 12) / 11.5 = 5.2, so five lines go
                    // into this page's shaded box and the rest continue in a new box.
                    var fits = Math.Max(1, (int)((Bottom - _y - 12) / 11.5));
                    var chunk = lines.Skip(i).Take(fits).ToList();
                    _page.Box(Left, _y, Width, chunk.Count * 11.5 + 12, Shade);
                    var ty = _y + 6 + 8.8;
                    foreach (var l in chunk) { _page.Text(Left + 10, ty, l, 8.8, 5); ty += 11.5; }
                    _y += chunk.Count * 11.5 + 12;
                    i += chunk.Count;
                }
                _y += 8;
                break;
            }

            case MdRule:
                // Need is checked after the leading gap, so on a page break the rule is drawn at
                // the top of the new page.
                _y += 6; Need(12);
                _page.Line(Left, _y + 4, Right, _y + 4, 0.6, Light);
                _y += 14;
                break;

            case MdTable t:
                Table(t);
                break;
        }
    }

    private void Table(MdTable t)
    {
        var cols = t.Head.Count;
        // A table without header cells is skipped completely, rows included.
        if (cols == 0) return;

        // Breiten nach dem längsten Eintrag, auf die Normalbreite skaliert.
        var raw = Enumerable.Range(0, cols).Select(c => Math.Clamp(Math.Max(
            AblageMarkdown.Plain(t.Head[c]).Length,
            t.Rows.Select(r => AblageMarkdown.Plain(r[c]).Length).DefaultIfEmpty(0).Max()), 4, 60)).ToArray();
        var sum = raw.Sum();
        // For example, raw lengths 4 and 60 give 30.2 and 452.8; the first is raised to 48.3, the
        // sum becomes 501.1, and rescaling by 483/501.1 yields about 46.6 and 436.4.
        var widths = raw.Select(w => Math.Max(48.3, Width * w / sum)).ToArray();
        var scale = Width / widths.Sum();
        for (var c = 0; c < cols; c++) widths[c] *= scale;

        // Höhe der Kopfzeile — nur eine niedrige wird auf Folgeseiten wiederholt.
        var headHeight = Math.Max(1, Enumerable.Range(0, cols).Max(c => Layout(t.Head[c], widths[c] - 8, 9, true).Count));
        // With 12 pt lines and 7 pt padding, a header of up to 18 lines (223 pt) is repeated; 19
        // lines (235 pt) is not.
        bool repeatHead = headHeight * 12 + 7 < 232;

        _y += 2;
        Need(38);
        RowOut(t.Head, head: true);
        foreach (var row in t.Rows) RowOut(row, head: false);
        _y += 10;

        void RowOut(IReadOnlyList<IReadOnlyList<MdRun>> cells, bool head)
        {
            // Cells are laid out 8 pt narrower than their column, leaving 4 pt padding on each
            // side; header cells are forced bold.
            var layouts = cells.Select((cell, c) => Layout(cell, widths[c] - 8, 9, forceBold: head)).ToList();
            var rows = Math.Max(1, layouts.Max(l => l.Count));
            // Eine Zeile, die nicht mehr hineinpasst, aber auf eine halbe Seite, geht geschlossen
            // auf die nächste Seite.
            if (!head && _y + rows * 12 + 7 > Bottom && rows * 12 + 7 <= 464) SpillTable();
            var done = 0;
            while (done < rows)
            {
                var fits = (int)((Bottom - _y - 7) / 12);
                // When not even one line fits, the page is changed and the loop retries without
                // drawing anything.
                if (fits < 1) { if (head) NewPage(); else SpillTable(); continue; }
                var take = Math.Min(fits, rows - done);
                var band = take * 12 + 7;
                if (head) _page.Box(Left, _y, Width, band, Shade);
                var x = Left;
                for (var c = 0; c < cols; c++)
                {
                    // Each cell draws from the same top, so _y is reset after every column and
                    // only advanced once by the band height.
                    var top = _y;
                    _y += 2;
                    DrawAt(layouts[c].Skip(done).Take(take).ToList(), x + 4, 9, 12);
                    _y = top;
                    x += widths[c];
                }
                _y += band;
                _page.Line(Left, _y, Right, _y, 0.4, Light);
                done += take;
                // A row that continues on another page resumes at line done, so each page shows
                // the next slice of every cell.
                if (done < rows) { if (head) NewPage(); else SpillTable(); }
            }
        }

        // Seitenwechsel innerhalb einer Tabelle — die Kopfzeile auf der neuen Seite wiederholt.
        void SpillTable()
        {
            NewPage();
            // This recursive RowOut uses the same widths, so the repeated header lines up with the
            // body columns.
            if (repeatHead) RowOut(t.Head, true);
        }
    }

    /// <summary>Schriftart je Stilschalter-Kombination — 1 Normal, 2 Fett, 3 Kursiv, 4 Fett-kursiv,
    /// 5 Monospace.</summary>
    private static int FontOf(MdStyle s, bool forceBold) =>
        s.HasFlag(MdStyle.Code) ? 5 :
        (s.HasFlag(MdStyle.Bold) || forceBold ? (s.HasFlag(MdStyle.Italic) ? 4 : 2) : s.HasFlag(MdStyle.Italic) ? 3 : 1);

    // ---------- Zeilenumbruch nach Lauf-Style ----------

    /// <summary>Die Läufe in Wörter zerlegen und auf Zeilen der Breite max verteilen; Links in
    /// Akzentfarbe, eine abweichende http-Adresse in Klammern dahinter.</summary>
    private List<List<Piece>> Layout(IReadOnlyList<MdRun> runs, double max, double size, bool forceBold = false)
    {
        // Space records whether whitespace came before a word, and Break forces a new line for a
        // newline character.
        var tokens = new List<(string Text, int Font, (double, double, double)? Color, bool Space, bool Break)>();
        // The flag carries across runs, so a trailing space in one run separates it from the first
        // word of the next run.
        var space = false;
        foreach (var run in runs)
        {
            var font = FontOf(run.Style, forceBold);
            var color = run.Href is not null ? _lh.Accent : (((double, double, double)?)null);
            var word = new StringBuilder();
            void Emit()
            {
                if (word.Length == 0) return;
                tokens.Add((word.ToString(), font, color, space, false));
                word.Clear(); space = false;
            }
            foreach (var ch in run.Text)
            {
                if (ch == ' ') { Emit(); space = true; }
                else if (ch == '\n') { Emit(); tokens.Add(("", font, color, false, true)); space = false; }
                else word.Append(ch);
            }
            Emit();
            // The link target is only appended for http addresses whose text differs from the
            // address, and it is always drawn in regular grey.
            if (run.Href is { } href && href.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                && run.Text.Trim() != href)
            {
                tokens.Add(("(" + href + ")", 1, Grey, true, false));
                space = false;
            }
        }

        var lines = new List<List<Piece>> { new() };
        double x = 0;
        foreach (var (text, font, color, sp, brk) in tokens)
        {
            if (brk) { lines.Add(new()); x = 0; continue; }
            double w = PdfWriter.Width(text, size, font);
            double gap = sp && x > 0 ? PdfWriter.Width(" ", size, font) : 0;
            // A word never starts a new line if it is already the first on its line, so a line
            // cannot begin empty because of an oversize word.
            if (x > 0 && x + gap + w > max) { lines.Add(new()); x = 0; gap = 0; }
            var rest = text;
            // Ein Wort breiter als die Zeile — brechen, nicht überlaufen.
            if (w > max)
            {
                // Fit gives the number of leading characters that fit the remaining width; each
                // fitting slice closes a line until the rest fits.
                var cut = PdfWriter.Fit(rest, max - x, size, font);
                while (cut < rest.Length)
                {
                    lines[^1].Add(new(rest[..cut], font, color, x));
                    lines.Add(new());
                    x = 0; gap = 0;
                    rest = rest[cut..];
                    cut = PdfWriter.Fit(rest, max - x, size, font);
                }
            }
            // Zusammenhängender Text gleicher Schrift und Farbe zu einem Stück.
            var last = lines[^1].Count > 0 ? lines[^1][^1] : null;
            // A word is merged into the previous piece only when font, colour and spacing match;
            // after a wrap, gap is zero while sp may be true, so a new piece starts.
            if (last is not null && last.Font == font && last.Color == color &&
                gap == (sp ? PdfWriter.Width(" ", size, font) : 0))
                lines[^1][^1] = last with { Text = last.Text + (gap > 0 ? " " : "") + rest };
            else
                lines[^1].Add(new(rest, font, color, x + gap));
            x += gap + PdfWriter.Width(rest, size, font);
        }
        // A trailing empty line left by a final newline is dropped, but empty input still returns
        // one empty line, which takes up one line of height when drawn.
        if (lines.Count > 1 && lines[^1].Count == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>Die Zeilen setzen, bei Bedarf auf einer neuen Seite.</summary>
    private void Draw(List<List<Piece>> lines, double x, double size, double line, (double, double, double)? color = null)
    {
        foreach (var l in lines)
        {
            // The page check runs per line, so paragraphs split between lines and never inside
            // one.
            Need(line);
            foreach (var p in l) _page.Text(x + p.X, _y + size, p.Text, size, p.Font, p.Color ?? color);
            _y += line;
        }
    }

    /// <summary>Zeilen ohne Seitenwechsel setzen — für die Zellen einer Tabelle.</summary>
    private void DrawAt(List<List<Piece>> lines, double x, double size, double line)
    {
        // Callers must have reserved the space themselves, as RowOut does with fits.
        foreach (var l in lines)
        {
            foreach (var p in l) _page.Text(x + p.X, _y + size, p.Text, size, p.Font, p.Color);
            _y += line;
        }
    }

    public byte[] ToBytes()
    {
        var pages = _pdf.Pages;
        // Der Stand steht mit auf jeder Seite.
        var generated = _ctx.T("ablage.print.asOf", AblageText.Day(_ctx, DateTime.UtcNow));
        for (var i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            p.Line(Left, 792, Right, 792, 0.4, Light);
            var foot = 804.0;
            // Footer lines are wrapped to 393 pt so they stay clear of the right-aligned page
            // number, and at most three wrapped lines are printed.
            foreach (var line in _lh.Foot.SelectMany(f => PdfWriter.Wrap(f, 393, 7.5, 1)).Take(3))
            { p.Text(Left, foot, line, 7.5, 1, Grey); foot += 10; }
            p.TextRight(Right, 804, _ctx.T("ablage.print.page", (i + 1).ToString(CultureInfo.InvariantCulture),
                pages.Count.ToString(CultureInfo.InvariantCulture)), 7.5, 1, Grey);
            p.TextRight(Right, 814, generated, 7.5, 1, Grey);
        }
        return _pdf.ToBytes();
    }
}
