/*
 * Writes a plain PDF 1.4 of A4 pages for DocLayout. Callers give points with y measured downward
 * from the top edge, and PdfPage flips them into PDF's bottom-up space. Text uses the standard
 * Type1 fonts Helvetica (regular, bold, oblique, bold oblique) and Courier, not embedded, in
 * WinAnsiEncoding; Width, Wrap and Fit measure with their AFM widths, so measured text fits as
 * printed. JPEG images are passed through as DCTDecode XObjects, page contents are Flate-compressed,
 * and ToBytes numbers the objects and writes the xref table with their byte offsets.
 */
namespace NorreRo.Plugin.Ablage;

using System.Globalization;
using System.IO.Compression;
using System.Text;

/// <summary>Ein PDF aus A4-Seiten (595 × 842 pt) mit Titel und Autor im Info-Verzeichnis.
/// Schriften: 1 Helvetica, 2 Helvetica-Bold, 3 Helvetica-Oblique, 4 Helvetica-BoldOblique,
/// 5 Courier.</summary>
internal sealed class PdfWriter
{
    internal const double PageWidth = 595, PageHeight = 842;
    private static readonly string[] Fonts =
        ["Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique", "Courier"];

    /// <summary>
    /// Die Zeichen für die WinAnsi-Codes 0x80 bis 0x9F; '?' steht für die fünf unbelegten Codes.
    /// Ab 0xA0 stimmt WinAnsi mit Latin-1 überein.
    /// </summary>
    private const string High = "\u20AC?\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152?\u017D?" +
        "?\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153?\u017E\u0178";

