/*
 * Declares the filing module's four tables and answers every read query against them. Declare
 * registers the schema on a builder, and the table properties fetch the matching tables from the
 * injected IPluginData. Each query builds a DataQuery, runs it on one table and converts the rows
 * to records with the static *Of methods. Some queries then filter or sort further in memory. A
 * non-null "deleted" timestamp marks a file as trashed, and most listings filter on it being null.
 * Callers pass the folder ids the result may come from, and an empty id set returns an empty list
 * before any query runs.
 */
namespace NorreRo.Plugin.Ablage;

public sealed class AblageStore
{
    /// <summary>
    /// The same constants name the tables in Declare and in the table properties, so the schema and
    /// the queries always address the same tables.
    /// </summary>
    public const string TFolders = "folders";
    public const string TFiles = "files";
    public const string TVersions = "versions";
    public const string TActivity = "activity";

    /// <summary>
    /// Every table property asks this object for its table on each access; the store keeps no other
    /// state.
    /// </summary>
    private readonly IPluginData _data;

    public AblageStore(IPluginData data) => _data = data;

    // ------------------------------------------------------ Schema

    public IDataTable Folders => _data.Table(TFolders);
    public IDataTable Files => _data.Table(TFiles);
    public IDataTable Versions => _data.Table(TVersions);
    /// <summary>
    /// The activity table is exposed under the name Log.
    /// </summary>
    public IDataTable Log => _data.Table(TActivity);

    /// <summary>
    /// Only registers the table layout and runs no queries. Apart from the unique (file_id,
    /// version) index, the only integrity rules are notNull and default values.
    /// </summary>
    public static void Declare(IDataBuilder b)
    {
        // The rights columns stay nullable on purpose, because null has its own meaning there.
        // "templates" is stored as an int, and FolderOf treats only the value 1 as true.
        b.Table(TFolders, t => t
            .Int("parent_id", notNull: true, defaultValue: "0")
            .Text("name", notNull: true, defaultValue: "")
            .Text("description")
            .Int("sort", defaultValue: "0")
            // null = übernehmen. Wer mit kann, vererbt.
            .Text("read_mode")
            .Text("read_roles")
            .Text("write_mode")
            .Text("write_roles")
            .Timestamp("created")
            .Text("created_by")
            .Text("created_name")
            .Timestamp("updated")
            .Timestamp("deleted") // eigener Lebenszyklus
            .Text("deleted_by")
            .Text("deleted_name")
            .Int("templates", defaultValue: "0")
            .Index("parent_id"));

        // "deleted" is indexed because nearly every file query filters on whether it is null.
        b.Table(TFiles, t => t
            .Int("folder_id", notNull: true, defaultValue: "0")
            .Text("name", notNull: true, defaultValue: "") // Dateiname, ohne Ordnerpfad
            .Text("title")
            .Text("description")
            .Text("tags")
            .Text("ext")
            .Text("type")
            .Int("size")
            .Text("sha256")
            .Int("version") // aktuelle Version; 0 = noch keine Datei
            .Int("last_version") // Höchstwert je gesehen
            .Int("downloads")
            .Timestamp("created")
            .Text("created_by")
            .Text("created_name")
            .Timestamp("updated")
            .Text("updated_by")
            .Text("updated_name")
            .Timestamp("deleted")
            .Text("deleted_by")
            .Text("deleted_name")
            .Index("folder_id")
            .Index("deleted"));

        // The unique index makes (file_id, version) a key, so VersionAsync can find at most one
        // row.
        b.Table(TVersions, t => t
            .Int("file_id", notNull: true, defaultValue: "0")
            .Int("version", notNull: true, defaultValue: "0")
            .Text("store") // Dateiname im UploadStore
            .Text("original") // Dateiname, wie hochgeladen
            .Text("ext")
            .Text("type")
            .Int("size")
            .Text("sha256")
            .Text("note")
            .Timestamp("created")
            .Text("created_by")
            .Text("created_name")
            .UniqueIndex("file_id", "version"));

        // The indexes match the queries below: "at" for ordering, (kind, item_id) for
        // ActivityAsync and "by" for ActivityByAsync.
        b.Table(TActivity, t => t
            .Timestamp("at")
            .Text("by")
            .Text("by_name")
            .Text("action")
            .Text("kind")
            .Int("item_id")
            .Text("item_name")
            .Text("detail")
            .Index("at")
            .Index("kind", "item_id")
            .Index("by"));
    }

