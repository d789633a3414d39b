// The platform's other ways in (jobs 19–28: block, link targets, privacy erase and export, site
// search, trash purge, assistant operations and log) and the letterhead PDF writer.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace NorreRo.Plugin.Ablage.Tests;

/// <summary>
/// Each test starts its own HostSession, disposes it at the end, and reaches the plugin through the
/// block catalogue, the link list, host events, the jobs endpoint or op calls rather than through
/// the public pages.
/// </summary>
public class PlatformJobsTests
{
    /// <summary>A 16 × 8 baseline JPEG (three components), 287 bytes.</summary>
    private static readonly byte[] Jpeg = Convert.FromBase64String(
        "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/2wBDARESEhgVGC8aGi9jQjhCY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2P/wAARCAAIABADASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAX/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAABAX/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwCAAuhv/9k=");

    /// <summary>
    /// Reads the new item's id from an op answer's data; the create ops here (folder.create,
    /// file.create, doc.create) all report it there.
    /// </summary>
    private static long Id(JsonNode answer) => (long)answer["data"]!["id"]!;

    /// <summary>
    /// file.create takes its content as base64 in content_base64, so text is first turned into
    /// UTF-8 bytes and then encoded.
    /// </summary>
    private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>Runs the undo an answer carries, by its name and arguments; fails unless applied.</summary>
    private static async Task Undo(HostSession h, JsonNode answer)
    {
        // An answer names its own inverse operation and the arguments it needs, so undoing is just
        // another op call with those two values.
        var res = await h.OpAsync((string)answer["undo"]!["name"]!, answer["undo"]!["args"]!);
        Assert.Equal("applied", (string)res["status"]!);
    }

    /// <summary>
    /// For endpoints that answer with JSON in the page body, such as /api/blocks and /api/links.
    /// </summary>
    private static async Task<JsonNode> Json(HostSession h, string url) => JsonNode.Parse(await h.PageAsync(url))!;


    /// <summary>Anna (member 1, role vorstand) signs in and uploads a PDF into a folder her role may write.</summary>
    private static async Task<long> AnnaUploadsAsync(HostSession h, long folder)
    {
        // Signing in before the upload makes member 1 the author, which the erase and export tests
        // later look for in the log.
        await h.SignInMemberAsync(1);
        var res = await h.UploadAsync("/ablage/hochladen", [("folder", folder.ToString())], ("file", "Plan.pdf", HostSession.Pdf));
        // A successful upload through the form answers with a redirect, so any other status means
        // the file was refused.
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        // Takes the first listed file, which is this upload only because the callers pass a folder
        // that holds nothing else.
        return (long)(await h.OpAsync("file.list", new { folder }))["data"]!["files"]![0]!["id"]!;
    }

