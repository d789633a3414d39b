/*
 * Exposes the document store to the assistant as named operations. Each PluginOperationSpec tells
 * the assistant an operation's name, its arguments and an example call. Register binds each spec
 * to a private handler. Every handler builds a fresh AblageStore over ctx.Data and turns the
 * argument object into strings and numbers through Str, Has and Num. It checks or loads the folder
 * or file, hands the actual change to AblageActions, AblageDocs or AblagePublic, and wraps the
 * outcome with Answer. Changing handlers take a snapshot before the change and return it as the
 * arguments of an undo operation; those undo operations (folder.remove/restore,
 * file.remove/restore, doc.revert) are registered and handled like any other.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Ablage;

// Werkzeuge des Assistenten für die Ablage: Ordner, Dateien, Protokoll, Dokumente und Vorlagen.
// Gelesen wird mit dem Rang Backoffice; die Rechte je Ordner werden hier nicht geprüft.
//
// Ändernde Vorgänge geben ein Rückgängig mit (Name und Argumente): folder.create → folder.remove,
// folder.update/delete → folder.restore, file.create/doc.create → file.remove,
// file.update/delete → file.restore, doc.update → doc.revert.
//
// Dateien legt der Assistent aus Base64 an (content_base64, höchstens 10 MB).
// Wer handelt, liefert Actor.Op aus dem Aufruf.
public static class AblageOps
{
    /// <summary>
    /// Takes no arguments; FolderListAsync lists every folder, with its own rights settings and the
    /// effective rules worked out by AblageRights.
    /// </summary>
    public static readonly PluginOperationSpec FolderList = new(
        "folder.list",
        "Alle Ordner der Ablage als Baum (in Lesereihenfolge): id, parent (0 = oberste Ebene), path, name, description, Zahl der Dateien und die Rechte — eigene Einstellung (read_mode/read_roles, write_mode/write_roles; leer = geerbt) und was tatsächlich gilt (read/write). " +
        "Lesen: public (alle), members (angemeldete Mitglieder), roles (Mitglieder mit einer der Rollen), none (nur Backoffice). Schreiben: roles oder none.",
        "{}");

    /// <summary>
    /// The read_mode and write_mode values named here are checked in FolderCreateAsync against
    /// AblageRights.ReadModes and AblageRights.WriteModes before anything is written; an unknown
    /// value fails the whole call.
    /// </summary>
    public static readonly PluginOperationSpec FolderCreate = new(
        "folder.create",
        "Legt einen Ordner an. name (Pflicht), parent (id, 0 = oberste Ebene), description. Rechte optional: read_mode (\"\" = erben, public, members, roles, none), read_roles (Rollen mit Komma), write_mode (\"\", roles, none), write_roles. " +
        "Ein Ordner auf oberster Ebene ohne Rechte ist nur im Backoffice sichtbar.",
        "{\"name\":\"Protokolle\",\"parent\":3,\"read_mode\":\"roles\",\"read_roles\":\"vorstand\",\"write_mode\":\"roles\",\"write_roles\":\"vorstand\"}", undoable: true);

    /// <summary>
    /// "Fields not named stay" is carried out in FolderUpdateAsync and RightsOf: every absent or
    /// JSON-null argument is replaced by the folder's current value.
    /// </summary>
    public static readonly PluginOperationSpec FolderUpdate = new(
        "folder.update",
        "Ändert einen Ordner (id): name, description, parent (verschieben; nicht unter sich selbst), read_mode, read_roles, write_mode, write_roles. Nicht genannte Felder bleiben.",
        "{\"id\":5,\"read_mode\":\"members\"}", undoable: true);

    /// <summary>
    /// The answer's undo points to folder.restore, with a snapshot taken before trashing whose
    /// trashed flag is false, so the restore clears the deletion fields again.
    /// </summary>
    public static readonly PluginOperationSpec FolderDelete = new(
        "folder.delete",
        "Legt einen Ordner (id) mit allem, was darin ist, in den Papierkorb (Rückgängig holt ihn zurück; endgültig löscht erst der Papierkorb).",
        "{\"id\":5}", undoable: true);

    /// <summary>
    /// Undo-only operation; its arguments come from the undo object of folder.create, so the
    /// example is empty.
    /// </summary>
    public static readonly PluginOperationSpec FolderRemove = new(
        "folder.remove",
        "Entfernt einen eben angelegten, noch leeren Ordner (Rückgängig).",
        "{}", undoable: true, undo: true);

    /// <summary>
    /// Undo-only operation; its arguments are the FolderState snapshot returned by folder.update or
    /// folder.delete.
    /// </summary>
    public static readonly PluginOperationSpec FolderRestore = new(
        "folder.restore",
        "Stellt einen Ordner wieder her, wie er vor einer Änderung war (Rückgängig).",
        "{}", undoable: true, undo: true);

    /// <summary>
    /// The default of 100 and the maximum of 500 named here match the clamp in FileListAsync. The
    /// folder argument takes precedence over tag, and tag over q.
    /// </summary>
    public static readonly PluginOperationSpec FileList = new(
        "file.list",
        "Dateien der Ablage: in einem Ordner (folder), per Suche (q: Name, Titel, Schlagwort, Beschreibung) oder mit einem Schlagwort (tag); ohne Angabe die zuletzt geänderten. Je Datei id, folder, path, name, title, tags, size, version, updated. Höchstens limit (Standard 100, max 500).",
        "{\"folder\":5}", false, true);

    /// <summary>
    /// FileReadAsync returns metadata, a download URL and the version list, never the bytes.
    /// </summary>
    public static readonly PluginOperationSpec FileRead = new(
        "file.read",
        "Eine Datei (id) mit allen Angaben und ihren Versionen (Nummer, Datum, wer, Größe, Notiz). Der Inhalt selbst wird nicht geliefert.",
        "{\"id\":12}", false, true);

    /// <summary>
    /// The 10 MB limit is MaxCreateBytes. The existing-name check runs before the Base64 is
    /// decoded, so a duplicate name is answered with skipped-exists even when the content is
    /// invalid.
    /// </summary>
    public static readonly PluginOperationSpec FileCreate = new(
        "file.create",
        "Legt eine Datei in einem Ordner an: folder (id), name mit Endung (pdf, docx, xlsx, pptx, odt, ods, odp, doc, xls, ppt, jpg, png, webp, gif, txt, csv, md, zip), content_base64 (höchstens 10 MB), optional title, tags (Komma), description. " +
        "Gibt es den Namen im Ordner schon, wird nichts angelegt.",
        "{\"folder\":5,\"name\":\"Notizen.md\",\"content_base64\":\"IyBOb3RpemVu\",\"tags\":\"Vorstand\"}", true, true);

    /// <summary>
    /// The undo for this operation is file.restore, with a FileState snapshot taken before the
    /// change.
    /// </summary>
    public static readonly PluginOperationSpec FileUpdate = new(
        "file.update",
        "Ändert eine Datei (id): name (die Endung bleibt), title, description, tags (Komma, ersetzt die alten), folder (verschieben). Nicht genannte Felder bleiben.",
        "{\"id\":12,\"tags\":\"Protokoll, 2026\"}", true, true);

    /// <summary>
    /// A file that is already in the bin gives skipped-exists and no undo.
    /// </summary>
    public static readonly PluginOperationSpec FileDelete = new(
        "file.delete",
        "Legt eine Datei (id) in den Papierkorb (Rückgängig holt sie zurück).",
        "{\"id\":12}", true, true);

    /// <summary>
    /// Undo target of both file.create and doc.create; its arguments carry only the new file id.
    /// </summary>
    public static readonly PluginOperationSpec FileRemove = new(
        "file.remove",
        "Entfernt eine eben angelegte Datei endgültig (Rückgängig).",
        "{}", true, true, true);

    /// <summary>
    /// Receives the FileState snapshot written by file.update or file.delete.
    /// </summary>
    public static readonly PluginOperationSpec FileRestore = new(
        "file.restore",
        "Stellt eine Datei wieder her, wie sie vor einer Änderung war (Rückgängig).",
        "{}", true, true, true);

    /// <summary>
    /// The maximum here is 1000, unlike 500 for file.list, and matches the clamp in
    /// ActivityListAsync.
    /// </summary>
    public static readonly PluginOperationSpec ActivityList = new(
        "activity.list",
        "Das Protokoll der Ablage, neueste zuerst: wann, wer (Name), was (upload, version, rename, move, edit, trash, restore, purge, folder.*), welcher Ordner/welche Datei. Optional file oder folder (id) und limit (Standard 100, max 1000).",
        "{\"limit\":50}", false, true);

    /// <summary>
    /// Templates are listed with Viewer.Backoffice, so the rights of each folder do not narrow the
    /// list.
    /// </summary>
    public static readonly PluginOperationSpec TemplateList = new(
        "template.list",
        "Die Vorlagen für neue Dokumente (Markdown-Dateien in Ordnern, die als Vorlagen-Ordner markiert sind): id, name, folder, path.",
        "{}", false, true);

    /// <summary>
    /// When no version is given, the answer's version field is the file's current version, ready to
    /// be passed back as base_version.
    /// </summary>
    public static readonly PluginOperationSpec DocRead = new(
        "doc.read",
        "Der Text eines geschriebenen Dokuments (Datei mit Endung .md, id) als Markdown, mit version (für doc.update als base_version). Optional version für eine ältere Fassung.",
        "{\"id\":12}", false, true);

    /// <summary>
    /// A non-blank template argument wins over text; DocCreateAsync then does not read text at all.
    /// </summary>
    public static readonly PluginOperationSpec DocCreate = new(
        "doc.create",
        "Schreibt ein neues Dokument in einen Ordner: folder (id), title (wird auch der Dateiname, „Titel.md“), text (Markdown: # Überschrift, **fett**, *kursiv*, - Liste, 1. Liste, - [ ] Aufgabe, > Zitat, [Text](https://…), Tabellen mit |, ---) " +
        "ODER template (id aus template.list; Platzhalter wie {{datum}} werden gefüllt). Gibt es den Namen im Ordner schon, wird nichts angelegt.",
        "{\"folder\":5,\"title\":\"Protokoll 12.03.2026\",\"template\":31}", true, true);

    /// <summary>
    /// The undo is doc.revert, with the version number the file had before this save.
    /// </summary>
    public static readonly PluginOperationSpec DocUpdate = new(
        "doc.update",
        "Speichert einen neuen Text für ein Dokument (id) als nächste Version (die alte bleibt): text (Markdown, der GANZE Text), optional note (Notiz zur Version) und base_version (die Version, die gelesen wurde — " +
        "hat inzwischen jemand anderes gespeichert, wird nichts geschrieben).",
        "{\"id\":12,\"text\":\"# Protokoll\\n\\n…\",\"base_version\":3,\"note\":\"Beschlüsse ergänzt\"}", true, true);

    /// <summary>
    /// Undo-only; it receives the id and the version that was current before doc.update.
    /// </summary>
    public static readonly PluginOperationSpec DocRevert = new(
        "doc.revert",
        "Macht eine frühere Version eines Dokuments wieder aktuell (Rückgängig).",
        "{}", true, true, true);

    // Obergrenze für den dekodierten Inhalt (10 MB).
    public const long MaxCreateBytes = 10L * 1024 * 1024;

    /// <summary>
    /// Argument nodes that are not JSON objects (null, arrays, scalars) are replaced by an empty
    /// object. Handlers then read every field as "" or 0 rather than meeting a null. folder.list
    /// and template.list ignore their arguments entirely.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        b.Operation(FolderList, (ctx, _, ct) => FolderListAsync(ctx, ct));
        b.Operation(FolderCreate, (ctx, a, ct) => FolderCreateAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FolderUpdate, (ctx, a, ct) => FolderUpdateAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FolderDelete, (ctx, a, ct) => FolderDeleteAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FolderRemove, (ctx, a, ct) => FolderRemoveAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FolderRestore, (ctx, a, ct) => FolderRestoreAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FileList, (ctx, a, ct) => FileListAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FileRead, (ctx, a, ct) => FileReadAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FileCreate, (ctx, a, ct) => FileCreateAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FileUpdate, (ctx, a, ct) => FileUpdateAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FileDelete, (ctx, a, ct) => FileDeleteAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FileRemove, (ctx, a, ct) => FileRemoveAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(FileRestore, (ctx, a, ct) => FileRestoreAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(ActivityList, (ctx, a, ct) => ActivityListAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(TemplateList, (ctx, _, ct) => TemplateListAsync(ctx, ct));
        b.Operation(DocRead, (ctx, a, ct) => DocReadAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(DocCreate, (ctx, a, ct) => DocCreateAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(DocUpdate, (ctx, a, ct) => DocUpdateAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
        b.Operation(DocRevert, (ctx, a, ct) => DocRevertAsync(ctx, a as JsonObject ?? new JsonObject(), ct));
    }

    #region Antworten und Eingaben

    // Die Antwort: status, message, optional data und `undo` als Name+Argumente.
    private static JsonObject Answer(string status, string message, JsonNode? data = null,
        string? undo = null, JsonObject? undoArgs = null)
    {
        // The undo object is added only when an undo name is given. Its args default to an empty
        // object, so a caller always finds both name and args.
        var a = new JsonObject { ["status"] = status, ["message"] = message };
        if (data is not null) a["data"] = data;
        if (undo is not null) a["undo"] = new JsonObject { ["name"] = undo, ["args"] = undoArgs ?? new JsonObject() };
        return a;
    }

    /// <summary>
    /// Failures never carry data or an undo, so nothing is offered for reversal after a rejected
    /// call.
    /// </summary>
    private static JsonObject Failed(string message) => Answer("failed", message);

    /// <summary>
    /// Returns JSON strings as they are. Other scalars are turned into their JSON text with the
    /// quotes trimmed, so 5 gives "5" and true gives "true". A missing key, a JSON null, an object
    /// or an array gives "".
    /// </summary>
    private static string Str(JsonObject a, string key)
        => a[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString().Trim('"')) : "";

    /// <summary>
    /// A key given as JSON null counts as absent, so in the update handlers "name": null keeps the
    /// current name rather than clearing it.
    /// </summary>
    private static bool Has(JsonObject a, string key) => a.ContainsKey(key) && a[key] is not null;

    /// <summary>
    /// Parses through Str with the invariant culture and integer style only. "12" and 12 both give
    /// 12. A value of 3.5, "abc", a missing key or null all give 0; for parent, 0 means top level.
    /// </summary>
    private static long Num(JsonObject a, string key)
        => long.TryParse(Str(a, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Round-trip "o" format; a missing date becomes "", never null.
    /// </summary>
    private static string Iso(DateTime? d) => d?.ToString("o", CultureInfo.InvariantCulture) ?? "";

    #endregion

    #region Ordner

    /// <summary>
    /// Shapes an effective rule: its mode, its roles as a JSON array taken from RoleList, and From
    /// as inherited_from, which names where the rule comes from.
    /// </summary>
    private static JsonObject RuleJson(AblageRights.Rule r) => new()
    {
        ["mode"] = r.Mode,
        ["roles"] = new JsonArray([.. r.RoleList.Select(x => (JsonNode)JsonValue.Create(x)!)]),
        ["inherited_from"] = r.From
    };

    /// <summary>
    /// Walks tree.Flat(), which yields folders in reading order together with their depth. For each
    /// folder it reports its own settings (empty means inherited) next to the rules that actually
    /// apply. File counts are fetched with one CountFilesAsync call per folder, so the store is
    /// queried once for every folder in the tree.
    /// </summary>
    private static async Task<JsonNode> FolderListAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        FolderTree tree = await store.TreeAsync(ct);
        var list = new JsonArray();
        foreach ((Folder f, int depth) in tree.Flat())
        {
            list.Add(new JsonObject
            {
                ["id"] = f.Id,
                ["parent"] = f.ParentId,
                ["depth"] = depth,
                ["path"] = tree.PathText(f.Id),
                ["name"] = f.Name,
                ["description"] = f.Description,
                ["files"] = await store.CountFilesAsync(f.Id, ct),
                ["read_mode"] = f.ReadMode,
                ["read_roles"] = f.ReadRoles,
                ["write_mode"] = f.WriteMode,
                ["write_roles"] = f.WriteRoles,
                ["read"] = RuleJson(AblageRights.Read(tree, f.Id)),
                ["write"] = RuleJson(AblageRights.Write(tree, f.Id))
            });
        }
        return Answer("applied", $"{list.Count} Ordner", new JsonObject { ["folders"] = list });
    }

    // Der Ordner so, wie der Assistent ihn setzen kann — für die Rückgängig-Eingabe: die eigenen
    // Rechtewerte (nicht die geerbten), sonst bekäme der Ordner die geerbten Werte als eigene.
    private static JsonObject FolderState(Folder f) => new()
    {
        ["id"] = f.Id, ["name"] = f.Name, ["description"] = f.Description, ["parent"] = f.ParentId, ["sort"] = f.Sort,
        ["read_mode"] = f.ReadMode, ["read_roles"] = f.ReadRoles, ["write_mode"] = f.WriteMode, ["write_roles"] = f.WriteRoles,
        ["trashed"] = f.IsTrashed
    };

    /// <summary>
    /// Each of the four rights fields comes from the arguments when present, otherwise from the
    /// current folder's own value. For example, an update with only read_mode "members" keeps
    /// read_roles, write_mode and write_roles as they were. On create, current is null, so absent
    /// fields reach Rights.Clean as null.
    /// </summary>
    private static AblageActions.Rights RightsOf(JsonObject a, Folder? current)
        => AblageActions.Rights.Clean(
            Has(a, "read_mode") ? Str(a, "read_mode") : current?.ReadMode,
            Has(a, "read_roles") ? Str(a, "read_roles") : current?.ReadRoles,
            Has(a, "write_mode") ? Str(a, "write_mode") : current?.WriteMode,
            Has(a, "write_roles") ? Str(a, "write_roles") : current?.WriteRoles);

    /// <summary>
    /// Validation comes first, then the duplicate check, then creation. The name is shortened to
    /// 120 characters before the duplicate check, so the check and the creation use the same name.
    /// </summary>
    private static async Task<JsonNode> FolderCreateAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        // Only keys that were supplied are checked; each value must be contained in the matching
        // mode set. The first bad key ends the call before the tree is read.
        foreach (var key in new[] { "read_mode", "write_mode" })
            if (Has(a, key) && !(key == "read_mode" ? AblageRights.ReadModes : AblageRights.WriteModes).Contains(Str(a, key)))
                return Failed($"Unbekannter Wert für {key}: '{Str(a, key)}'.");
        FolderTree tree = await store.TreeAsync(ct);
        long parent = Num(a, "parent");
        string name = AblageText.Line(Str(a, "name"), 120);
        // Only non-trashed siblings under the same parent are compared, ignoring case. A folder
        // "protokolle" blocks "Protokolle", while one lying in the bin does not.
        Folder? existing = tree.Children(parent).FirstOrDefault(f => !f.IsTrashed && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return Answer("skipped-exists", $"Den Ordner „{existing.Name}“ gibt es dort schon (id {existing.Id}).",
                new JsonObject { ["id"] = existing.Id });
        (long id, string? why) = await AblageActions.CreateFolderAsync(ctx, store, Actor.Op(ctx), parent,
            name, Str(a, "description"), RightsOf(a, null), ct);
        // AblageActions.CreateFolderAsync signals refusal through the reason string; the id is
        // used only when no reason is given.
        if (why is not null) return Failed(why);
        // The undo passes only the new id; FolderRemoveAsync deletes the folder only if it is
        // still empty by then.
        return Answer("applied", $"Ordner „{name}“ angelegt (id {id}).", new JsonObject { ["id"] = id },
            undo: FolderRemove.Name, undoArgs: new JsonObject { ["id"] = id });
    }

    /// <summary>
    /// Loads the folder, validates the mode values, takes a snapshot, then passes a full set of
    /// values where absent fields are the current ones. The update call therefore always receives
    /// every field.
    /// </summary>
    private static async Task<JsonNode> FolderUpdateAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        Folder? f = await store.FolderAsync(Num(a, "id"), ct);
        if (f is null) return Failed("Diesen Ordner gibt es nicht.");
        foreach (var key in new[] { "read_mode", "write_mode" })
            if (Has(a, key) && !(key == "read_mode" ? AblageRights.ReadModes : AblageRights.WriteModes).Contains(Str(a, key)))
                return Failed($"Unbekannter Wert für {key}: '{Str(a, key)}'.");
        // The snapshot must be taken before UpdateFolderAsync runs. It uses the folder's own
        // rights rather than the effective ones, so a restore does not turn inherited values into
        // fixed settings.
        JsonObject before = FolderState(f);
        string? why = await AblageActions.UpdateFolderAsync(ctx, store, Actor.Op(ctx), f,
            Has(a, "name") ? Str(a, "name") : f.Name,
            Has(a, "description") ? Str(a, "description") : f.Description,
            Has(a, "parent") ? Num(a, "parent") : f.ParentId,
            RightsOf(a, f), ct: ct);
        if (why is not null) return Failed(why);
        return Answer("applied", $"Ordner „{f.Name}“ geändert.", new JsonObject { ["id"] = f.Id },
            undo: FolderRestore.Name, undoArgs: before);
    }

    /// <summary>
    /// Trashing an already trashed folder is answered as skipped-exists without an undo. A repeated
    /// delete therefore never offers a restore that would move the folder out of the bin.
    /// </summary>
    private static async Task<JsonNode> FolderDeleteAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        Folder? f = await store.FolderAsync(Num(a, "id"), ct);
        if (f is null) return Failed("Diesen Ordner gibt es nicht.");
        if (f.IsTrashed)
            return Answer("skipped-exists", $"Der Ordner „{f.Name}“ liegt schon im Papierkorb.");
        // The snapshot is taken while the folder is still live, so its trashed flag is false;
        // FolderRestoreAsync uses that flag to clear the deletion fields.
        var before = FolderState(f);
        await AblageActions.TrashFolderAsync(store, Actor.Op(ctx), f, ct);
        return Answer("applied", $"Ordner „{f.Name}“ liegt im Papierkorb.", new JsonObject { ["id"] = f.Id },
            undo: FolderRestore.Name, undoArgs: before);
    }

    // Rückgängig für folder.create: den eben angelegten, noch LEEREN Ordner entfernen (unwiderruflich).
    private static async Task<JsonNode> FolderRemoveAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        // A folder that is already gone is reported as skipped-exists rather than failed, so
        // running the undo twice is harmless.
        var store = new AblageStore(ctx.Data);
        Folder? f = await store.FolderAsync(Num(a, "id"), ct);
        if (f is null)
            return Answer("skipped-exists", "Der Ordner ist schon weg.");
        FolderTree tree = await store.TreeAsync(ct);
        // The folder counts as busy if the tree lists any child under it (Children is not filtered
        // by trash here) or any file row still has its folder_id. One such item is enough to
        // refuse.
        bool busy = tree.Children(f.Id).Any() || await store.Files.CountAsync(
            DataQuery.Everything.Eq("folder_id", f.Id), ct) > 0;
        if (busy)
            return Failed($"Der Ordner „{f.Name}“ ist nicht mehr leer und bleibt.");
        // The row is deleted outright rather than trashed, and the step is then logged as "purge"
        // under the folder's old id and name.
        await store.Folders.DeleteAsync(f.Id, ct);
        await AblageActions.LogAsync(store, Actor.Op(ctx), "purge", "folder", f.Id, f.Name, "", ct);
        return Answer("applied", $"Ordner „{f.Name}“ entfernt.");
    }

    // Rückgängig für folder.update/delete: den gesicherten Stand zurückschreiben. Gibt es den alten
    // Elternordner nicht mehr (oder entstünde eine Schleife), bleibt der Ordner, wo er ist.
    private static async Task<JsonNode> FolderRestoreAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        // Writes back every field of the FolderState snapshot in one UpdateAsync call, recleaning
        // each value on the way in, then logs "restore".
        var store = new AblageStore(ctx.Data);
        Folder? f = await store.FolderAsync(Num(a, "id"), ct);
        if (f is null) return Failed("Diesen Ordner gibt es nicht mehr.");
        FolderTree tree = await store.TreeAsync(ct);
        long parent = Num(a, "parent");
        // Parent 0 (top level) is always accepted. Any other parent must still exist and must not
        // create a loop; otherwise the current parent is kept. For example, if the snapshot names
        // parent 7 and folder 7 has since been removed, the folder stays where it is.
        if (parent != 0 && (!tree.Exists(parent) || tree.WouldLoop(f.Id, parent))) parent = f.ParentId;
        // An empty name falls back to the current name. Description and role lists are cleaned and
        // the modes normalised through CleanRead and CleanWrite. A missing sort value becomes 0.
        var values = new Dictionary<string, object?>
        {
            ["name"] = AblageText.Line(Str(a, "name"), 120) is { Length: > 0 } n ? n : f.Name,
            ["description"] = AblageText.Para(Str(a, "description"), 1000),
            ["parent_id"] = parent,
            ["sort"] = Num(a, "sort"),
            ["read_mode"] = AblageRights.CleanRead(Str(a, "read_mode")),
            ["read_roles"] = AblageText.JoinTags(AblageRights.CleanRoles(Str(a, "read_roles"))),
            ["write_mode"] = AblageRights.CleanWrite(Str(a, "write_mode")),
            ["write_roles"] = AblageText.JoinTags(AblageRights.CleanRoles(Str(a, "write_roles"))),
            ["updated"] = DateTime.UtcNow
        };
        // The deletion fields are cleared only when the snapshot explicitly holds trashed false
        // and the folder is trashed now. A snapshot taken of a folder that was already trashed, or
        // a missing or non-boolean flag, leaves the trash state alone.
        if (a["trashed"] is JsonValue tv && tv.TryGetValue(out bool trashed) && !trashed && f.IsTrashed)
        {
            values["deleted"] = null;
            values["deleted_by"] = null;
            values["deleted_name"] = null;
        }
        await store.Folders.UpdateAsync(f.Id, values, ct);
        // The cast cannot fail because the name entry is always a non-null string, either the
        // cleaned name or f.Name.
        await AblageActions.LogAsync(store, Actor.Op(ctx), "restore", "folder", f.Id, (string)values["name"]!, "", ct);
        return Answer("applied", $"Ordner „{values["name"]}“ wiederhergestellt.");
    }

    #endregion

    #region Dateien

    /// <summary>
    /// The path is empty when the file's folder is no longer in the tree, so a file can be listed
    /// even when its folder is missing.
    /// </summary>
    private static JsonObject FileJson(FolderTree tree, FileItem f) => new()
    {
        ["id"] = f.Id,
        ["folder"] = f.FolderId,
        ["path"] = tree.Exists(f.FolderId) ? tree.PathText(f.FolderId) : "",
        ["name"] = f.Name,
        ["title"] = f.Title,
        ["tags"] = f.Tags,
        ["size"] = f.Size,
        ["version"] = f.Version,
        ["updated"] = Iso(f.Updated),
        ["trashed"] = f.IsTrashed
    };

    /// <summary>
    /// Picks one source in a fixed order: folder, then tag, then q, then the most recently changed
    /// files. The list is cut to limit, and more tells whether the source returned more than that.
    /// </summary>
    private static async Task<JsonNode> FileListAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        FolderTree tree = await store.TreeAsync(ct);
        long limitRaw = Num(a, "limit");
        // No limit, 0 or a negative value gives 100; 9999 is clamped to 500 and 0.5 parses as 0
        // and so gives 100.
        int limit = (int)Math.Clamp(limitRaw > 0 ? limitRaw : 100, 1, 500);
        // Tag, search and recent lists are restricted to folders that IsGone does not exclude; the
        // folder branch uses only the Exists check.
        List<long> visible = tree.All.Where(f => !tree.IsGone(f.Id)).Select(f => f.Id).ToList();
        IReadOnlyList<FileItem> files;
        if (Has(a, "folder"))
        {
            long folder = Num(a, "folder");
            if (!tree.Exists(folder)) return Failed("Diesen Ordner gibt es nicht.");
            // FilesInAsync gets no limit, so a large folder is loaded in full and cut to limit
            // only when the answer is built.
            files = await store.FilesInAsync(folder, ct);
        }
        else if (Str(a, "tag").Trim().Length > 0)
            files = await store.TaggedAsync(Str(a, "tag"), visible, ct);
        else if (Str(a, "q").Trim().Length > 0)
            files = await store.SearchAsync(Str(a, "q"), visible, limit, ct);
        else
            files = await store.RecentAsync(visible, limit, ct);
        // more is true only when the store returned more items than limit.
        var list = new JsonArray([.. files.Take(limit).Select(f => (JsonNode)FileJson(tree, f))]);
        return Answer("applied", $"{list.Count} Datei(en)", new JsonObject
        {
            ["files"] = list,
            ["more"] = files.Count > limit
        });
    }

    /// <summary>
    /// Adds the detail fields to the FileJson shape, a relative download URL built from the id, and
    /// one entry per stored version.
    /// </summary>
    private static async Task<JsonNode> FileReadAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        FileItem? f = await store.FileAsync(Num(a, "id"), ct);
        if (f is null) return Failed("Diese Datei gibt es nicht.");
        FolderTree tree = await store.TreeAsync(ct);
        JsonObject o = FileJson(tree, f);
        o["description"] = f.Description;
        o["type"] = f.Type;
        o["downloads"] = f.Downloads;
        o["created"] = Iso(f.Created);
        o["created_by"] = f.CreatedName;
        o["updated_by"] = f.UpdatedName;
        o["url"] = "/ablage/datei/" + AblageText.I(f.Id);
        o["versions"] = new JsonArray([.. (await store.VersionsOfAsync(f.Id, ct)).Select(v =>
            (JsonNode)new JsonObject
            {
                ["version"] = v.Version,
                ["created"] = Iso(v.Created),
                ["by"] = v.CreatedName,
                ["size"] = v.Size,
                ["ext"] = v.Ext,
                ["note"] = v.Note
            })]);
        // The answer's message is the file name; all details are in data.
        return Answer("applied", f.Name, o);
    }

    /// <summary>
    /// Order matters. The name is cleaned and checked for existence first, then the content is
    /// decoded, checked for size and uploaded. Title, tags and description are applied in a second
    /// step, because the upload takes only name and content.
    /// </summary>
    private static async Task<JsonNode> FileCreateAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        long folder = Num(a, "folder");
        string name = AblageText.CleanName(Str(a, "name"));
        // A name that comes out empty after cleaning is rejected before the store is queried.
        if (name.Length == 0) return Failed("Ein Dateiname mit Endung fehlt.");
        if (await store.FileByNameAsync(folder, name, ct) is { } existing)
            return Answer("skipped-exists", $"„{existing.Name}“ gibt es in diesem Ordner schon (id {existing.Id}).",
                new JsonObject { ["id"] = existing.Id });
        byte[] bytes;
        // Surrounding whitespace is trimmed before decoding; any FormatException becomes a failure
        // answer instead of an error.
        try { bytes = Convert.FromBase64String(Str(a, "content_base64").Trim()); }
        catch (FormatException) { return Failed("content_base64 ist kein gültiges Base64."); }
        // The limit is 10 * 1024 * 1024 = 10485760 bytes; a decoded size one byte above that
        // fails. The same limit is passed on to UploadAsync.
        if (bytes.Length > MaxCreateBytes) return Failed("Die Datei ist größer als 10 MB.");
        Actor who = Actor.Op(ctx);
        // A read-only stream over the decoded bytes, disposed when the method returns.
        using var stream = new MemoryStream(bytes, false);
        AblageActions.UploadResult result = await AblageActions.UploadAsync(ctx, store, who,
            folder, name, stream, null, "", MaxCreateBytes, ct, "upload");
        if (result.Error is not null) return Failed(result.Error);
        FileItem file = result.File!;
        // Runs only if at least one of the three fields was given, and then writes all three. A
        // field left out becomes "": giving only tags sets title and description to empty. Name
        // and folder are passed unchanged. The returned reason is not looked at, so the answer
        // still says applied.
        if (Has(a, "title") || Has(a, "tags") || Has(a, "description"))
            await AblageActions.UpdateFileAsync(ctx, store, who, file, file.Name,
                Str(a, "title"), Str(a, "description"), Str(a, "tags"), file.FolderId, ct);
        // The undo deletes the file for good through file.remove, not via the bin.
        return Answer("applied", $"Datei „{file.Name}“ angelegt (id {file.Id}).", new JsonObject { ["id"] = file.Id },
            undo: FileRemove.Name, undoArgs: new JsonObject { ["id"] = file.Id });
    }

    /// <summary>
    /// Snapshot for file.restore; its keys are exactly the ones FileRestoreAsync reads back.
    /// </summary>
    private static JsonObject FileState(FileItem f) => new()
    {
        ["id"] = f.Id, ["name"] = f.Name, ["title"] = f.Title, ["description"] = f.Description,
        ["tags"] = f.Tags, ["folder"] = f.FolderId, ["trashed"] = f.IsTrashed
    };

    /// <summary>
    /// Same pattern as FolderUpdateAsync: snapshot first, then a full set of values where absent
    /// fields keep their current value, with the name's extension left to UpdateFileAsync.
    /// </summary>
    private static async Task<JsonNode> FileUpdateAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        FileItem? f = await store.FileAsync(Num(a, "id"), ct);
        if (f is null) return Failed("Diese Datei gibt es nicht.");
        var before = FileState(f);
        string? why = await AblageActions.UpdateFileAsync(ctx, store, Actor.Op(ctx), f,
            Has(a, "name") ? Str(a, "name") : f.Name,
            Has(a, "title") ? Str(a, "title") : f.Title,
            Has(a, "description") ? Str(a, "description") : f.Description,
            Has(a, "tags") ? Str(a, "tags") : f.Tags,
            Has(a, "folder") ? Num(a, "folder") : f.FolderId, ct);
        if (why is not null) return Failed(why);
        return Answer("applied", $"Datei „{f.Name}“ geändert.", new JsonObject { ["id"] = f.Id },
            undo: FileRestore.Name, undoArgs: before);
    }

    /// <summary>
    /// A file already in the bin gives skipped-exists without an undo, so a second delete offers no
    /// restore.
    /// </summary>
    private static async Task<JsonNode> FileDeleteAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        FileItem? f = await store.FileAsync(Num(a, "id"), ct);
        if (f is null) return Failed("Diese Datei gibt es nicht.");
        if (f.IsTrashed)
            return Answer("skipped-exists", $"„{f.Name}“ liegt schon im Papierkorb.");
        var before = FileState(f);
        await AblageActions.TrashFileAsync(store, Actor.Op(ctx), f, ct);
        return Answer("applied", $"„{f.Name}“ liegt im Papierkorb.", new JsonObject { ["id"] = f.Id },
            undo: FileRestore.Name, undoArgs: before);
    }

    // Rückgängig für file.create und doc.create: die eben angelegte Datei endgültig entfernen.
    private static async Task<JsonNode> FileRemoveAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        // A missing file is reported as skipped-exists. Otherwise the file is purged whatever its
        // trash state, without any check that it is still unchanged since creation.
        var store = new AblageStore(ctx.Data);
        FileItem? f = await store.FileAsync(Num(a, "id"), ct);
        if (f is null)
            return Answer("skipped-exists", "Die Datei ist schon weg.");
        await AblageActions.PurgeFileAsync(ctx, store, Actor.Op(ctx), f, ct);
        return Answer("applied", $"„{f.Name}“ entfernt.");
    }

    private static async Task<JsonNode> FileRestoreAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        // Writes the FileState snapshot back in one update, cleaning each field again, then logs
        // "restore" under the restored name.
        var store = new AblageStore(ctx.Data);
        FileItem? f = await store.FileAsync(Num(a, "id"), ct);
        if (f is null) return Failed("Diese Datei gibt es nicht mehr.");
        FolderTree tree = await store.TreeAsync(ct);
        long folder = Num(a, "folder");
        // If the snapshot's folder is no longer in the tree, the file stays in its current folder
        // instead of being moved to a folder that does not exist.
        if (!tree.Exists(folder)) folder = f.FolderId;
        // Tags are split and joined again, so the stored form is normalised the same way as other
        // tag input; an empty name keeps the current one.
        var values = new Dictionary<string, object?>
        {
            ["name"] = AblageText.CleanName(Str(a, "name")) is { Length: > 0 } n ? n : f.Name,
            ["title"] = AblageText.Line(Str(a, "title"), 200),
            ["description"] = AblageText.Para(Str(a, "description"), 2000),
            ["tags"] = AblageText.JoinTags(AblageText.SplitTags(Str(a, "tags"))),
            ["folder_id"] = folder,
            ["updated"] = DateTime.UtcNow
        };
        // The same rule as for folders: only an explicit trashed false in the snapshot, together
        // with a file that is trashed now, clears the deletion fields.
        if (a["trashed"] is JsonValue tv && tv.TryGetValue(out bool trashed) && !trashed && f.IsTrashed)
        {
            values["deleted"] = null;
            values["deleted_by"] = null;
            values["deleted_name"] = null;
        }
        await store.Files.UpdateAsync(f.Id, values, ct);
        await AblageActions.LogAsync(store, Actor.Op(ctx), "restore", "file", f.Id, (string)values["name"]!, "", ct);
        return Answer("applied", $"„{values["name"]}“ wiederhergestellt.");
    }

    #endregion

    #region Protokoll

    /// <summary>
    /// Limit defaults to 100 and is clamped to 1..1000. file takes precedence over folder; with
    /// neither, the kind is null and the id 0, and the whole log is read.
    /// </summary>
    private static async Task<JsonNode> ActivityListAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        long limitRaw = Num(a, "limit");
        int limit = (int)Math.Clamp(limitRaw > 0 ? limitRaw : 100, 1, 1000);
        IReadOnlyList<Activity> items = Has(a, "file") ? await store.ActivityAsync("file", Num(a, "file"), limit, ct)
            : Has(a, "folder") ? await store.ActivityAsync("folder", Num(a, "folder"), limit, ct)
            : await store.ActivityAsync(null, 0, limit, ct);
        // Each entry is mapped one to one, keeping the store's order (the spec describes it as
        // newest first).
        var list = new JsonArray([.. items.Select(x => (JsonNode)new JsonObject
        {
            ["at"] = Iso(x.At),
            ["by"] = x.ByName,
            ["action"] = x.Action,
            ["kind"] = x.Kind,
            ["id"] = x.ItemId,
            ["item"] = x.ItemName,
            ["detail"] = x.Detail
        })]);
        return Answer("applied", $"{list.Count} Einträge", new JsonObject { ["activity"] = list });
    }

    #endregion

    #region Dokumente und Vorlagen

    // Die Vorlagen, wie das Backoffice sie sieht.
    private static async Task<JsonNode> TemplateListAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Uses Viewer.Backoffice, so every template folder counts regardless of its read rights.
        // Names are shown without their extension, and the path comes from the current tree.
        var store = new AblageStore(ctx.Data);
        FolderTree tree = await store.TreeAsync(ct);
        IReadOnlyList<FileItem> templates = await AblageDocs.TemplatesAsync(store, tree, Viewer.Backoffice, ct);
        var list = new JsonArray([.. templates.Select(t => (JsonNode)new JsonObject
        {
            ["id"] = t.Id,
            ["name"] = AblagePrint.StripExt(t.Shown),
            ["folder"] = t.FolderId,
            ["path"] = tree.PathText(t.FolderId)
        })]);
        return Answer("applied", $"{list.Count} Vorlage(n)", new JsonObject { ["templates"] = list });
    }

    /// <summary>
    /// Only files that AblageDocs.IsDoc accepts are read. A version of 0 or none asks for the
    /// current text, and a null text from ReadTextAsync means the requested version does not exist.
    /// </summary>
    private static async Task<JsonNode> DocReadAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        FileItem? f = await store.FileAsync(Num(a, "id"), ct);
        if (f is null) return Failed("Diese Datei gibt es nicht.");
        if (!AblageDocs.IsDoc(f))
            return Failed($"„{f.Name}“ ist kein geschriebenes Dokument (.md) — der Inhalt anderer Dateien wird nicht gelesen.");
        long version = Num(a, "version");
        string? text = await AblageDocs.ReadTextAsync(ctx, store, f, version, ct);
        if (text is null) return Failed("Diese Version gibt es nicht.");
        // version echoes the requested number, or f.Version when none was asked for.
        // current_version is always the newest, so a caller reading an old version can still see
        // which version is current.
        return Answer("applied", f.Name, new JsonObject
        {
            ["id"] = f.Id,
            ["name"] = f.Name,
            ["title"] = f.Title,
            ["folder"] = f.FolderId,
            ["version"] = version > 0 ? version : f.Version,
            ["current_version"] = f.Version,
            ["updated"] = Iso(f.Updated),
            ["updated_by"] = f.UpdatedName,
            ["text"] = text
        });
    }

    // Anlegen aus Vorlage oder aus Markdown; auf eine vorhandene Datei wird NICHTS geschrieben.
    private static async Task<JsonNode> DocCreateAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        // Unlike file.create, the folder is checked here against both Exists and IsGone before
        // anything else. An empty title, after shortening to 120 characters, is refused, and the
        // file name is derived from the title through NameFor.
        var store = new AblageStore(ctx.Data);
        FolderTree tree = await store.TreeAsync(ct);
        long folder = Num(a, "folder");
        if (!tree.Exists(folder) || tree.IsGone(folder)) return Failed("Diesen Ordner gibt es nicht.");
        string title = AblageText.Line(Str(a, "title"), 120);
        if (title.Length == 0) return Failed("title fehlt.");
        string name = AblageDocs.NameFor(ctx, title);
        // The duplicate check uses the derived name, so two titles that map to the same name are
        // treated as one document.
        if (await store.FileByNameAsync(folder, name, ct) is { } existing)
            return Answer("skipped-exists", $"„{existing.Name}“ gibt es in diesem Ordner schon (id {existing.Id}).",
                new JsonObject { ["id"] = existing.Id });
        // A template id given as non-blank text goes to AblagePublic.NewDocAsync with Backoffice
        // viewing rights; otherwise the Markdown text goes to AblageDocs.CreateAsync.
        Actor who = Actor.Op(ctx);
        (FileItem? file, string? why) = Str(a, "template").Trim().Length > 0
            ? await AblagePublic.NewDocAsync(ctx, store, tree, Viewer.Backoffice, who, folder, title,
                Str(a, "template"), ct)
            : await AblageDocs.CreateAsync(ctx, store, who, folder, title, Str(a, "text"), ct);
        // Either a reason or a missing file counts as failure, with a fallback message when no
        // reason was given.
        if (why is not null || file is null) return Failed(why ?? "Das Dokument konnte nicht angelegt werden.");
        // The new version is returned so the caller can pass it as base_version to a later
        // doc.update.
        return Answer("applied", $"Dokument „{file.Name}“ angelegt (id {file.Id}).",
            new JsonObject { ["id"] = file.Id, ["version"] = file.Version },
            undo: FileRemove.Name, undoArgs: new JsonObject { ["id"] = file.Id });
    }

    // Neue Version; base_version geht an das Speichern mit, damit nichts über eine inzwischen
    // fremd gespeicherte Fassung geschrieben wird. Rückgängig macht die vorige Version wieder aktuell.
    private static async Task<JsonNode> DocUpdateAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        // Checks in order: the file exists, is not in the bin, and has a text key. Has treats
        // "text": null as missing, while an empty string is accepted as the new text.
        var store = new AblageStore(ctx.Data);
        FileItem? f = await store.FileAsync(Num(a, "id"), ct);
        if (f is null) return Failed("Diese Datei gibt es nicht.");
        if (f.IsTrashed) return Failed($"„{f.Name}“ liegt im Papierkorb.");
        if (!Has(a, "text")) return Failed("text fehlt (der ganze neue Text).");
        // The version before the save becomes the undo target. For example, a file at version 3
        // saved to version 4 gets the undo doc.revert with id and version 3.
        long before = f.Version;
        // A missing base_version reaches SaveAsync as 0; how SaveAsync treats that, and how it
        // detects a version saved by someone else, is decided there.
        AblageDocs.SaveResult result = await AblageDocs.SaveAsync(ctx, store, Actor.Op(ctx), f,
            Str(a, "text"), Num(a, "base_version"), Str(a, "note"), ct);
        if (result.Error is not null) return Failed(result.Error);
        // An unchanged text is answered as skipped-exists with the current version and no undo,
        // since there is nothing to revert.
        if (!result.Changed)
            return Answer("skipped-exists", $"Der Text von „{f.Name}“ ist unverändert.",
                new JsonObject { ["id"] = f.Id, ["version"] = f.Version });
        return Answer("applied", $"„{f.Name}“ gespeichert (Version {result.File!.Version}).",
            new JsonObject { ["id"] = f.Id, ["version"] = result.File.Version },
            undo: DocRevert.Name, undoArgs: new JsonObject { ["id"] = f.Id, ["version"] = before });
    }

    /// <summary>
    /// A trashed file must be brought back first. The version number is passed to
    /// RestoreVersionAsync as given, and its reason string decides between success and failure.
    /// </summary>
    private static async Task<JsonNode> DocRevertAsync(IPluginContext ctx, JsonObject a, CancellationToken ct)
    {
        var store = new AblageStore(ctx.Data);
        FileItem? f = await store.FileAsync(Num(a, "id"), ct);
        if (f is null) return Failed("Diese Datei gibt es nicht mehr.");
        if (f.IsTrashed) return Failed($"„{f.Name}“ liegt im Papierkorb – erst zurückholen.");
        string? why = await AblageActions.RestoreVersionAsync(ctx, store, Actor.Op(ctx), f, Num(a, "version"), ct);
        return why is null
            ? Answer("applied", $"Version {Num(a, "version")} von „{f.Name}“ ist wieder aktuell.")
            : Failed(why);
    }

    #endregion
}