    // ------------------------------------------------------ Zeilen → Daten

    public static Folder FolderOf(DataRow r) => new(r.Id, r.Int("parent_id"),
        r.Text("name"), r.Text("description"), r.Int("sort"),
        AblageRights.CleanRead(r.Text("read_mode")), r.Text("read_roles"),
        AblageRights.CleanWrite(r.Text("write_mode")), r.Text("write_roles"),
        r.Timestamp("created"), r.Text("created_by"), r.Text("created_name"),
        r.Timestamp("updated"), r.Timestamp("deleted"), r.Text("deleted_by"), r.Text("deleted_name"),
        Templates: r.Int("templates") == 1);

    /// <summary>
    /// "last_version" is not carried into FileItem, so it is only reachable through the raw row.
    /// </summary>
    public static FileItem FileOf(DataRow r) => new(r.Id, r.Int("folder_id"),
        r.Text("name"), r.Text("title"), r.Text("description"), r.Text("tags"),
        r.Text("ext"), r.Text("type"), r.Int("size"), r.Text("sha256"),
        r.Int("version"), r.Int("downloads"),
        r.Timestamp("created"), r.Text("created_by"), r.Text("created_name"),
        r.Timestamp("updated"), r.Text("updated_by"), r.Text("updated_name"),
        r.Timestamp("deleted"), r.Text("deleted_by"), r.Text("deleted_name"));

    /// <summary>
    /// Maps every stored column of a version row one to one, including the "store" name.
    /// </summary>
    public static FileVersion VersionOf(DataRow r) => new(r.Id, r.Int("file_id"),
        r.Int("version"), r.Text("store"), r.Text("original"), r.Text("ext"), r.Text("type"),
        r.Int("size"), r.Text("sha256"), r.Text("note"),
        r.Timestamp("created"), r.Text("created_by"), r.Text("created_name"));

    /// <summary>
    /// Maps a log row to an Activity.
    /// </summary>
    public static Activity ActivityOf(DataRow r) => new(r.Id, r.Timestamp("at"),
        r.Text("by"), r.Text("by_name"), r.Text("action"), r.Text("kind"), r.Int("item_id"),
        r.Text("item_name"), r.Text("detail"));

    // ------------------------------------------------------ lesen

    public async Task<FolderTree> TreeAsync(CancellationToken ct = default)
    {
        // Loads every folder, deleted ones included, and leaves building the hierarchy to
        // FolderTree.
        var rows = await Folders.QueryAsync(DataQuery.Everything, ct);
        return new FolderTree(rows.Select(FolderOf));
    }

    public async Task<Folder?> FolderAsync(long id, CancellationToken ct = default)
    {
        // A non-positive id returns null without touching the database; FileAsync does the same.
        if (id <= 0) return null;
        var r = await Folders.GetAsync(id, ct);
        return r is null ? null : FolderOf(r);
    }

    public async Task<FileItem?> FileAsync(long id, CancellationToken ct = default)
    {
        if (id <= 0) return null;
        var r = await Files.GetAsync(id, ct);
        return r is null ? null : FileOf(r);
    }