    /// <summary>
    /// Shows how the folder block hides content from guests, with a hint in preview mode and the
    /// full list once a reader signs in.
    /// </summary>
    [Fact]
    public async Task Folder_block_lists_the_options_and_shows_files_only_to_readers()
    {
        await using var h = await HostSession.StartAsync();
        var open = await h.FolderAsync("Offen", readMode: "public");
        // The board folder is a child of the open one and may only be read by the vorstand role,
        // so a guest may not read it.
        var board = await h.FolderAsync("Vorstand", open, readMode: "roles", readRoles: "vorstand");
        var notice = await h.FileAsync(open, "Aushang.pdf", HostSession.Pdf);
        await h.FileAsync(board, "Intern.pdf", HostSession.Pdf);

        // The block catalogue lists every block, and the folder block is picked out by its key.
        var block = (await Json(h, "/api/blocks")).AsArray().Single(b => (string)b!["key"]! == "ablage_folder")!;
        // Option values are folder ids as strings; labels carry the depth of the folder in the
        // tree.
        var options = block["fields"]![0]!["options"]!.AsArray().Select(o => ((string)o!["value"]!, (string)o["label"]!));
        // The top folder has a bare label, and its child at depth 1 is indented by three
        // non-breaking spaces, so the tree shows in a plain select list.
        Assert.Equal([($"{open}", "Offen"), ($"{board}", "\u00A0\u00A0\u00A0Vorstand")], options);

        Assert.Contains($"/ablage/datei/{notice}/download\">Aushang.pdf</a>", await h.PageAsync($"/api/blocks/ablage_folder?folder={open}"));
        // A guest asking for an unreadable folder gets an empty body rather than an error, so the
        // block simply vanishes from the page.
        Assert.Equal("", await h.PageAsync($"/api/blocks/ablage_folder?folder={board}"));
        // With preview=1 the same request explains that the content is hidden, for whoever is
        // placing the block.
        Assert.Contains("nicht sichtbar", await h.PageAsync($"/api/blocks/ablage_folder?folder={board}&preview=1"));
        // Folder 999 does not exist, and the preview asks for a folder to be chosen in the block
        // instead.
        Assert.Contains("Bitte im Block einen Ordner", await h.PageAsync("/api/blocks/ablage_folder?folder=999&preview=1"));
        await h.SignInMemberAsync(1);
        // Member 1 has the vorstand role, so the same block now lists the board folder's file.
        Assert.Contains("Intern.pdf", await h.PageAsync($"/api/blocks/ablage_folder?folder={board}"));
    }

    [Fact]
    public async Task Link_targets_are_the_area_and_every_live_folder()
    {
        await using var h = await HostSession.StartAsync();
        var top = await h.FolderAsync("Verein");
        var sub = await h.FolderAsync("Protokolle", top);
        // A folder created and trashed at once, so the list below must leave out folders that are
        // in the trash.
        await h.OpAsync("folder.delete", new { id = await h.FolderAsync("Alt") });

        // All targets come in a single group for the plugin.
        var group = (await Json(h, "/api/links")).AsArray().Single()!;
        Assert.Equal("Ablage", (string)group["group"]!);
        // The area's start page comes first, then each live folder, labelled by its full path
        // joined with " / " and linked by its id.
        Assert.Equal(
            [("Dokumente", "/ablage"), ("Ordner: Verein", $"/ablage/ordner/{top}"), ("Ordner: Verein / Protokolle", $"/ablage/ordner/{sub}")],
            group["targets"]!.AsArray().Select(t => ((string)t!["label"]!, (string)t["url"]!)));
    }

    [Fact]
    public async Task Erase_takes_the_members_name_out_of_folders_files_versions_and_the_log()
    {
        await using var h = await HostSession.StartAsync();
        var team = await h.FolderAsync("Team", readMode: "members", writeMode: "roles", writeRoles: "vorstand");
        var file = await AnnaUploadsAsync(h, team);
        // Passing file_id instead of folder adds a second version to the file; the appended bytes
        // make its content differ from the first.
        await h.UploadAsync("/ablage/hochladen", [("file_id", file.ToString())], ("file", "Plan.pdf", [.. HostSession.Pdf, .. "%v2\n"u8]));
        // The mkdir and trashFile form posts are made while member 1 is signed in, so they also
        // record her as the author.
        Assert.Equal(HttpStatusCode.Redirect, (await h.PostAsync($"/ablage/ordner/{team}", ("action", "mkdir"), ("name", "Sitzungen"))).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await h.PostAsync($"/ablage/ordner/{team}", ("action", "trashFile"), ("id", file.ToString()))).StatusCode);
        // The subfolder's id is looked up by name because the form only answers with a redirect.
        var sub = (long)(await h.OpAsync("folder.list", new { }))["data"]!["folders"]!.AsArray().Single(f => (string)f!["name"]! == "Sitzungen")!["id"]!;

        // The host asks the plugin to erase member 1's personal data.
        await h.EventAsync("host.member.erase", new { id = 1 });

