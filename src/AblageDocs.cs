/*
 * Keeps documents as Markdown files where every save becomes a version, reading any version back
 * as normalized text and writing new ones through AblageActions.UploadAsync. SaveAsync normalizes
 * the wording, compares it with the latest version to skip unchanged saves, then re-reads the file
 * record and refuses when the caller's base version is no longer current. CreateAsync derives the
 * file name from the title and stores a differing title beside it. StorePdfAsync renders the
 * latest version into a PDF file, TemplatesAsync collects documents from readable template
 * folders, and Fill replaces double-brace placeholders using LongDate's month tables.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Ablage;

/// <summary>
/// Ablage-Office – <b>documents</b>. A document is simply a <b>Markdown file in the folder</b>
/// (<c>.md</c>). Every save is a new version with the name of its creator. Saving the same
/// wording again creates no version, which is why there are no "no changes" versions.
/// </summary>
public static class AblageDocs
{
    public const string Ext = ".md";
    /// <summary>Largest document, in characters.</summary>
    public const int MaxTextChars = 200_000;

    /// <summary>
    /// The extension comparison ignores case, so a file ending in ".MD" also counts as a document.
    /// </summary>
    public static bool IsDoc(FileItem f) => string.Equals(f.Ext, Ext, StringComparison.OrdinalIgnoreCase);

    /// <summary>Wording of an own version, or the last one. No version with this number: null.</summary>
    public static async Task<string?> ReadTextAsync(IPluginContext ctx, AblageStore store, FileItem f,
        long version = 0, CancellationToken ct = default)
    {
        // A version of zero or less means the file's current version. The method returns null when
        // the store has no such version or its storage name fails the name check.
        var v = await store.VersionAsync(f.Id, version > 0 ? version : f.Version, ct);
        if (v is null || !ctx.Files.IsValidName(v.Store)) return null;
        await using var s = await ctx.Files.OpenAsync(v.Store, ct);
        if (s is null) return null;
        var buf = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int n;
        // The cap is checked before each write, so the buffer can pass 800,000 bytes by at most
        // one chunk. For example, 48 full chunks make 786,432 bytes, the 49th brings it to
        // 802,816, and the loop then stops.
        while ((n = await s.ReadAsync(chunk, ct)) > 0 && buf.Length < 800_000)
        {
            buf.Write(chunk, 0, n);
        }
        // GetBuffer can return an array longer than the data, so the length bounds the decode.
        // With throwOnInvalidBytes false, invalid byte sequences become replacement characters
        // instead of throwing.
        var text = new UTF8Encoding(false, false).GetString(buf.GetBuffer(), 0, (int)buf.Length);
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..]; // drop BOM
        }
        // Normalizing here gives the same line endings that SaveAsync applies to incoming text, so
        // its equality check compares like with like.
        return Normalize(text);
    }

    /// <summary>\r\n and \r → \n, NUL characters removed.</summary>
    public static string Normalize(string? text) => (text ?? "")
        .Replace("\r\n", "\n").Replace('\r', '\n').Replace("\0", "");

    /// <summary>
    /// Changed is true only when a new version was written. Error is null both on success and when
    /// the save was skipped as unchanged.
    /// </summary>
    public sealed record SaveResult(FileItem File, bool Changed, string? Error);

    /// <summary>Saves the wording as a new version. Identical as last: quietly unchanged,
    /// no version. If <paramref name="baseVersion"/> no longer matches the present (someone
    /// else saved in the meantime) nothing is lost.</summary>
    public static async Task<SaveResult> SaveAsync(IPluginContext ctx, AblageStore store,
        Actor who, FileItem file, string? text, long baseVersion, string? note,
        CancellationToken ct = default)
    {
        // Normalizing comes first so the length limit and the equality check see the stored form.
        // For example, "a\r\nb" becomes "a\nb" and matches a stored "a\nb", so no version is made.
        text = Normalize(text);
        if (text.Length > MaxTextChars)
        {
            return new SaveResult(file, false, ctx.T("ablage.err.docTooLong",
                AblageText.I(MaxTextChars)));
        }
        if (!IsDoc(file))
        {
            return new SaveResult(file, false, ctx.T("ablage.err.notDoc"));
        }
        if (file.IsTrashed)
        {
            return new SaveResult(file, false, ctx.T("ablage.err.noFile"));
        }
        // If the latest version cannot be read (null), the text is treated as changed and a write
        // is attempted.
        var before = await ReadTextAsync(ctx, store, file, 0, ct);
        // Compared in its stored form, so saving empty text over an empty document changes nothing.
        if (before is not null && before == StoredForm(text))
        {
            return new SaveResult(file, false, null); // unchanged
        }
        // The record is loaded again because the passed item may be stale. A file trashed
        // meanwhile gives the noFile error.
        var current = await store.FileAsync(file.Id, ct);
        if (current is null || current.IsTrashed)
        {
            return new SaveResult(file, false, ctx.T("ablage.err.noFile"));
        }
        // A baseVersion of 0 skips the conflict check. With base 3 while the record is at 4,
        // nothing is written and the current record is returned with its version and last editor's
        // name.
        if (baseVersion > 0 && baseVersion != current.Version)
        {
            return new SaveResult(current, false, ctx.T("ablage.err.docChanged",
                AblageText.I(current.Version), current.UpdatedName));
        }
        // Passing current as the target appends a version to the existing file under the same folder
        // and name.
        var up = await WriteAsync(ctx, store, who, current.FolderId, current.Name, text,
            current, note, ct);
        return new SaveResult(up.File ?? current, up.Error is null, up.Error);
    }

    /// <summary>File name of a document from its title: the title, cleaned, + ".md".</summary>
    public static string NameFor(IPluginContext ctx, string? title)
    {
        // The title is cut to 120 characters, slashes become hyphens and trailing dots are
        // dropped.
        var raw = AblageText.CleanName(AblageText.Line(title, 120).Replace('/', '-').Replace('\\', '-')).TrimEnd('.');
        // A title such as "Notes.md" becomes "Notes", so the name does not end in ".md.md".
        if (raw.EndsWith(Ext, StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[..^Ext.Length].TrimEnd('.');
        }
        if (raw.Length == 0)
        {
            raw = ctx.T("ablage.doc.defaultName");
        }
        return AblageText.CleanName(raw + Ext);
    }

    /// <summary>Creates a document. Errors if the file name already exists in the folder.</summary>
    public static async Task<(FileItem? File, string? Error)> CreateAsync(IPluginContext ctx,
        AblageStore store, Actor who, long folderId, string? title, string? text,
        CancellationToken ct = default)
    {
        title = AblageText.Line(title, 120);
        if (title.Length == 0)
        {
            return (null, ctx.T("ablage.err.nameMissing"));
        }
        var name = NameFor(ctx, title);
        // baseName is compared with the title below to decide whether the title must be stored
        // separately.
        var baseName = name[..^Ext.Length];
        // An existing name in the folder is refused rather than receiving a new version.
        if (await store.FileByNameAsync(folderId, name, ct) is not null)
        {
            return (null, ctx.T("ablage.err.docExists", name));
        }
        text = Normalize(text);
        // Whitespace-only text counts as empty.
        if (text.Trim().Length == 0)
        {
            text = "# " + title + "\n\n"; // a heading, not an empty page
        }
        if (text.Length > MaxTextChars)
        {
            return (null, ctx.T("ablage.err.docTooLong", AblageText.I(MaxTextChars)));
        }
        // With no target file, the upload creates a new file with an empty note, logged under the
        // "doc.create" action.
        var r = await WriteAsync(ctx, store, who, folderId, name, text, null, "", ct, "doc.create");
        if (r.Error is not null || r.File is null)
        {
            return (null, r.Error ?? ctx.T("ablage.err.noFile"));
        }
        // Title that differs from the file name (an umlaut, a comma): the file name stays,
        // the title is stored alongside it.
        if (title != baseName)
        {
            // After the title is stored, the record is re-read so the returned item carries it.
            await store.Files.UpdateAsync(r.File.Id, new Dictionary<string, object?> { ["title"] = title }, ct);
            var f = await store.FileAsync(r.File.Id, ct);
            return (f, null);
        }
        return (r.File, null);
    }

    /// <summary>Empty text is stored as a single newline, so the stored file never has zero bytes.</summary>
    private static string StoredForm(string? text) => string.IsNullOrEmpty(text) ? "\n" : text;

    private static async Task<AblageActions.UploadResult> WriteAsync(IPluginContext ctx, AblageStore store, Actor who,
        long folderId, string name, string? text, FileItem? into, string? note,
        CancellationToken ct, string createdAction = "upload")
    {
        var bytes = Encoding.UTF8.GetBytes(StoredForm(text));
        using var s = new MemoryStream(bytes, false);
        return await AblageActions.UploadAsync(ctx, store, who, folderId, name, s, into,
            AblageText.Line(note, 200), long.MaxValue, ct, createdAction);
    }

    /// <summary>Stores the PDF rendering as a file in the folder.</summary>
    public static async Task<AblageActions.UploadResult> StorePdfAsync(IPluginContext ctx, AblageStore store,
        Actor who, FileItem doc, CancellationToken ct = default)
    {
        // The PDF is always built from the latest version, and the note records that version's
        // number.
        var text = await ReadTextAsync(ctx, store, doc, 0, ct);
        if (text is null)
        {
            return new AblageActions.UploadResult(null, false, ctx.T("ablage.err.noVersion"));
        }
        var pdf = await AblagePrint.DocumentAsync(ctx, doc, text, ct);
        using var s = new MemoryStream(pdf, false);
        // The PDF takes the document's name without its extension, plus ".pdf", in the same
        // folder.
        var name = AblagePrint.StripExt(doc.Name) + ".pdf";
        return await AblageActions.UploadAsync(ctx, store, who, doc.FolderId, name, s, null,
            ctx.T("ablage.note.fromDoc", AblageText.I(doc.Version)), long.MaxValue, ct, "doc.pdf");
    }

    /// <summary>Documents that serve as a template here: inside a folder with the Templates
    /// mark that the viewer may read.</summary>
    public static async Task<IReadOnlyList<FileItem>> TemplatesAsync(AblageStore store,
        FolderTree tree, Viewer v, CancellationToken ct = default)
    {
        var list = new List<FileItem>();
        // A folder contributes only if it has the Templates mark, is not gone and the viewer's
        // read access is Allowed. Only its .md files are added.
        foreach (var f in tree.All.Where(f => f.Templates && !tree.IsGone(f.Id)
                     && AblageRights.CanRead(tree, v, f.Id) == Access.Allowed))
        {
            list.AddRange((await store.FilesInAsync(f.Id, ct)).Where(IsDoc));
        }
        return list;
    }

    /// <summary>Fills the placeholders of a template: {{date}} / {{datum}} (the day written
    /// out, e.g. "14. Juni 2026" or "14 June 2026"), {{year}} / {{jahr}}, {{time}} / {{uhrzeit}}
    /// (HH:mm, local time), {{title}} / {{titel}}, {{author}} / {{name}}, {{site}} / {{seite}}.</summary>
    public static string Fill(IPluginContext ctx, string template, string title, string author,
        DateTime? nowUtc = null)
    {
        var local = AblageText.Local(nowUtc ?? DateTime.UtcNow);
        var datum = LongDate(ctx, local);
        // Keys are case-insensitive, so {{Date}} and {{DATE}} both match.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["datum"] = datum, ["date"] = datum,
            ["titel"] = title, ["title"] = title,
            ["jahr"] = local.Year.ToString(CultureInfo.InvariantCulture),
            ["year"] = local.Year.ToString(CultureInfo.InvariantCulture),
            ["uhrzeit"] = local.ToString("HH:mm", CultureInfo.InvariantCulture),
            ["time"] = local.ToString("HH:mm", CultureInfo.InvariantCulture),
            ["name"] = author, ["author"] = author,
            ["seite"] = ctx.Site.Name ?? "", ["site"] = ctx.Site.Name ?? ""
        };
        // Spaces inside the braces are allowed, and names are letters only. "{{ Titel }}" becomes
        // the title, while an unknown name such as "{{foo}}" stays as written. A null template
        // yields an empty string.
        return Regex.Replace(template ?? "", @"\{\{\s*([A-Za-z]+)\s*\}\}", m =>
            values.TryGetValue(m.Groups[1].Value, out var val) ? val : m.Value);
    }

    /// <summary>The day written out: "14. Juni 2026" in German, "14 June 2026" in English.</summary>
    public static string LongDate(IPluginContext ctx, DateTime local)
    {
        var day = local.Day.ToString(CultureInfo.InvariantCulture);
        var year = local.Year.ToString(CultureInfo.InvariantCulture);
        if (!AblageText.En(ctx))
        {
            // Month runs from 1 to 12, so it indexes 0 to 11. For June 14, 2026 the German form is
            // "14. Juni 2026" and the English form, below, is "14 June 2026".
            return day + ". " + MonthsDe[local.Month - 1] + " " + year;
        }
        return day + " " + MonthsEn[local.Month - 1] + " " + year;
    }

    /// <summary>
    /// Both month tables must keep twelve entries in calendar order, because LongDate indexes them
    /// by month minus one.
    /// </summary>
    private static readonly string[] MonthsDe =
    {
        "Januar", "Februar", "März", "April", "Mai", "Juni",
        "Juli", "August", "September", "Oktober", "November", "Dezember"
    };

    private static readonly string[] MonthsEn =
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    };
}
