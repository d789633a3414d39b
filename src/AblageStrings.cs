// Die Texte des Plugins. Alles, was die Website sagt – Beschriftungen, Meldungen,
// Hilfetexte –, kommt aus dieser Datei, auf Deutsch und auf Englisch.
//
// Schlüssel: „ablage.“ + Abschnitt + Name. Texte mit „{0}“ (Platzhaltern) sind Sätze mit einer
// Zahl, einem Namen oder einer Fehlermeldung.

namespace NorreRo.Plugin.Ablage;

/// <summary>
/// Holds every interface text of the plugin as one table of (key, German, English) triples in All.
/// Register turns that table into one dictionary per language and hands each to the plugin builder.
/// Both dictionaries come from the same rows, so the German and English key sets are always
/// identical. The table keeps separate ".1" and ".n" keys even where one language needs no
/// difference: "ablage.count.folder.1" and "ablage.count.folder.n" are both "{0} Ordner" in German,
/// but "{0} folder" and "{0} folders" in English. Both keys must therefore stay, even when the
/// German texts match.
/// </summary>
public static class AblageStrings
{
    /// <summary>
    /// Passes the German map under "de" and the English map under "en" to the builder's Strings
    /// method. Dict runs at call time, so each map reflects the contents of All when Register is
    /// called. The static initializer of All has already run by then, because it runs before any
    /// static member of the class is first used. A new text needs only a new row in All; both
    /// languages then receive it through this method without further changes.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        // Index 0 selects the De column of every row, so the map sent under "de" pairs each key
        // with its German text. For example, "ablage.tileTrash" maps to "{0} im Papierkorb".
        b.Strings("de", Dict(0));
        // Index 1 selects the En column of every row, so the map sent under "en" carries the same
        // keys with their English texts. For example, "ablage.tileTrash" maps to "{0} in the
        // trash". This call builds a separate dictionary from the German one, so the two maps
        // share no instance.
        b.Strings("en", Dict(1));
    }

    /// <summary>
    /// Builds a fresh dictionary from All on every call, keyed by the Key column. It takes the
    /// German text only when i is exactly 0; any other value, such as 1 or 2, yields the English
    /// text. Tracing the row ("ablage.nav", "Ablage", "Documents"): Dict(0) gives "ablage.nav" →
    /// "Ablage", and Dict(1) gives "ablage.nav" → "Documents". ToDictionary throws an
    /// ArgumentException when two rows share a key, so every key in All must be unique. Otherwise
    /// Register fails for both languages before any text is handed over. Keys are compared with the
    /// default string comparer, so they are case-sensitive: "ablage.Nav" and "ablage.nav" would
    /// count as different keys. The placeholders such as "{0}" and "{1}" are copied unchanged;
    /// nothing here fills them in.
    /// </summary>
    private static Dictionary<string, string> Dict(int i)
        => All.ToDictionary(r => r.Key, r => i == 0 ? r.De : r.En);

    // (Schlüssel, Deutsch, Englisch).
    public static readonly (string Key, string De, string En)[] All =
    {
        // Ordner und Dateien
        ("ablage.nav", "Ablage", "Documents"),
        ("ablage.area", "Dokumente", "Documents"),
        ("ablage.tile", "Dateien in der Ablage", "Files in the store"),
        ("ablage.tileTrash", "{0} im Papierkorb", "{0} in the trash"),
        ("ablage.deletedMember", "Gelöschtes Mitglied", "Deleted member"),
        ("ablage.search.kind", "Dokument", "Document"),
        ("ablage.links.group", "Ablage", "Documents"),
        ("ablage.links.folder", "Ordner: {0}", "Folder: {0}"),
        ("ablage.note.restored", "Version {0} wiederhergestellt", "Version {0} restored"),

        // Die Sichtbarkeit eines Ordners.
        ("ablage.rights.public", "Öffentlich (alle)", "Public (everybody)"),
        ("ablage.rights.members", "Alle angemeldeten Mitglieder", "All signed-in members"),
        ("ablage.rights.rolesList", "Rollen: {0}", "Roles: {0}"),
        ("ablage.rights.rolesNone", "Rollen (keine eingetragen)", "Roles (none entered)"),
        ("ablage.rights.none", "Nur Backoffice", "Back office only"),
        ("ablage.rights.inherited", "geerbt", "inherited"),
        ("ablage.count.file.1", "{0} Datei", "{0} file"),
        ("ablage.count.file.n", "{0} Dateien", "{0} files"),
        ("ablage.count.folder.1", "{0} Ordner", "{0} folder"),
        ("ablage.count.folder.n", "{0} Ordner", "{0} folders"),
        ("ablage.count.hit.1", "{0} Treffer", "{0} result"),
        ("ablage.count.hit.n", "{0} Treffer", "{0} results"),
        ("ablage.count.uploaded.1", "{0} Datei hochgeladen.", "{0} file uploaded."),
        ("ablage.count.uploaded.n", "{0} Dateien hochgeladen.", "{0} files uploaded."),
        ("ablage.count.asVersion.1", "Davon war eine schon da und ist jetzt eine neue Version – die alte bleibt unter „Versionen“.", "One of them existed and is now a new version – the old one stays under \"Versions\"."),
        ("ablage.count.asVersion.n", "Davon waren {0} schon da und sind jetzt neue Versionen – die alten bleiben unter „Versionen“.", "{0} of them existed and are now new versions – the old ones stay under \"Versions\"."),

        // Meldungen nach einer Änderung im Mitgliederbereich.
        ("ablage.msg.uploaded", "Hochgeladen.", "Uploaded."),
        ("ablage.msg.versionUploaded", "Neue Version gespeichert – die alte bleibt unter „Versionen“.", "New version saved – the old one stays under \"Versions\"."),
        ("ablage.msg.versionRestored", "Die ältere Version ist wieder die aktuelle (als neue Version gespeichert).", "The older version is current again (saved as a new version)."),
        ("ablage.msg.folderCreated", "Ordner angelegt.", "Folder created."),
        ("ablage.msg.saved", "Gespeichert.", "Saved."),
        ("ablage.msg.trashed", "In den Papierkorb gelegt.", "Moved to the trash."),
        ("ablage.msg.restored", "Aus dem Papierkorb zurückgeholt.", "Restored from the trash."),
        ("ablage.msg.nothing", "Keine Datei ausgewählt.", "No file chosen."),
        ("ablage.log.upload", "hochgeladen", "uploaded"),
        ("ablage.log.version", "neue Version", "new version"),
        ("ablage.log.rename", "umbenannt (vorher)", "renamed (before)"),
        ("ablage.log.move", "verschoben nach", "moved to"),
        ("ablage.log.edit", "Angaben geändert", "details changed"),
        ("ablage.log.trash", "in den Papierkorb gelegt", "moved to the trash"),
        ("ablage.log.restore", "zurückgeholt", "restored"),
        ("ablage.log.purge", "endgültig gelöscht", "deleted for good"),
        ("ablage.log.folder.create", "Ordner angelegt in", "folder created in"),
        ("ablage.log.folder.rename", "Ordner umbenannt (vorher)", "folder renamed (before)"),
        ("ablage.log.folder.move", "Ordner verschoben nach", "folder moved to"),
        ("ablage.log.folder.rights", "Rechte geändert", "rights changed"),
        ("ablage.log.folder.edit", "Ordner geändert", "folder changed"),
        ("ablage.log.job", "Papierkorb (automatisch)", "Trash (automatic)"),

        ("ablage.err.nameMissing", "Bitte einen Namen eingeben.", "Please enter a name."),
        ("ablage.err.noFolder", "Diesen Ordner gibt es nicht (mehr).", "This folder does not exist (any more)."),
        ("ablage.err.noFile", "Diese Datei gibt es nicht (mehr).", "This file does not exist (any more)."),
        ("ablage.err.noVersion", "Diese Version gibt es nicht.", "This version does not exist."),
        ("ablage.err.folderExists", "Einen Ordner „{0}“ gibt es hier schon.", "There is already a folder \"{0}\" here."),
        ("ablage.err.fileExists", "Eine Datei „{0}“ gibt es dort schon.", "There is already a file \"{0}\" there."),
        ("ablage.err.loop", "Ein Ordner kann nicht in sich selbst oder einen seiner Unterordner.", "A folder cannot go into itself or one of its sub-folders."),
        ("ablage.err.parentTrashed", "Der übergeordnete Ordner liegt selbst im Papierkorb – zuerst ihn zurückholen.", "The parent folder is in the trash itself – restore it first."),
        ("ablage.err.folderTrashed", "Der Ordner der Datei liegt im Papierkorb – zuerst den Ordner zurückholen.", "The file's folder is in the trash – restore the folder first."),
        ("ablage.err.type", "„{0}“: Diese Art von Datei kann nicht abgelegt werden (erlaubt: PDF, Office-Dateien, Bilder, Text, CSV, ZIP).", "\"{0}\": this kind of file cannot be stored (allowed: PDF, Office files, pictures, text, CSV, ZIP)."),
        ("ablage.err.tooLarge", "Die Datei ist größer als {0}.", "The file is larger than {0}."),
        ("ablage.err.empty", "Die Datei ist leer.", "The file is empty."),
        ("ablage.err.content", "Der Inhalt passt nicht zur Endung {0} – die Datei wurde nicht gespeichert.", "The content does not match the extension {0} – the file was not stored."),
        ("ablage.err.cannotTrashFolder", "Diesen Ordner kannst du nicht in den Papierkorb legen.", "You cannot move this folder to the trash."),
        // Schreiben heißt: hochladen, ersetzen, umbenennen, Ordner anlegen, löschen.
        ("ablage.err.noWriteThere", "In diesen Ordner darfst du nicht schreiben.", "You may not write to that folder."),

        // Beschriftungen
        ("ablage.field.name", "Name", "Name"),
        ("ablage.field.fileName", "Dateiname", "File name"),
        ("ablage.field.title", "Titel", "Title"),
        ("ablage.field.description", "Beschreibung", "Description"),
        ("ablage.field.tags", "Schlagwörter", "Keywords"),
        ("ablage.field.tagsHint", "z. B. Protokoll, 2026", "e.g. minutes, 2026"),
        ("ablage.field.folder", "Ordner", "Folder"),
        ("ablage.field.size", "Größe", "Size"),
        ("ablage.field.version", "Version", "Version"),
        ("ablage.field.changed", "Geändert", "Changed"),
        ("ablage.field.date", "Datum", "Date"),
        ("ablage.field.by", "Von", "By"),
        ("ablage.field.note", "Notiz zur Version", "Note on the version"),
        ("ablage.field.type", "Art", "Type"),

        // Nicht gefunden.
        ("ablage.pub.notFound", "Nicht gefunden", "Not found"),
        ("ablage.pub.notFoundText", "Diesen Ordner oder diese Datei gibt es nicht – oder sie ist für dein Konto nicht freigegeben.", "This folder or file does not exist – or it is not shared with your account."),
        ("ablage.pub.toStart", "Zur Übersicht", "To the overview"),

        ("ablage.pub.signInFirst", "Die Dokumente sind für Mitglieder. Bitte melde dich an.", "The documents are for members. Please sign in."),
        ("ablage.pub.signIn", "Anmelden", "Sign in"),
        ("ablage.pub.nothingYet", "Für dein Konto sind noch keine Ordner freigegeben.", "No folders are shared with your account yet."),
        ("ablage.pub.moreWhenSignedIn", "Mitglieder sehen nach der Anmeldung mehr.", "Members see more once signed in."),

        // Die Übersicht: Suche und zuletzt geändert, Ordner.
        ("ablage.pub.recent", "Zuletzt geändert", "Recently changed"),
        ("ablage.pub.whoReads", "Sichtbar für: {0}", "Visible to: {0}"),
        ("ablage.pub.inBackoffice", "Im Backoffice", "In the back office"),

        ("ablage.pub.emptyFolder", "In diesem Ordner liegt noch nichts.", "Nothing in this folder yet."),
        ("ablage.pub.twoFactorToWrite", "Zum Bearbeiten brauchst du die Anmeldung mit zweitem Faktor.", "To make changes you need sign-in with a second factor."),
        ("ablage.pub.twoFactorSetUp", "Jetzt einrichten", "Set it up now"),
        ("ablage.pub.upload", "Dateien hochladen", "Upload files"),
        ("ablage.pub.uploadHint", "PDF, Office-Dateien, Bilder, Text, CSV oder ZIP, je höchstens {0}. Eine Datei mit gleichem Namen wird als neue Version gespeichert.", "PDF, Office files, pictures, text, CSV or ZIP, at most {0} each. A file with the same name is saved as a new version."),
        ("ablage.pub.uploadButton", "Hochladen", "Upload"),
        ("ablage.pub.adminUpload", "Als Admin lädst du Dateien im Backoffice hoch.", "As an admin you upload files in the back office."),
        ("ablage.pub.newFolder", "Neuer Unterordner", "New sub-folder"),
        ("ablage.pub.newFolderHint", "Der neue Ordner hat dieselben Rechte wie dieser.", "The new folder has the same rights as this one."),
        ("ablage.pub.create", "Anlegen", "Create"),
        ("ablage.pub.editFolder", "Ordner bearbeiten", "Edit folder"),
        ("ablage.pub.save", "Speichern", "Save"),
        ("ablage.pub.trashFolder", "Ordner in den Papierkorb", "Move folder to the trash"),
        ("ablage.pub.trashFolderConfirm", "Den Ordner „{0}“ mit allem, was darin ist, in den Papierkorb legen?", "Move the folder \"{0}\" and everything in it to the trash?"),
        ("ablage.pub.trash", "Papierkorb", "Trash"),

        // Eine Datei.
        ("ablage.pub.download", "Herunterladen", "Download"),
        ("ablage.pub.openNew", "In neuem Fenster", "In a new window"),
        ("ablage.pub.noPreview", "Für diese Art von Datei gibt es keine Vorschau – bitte herunterladen.", "There is no preview for this kind of file – please download it."),
        ("ablage.pub.versions", "Versionen", "Versions"),
        ("ablage.pub.current", "aktuell", "current"),
        ("ablage.pub.restoreVersion", "Wiederherstellen", "Restore"),
        ("ablage.pub.restoreVersionConfirm", "Version {0} wieder zur aktuellen machen? Sie wird als neue Version gespeichert, nichts geht verloren.", "Make version {0} the current one again? It is saved as a new version, nothing is lost."),
        ("ablage.pub.newVersion", "Neue Version hochladen", "Upload a new version"),
        ("ablage.pub.uploadVersion", "Als neue Version speichern", "Save as new version"),
        ("ablage.pub.editFile", "Datei bearbeiten", "Edit file"),
        ("ablage.pub.trashFile", "In den Papierkorb", "Move to the trash"),
        ("ablage.pub.trashFileConfirm", "„{0}“ in den Papierkorb legen?", "Move \"{0}\" to the trash?"),
        ("ablage.pub.history", "Verlauf", "History"),

        // Suche, Papierkorb, Hochladen.
        ("ablage.pub.search", "Suchen", "Search"),
        ("ablage.pub.searchPlaceholder", "Name oder Schlagwort …", "Name or keyword …"),
        ("ablage.pub.searchTitle", "Suche: „{0}“", "Search: \"{0}\""),
        ("ablage.pub.taggedTitle", "Schlagwort: {0}", "Keyword: {0}"),
        ("ablage.pub.noHits", "Nichts gefunden.", "Nothing found."),
        ("ablage.pub.trashHint", "Was hier liegt, wird nach {0} Tagen endgültig gelöscht.", "What lies here is deleted for good after {0} days."),
        ("ablage.pub.trashEmpty", "Der Papierkorb ist leer.", "The trash is empty."),
        ("ablage.pub.trashedBy", "Gelöscht", "Deleted"),
        ("ablage.pub.restore", "Zurückholen", "Restore"),
        ("ablage.pub.uploadResult", "Hochladen", "Upload"),
        ("ablage.pub.uploadRefused", "Diese Dateien wurden nicht gespeichert:", "These files were not stored:"),

        // Kleinkram.
        ("ablage.pub.back", "Zurück", "Back"),
        ("ablage.pub.asAdmin", "Admin", "Admin"),
        ("ablage.pub.path", "Pfad", "Path"),
        ("ablage.pub.confirmYes", "Ja", "Yes"),
        ("ablage.pub.confirmNo", "Abbrechen", "Cancel"),

        // === Backoffice ==========================================================

        ("ablage.admin.folders", "Ordner", "Folders"),
        ("ablage.admin.foldersShort", "Ordner", "Folders"),
        ("ablage.admin.files", "Dateien", "Files"),
        ("ablage.admin.search", "Suche", "Search"),
        ("ablage.admin.trash", "Papierkorb", "Trash"),
        ("ablage.admin.log", "Protokoll", "Log"),
        ("ablage.admin.settings", "Einstellungen", "Settings"),

        ("ablage.admin.colFolder", "Ordner", "Folder"),
        ("ablage.admin.colRead", "Lesen", "Read"),
        ("ablage.admin.colWrite", "Schreiben", "Write"),
        ("ablage.admin.colFiles", "Dateien", "Files"),
        ("ablage.admin.colAction", "Was", "What"),
        ("ablage.admin.colItem", "Ordner / Datei", "Folder / file"),
        ("ablage.admin.all", "Alle", "All"),
        ("ablage.admin.up", "Nach oben", "Move up"),
        ("ablage.admin.down", "Nach unten", "Move down"),
        ("ablage.admin.addSub", "Unterordner anlegen", "Add sub-folder"),
        ("ablage.admin.edit", "Bearbeiten", "Edit"),
        ("ablage.admin.toTrash", "In den Papierkorb", "Move to the trash"),
        ("ablage.admin.trashFolderConfirm", "Den Ordner „{0}“ mit allem, was darin ist, in den Papierkorb legen?", "Move the folder \"{0}\" and everything in it to the trash?"),
        ("ablage.admin.trashFileConfirm", "„{0}“ in den Papierkorb legen?", "Move \"{0}\" to the trash?"),
        ("ablage.admin.trashedFolder", "Ordner „{0}“ liegt im Papierkorb.", "Folder \"{0}\" is in the trash."),
        ("ablage.admin.trashedFile", "„{0}“ liegt im Papierkorb.", "\"{0}\" is in the trash."),
        ("ablage.admin.searchFolders", "Ordner suchen …", "Search folders …"),
        ("ablage.admin.searchFiles", "Dateien suchen …", "Search files …"),
        ("ablage.admin.searchLog", "Protokoll durchsuchen …", "Search the log …"),
        ("ablage.admin.searchLabel", "Name, Titel, Schlagwort oder Beschreibung", "Name, title, keyword or description"),
        ("ablage.admin.noFolders", "Noch keine Ordner.", "No folders yet."),
        ("ablage.admin.noFiles", "Noch keine Dateien in diesem Ordner.", "No files in this folder yet."),
        ("ablage.admin.noSubfolders", "Keine Unterordner.", "No sub-folders."),
        ("ablage.admin.noHistory", "Noch nichts protokolliert.", "Nothing logged yet."),
        ("ablage.admin.newFolder", "Neuer Ordner", "New folder"),
        ("ablage.admin.openArea", "Im Mitgliederbereich ansehen", "View in the member area"),

        // Ordnerbaum.
        ("ablage.admin.treeHelp", "Rechte werden nach unten vererbt, solange ein Ordner keine eigenen hat. Ein Ordner auf oberster Ebene ohne eigene Rechte ist nur im Backoffice zu sehen.", "Rights pass down the tree until a folder sets its own. A top-level folder without rights of its own is only visible in the back office."),
        ("ablage.admin.parent", "Liegt in", "Inside"),
        ("ablage.admin.topLevel", "— oberste Ebene —", "— top level —"),

        // Die Rechte eines Ordners.
        ("ablage.admin.rights", "Rechte", "Rights"),
        ("ablage.admin.readMode", "Wer darf lesen?", "Who may read?"),
        ("ablage.admin.writeMode", "Wer darf schreiben?", "Who may write?"),
        ("ablage.admin.inheritAs", "Wie übergeordnet ({0})", "As above ({0})"),
        ("ablage.admin.byRoles", "Mitglieder mit diesen Rollen", "Members with these roles"),
        ("ablage.admin.readRoles", "Rollen zum Lesen", "Roles that may read"),
        ("ablage.admin.writeRoles", "Rollen zum Schreiben", "Roles that may write"),
        ("ablage.admin.rolesHelp", "Rollen der Mitgliederkonten – und Rollen aus anderen Plugins, z. B. „vorstand“ aus dem Verein.", "Roles of the member accounts – and roles from other plugins, e.g. \"vorstand\" from the club plugin."),
        ("ablage.admin.writeHelp", "Schreiben heißt: hochladen, neue Versionen, umbenennen, Unterordner anlegen, in den Papierkorb legen. Wer schreiben darf, darf auch lesen. Rechte ändern geht nur hier im Backoffice.", "Writing means: upload, new versions, rename, create sub-folders, move to the trash. Whoever may write may also read. Rights are changed only here in the back office."),
        ("ablage.admin.rightsHelp", "Lesen und Schreiben werden je Ordner nach Rollen vergeben und nach unten vererbt. Ein öffentlicher Ordner (z. B. „Satzung“) ist auch ohne Anmeldung sichtbar.", "Reading and writing are granted per folder by roles and passed down. A public folder (e.g. \"Statutes\") is visible without signing in."),
        ("ablage.admin.save", "Speichern", "Save"),

        ("ablage.admin.saved", "Gespeichert.", "Saved."),
        ("ablage.admin.subfolders", "Unterordner", "Sub-folders"),
        ("ablage.admin.folderSettings", "Ordner", "Folder"),
        ("ablage.admin.effective", "Es gilt", "In effect"),
        ("ablage.admin.created", "Angelegt", "Created"),
        ("ablage.admin.download", "Herunterladen", "Download"),
        ("ablage.admin.downloads", "Heruntergeladen", "Downloads"),
        ("ablage.admin.chooseFile", "Datei", "File"),
        ("ablage.admin.uploadHelp", "Höchstens {0}. Eine Datei mit gleichem Namen wird als neue Version gespeichert.", "At most {0}. A file with the same name is saved as a new version."),
        ("ablage.admin.upload", "Hochladen", "Upload"),
        ("ablage.admin.uploaded", "„{0}“ hochgeladen.", "\"{0}\" uploaded."),
        ("ablage.admin.uploadedVersion", "„{0}“ als Version {1} gespeichert.", "\"{0}\" saved as version {1}."),
        ("ablage.admin.noFileChosen", "Keine Datei ausgewählt.", "No file chosen."),
        ("ablage.admin.uploadVersion", "Als neue Version speichern", "Save as new version"),
        ("ablage.admin.versionSaved", "Version {0} gespeichert.", "Version {0} saved."),
        ("ablage.admin.versionRestored", "Version {0} ist wieder die aktuelle.", "Version {0} is current again."),
        ("ablage.admin.restoreVersion", "Wiederherstellen", "Restore"),

        // Papierkorb, Protokoll.
        ("ablage.admin.isTrashed", "Liegt im Papierkorb seit {0} ({1}).", "In the trash since {0} ({1})."),
        ("ablage.admin.nameHelp", "Die Endung bleibt; sie sagt, was die Datei ist.", "The extension stays; it says what the file is."),
        ("ablage.admin.fileData", "Angaben", "Details"),
        ("ablage.admin.preview", "Vorschau", "Preview"),
        ("ablage.admin.restore", "Zurückholen", "Restore"),
        ("ablage.admin.restored", "„{0}“ ist zurück.", "\"{0}\" is back."),
        ("ablage.admin.purge", "Endgültig löschen", "Delete for good"),
        ("ablage.admin.purgeConfirm", "„{0}“ endgültig löschen? Das kann nicht rückgängig gemacht werden.", "Delete \"{0}\" for good? This cannot be undone."),
        ("ablage.admin.purged", "„{0}“ ist endgültig gelöscht.", "\"{0}\" is deleted for good."),
        ("ablage.admin.emptyTrash", "Papierkorb leeren", "Empty the trash"),
        ("ablage.admin.emptyConfirm", "Alles im Papierkorb endgültig löschen? Das kann nicht rückgängig gemacht werden.", "Delete everything in the trash for good? This cannot be undone."),
        ("ablage.admin.emptied", "{0} Einträge endgültig gelöscht.", "{0} entries deleted for good."),
        ("ablage.admin.logHelp", "Herunterladen wird nicht protokolliert – nur gezählt.", "Downloads are not logged – only counted."),

        // Der Block mit den Dateien eines Ordners.
        ("ablage.block.name", "Dateien eines Ordners", "Files of a folder"),
        ("ablage.block.description", "Die Dateien eines Ordners der Ablage zum Herunterladen – jeder sieht nur, was er lesen darf.", "The files of a folder of the store to download – everybody sees only what they may read."),
        ("ablage.block.folder", "Ordner", "Folder"),
        ("ablage.block.heading", "Überschrift", "Heading"),
        ("ablage.block.headingPlaceholder", "Name des Ordners", "Name of the folder"),
        ("ablage.block.show", "Anzeige", "Display"),
        ("ablage.block.showList", "Liste", "List"),
        ("ablage.block.showDetails", "Liste mit Beschreibung und Datum", "List with description and date"),
        ("ablage.block.choose", "Bitte im Block einen Ordner der Ablage wählen.", "Please choose a folder of the store in the block."),
        ("ablage.block.hidden", "Dieser Ordner ist für Besucher ohne passende Rechte nicht sichtbar – hier erscheint dann nichts.", "This folder is not visible to visitors without the right to read it – nothing appears here for them."),

        // Einstellungen.
        ("ablage.set.group", "Ablage", "Documents"),
        ("ablage.set.title", "Name des Bereichs", "Name of the area"),
        ("ablage.set.titleHelp", "Überschrift unter /ablage; leer = „Dokumente“.", "Heading at /ablage; empty = \"Documents\"."),
        ("ablage.set.maxMb", "Größte Datei (MB)", "Largest file (MB)"),
        ("ablage.set.maxMbHelp", "Für das Hochladen im Mitgliederbereich (höchstens 200). Im Backoffice gilt zusätzlich die Grenze des Servers (etwa 28 MB).", "For uploads in the member area (at most 200). In the back office the server's limit (about 28 MB) applies as well."),
        ("ablage.set.trashDays", "Tage im Papierkorb", "Days in the trash"),
        ("ablage.set.trashDaysHelp", "Danach wird endgültig gelöscht.", "After that it is deleted for good."),
        ("ablage.set.twoFactor", "Zwei-Faktor-Anmeldung verlangen", "Require two-factor sign-in"),
        ("ablage.set.twoFactorOff", "Nein", "No"),
        ("ablage.set.twoFactorWrite", "Zum Schreiben", "For writing"),
        ("ablage.set.twoFactorAll", "Für alles außer Öffentlichem", "For everything except public folders"),
        ("ablage.set.twoFactorHelp", "Mitglieder ohne zweiten Faktor werden zum Einrichten geschickt.", "Members without a second factor are sent to set one up."),

        // Geschriebene Dokumente.
        ("ablage.err.docTooLong", "Der Text ist zu lang (höchstens {0} Zeichen).", "The text is too long (at most {0} characters)."),
        ("ablage.err.notDoc", "Das ist kein geschriebenes Dokument.", "This is not a written document."),
        ("ablage.err.docChanged", "Inzwischen hat {1} Version {0} gespeichert. Dein Text ist noch hier im Editor – „Speichern“ legt ihn als neue Version darüber, die andere bleibt unter „Versionen“.", "Meanwhile {1} saved version {0}. Your text is still here in the editor – \"Save\" puts it on top as a new version, the other one stays under \"Versions\"."),
        ("ablage.err.docExists", "„{0}“ gibt es in diesem Ordner schon.", "\"{0}\" already exists in this folder."),
        ("ablage.err.noTemplate", "Diese Vorlage gibt es nicht (mehr).", "This template does not exist (any more)."),
        ("ablage.doc.defaultName", "Dokument", "Document"),
        ("ablage.note.fromDoc", "aus dem Dokument (Version {0})", "from the document (version {0})"),
        ("ablage.log.doc.create", "Dokument geschrieben", "document written"),
        ("ablage.log.doc.pdf", "als PDF abgelegt", "stored as PDF"),
        ("ablage.log.folder.templates", "als Vorlagen-Ordner markiert", "marked as template folder"),
        ("ablage.log.folder.notemplates", "nicht mehr Vorlagen-Ordner", "no longer a template folder"),

        // Briefkopf des PDFs.
        ("ablage.set.groupPdf", "Briefkopf (PDF)", "Letterhead (PDF)"),
        ("ablage.set.pdfLogo", "Logo", "Logo"),
        ("ablage.set.pdfLogoHelp", "Oben links auf jedem PDF. Leer = das Logo der Website (ein SVG-Logo wird übersprungen).", "Top left on every PDF. Empty = the site's logo (an SVG logo is skipped)."),
        ("ablage.set.pdfHead", "Zeilen oben rechts", "Lines top right"),
        ("ablage.set.pdfLine", "Zeile hinzufügen", "Add line"),
        ("ablage.set.pdfHeadHelp", "Name, Anschrift, Kontakt – die erste Zeile fett. Leer = Name und Adresse der Website.", "Name, address, contact – the first line in bold. Empty = the site's name and address."),
        ("ablage.set.pdfFoot", "Fußzeile", "Footer"),
        ("ablage.set.pdfFootHelp", "Bis zu drei Zeilen unten auf jeder Seite (Bankverbindung, Registergericht …).", "Up to three lines at the foot of every page (bank details, register …)."),
        ("ablage.set.pdfColor", "Farbe", "Colour"),
        ("ablage.set.pdfColorHelp", "Linien und Zwischenüberschriften.", "Rules and section headings."),
        ("ablage.print.facts", "Stand {0} · Version {1}", "As of {0} · version {1}"),
        ("ablage.print.asOf", "Gedruckt am {0}", "Printed on {0}"),
        ("ablage.print.page", "Seite {0} von {1}", "Page {0} of {1}"),

        // Anlegen und Schreiben.
        ("ablage.pub.newDoc", "Neues Dokument schreiben", "Write a new document"),
        ("ablage.pub.newDocPlaceholder", "z. B. Protokoll Vorstandssitzung März", "e.g. Minutes board meeting March"),
        ("ablage.pub.noTemplate", "Leeres Dokument", "Empty document"),
        ("ablage.pub.template", "Vorlage", "Template"),
        ("ablage.pub.newDocHint", "Der Titel wird auch der Dateiname. Platzhalter der Vorlage (Datum, dein Name …) werden ausgefüllt.", "The title also becomes the file name. The template's placeholders (date, your name …) are filled in."),
        ("ablage.pub.newDocButton", "Anlegen und schreiben", "Create and write"),
        ("ablage.pub.editDoc", "Bearbeiten", "Edit"),
        ("ablage.pub.asPdf", "Als PDF", "As PDF"),
        ("ablage.pub.storePdf", "Als PDF ablegen", "Store as PDF"),
        ("ablage.pub.storePdfHint", "Legt das Dokument als PDF mit Briefkopf daneben in den Ordner (beim nächsten Mal als neue Version).", "Puts the document as a PDF with letterhead next to it in the folder (next time as a new version)."),
        ("ablage.pub.cancel", "Abbrechen", "Cancel"),
        ("ablage.pub.text", "Text", "Text"),
        ("ablage.pub.preview", "Vorschau", "Preview"),
        ("ablage.pub.notePlaceholder", "Was hat sich geändert? (optional)", "What changed? (optional)"),
        ("ablage.pub.formatHelp", "So wird formatiert", "How to format"),
        ("ablage.pub.editTitle", "{0} bearbeiten", "Edit {0}"),

        // Die Formatierung.
        ("ablage.fmt.heading", "Überschrift (# groß, ## mittel, ### klein)", "Heading (# large, ## medium, ### small)"),
        ("ablage.fmt.bold", "fett", "bold"),
        ("ablage.fmt.italic", "kursiv", "italic"),
        ("ablage.fmt.list", "Aufzählung (zwei Leerzeichen davor = eingerückt)", "Bullet list (two spaces before = indented)"),
        ("ablage.fmt.numbered", "nummerierte Liste", "numbered list"),
        ("ablage.fmt.task", "Aufgabe – offen / erledigt", "Task – open / done"),
        ("ablage.fmt.quote", "Zitat oder Hinweis", "Quote or note"),
        ("ablage.fmt.link", "Link", "Link"),
        ("ablage.fmt.table", "Tabelle (Zeile mit --- unter der Kopfzeile)", "Table (a row of --- under the header)"),
        ("ablage.fmt.rule", "Trennlinie", "Horizontal rule"),
        ("ablage.fmt.code", "Festbreitenschrift", "Fixed-width text"),
        ("ablage.fmt.break", "Zeilenumbruch innerhalb eines Absatzes (\\ am Zeilenende)", "Line break inside a paragraph (\\ at the end of the line)"),

        // Die Leiste des Editors.
        ("ablage.ed.toolbar", "Formatieren", "Formatting"),
        ("ablage.ed.h1", "Überschrift groß", "Large heading"),
        ("ablage.ed.h2", "Überschrift mittel", "Medium heading"),
        ("ablage.ed.h3", "Überschrift klein", "Small heading"),
        ("ablage.ed.bold", "Fett (Strg+B)", "Bold (Ctrl+B)"),
        ("ablage.ed.italic", "Kursiv (Strg+I)", "Italic (Ctrl+I)"),
        ("ablage.ed.code", "Festbreitenschrift", "Fixed-width text"),
        ("ablage.ed.codeWord", "Code", "code"),
        ("ablage.ed.ul", "Aufzählung", "Bullet list"),
        ("ablage.ed.ol", "Nummerierte Liste", "Numbered list"),
        ("ablage.ed.task", "Aufgabenliste", "Task list"),
        ("ablage.ed.quote", "Zitat oder Hinweis", "Quote or note"),
        ("ablage.ed.link", "Link (Strg+K)", "Link (Ctrl+K)"),
        ("ablage.ed.table", "Tabelle", "Table"),
        ("ablage.ed.rule", "Trennlinie", "Horizontal rule"),
        ("ablage.ed.view", "Ansicht", "View"),
        ("ablage.ed.write", "Schreiben", "Write"),
        ("ablage.ed.split", "Nebeneinander", "Side by side"),
        ("ablage.ed.placeholder", "# Überschrift\n\nHier schreiben …", "# Heading\n\nStart writing …"),
        ("ablage.ed.state", "Version {0} · gespeichert {1}", "Version {0} · saved {1}"),
        ("ablage.ed.unsaved", "Ungespeicherte Änderungen", "Unsaved changes"),
        ("ablage.ed.word", "{0} Wort", "{0} word"),
        ("ablage.ed.words", "{0} Wörter", "{0} words"),
        ("ablage.ed.previewFailed", "Die Vorschau konnte gerade nicht aktualisiert werden – der Text ist davon nicht betroffen.", "The preview could not be updated just now – your text is not affected."),
        ("ablage.ed.linkText", "Linktext", "link text"),
        ("ablage.ed.column", "Spalte", "Column"),

        // Tastenkürzel der Leiste.
        ("ablage.ed.saveKey", "Speichern (Strg+S)", "Save (Ctrl+S)"),
        ("ablage.ed.keys", "Tasten: Strg+S speichert, Strg+B fett, Strg+I kursiv, Strg+K Link. Enter setzt eine Liste fort, Tab rückt einen Listenpunkt ein.", "Keys: Ctrl+S saves, Ctrl+B bold, Ctrl+I italic, Ctrl+K link. Enter continues a list, Tab indents a list item."),
        ("ablage.fmt.placeholders", "In Vorlagen: {{datum}}, {{uhrzeit}}, {{jahr}}, {{titel}}, {{name}} (wer das Dokument anlegt) und {{seite}} werden beim Anlegen ausgefüllt.", "In templates: {{date}}, {{time}}, {{year}}, {{title}}, {{author}} (who creates the document) and {{site}} are filled in on creation."),

        ("ablage.msg.docCreated", "Dokument angelegt – jetzt schreiben.", "Document created – start writing."),
        ("ablage.msg.docSaved", "Gespeichert – als neue Version.", "Saved – as a new version."),
        ("ablage.msg.docUnchanged", "Nichts geändert – keine neue Version.", "Nothing changed – no new version."),
        ("ablage.msg.pdfStored", "Als PDF abgelegt.", "Stored as PDF."),

        // Vorlagen im Backoffice.
        ("ablage.admin.templates", "Vorlagen für Dokumente", "Templates for documents"),
        ("ablage.admin.templatesHelp", "Jeder Ordner kann ein Vorlagen-Ordner sein (Häkchen „Vorlagen-Ordner“ in seinen Einstellungen): seine Dokumente werden unter „Neues Dokument schreiben“ als Vorlage angeboten – jedem, der den Ordner lesen darf. Platzhalter wie {{datum}} oder {{name}} werden beim Anlegen gefüllt.", "Any folder can be a template folder (tick \"Template folder\" in its settings): its documents are offered as templates under \"Write a new document\" – to everybody who may read the folder. Placeholders such as {{date}} or {{name}} are filled in when a document is created."),
        ("ablage.admin.docCreated", "„{0}“ angelegt – jetzt schreiben.", "\"{0}\" created – start writing."),
        ("ablage.admin.isTemplates", "Vorlagen-Ordner", "Template folder"),
        ("ablage.admin.isTemplatesHelp", "Die Dokumente (.md) dieses Ordners werden beim Schreiben eines neuen Dokuments als Vorlage angeboten.", "The documents (.md) of this folder are offered as templates when a new document is written."),
        ("ablage.admin.noTemplatesYet", "Noch keine Vorlagen – ein Ordner wird zum Vorlagen-Ordner mit dem Häkchen in seinen Einstellungen.", "No templates yet – a folder becomes a template folder with the tick in its settings."),
        ("ablage.admin.pdfStored", "Als „{0}“ abgelegt (Version {1}).", "Stored as \"{0}\" (version {1})."),
        ("ablage.admin.docSaved", "Gespeichert als Version {0}.", "Saved as version {0}."),
    };
}