    /// <summary>
    /// AFM widths in 1/1000 em for the WinAnsi codes 32 to 255; the unassigned codes carry 350.
    /// The oblique faces share the upright widths, and Courier is 600 throughout.
    /// </summary>
    private static readonly int[] Regular =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, 350,
        556, 350, 222, 556, 333, 1000, 556, 556, 333, 1000, 667, 333, 1000, 350, 611, 350,
        350, 222, 222, 333, 333, 350, 556, 1000, 333, 1000, 500, 333, 944, 350, 500, 667,
        278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556, 584, 333, 737, 333,
        400, 584, 333, 333, 333, 556, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611,
        667, 667, 667, 667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
        722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
        556, 556, 556, 556, 556, 556, 889, 500, 556, 556, 556, 556, 278, 278, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556, 500, 556, 500
    ];
    private static readonly int[] Bold =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584, 350,
        556, 350, 278, 556, 500, 1000, 556, 556, 333, 1000, 667, 333, 1000, 350, 611, 350,
        350, 278, 278, 500, 500, 350, 556, 1000, 333, 1000, 556, 333, 944, 350, 500, 667,
        278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 556, 584, 333, 737, 333,
        400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 556, 834, 834, 834, 611,
        722, 722, 722, 722, 722, 722, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,
        722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,
        556, 556, 556, 556, 556, 556, 889, 556, 556, 556, 556, 556, 278, 278, 278, 278,
        611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611, 556, 611, 556
    ];

    private readonly List<PdfPage> _pages = [];
    private readonly List<byte[]> _images = [];
    private readonly List<(int W, int H)> _sizes = [];

    public string Title { get; set; } = "";
    public string Author { get; set; } = "";

    /// <summary>Die Seiten in der Reihenfolge, in der sie angelegt wurden.</summary>
    public IReadOnlyList<PdfPage> Pages => _pages;

    /// <summary>Hängt eine leere Seite an.</summary>
    public PdfPage AddPage()
    {
        var page = new PdfPage();
        _pages.Add(page);
        return page;
    }

    /// <summary>Nimmt ein JPEG mit seinen Pixelmaßen auf; die Nummer gilt für PdfPage.Image.</summary>
    public int AddImage(byte[] jpeg, int width, int height)
    {
        _images.Add(jpeg);
        _sizes.Add((width, height));
        return _images.Count;
    }

    /// <summary>Breite des Texts in Punkt.</summary>
    public static double Width(string text, double size, int font)
    {
        var units = 0;
        foreach (var c in text) units += Advance(c, font);
        return units * size / 1000;
    }

    /// <summary>
    /// Wie viele Zeichen vom Anfang in maxWidth passen, bei nichtleerem Text mindestens eines.
    /// </summary>
    public static int Fit(string text, double maxWidth, double size, int font)
    {
        var units = 0;
        for (var n = 0; n < text.Length; n++)
        {
            units += Advance(text[n], font);
            if (n > 0 && units * size / 1000 > maxWidth) return n;
        }
        return text.Length;
    }

    /// <summary>
    /// Bricht an Leerzeichen auf Zeilen von höchstens maxWidth um; ein längeres Wort wird mitten
    /// im Wort gebrochen. Führende Leerzeichen bleiben stehen (Einrückung im Code), leerer Text
    /// ergibt keine Zeile.
    /// </summary>
    public static List<string> Wrap(string text, double maxWidth, double size, int font)
    {
        var lines = new List<string>();
        var line = "";
        for (var i = 0; i < text.Length;)
        {
            // Each piece is a run of spaces plus the word after it, so a wrapped line loses only
            // the spaces at its break.
            var j = i;
            while (j < text.Length && text[j] == ' ') j++;
            while (j < text.Length && text[j] != ' ') j++;
            var piece = text[i..j];
            i = j;
            if (line.TrimEnd().Length > 0 && Width(line + piece, size, font) > maxWidth)
            {
                lines.Add(line.TrimEnd());
                line = piece.TrimStart();
            }
            else
                line += piece;
            while (line.Length > 0 && Width(line, size, font) > maxWidth)
            {
                var cut = Fit(line, maxWidth, size, font);
                lines.Add(line[..cut]);
                line = line[cut..];
            }
        }
        if (line.Length > 0) lines.Add(line);
        return lines;
    }

    /// <summary>
    /// A low surrogate counts zero, so a character outside the BMP becomes a single '?' and is
    /// never split by Fit.
    /// </summary>
    private static int Advance(char c, int font) =>
        char.IsLowSurrogate(c) ? 0 : font == 5 ? 600 : (font is 2 or 4 ? Bold : Regular)[Code(c) - 32];

    /// <summary>WinAnsi-Code eines Zeichens, '?' für alles, was WinAnsi nicht kennt.</summary>
    internal static byte Code(char c) =>
        c is >= ' ' and <= '~' or >= '\u00A0' and <= '\u00FF' ? (byte)c :
        High.IndexOf(c) is var i and >= 0 ? (byte)(0x80 + i) : (byte)'?';

    internal static int FontOf(int font) => font is >= 1 and <= 5 ? font : 1;

    /// <summary>Zahl für den Inhaltsstrom, höchstens drei Nachkommastellen, nie mit Exponent.</summary>
    internal static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    internal static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    /// <summary>Textstring fürs Info-Verzeichnis: ASCII als Literal, sonst UTF-16BE mit BOM.</summary>
    private static string InfoString(string s) =>
        s.All(c => c is >= ' ' and <= '~') ? "(" + Escape(s) + ")"
            : "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";

    /// <summary>
    /// The component count in the JPEG's SOF segment picks the colour space; four components are
    /// taken as Adobe's inverted CMYK.
    /// </summary>
    private static string ColorSpace(byte[] jpeg)
    {
        for (var i = 2; i + 9 < jpeg.Length && jpeg[i] == 0xFF; i += 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]))
        {
            if (jpeg[i + 1] is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return jpeg[i + 9] switch
                {
                    1 => "/DeviceGray",
                    4 => "/DeviceCMYK /Decode [1 0 1 0 1 0 1 0]",
                    _ => "/DeviceRGB",
                };
        }
        return "/DeviceRGB";
    }

    /// <summary>Das fertige PDF.</summary>
    public byte[] ToBytes()
    {
        // Object numbers: 1 catalog, 2 page tree, 3 shared resources, 4 to 8 the fonts F1 to F5,
        // then the images, then each page followed by its content stream, and the info last.
        var firstPage = 9 + _images.Count;
        var info = firstPage + 2 * _pages.Count;
        var pdf = new MemoryStream();
        var offsets = new List<long>();
        void Put(string s) => pdf.Write(Encoding.Latin1.GetBytes(s));
        void Obj(string dict, byte[]? stream = null)
        {
            offsets.Add(pdf.Position);
            Put(offsets.Count + " 0 obj\n" + dict);
            if (stream is not null) { Put("\nstream\n"); pdf.Write(stream); Put("\nendstream"); }
            Put("\nendobj\n");
        }

        Put("%PDF-1.4\n%\u00E2\u00E3\u00CF\u00D3\n");
        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        Obj("<< /Type /Pages /Kids [" + string.Join(" ", _pages.Select((_, i) => firstPage + 2 * i + " 0 R")) +
            "] /Count " + _pages.Count + " >>");
        Obj("<< /Font << " + string.Concat(Fonts.Select((_, i) => $"/F{i + 1} {i + 4} 0 R ")) + ">> /XObject << " +
            string.Concat(_images.Select((_, i) => $"/Im{i + 1} {i + 9} 0 R ")) + ">> >>");
        foreach (var font in Fonts)
            Obj("<< /Type /Font /Subtype /Type1 /BaseFont /" + font + " /Encoding /WinAnsiEncoding >>");
        for (var i = 0; i < _images.Count; i++)
            Obj($"<< /Type /XObject /Subtype /Image /Width {_sizes[i].W} /Height {_sizes[i].H} /ColorSpace " +
                $"{ColorSpace(_images[i])} /BitsPerComponent 8 /Filter /DCTDecode /Length {_images[i].Length} >>", _images[i]);
        for (var i = 0; i < _pages.Count; i++)
        {
            var content = _pages[i].Content();
            Obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PageWidth)} {N(PageHeight)}] /Resources 3 0 R " +
                $"/Contents {firstPage + 2 * i + 1} 0 R >>");
            Obj($"<< /Length {content.Length} /Filter /FlateDecode >>", content);
        }
        Obj("<< " + (Title.Length > 0 ? "/Title " + InfoString(Title) + " " : "") +
            (Author.Length > 0 ? "/Author " + InfoString(Author) + " " : "") + ">>");

        // Every xref entry is exactly 20 bytes, its line ending being a space and a line feed.
        var xref = pdf.Position;
        Put($"xref\n0 {info + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) Put(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        Put($"trailer\n<< /Size {info + 1} /Root 1 0 R /Info {info} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }
}