        var log = (await h.OpAsync("activity.list", new { }))["data"]!["activity"]!.AsArray();
        Assert.Equal(4, log.Count(e => (string)e!["by"]! == "Gelöschtes Mitglied"));   // upload, version, folder.create, trash
        var read = (await h.OpAsync("file.read", new { id = file }))["data"]!;
        // Every version author and both the created_by and updated_by fields must show the
        // placeholder name, not only the log entries.
        Assert.All(read["versions"]!.AsArray().Select(v => (string)v!["by"]!).Append((string)read["created_by"]!).Append((string)read["updated_by"]!),
            by => Assert.Equal("Gelöschtes Mitglied", by));
        await h.SignInAdminAsync();
        // The admin pages for the log, the file, the subfolder and the trash are checked as
        // rendered text for any trace of the old name.
        foreach (var page in new[] { "log", $"files/{file}", $"folders/{sub}", "trash" })
            Assert.DoesNotContain("Anna", await h.TextAsync("/admin/p/ablage/" + page));
        // After the erase nothing is left that ties to member 1, so her export answer comes back
        // as null.
        Assert.Null((await h.EventAsync("host.member.export", new { id = 1 }))[0]);
    }

    [Fact]
    public async Task Export_gives_the_members_activity_as_json()
    {
        await using var h = await HostSession.StartAsync();
        var team = await h.FolderAsync("Team", readMode: "members", writeMode: "roles", writeRoles: "vorstand");
        await AnnaUploadsAsync(h, team);
        await h.OpAsync("folder.create", new { name = "Fremd" });   // the assistant's, not Anna's

        // Each plugin that holds data about the member adds one answer to the event's array, and
        // here there is only this plugin's.
        var answer = (await h.EventAsync("host.member.export", new { id = 1 })).AsArray().Single()!;
        Assert.Equal("ablage", (string)answer["plugin"]!);
        // Exactly one entry: the upload is member 1's, while the folder made through the op call
        // is not hers.
        var entry = answer["data"]!["activity"]!.AsArray().Single()!;
        Assert.Equal(("upload", "file", "Plan.pdf", "Anna Vorstand"),
            ((string)entry["action"]!, (string)entry["kind"]!, (string)entry["item"]!, (string)entry["name"]!));
        // The timestamp only has to parse as a date; its exact value depends on when the test
        // runs.
        Assert.True(DateTime.TryParse((string)entry["at"]!, out _));
        // Member 2 did nothing, so the export answer for that member is null instead of an empty
        // list.
        Assert.Null((await h.EventAsync("host.member.export", new { id = 2 }))[0]);
    }

    [Fact]
    public async Task Site_search_finds_public_files_only_and_clamps_max()
    {
        await using var h = await HostSession.StartAsync();
        var open = await h.FolderAsync("Offen", readMode: "public");
        var members = await h.FolderAsync("Mitglieder", readMode: "members");
        // Twenty-one public files all match the term, one more than the result cap.
        for (var i = 1; i <= 21; i++) await h.FileAsync(open, $"Satzung-{i:00}.pdf", HostSession.Pdf, description: "Satzung des Vereins");
        await h.FileAsync(members, "Satzung-geheim.pdf", HostSession.Pdf);

        // max asks for 50, but the answer holds 20 items: the 21 matches are cut to the cap, not
        // to the requested number.
        var items = (await h.EventAsync("site.search", new { q = "Satzung", max = 50 }))[0]!["items"]!.AsArray();
        Assert.Equal(20, items.Count);
        // The search text of each hit is the file's description.
        Assert.All(items, i => Assert.Equal("Satzung des Vereins", (string)i!["text"]!));
        Assert.StartsWith("/ablage/datei/", (string)items[0]!["url"]!);
        // The only file that matches "geheim" lies in a folder for members, which the site search
        // does not reach.
        Assert.Null((await h.EventAsync("site.search", new { q = "geheim" }))[0]);
    }

    [Fact]
    public async Task Trash_purge_job_removes_what_has_been_in_the_trash_longer_than_the_set_days()
    {
        await using var h = await HostSession.StartAsync();
        var keep = await h.FolderAsync("Bleibt");
        var gone = await h.FolderAsync("Weg");
        // Two files in a folder that stays, trashed below and aged differently to fall on either
        // side of the limit.
        long old = await h.FileAsync(keep, "Alt.pdf", HostSession.Pdf), recent = await h.FileAsync(keep, "Neu.pdf", HostSession.Pdf);
        // This file is never trashed itself; it only goes into the trash together with its folder.
        var inside = await h.FileAsync(gone, "Drin.pdf", HostSession.Pdf);
        foreach (var id in new[] { old, recent }) await h.OpAsync("file.delete", new { id });
        await h.OpAsync("folder.delete", new { id = gone });
        await AgeAsync(h, "files", old, 31);   // the default is 30 days
        await AgeAsync(h, "files", recent, 29);
        // With the 30-day default, 31 days is past the limit and 29 is not.
        await AgeAsync(h, "folders", gone, 31);

        // The job is started directly through its endpoint, without going through the host's
        // scheduler.
        using var res = await h.Client.PostAsync("/api/jobs/trash-purge", null);
        // The job reports 2 here, one for the old file and one for the folder, although the file
        // inside that folder is removed as well.
        Assert.Equal(2, (int)JsonNode.Parse(await res.Content.ReadAsStringAsync())!["result"]!);
        // A failed file.read means the row is gone, while the recent file can still be read from
        // the trash.
        Assert.Equal(["failed", "applied", "failed"],
            await Task.WhenAll(new[] { old, recent, inside }.Select(async id => (string)(await h.OpAsync("file.read", new { id }))["status"]!)));
        // The purged folder no longer shows in the folder list either.
        Assert.DoesNotContain(gone, (await h.OpAsync("folder.list", new { }))["data"]!["folders"]!.AsArray().Select(f => (long)f!["id"]!));
        var blobs = Path.Combine(h.DataDir, "files", "f");
        // Stored content lives in a per-file directory under files/f; only the recent file still
        // has a non-empty one, so the job also removes the bytes on disk.
        Assert.Equal([false, true, false], new[] { old, recent, inside }.Select(id => Directory.Exists(Path.Combine(blobs, $"{id}"))
            && Directory.EnumerateFiles(Path.Combine(blobs, $"{id}")).Any()));
    }

    /// <summary>Moves a trashed row's deletion time back by some days, as if it had lain there that long.</summary>
    private static async Task AgeAsync(HostSession h, string table, long id, int days)
    {
        // Opens the plugin's own SQLite file directly, because the trash time cannot be set
        // through any operation.
        await using var db = new SqliteConnection("Data Source=" + Path.Combine(h.DataDir, "ablage.db"));
        await db.OpenAsync();
        var cmd = db.CreateCommand();
        // The table name is built into the SQL text, so callers pass only "files" or "folders";
        // the deleted IS NOT NULL condition limits the change to trashed rows.
        cmd.CommandText = $"UPDATE {table} SET deleted = $d WHERE id = $id AND deleted IS NOT NULL";
        // Writes a UTC time in round-trip form with seven fractional digits and a Z suffix; with
        // 31 days this is the current time moved back by 31 days.
        cmd.Parameters.AddWithValue("$d", DateTime.UtcNow.AddDays(-days).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'"));
        cmd.Parameters.AddWithValue("$id", id);
        // Exactly one row must change, so aging an item that is not in the trash fails the test at
        // once.
        Assert.Equal(1, await cmd.ExecuteNonQueryAsync());
    }

    [Fact]
    public async Task Folder_operations_and_their_undos()
    {
        await using var h = await HostSession.StartAsync();
        // Gives the folder's path, stored read mode, and effective read and write modes as one
        // line, or null when the folder is not listed.
        async Task<string?> Listed(long id) => (await h.OpAsync("folder.list", new { }))["data"]!["folders"]!.AsArray()
            .Where(f => (long)f!["id"]! == id).Select(f => $"{f!["path"]}: {f["read_mode"]}, read {f["read"]!["mode"]}, write {f["write"]!["mode"]}").SingleOrDefault();
        var made = await h.OpAsync("folder.create", new { name = "Akten", read_mode = "members" });
        var id = Id(made);
        // One update renames the folder, makes it public and moves it under a new top folder named
        // "Verein".
        var update = await h.OpAsync("folder.update", new { id, name = "Archiv", read_mode = "public", parent = await h.FolderAsync("Verein") });
        // The path now includes the new parent, and with no write rule given the write mode stays
        // none.
        Assert.Equal("Verein / Archiv: public, read public, write none", await Listed(id));

        var delete = await h.OpAsync("folder.delete", new { id });
        Assert.Null(await Listed(id));
        // Undos are run in reverse order: restoring the deleted folder must bring back the updated
        // state, not the first one.
        await Undo(h, delete);
        Assert.Equal("Verein / Archiv: public, read public, write none", await Listed(id));
        await Undo(h, update);
        // Undoing the update returns the old name, the top-level position and the members read
        // mode together.
        Assert.Equal("Akten: members, read members, write none", await Listed(id));
        await Undo(h, made);
        // Undoing the create removes the folder, so it is no longer listed.
        Assert.Null(await Listed(id));
    }

    [Fact]
    public async Task Folder_create_with_an_unknown_read_mode_fails_and_creates_nothing()
    {
        await using var h = await HostSession.StartAsync();
        var res = await h.OpAsync("folder.create", new { name = "Geheim", read_mode = "secret" });
        // An unknown read mode makes the whole op fail, so its answer carries no undo and the
        // folder list stays empty.
        Assert.Equal("failed", (string)res["status"]!);
        Assert.Null(res["undo"]);
        Assert.Empty((await h.OpAsync("folder.list", new { }))["data"]!["folders"]!.AsArray());
    }

    [Fact]
    public async Task File_operations_and_their_undos()
    {
        await using var h = await HostSession.StartAsync();
        long a = await h.FolderAsync("Kasse"), b = await h.FolderAsync("Archiv");
        // Sums up name, folder, trash state, tags and version count, or "none" once file.read has
        // no data.
        async Task<string> Read(long id) => (await h.OpAsync("file.read", new { id }))["data"] is { } f
            ? $"{f["name"]} in {f["folder"]}, trashed {f["trashed"]}, tags {f["tags"]}, versions {f["versions"]!.AsArray().Count}" : "none";
        var made = await h.OpAsync("file.create", new { folder = a, name = "Liste.csv", content_base64 = B64("a;b\n1;2\n"), tags = "Kasse" });
        var id = Id(made);
        // The new file is the only one in its folder, so the first listed id must be the new one.
        Assert.Equal(id, (long)(await h.OpAsync("file.list", new { folder = a }))["data"]!["files"]![0]!["id"]!);

        // The new name has no extension, and the file keeps .csv, as the next check shows.
        var update = await h.OpAsync("file.update", new { id, name = "Bericht", folder = b });
        var delete = await h.OpAsync("file.delete", new { id });
        // Neither the rename and move nor the trash adds a version, so the count stays 1.
        Assert.Equal($"Bericht.csv in {b}, trashed true, tags Kasse, versions 1", await Read(id));
        await Undo(h, delete);
        // Restoring from the trash keeps the rename and the move.
        Assert.Equal($"Bericht.csv in {b}, trashed false, tags Kasse, versions 1", await Read(id));
        await Undo(h, update);
        // Undoing the update puts back both the old name and the old folder at once.
        Assert.Equal($"Liste.csv in {a}, trashed false, tags Kasse, versions 1", await Read(id));
        await Undo(h, made);
        // Undoing the create removes the file, so file.read has no data for it.
        Assert.Equal("none", await Read(id));
    }

    [Fact]
    public async Task Document_operations_from_a_template_with_update_and_revert()
    {
        await using var h = await HostSession.StartAsync();
        await h.SignInAdminAsync();
        // Posting to folders/0 with action save creates a new folder, and the templates checkbox
        // marks it as a template folder.
        var saved = await h.PostAsync("/admin/p/ablage/folders/0", ("action", "save"), ("name", "Vorlagen"), ("parent", "0"), ("templates", "on"));
        // The new folder's id is only given in the redirect's Location header, so it is read from
        // the path there.
        var templates = long.Parse(Regex.Match(saved.Headers.Location!.ToString(), @"folders/(\d+)").Groups[1].Value);
        // The template text holds placeholders that are filled in when a document is made from it.
        var template = Id(await h.OpAsync("doc.create", new { folder = templates, title = "Protokoll", text = "# {{titel}}\n\nVerein: {{seite}}" }));
        Assert.Equal(template, (long)(await h.OpAsync("template.list", new { }))["data"]!["templates"]![0]!["id"]!);

        // The template is given as a string id, the same way a form field would carry it.
        var doc = Id(await h.OpAsync("doc.create", new { folder = await h.FolderAsync("Sitzungen"), title = "Sitzung Mai", template = template.ToString() }));
        var first = (string)(await h.OpAsync("doc.read", new { id = doc }))["data"]!["text"]!;
        // {{titel}} becomes the document's title and {{seite}} the site's name; the trailing line
        // break is trimmed before comparing.
        Assert.Equal("# Sitzung Mai\n\nVerein: Testverein", first.TrimEnd());
        var update = await h.OpAsync("doc.update", new { id = doc, text = "# Sitzung Mai\n\nBeschlüsse.", base_version = 1 });
        // The update was based on version 1 and produced version 2.
        Assert.Equal(2, (int)update["data"]!["version"]!);
        // A second update still based on version 1 is now stale and is refused.
        Assert.Equal("failed", (string)(await h.OpAsync("doc.update", new { id = doc, text = "Anders", base_version = 1 }))["status"]!);
        await Undo(h, update);
        var read = (await h.OpAsync("doc.read", new { id = doc }))["data"]!;
        // Undoing the update brings back the first text but as version 3, so the undo adds a new
        // version rather than removing one.
        Assert.Equal((first, 3), ((string)read["text"]!, (int)read["version"]!));
    }

    [Fact]
    public async Task Activity_list_gives_the_log_newest_first_filtered_and_limited()
    {
        await using var h = await HostSession.StartAsync();
        var folder = await h.FolderAsync("Kasse");
        var file = await h.FileAsync(folder, "Beleg.pdf", HostSession.Pdf);
        // A tag change counts as an edit in the log.
        await h.OpAsync("file.update", new { id = file, tags = "2026" });
        async Task<JsonArray> Log(object args) => (await h.OpAsync("activity.list", args))["data"]!["activity"]!.AsArray();

        // Filtering by file gives that file's entries with the newest first: the edit, then the
        // upload.
        Assert.Equal(["edit", "upload"], (await Log(new { file })).Select(e => (string)e!["action"]!));
        // Filtering by folder gives only what was done to the folder itself, not the uploads into
        // it.
        Assert.Equal(["folder.create"], (await Log(new { folder })).Select(e => (string)e!["action"]!));
        var last = (await Log(new { limit = 1 })).Single()!;
        // Changes made through op calls are logged under the author "KI/API".
        Assert.Equal(("edit", "file", file, "Beleg.pdf", "KI/API"),
            ((string)last["action"]!, (string)last["kind"]!, (long)last["id"]!, (string)last["item"]!, (string)last["by"]!));
    }

    [Fact]
    public async Task Letterhead_pdf_of_a_document_has_logo_pages_footer_and_umlauts()
    {
        await using var h = await HostSession.StartAsync();
        await h.SignInAdminAsync();
        // Sets a two-line letterhead, a footer, an accent colour and a logo, and the empty
        // twoFactor field sends no second-factor rule.
        var settings = await h.UploadAsync("/admin/p/ablage/_settings",
            [("twoFactor", ""), ("pdfHead", "Testverein e. V.\nHauptstraße 1"), ("pdfFoot", "Bank: Sparkasse"), ("pdfColor", "#ff0000")],
            ("pdfLogo", "logo.jpg", Jpeg));
        Assert.Equal(HttpStatusCode.Redirect, settings.StatusCode);
        // Markdown covering heading, emphasis, link, nested and task lists, quote, code and table,
        // followed by 40 paragraphs so the text cannot fit on one page.
        var text = "# Jahresbericht\n\nEin Absatz mit **fettem Wort** und einem [Verweis](https://example.org).\n\n"
            + "- Punkt eins\n  - Unterpunkt\n- Punkt zwei\n\n- [x] Erledigt\n- [ ] Offen\n\n> Ein Zitat.\n\n```\nvar x = 1;\n```\n\n"
            + "| Name | Wert |\n| --- | --- |\n| Kasse | 42 |\n\n"
            + string.Concat(Enumerable.Range(1, 40).Select(i => $"Absatz {i}: Die Prüfungsergebnisse wurden besprochen und angenommen.\n\n"));
        var doc = Id(await h.OpAsync("doc.create", new { folder = await h.FolderAsync("Berichte"), title = "Jahresbericht", text }));

        using var res = await h.GetAsync($"/ablage/datei/{doc}/pdf");
        var pdf = await res.Content.ReadAsByteArrayAsync();
        // Latin-1 maps each byte to exactly one character, so the binary PDF can be searched as
        // text without changing its length.
        var raw = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-", raw);
        // Counts page objects; the lookahead leaves out the /Pages tree node.
        var pages = Regex.Matches(raw, @"/Type /Page\b(?!s)").Count;
        Assert.True(pages >= 2, $"{pages} pages");
        // The page tree's count must match the number of page objects found.
        Assert.Contains($"/Count {pages} ", raw);
        // The logo is embedded with its 16 × 8 size from the JPEG header and DCTDecode, so the
        // JPEG data is placed as it is.
        Assert.Matches(@"/Subtype /Image /Width 16 /Height 8 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", raw);
        // Page content streams come back in page order, so index p - 1 belongs to page p.
        var streams = HostSession.PdfContents(pdf);
        // Every page carries its own footer count, for example "Seite 2 von 3" when there are
        // three pages.
        for (var p = 1; p <= pages; p++) Assert.Contains($"(Seite {p} von {pages})", streams[p - 1]);
        Assert.Contains("/Im1 Do", streams[0]);
        // The head's second line appears as its own text line on the first page, umlaut included.
        Assert.Contains("(Hauptstraße 1)", streams[0]);
        Assert.Contains("(Bank: Sparkasse)", streams[0]);
        // #ff0000 becomes the stroke colour 1 0 0 RG: ff maps to 1 and each 00 maps to 0.
        Assert.Contains("1 0 0 RG", streams[0]);
        // The document's own first-level heading is its title: the facts line follows it.
        var (heading, facts) = (streams[0].IndexOf("(Jahresbericht)"), streams[0].IndexOf("(Stand "));
        // Both must be found and the heading must come first; a missing one gives -1 and fails the
        // check.
        Assert.True(heading >= 0 && heading < facts, $"heading at {heading}, facts line at {facts}");
        Assert.Contains("Prüfungsergebnisse", string.Concat(streams));
    }

    [Fact]
    public void A_word_wider_than_the_line_is_broken_into_pieces_that_fit()
    {
        const string word = "Donaudampfschifffahrtsgesellschaftskapitänsmützenabzeichen";
        // The second argument is the width that each piece must fit, checked below with Width and
        // the same last two arguments.
        var pieces = PdfWriter.Wrap(word, 60, 10, 2);
        Assert.True(pieces.Count > 1);
        Assert.All(pieces, p => Assert.True(PdfWriter.Width(p, 10, 2) <= 60, p));
        // Joined again, the pieces give exactly the word, so breaking adds and drops no
        // characters.
        Assert.Equal(word, string.Concat(pieces));
        Assert.Equal(1, PdfWriter.Fit("WWW", 1, 10, 1));
    }
}