    /// <summary>Alle nicht gelöschten Dateien eines Ordners, nach Anzeigename sortiert.</summary>
    public async Task<IReadOnlyList<FileItem>> FilesInAsync(long folderId, CancellationToken ct = default)
    {
        // The database filters out trashed files and the sorting happens in memory by Shown,
        // ignoring case under the current culture.
        var rows = await Files.QueryAsync(DataQuery.Everything.Eq("folder_id", folderId).Where("deleted", DataOp.IsNull), ct);
        return rows.Select(FileOf).OrderBy(f => f.Shown, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Alle Dateien der angegebenen Ordner, auch gelöschte, in <i>einem</i> Lauf.
    /// Keine Ordner → leere Liste, ohne Zugriff auf die Datenbank.
    /// </summary>
    public async Task<IReadOnlyList<FileItem>> AllFilesInAsync(IReadOnlyCollection<long> folderIds, CancellationToken ct = default)
    {
        if (folderIds.Count == 0) return [];
        var rows = await Files.QueryAsync(
            DataQuery.Everything.Where("folder_id", DataOp.In, folderIds.ToList()), ct);
        // No ordering is applied, so rows come back in whatever order the table returns them.
        return rows.Select(FileOf).ToList();
    }

    /// <summary>Eine Datei nach Name - das ist der Anker fürs ÜBERSCHREIBEN: <i>die gibt es schon, also bekommt sie eine neue Version</i>.</summary>
    public async Task<FileItem?> FileByNameAsync(long folderId, string name, CancellationToken ct = default)
    {
        // Reuses FilesInAsync, so a trashed file with the same name is never found. Among live
        // files whose names differ only in case, the first one in Shown order wins.
        var all = await FilesInAsync(folderId, ct);
        return all.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<IReadOnlyList<FileVersion>> VersionsOfAsync(long fileId, CancellationToken ct = default)
    {
        // The newest version comes first.
        var rows = await Versions.QueryAsync(DataQuery.Everything.Eq("file_id", fileId).OrderBy("version", desc: true), ct);
        return rows.Select(VersionOf).ToList();
    }

    public async Task<FileVersion?> VersionAsync(long fileId, long version, CancellationToken ct = default)
    {
        // FindAsync returns one row or null, and the unique index rules out a second match.
        var r = await Versions.FindAsync(DataQuery.Everything.Eq("file_id", fileId).Eq("version", version), ct);
        return r is null ? null : VersionOf(r);
    }

    /// <summary>Der Papierkorb: alle gelöschten Dateien, die zuletzt gelöschten zuerst.</summary>
    public async Task<IReadOnlyList<FileItem>> TrashedFilesAsync(CancellationToken ct = default)
    {
        // Not restricted to any folder; it covers trashed files from every folder.
        var rows = await Files.QueryAsync(DataQuery.Everything.Where("deleted", DataOp.IsNotNull).OrderBy("deleted", desc: true), ct);
        return rows.Select(FileOf).ToList();
    }

    // ------------------------------------------------------ suchen

    /// <summary>
    /// Suche in Name, Titel, Stichworten und Beschreibung, höchstens sechs Wörter.
    /// Das erste Wort filtert die Datenbank; jedes Wort muss in einem der Felder vorkommen.
    /// </summary>
    public async Task<IReadOnlyList<FileItem>> SearchAsync(string q, IReadOnlyCollection<long> folderIds, int max = 100, CancellationToken ct = default)
    {
        // Splits on spaces only, so a tab does not separate words. Words beyond the sixth are
        // dropped. For example, "  Plan   Bau " becomes ["Plan", "Bau"].
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(w => w.Length > 0).Take(6).ToList();
        // A blank query or an empty folder set returns an empty list without running a query.
        if (words.Count == 0 || folderIds.Count == 0) return [];

        // Erstes Wort aus der Datenbank; der Rest wird hier nachgeprüft.
        var first = words[0];
        // The database returns every live candidate in the allowed folders that matches the first
        // word in any of the four fields, most recently updated first.
        var find = DataQuery.Everything.Where("deleted", DataOp.IsNull)
            .Where("folder_id", DataOp.In, folderIds.ToList())
            .Either(new DataFilter("name", DataOp.Like, first), new DataFilter("title", DataOp.Like, first),
                new DataFilter("tags", DataOp.Like, first), new DataFilter("description", DataOp.Like, first))
            .OrderBy("updated", desc: true);
        var rows = await Files.QueryAsync(find, ct);
        // Matches checks every word again, the first one included. The limit applies only after
        // this filter, so the database returns all candidates, and the updated order is kept.
        return rows.Select(FileOf).Where(f => words.All(w => Matches(f, w))).Take(max).ToList();
    }

    /// <summary>Alle nicht gelöschten Dateien der angegebenen Ordner, die ein bestimmtes Stichwort haben.</summary>
    public async Task<IReadOnlyList<FileItem>> TaggedAsync(string tag, IReadOnlyCollection<long> folderIds, CancellationToken ct = default)
    {
        // A blank tag or an empty folder set returns an empty list.
        if (tag.Trim().Length == 0 || folderIds.Count == 0) return [];
        var find = DataQuery.Everything.Where("deleted", DataOp.IsNull)
            .Where("folder_id", DataOp.In, folderIds.ToList())
            .Where("tags", DataOp.Like, tag.Trim());
        var rows = await Files.QueryAsync(find, ct);
        return rows.Select(FileOf).Where(f => f.TagList.Contains(tag.Trim(), StringComparer.OrdinalIgnoreCase))
            .OrderBy(f => f.Shown, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// A word matches when it appears as a substring of the name, title or description, or of any
    /// single tag, ignoring case under the current culture.
    /// </summary>
    private static bool Matches(FileItem f, string w) =>
        f.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase) ||
        f.Title.Contains(w, StringComparison.CurrentCultureIgnoreCase) ||
        f.Description.Contains(w, StringComparison.CurrentCultureIgnoreCase) ||
        f.TagList.Any(t => t.Contains(w, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>Zuletzt geänderte Dateien der angegebenen Ordner.</summary>
    public async Task<IReadOnlyList<FileItem>> RecentAsync(IReadOnlyCollection<long> folderIds, int max, CancellationToken ct = default)
    {
        // An empty folder set returns an empty list without running a query.
        if (folderIds.Count == 0) return [];
        // The database limits the result to the first page of max rows, newest update first.
        var find = DataQuery.Everything.Where("deleted", DataOp.IsNull).Where("folder_id", DataOp.In, folderIds.ToList())
            .OrderBy("updated", desc: true).Page(0, max);
        var rows = await Files.QueryAsync(find, ct);
        return rows.Select(FileOf).ToList();
    }

    /// <summary>Alle Stichworte mit der Anzahl der Dateien.</summary>
    public async Task<IReadOnlyList<(string Tag, int Count)>> TagsAsync(IReadOnlyCollection<long>? folderIds = null, CancellationToken ct = default)
    {
        // When folderIds is null, tags from every folder are counted.
        var find = DataQuery.Everything.Where("deleted", DataOp.IsNull).Where("tags", DataOp.IsNotNull);
        if (folderIds is not null) find = find.Where("folder_id", DataOp.In, folderIds.ToList());
        var rows = await Files.QueryAsync(find, ct);
        // Keys ignore case, and the stored spelling is the first one seen. For example, "Bau" on
        // one file and "bau" on another give a single entry ("Bau", 2).
        var counts = new Dictionary<string, (string Tag, int Count)>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in rows.Select(FileOf))
            foreach (var t in f.TagList)
                counts[t] = counts.TryGetValue(t, out var v) ? (v.Tag, v.Count + 1) : (t, 1);
        // The result is sorted by tag under the current culture, ignoring case.
        return counts.Values.OrderBy(v => v.Tag, StringComparer.CurrentCultureIgnoreCase).Select(v => (v.Tag, v.Count)).ToList();
    }

    // ------------------------------------------------------ Verlauf

    public async Task<IReadOnlyList<Activity>> ActivityAsync(string? kind, long itemId, int max, CancellationToken ct = default)
    {
        // When kind is null, the query reads the whole log and itemId is ignored.
        var find = DataQuery.Everything;
        if (kind is not null) find = find.Eq("kind", kind).Eq("item_id", itemId);
        // Entries with the same "at" value are ordered by descending id, and only the first max
        // rows are returned.
        var rows = await Log.QueryAsync(find.OrderBy("at", desc: true).OrderBy("id", desc: true).Page(0, max), ct);
        return rows.Select(ActivityOf).ToList();
    }

    /// <summary>Was ein Benutzer angestoßen hat, das Neueste zuerst.</summary>
    public async Task<IReadOnlyList<Activity>> ActivityByAsync(string by, CancellationToken ct = default)
    {
        // No page limit applies, so every entry for that user is loaded.
        var rows = await Log.QueryAsync(DataQuery.Everything.Eq("by", by).OrderBy("at", desc: true), ct);
        return rows.Select(ActivityOf).ToList();
    }

    /// <summary>
    /// Counts only live files directly in this folder and does not include subfolders.
    /// </summary>
    public async Task<long> CountFilesAsync(long folderId, CancellationToken ct = default) =>
        await Files.CountAsync(DataQuery.Everything.Eq("folder_id", folderId).Where("deleted", DataOp.IsNull), ct);
}