/// <summary>Eine Seite; alle Maße in Punkt, y von der Oberkante nach unten, bei Text die
/// Grundlinie.</summary>
internal sealed class PdfPage
{
    /// <summary>
    /// Content operators as characters 0 to 255, so Latin-1 turns them back into the WinAnsi bytes
    /// of the text.
    /// </summary>
    private readonly StringBuilder _ops = new();

    internal PdfPage() { }

    private static string Y(double y) => PdfWriter.N(PdfWriter.PageHeight - y);

    private static string Rgb((double R, double G, double B) c) =>
        PdfWriter.N(c.R) + " " + PdfWriter.N(c.G) + " " + PdfWriter.N(c.B);

    /// <summary>Text ab x auf der Grundlinie y, ohne Farbe schwarz.</summary>
    public void Text(double x, double y, string text, double size, int font, (double, double, double)? color = null)
    {
        var bytes = new StringBuilder(text.Length);
        foreach (var c in text)
            if (!char.IsLowSurrogate(c)) bytes.Append((char)PdfWriter.Code(c));
        _ops.Append(Rgb(color ?? (0, 0, 0))).Append(" rg BT /F").Append(PdfWriter.FontOf(font)).Append(' ')
            .Append(PdfWriter.N(size)).Append(" Tf ").Append(PdfWriter.N(x)).Append(' ').Append(Y(y))
            .Append(" Td (").Append(PdfWriter.Escape(bytes.ToString())).Append(") Tj ET\n");
    }

    /// <summary>Text, der bei rightX endet.</summary>
    public void TextRight(double rightX, double y, string text, double size, int font, (double, double, double)? color = null) =>
        Text(rightX - PdfWriter.Width(text, size, font), y, text, size, font, color);

    public void Line(double x1, double y1, double x2, double y2, double width, (double, double, double) color) =>
        _ops.Append(PdfWriter.N(width)).Append(" w ").Append(Rgb(color)).Append(" RG ").Append(PdfWriter.N(x1))
            .Append(' ').Append(Y(y1)).Append(" m ").Append(PdfWriter.N(x2)).Append(' ').Append(Y(y2)).Append(" l S\n");

    /// <summary>Rechteckrahmen mit der linken oberen Ecke bei x, y.</summary>
    public void Frame(double x, double y, double w, double h, double width, (double, double, double) color) =>
        _ops.Append(PdfWriter.N(width)).Append(" w ").Append(Rgb(color)).Append(" RG ").Append(Rect(x, y, w, h)).Append(" re S\n");

    /// <summary>Gefülltes Rechteck mit der linken oberen Ecke bei x, y.</summary>
    public void Box(double x, double y, double w, double h, (double, double, double) color) =>
        _ops.Append(Rgb(color)).Append(" rg ").Append(Rect(x, y, w, h)).Append(" re f\n");

    /// <summary>Ein mit PdfWriter.AddImage aufgenommenes Bild, auf w × h gestreckt.</summary>
    public void Image(int image, double x, double y, double w, double h) =>
        _ops.Append("q ").Append(PdfWriter.N(w)).Append(" 0 0 ").Append(PdfWriter.N(h)).Append(' ').Append(PdfWriter.N(x))
            .Append(' ').Append(Y(y + h)).Append(" cm /Im").Append(image).Append(" Do Q\n");

    private static string Rect(double x, double y, double w, double h) =>
        PdfWriter.N(x) + " " + Y(y + h) + " " + PdfWriter.N(w) + " " + PdfWriter.N(h);

    /// <summary>Der Inhaltsstrom, Flate-komprimiert.</summary>
    internal byte[] Content()
    {
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal))
            z.Write(Encoding.Latin1.GetBytes(_ops.ToString()));
        return packed.ToArray();
    }
}
