/*
 * Small text helpers shared by every page, handler and operation: HTML escaping, cleaning of
 * single lines, paragraphs and file names, dates and sizes in the viewer's language, the list of
 * accepted file types with their MIME types, icons and content signatures, the comma list of tags
 * and the Content-Disposition header value.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Ablage;

/// <summary>Textbausteine der Ablage: Escaping, Bereinigen, Datum, Größe, Dateitypen.</summary>
public static class AblageText
{
    /// <summary>
    /// The accepted types: extension, MIME type and icon. The order is the one the operations'
    /// description names.
    /// </summary>
    private static readonly (string Ext, string Type, string Icon)[] Types =
    {
        (".pdf", "application/pdf", "ti-file-type-pdf"),
        (".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "ti-file-type-docx"),
        (".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "ti-file-type-xls"),
        (".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation", "ti-file-type-ppt"),
        (".odt", "application/vnd.oasis.opendocument.text", "ti-file-text"),
        (".ods", "application/vnd.oasis.opendocument.spreadsheet", "ti-file-spreadsheet"),
        (".odp", "application/vnd.oasis.opendocument.presentation", "ti-presentation"),
        (".doc", "application/msword", "ti-file-type-doc"),
        (".xls", "application/vnd.ms-excel", "ti-file-type-xls"),
        (".ppt", "application/vnd.ms-powerpoint", "ti-file-type-ppt"),
        (".jpg", "image/jpeg", "ti-photo"),
        (".png", "image/png", "ti-photo"),
        (".webp", "image/webp", "ti-photo"),
        (".gif", "image/gif", "ti-photo"),
        (".txt", "text/plain; charset=utf-8", "ti-file-type-txt"),
        (".csv", "text/csv; charset=utf-8", "ti-file-type-csv"),
        (".md", "text/markdown; charset=utf-8", "ti-markdown"),
        (".zip", "application/zip", "ti-file-type-zip"),
    };

    /// <summary>Für das accept-Attribut eines Datei-Feldes.</summary>
    public static readonly string Accept = string.Join(",", Types.Select(t => t.Ext));

    /// <summary>HTML-escaped, quotes included; line breaks stay as they are.</summary>
    public static string H(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length + 16);
        foreach (var c in s)
            sb.Append(c switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' => "&quot;", '\'' => "&#39;", _ => c.ToString() });
        return sb.ToString();
    }

    public static string I(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>One line: control characters and breaks become spaces, trimmed, at most max characters.</summary>
    public static string Line(string? s, int max)
    {
        var chars = (s ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray();
        return Cut(new string(chars).Trim(), max).TrimEnd();
    }

    /// <summary>Text with line breaks (\n only), other control characters dropped, trimmed, at most max characters.</summary>
    public static string Para(string? s, int max)
    {
        var text = (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        var chars = text.Where(c => c == '\n' || c == '\t' || !char.IsControl(c)).ToArray();
        return Cut(new string(chars).Trim(), max).TrimEnd();
    }

    // Never splits a surrogate pair.
    private static string Cut(string s, int max)
    {
        if (s.Length <= max) return s;
        var n = Math.Max(0, max);
        if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
        return s[..n];
    }

    /// <summary>Whether the viewer reads English; everything else gets German.</summary>
    public static bool En(IPluginContext ctx) => (ctx.Locale ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>A stored UTC time as the server's local time.</summary>
    public static DateTime Local(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.Local);

    /// <summary>Date and time, e.g. "14.06.2026 09:30" or "2026-06-14 09:30"; "–" without a value.</summary>
    public static string Stamp(IPluginContext ctx, DateTime? utc) => utc is { } t
        ? Local(t).ToString(En(ctx) ? "yyyy-MM-dd HH:mm" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : "–";

    /// <summary>The date alone, e.g. "14.06.2026" or "2026-06-14"; "–" without a value.</summary>
    public static string Day(IPluginContext ctx, DateTime? utc) => utc is { } t
        ? Local(t).ToString(En(ctx) ? "yyyy-MM-dd" : "dd.MM.yyyy", CultureInfo.InvariantCulture) : "–";

    /// <summary>A size such as "830 B", "12 KB" or "1,5 MB" (German decimal comma).</summary>
    public static string Size(IPluginContext ctx, long bytes)
    {
        var culture = En(ctx) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("de-DE");
        if (bytes < 1024) return bytes.ToString(culture) + " B";
        if (bytes < 1024 * 1024) return Math.Round(bytes / 1024.0).ToString(culture) + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.#", culture) + " MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.##", culture) + " GB";
    }

    /// <summary>
    /// A file name as it may be stored: the last part of a path, without control characters and
    /// without the characters that file systems refuse, spaces folded, no leading dots, at most
    /// 180 characters.
    /// </summary>
    public static string CleanName(string? name)
    {
        var s = name ?? "";
        var cut = s.LastIndexOfAny(new[] { '/', '\\' });
        if (cut >= 0) s = s[(cut + 1)..];
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (char.IsControl(c) || char.IsWhiteSpace(c)) { if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' '); }
            else if ("<>:\"|?*".IndexOf(c) < 0) sb.Append(c);
        }
        return Cut(sb.ToString().Trim().TrimStart('.').TrimStart(), 180).TrimEnd();
    }

    /// <summary>The lower-case extension with its dot when it is an accepted type, else "".</summary>
    public static string AllowedExt(string? name)
    {
        var ext = Path.GetExtension(name ?? "").ToLowerInvariant();
        return Types.Any(t => t.Ext == ext) ? ext : "";
    }

    public static string TypeOf(string? ext) => Find(ext)?.Type ?? "application/octet-stream";

    /// <summary>The Tabler icon class of a type.</summary>
    public static string Icon(string? ext) => Find(ext)?.Icon ?? "ti-file";

    private static (string Ext, string Type, string Icon)? Find(string? ext)
    {
        var e = (ext ?? "").ToLowerInvariant();
        foreach (var t in Types) if (t.Ext == e) return t;
        return null;
    }

    public static bool IsImage(string? ext) => (ext ?? "").ToLowerInvariant() is ".jpg" or ".png" or ".webp" or ".gif";

    /// <summary>Types the browser shows itself; opening them is a preview, not a download.</summary>
    public static bool Inline(string? ext) => IsImage(ext) || (ext ?? "").ToLowerInvariant() == ".pdf";

    /// <summary>The Content-Disposition value, with an ASCII name and the full name in UTF-8 (RFC 6266).</summary>
    public static string Disposition(bool inline, string name)
    {
        var ascii = new string(name.Select(c => c < 32 || c > 126 || c == '"' || c == '\\' ? '_' : c).ToArray());
        return (inline ? "inline" : "attachment") + "; filename=\"" + ascii + "\"; filename*=UTF-8''" + Uri.EscapeDataString(name);
    }

    /// <summary>
    /// The name with this extension: a known extension is replaced, anything else kept and the
    /// extension added, so "Protokoll 12.03.2026 (v2)" keeps its dots.
    /// </summary>
    public static string WithExt(string name, string ext)
    {
        var old = Path.GetExtension(name);
        var stem = old.Length > 0 && Find(old) is not null ? name[..^old.Length] : name;
        return stem + ext;
    }

    /// <summary>A comma list as single tags: trimmed, blank ones dropped, each once.</summary>
    public static IReadOnlyList<string> SplitTags(string? csv) =>
        (csv ?? "").Split(',').Select(t => Line(t, 60)).Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public static string JoinTags(IEnumerable<string> tags) => string.Join(", ", tags);

    /// <summary>How a member is named in the log and in the author fields.</summary>
    public static string MemberName(IPluginMember m) =>
        Line(m.Name, 120) is { Length: > 0 } n ? n : "#" + I(m.Id);

    /// <summary>Whether the first bytes of a file fit its extension.</summary>
    public static bool LooksLike(string ext, ReadOnlySpan<byte> head)
    {
        static bool Starts(ReadOnlySpan<byte> h, params byte[] sig) => h.StartsWith(sig);
        switch (ext.ToLowerInvariant())
        {
            case ".pdf": return Starts(head, "%PDF"u8.ToArray());
            case ".docx" or ".xlsx" or ".pptx" or ".odt" or ".ods" or ".odp" or ".zip":
                return Starts(head, 0x50, 0x4B, 0x03, 0x04) || Starts(head, 0x50, 0x4B, 0x05, 0x06);
            case ".doc" or ".xls" or ".ppt": return Starts(head, 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1);
            case ".jpg": return Starts(head, 0xFF, 0xD8, 0xFF);
            case ".png": return Starts(head, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A);
            case ".gif": return Starts(head, "GIF87a"u8.ToArray()) || Starts(head, "GIF89a"u8.ToArray());
            case ".webp": return head.Length >= 12 && Starts(head, "RIFF"u8.ToArray()) && head[8..12].SequenceEqual("WEBP"u8);
            case ".txt" or ".csv" or ".md": return IsText(head);
            default: return false;
        }
    }

    // UTF-8 with or without BOM and without NUL; a sequence cut off at the end of the head counts.
    private static bool IsText(ReadOnlySpan<byte> head)
    {
        if (head.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) head = head[3..];
        if (head.IndexOf((byte)0) >= 0) return false;
        var status = System.Text.Unicode.Utf8.ToUtf16(head, new char[head.Length], out _, out _, false, false);
        return status is System.Buffers.OperationStatus.Done or System.Buffers.OperationStatus.NeedMoreData;
    }
}
