// Tests of the public pages (jobs 1–10, AblagePublic) through the stand-in host, with their error paths:
// sign-in, 404, second factor, antiforgery, refused uploads, a stale editor base, the editor script and live preview.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Ablage.Tests;

/// <summary>
/// Drives the public pages over HTTP as a guest, as members 1 and 2 and as admin; form posts are
/// checked by the redirect target that HostSession.To returns.
/// </summary>
public class PublicJobsTests
{
    /// <summary>The least JPEG the stand-in reads: start, a 32 × 16 frame header, end.</summary>

    private static readonly byte[] Pdf = HostSession.Pdf;

    private static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>A folder members may read and Anna (role vorstand) may write.</summary>
    private static Task<long> WritableAsync(HostSession h, string name) =>
        h.FolderAsync(name, readMode: "members", writeMode: "roles", writeRoles: "vorstand");

    /// <summary>Saves the settings through the host's form as admin; unnamed ones go back to their defaults.</summary>
    private static async Task SettingsAsync(HostSession h, params (string, string)[] fields)
    {
        await h.SignInAdminAsync();
        // A save through the form redirects back to the settings page; any other target means the
        // form was refused.
        Assert.Equal("/admin/p/ablage/_settings", HostSession.To(await h.PostAsync("/admin/p/ablage/_settings", fields)));
    }

    private static async Task<JsonNode> DataAsync(HostSession h, string op, object args) => (await h.OpAsync(op, args))["data"]!;

    /// <summary>
    /// Lists only the files in the given folder.
    /// </summary>
    private static async Task<JsonArray> FilesInAsync(HostSession h, long folder) => (await DataAsync(h, "file.list", new { folder }))["files"]!.AsArray();

    [Fact]
    public async Task Start_page_shows_open_top_folders_counts_recent_files_and_sign_in_hint()
    {
        await using var h = await HostSession.StartAsync();
        var open = await h.FolderAsync("Aushänge", readMode: "public");
        await h.FolderAsync("Sommerfest", open);
        await h.FileAsync(open, "Hallenplan.pdf", Pdf);
        await h.FolderAsync("Vorstandsakten", readMode: "roles", readRoles: "vorstand");
        var guest = await h.PageAsync("/ablage");
        Assert.Contains("Aushänge", guest);
        // The open folder counts one file and one subfolder; the singular forms show that the
        // counts are put into the text.
        Assert.Contains("1 Datei · 1 Ordner", guest);
        Assert.Contains("Zuletzt geändert", guest);
        Assert.Contains("Mitglieder sehen nach der Anmeldung mehr.", guest);
        // The start page shows only top folders, so the subfolder is left out even though guests
        // may read it.
        Assert.DoesNotContain("Sommerfest", guest);
        // A folder limited to a role is hidden from guests.
        Assert.DoesNotContain("Vorstandsakten", guest);
        // Under the /en prefix the same counts are given in English.
        Assert.Contains("1 file · 1 folder", await h.PageAsync("/en/ablage"));
        await h.SignInMemberAsync(1);
        // Member 1 has the vorstand role and sees the restricted folder after signing in.
        Assert.Contains("Vorstandsakten", await h.PageAsync("/ablage"));
    }

    [Fact]
    public async Task Folder_page_shows_sub_folders_files_and_tools_only_to_writers()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Protokolle");
        await h.FolderAsync("Archiv", id);
        await h.FileAsync(id, "Sitzung.pdf", Pdf);
        await h.SignInMemberAsync(2);
        // Member 2 may read this folder but is not among its writers.
        var ben = await h.PageAsync($"/ablage/ordner/{id}");
        Assert.Contains("Archiv", ben);
        Assert.Contains("Sitzung.pdf", ben);
        // The page states who may read the folder, here all signed-in members.
        Assert.Contains("Alle angemeldeten Mitglieder", ben);
        // Writing tools such as the mkdir form are left out for a member who only reads.
        Assert.DoesNotContain("value=\"mkdir\"", ben);
        await h.SignInMemberAsync(1);
        var anna = await h.PageAsync($"/ablage/ordner/{id}");
        Assert.Contains("value=\"mkdir\"", anna);
        Assert.Contains("value=\"trashFile\"", anna);
        // A writer gets the create, trash and upload forms.
        Assert.Contains("action=\"/ablage/hochladen\"", anna);
    }

    [Fact]
    public async Task Writer_makes_renames_trashes_and_starts_a_document_from_a_template()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Vorstand");
        var old = await h.FileAsync(id, "Alt.pdf", Pdf);
        var templates = await h.FolderAsync("Vorlagen", readMode: "members");
        var template = await h.FileAsync(templates, "Protokoll.md", Text("# {{titel}}\n\nProtokoll: {{name}}\n"));
        await h.SignInAdminAsync();
        // The template folder is marked as such by the admin; only the redirect matters here, so
        // its result is not checked.
        HostSession.To(await h.PostAsync($"/admin/p/ablage/folders/{templates}", ("action", "save"), ("name", "Vorlagen"), ("read_mode", "members"), ("templates", "on")));
        await h.SignInMemberAsync(1);
        var url = $"/ablage/ordner/{id}";
        // mkdir redirects to the new subfolder, and that URL without its query is used below to
        // trash the subfolder.
        var sub = HostSession.To(await h.PostAsync(url, ("action", "mkdir"), ("name", "Kasse"), ("description", "")));
        Assert.EndsWith("?m=folderCreated", sub);
        // rename acts on the folder whose page is posted to, and it can change the description as
        // well.
        Assert.Equal(url + "?m=saved", HostSession.To(await h.PostAsync(url, ("action", "rename"), ("name", "Vorstandssachen"), ("description", "Nur intern"))));
        Assert.Equal(url + "?m=trashed", HostSession.To(await h.PostAsync(url, ("action", "trashFile"), ("id", old.ToString()))));
        // Trashing the subfolder from its own page redirects to the parent folder.
        Assert.Equal(url + "?m=trashed", HostSession.To(await h.PostAsync(sub.Split('?')[0], ("action", "trash"))));
        var page = await h.PageAsync(url);
        Assert.Contains("Vorstandssachen", page);
        Assert.DoesNotContain("Kasse", page);
        Assert.DoesNotContain("Alt.pdf", page);
        // Starting a document from a template sends the writer straight to its editor.
        var editor = HostSession.To(await h.PostAsync(url, ("action", "newDoc"), ("title", "Sitzung März"), ("template", template.ToString())));
        Assert.EndsWith("/bearbeiten?m=docCreated", editor);
        // {{titel}} takes the title from the form and {{name}} the signed-in member's name.
        Assert.Contains("# Sitzung März\n\nProtokoll: Anna Vorstand", await h.PageAsync(editor));
    }

    [Fact]
    public async Task File_page_previews_and_lets_a_writer_edit_restore_store_pdf_and_trash()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Vorstand");
        var doc = await h.FileAsync(id, "Bericht.md", Text("# Jahresbericht\n\nerste Fassung"));
        // This update makes version 2, so the page below offers version 1 for restoring.
        await h.OpAsync("doc.update", new { id = doc, text = "# Jahresbericht\n\n**zweite** Fassung" });
        var pdf = await h.FileAsync(id, "Plan.pdf", Pdf);
        await h.SignInMemberAsync(1);
        var url = $"/ablage/datei/{doc}";
        var page = await h.PageAsync(url);
        // The current text is rendered from Markdown on the file page.
        Assert.Contains("<strong>zweite</strong>", page);
        Assert.Contains("value=\"restoreVersion\"", page);
        Assert.Contains("class=\"ab-history\"", page);
        // A PDF is shown inline in an iframe through the download route with inline=1.
        Assert.Contains($"<iframe src=\"/ablage/datei/{pdf}/download?inline=1\"", await h.PageAsync($"/ablage/datei/{pdf}"));
        Assert.Equal(url + "?m=saved", HostSession.To(await h.PostAsync(url, ("action", "edit"), ("name", "Bericht"), ("title", "Jahresbericht 2025"),
            ("tags", "Bericht, 2025"), ("description", "Für die Versammlung"), ("folder", id.ToString()))));
        // Restoring version 1 brings back its text without undoing the name and title saved just
        // before.
        Assert.Equal(url + "?m=versionRestored", HostSession.To(await h.PostAsync(url, ("action", "restoreVersion"), ("v", "1"))));
        page = await h.PageAsync(url);
        Assert.Contains("Jahresbericht 2025", page);
        Assert.Contains("erste Fassung", page);
        Assert.DoesNotContain("zweite", page);
        // storePdf saves the document as a PDF file next to it, which the last check finds in the
        // folder.
        Assert.EndsWith("?m=pdfStored", HostSession.To(await h.PostAsync(url, ("action", "storePdf"))));
        // Trashing from the file page leads back to its folder.
        Assert.Equal($"/ablage/ordner/{id}?m=trashed", HostSession.To(await h.PostAsync(url, ("action", "trash"))));
        // The Markdown document is in the trash, so only the stored PDF and the uploaded one are
        // left, sorted by name.
        Assert.Equal(["Bericht.pdf", "Plan.pdf"], (await FilesInAsync(h, id)).Select(f => (string)f!["name"]!).Order());
    }

    [Fact]
    public async Task Download_serves_current_or_old_version_inline_or_not_and_counts_downloads()
    {
        await using var h = await HostSession.StartAsync();
        var id = await h.FolderAsync("Aushänge", readMode: "public");
        var doc = await h.FileAsync(id, "Plan.md", Text("eins"));
        await h.OpAsync("doc.update", new { id = doc, text = "zwei" });
        var pdf = await h.FileAsync(id, "Flyer.pdf", Pdf);
        using var now = await h.GetAsync($"/ablage/datei/{doc}/download");
        // v=1 serves the old version instead of the current one.
        using var old = await h.GetAsync($"/ablage/datei/{doc}/download?v=1");
        using var shown = await h.GetAsync($"/ablage/datei/{pdf}/download?inline=1");
        Assert.Equal("zwei", await now.Content.ReadAsStringAsync());
        Assert.StartsWith("attachment", now.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal("eins", await old.Content.ReadAsStringAsync());
        // An old version's file name gets the version before the extension, so Plan.md turns into
        // Plan (v1).md.
        Assert.Contains("Plan (v1).md", old.Content.Headers.ContentDisposition!.ToString());
        Assert.Equal("inline", shown.Content.Headers.ContentDisposition!.DispositionType);
        Assert.Equal("application/pdf", shown.Content.Headers.ContentType!.MediaType);
        // Both downloads of the document count, current and old, which gives 2, while the inline
        // view of the PDF counted none.
        Assert.Equal(2, (int)(await DataAsync(h, "file.read", new { id = doc }))["downloads"]!);
        Assert.Equal(0, (int)(await DataAsync(h, "file.read", new { id = pdf }))["downloads"]!);
    }

    [Fact]
    public async Task Upload_stores_several_files_same_name_as_version_or_a_version_of_a_file()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Vorstand");
        await h.SignInMemberAsync(1);
        (string, string)[] into = [("folder", id.ToString())];
        // Two files in one post are both stored, and n reports how many.
        Assert.Equal($"/ablage/ordner/{id}?m=uploaded&n=2",
            HostSession.To(await h.UploadAsync("/ablage/hochladen", into, ("file", "Plan.pdf", Pdf), ("file", "Liste.csv", Text("a;b\n1;2\n")))));
        var again = HostSession.To(await h.UploadAsync("/ablage/hochladen", into, ("file", "Plan.pdf", Pdf)));
        // A new upload under a name already in the folder becomes a new version, reported by v=1.
        Assert.Equal($"/ablage/ordner/{id}?m=uploaded&n=1&v=1", again);
        Assert.Contains("Davon war eine schon da", await h.PageAsync(again));
        var plan = (long)(await FilesInAsync(h, id)).First(f => (string)f!["name"]! == "Plan.pdf")!["id"]!;
        // Uploading with file_id adds a version to that file even under a different file name, and
        // the note is kept with it.
        Assert.Equal($"/ablage/datei/{plan}?m=versionUploaded",
            HostSession.To(await h.UploadAsync("/ablage/hochladen", [("file_id", plan.ToString()), ("note", "korrigiert")], ("file", "Plan-neu.pdf", Pdf))));
        var versions = (await DataAsync(h, "file.read", new { id = plan }))["versions"]!.AsArray();
        // The first upload, the same-name upload and the file_id upload make three versions.
        Assert.Equal(3, versions.Count);
        Assert.Contains(versions, v => (string)v!["note"]! == "korrigiert");
    }

    [Fact]
    public async Task Editor_saves_a_version_skips_unchanged_text_and_previews_on_the_server()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Vorstand");
        var doc = await h.FileAsync(id, "Notiz.md", Text("# Notiz\n\nalt"));
        await h.SignInMemberAsync(1);
        var url = $"/ablage/datei/{doc}/bearbeiten";
        var page = await h.PageAsync(url);
        // The editor carries the version it was opened at, so saving can find out whether someone
        // else saved in between.
        Assert.Contains("name=\"base\" value=\"1\"", page);
        Assert.Contains("# Notiz\n\nalt</textarea>", page);
        // A preview renders the posted text without saving it.
        using var preview = await h.PostAsync(url, ("action", "preview"), ("base", "1"), ("text", "**neu**"));
        var shown = await preview.Content.ReadAsStringAsync();
        // The preview answer shows the editor in split view with the rendered text.
        Assert.Contains("data-view=\"split\"", shown);
        Assert.Contains("<strong>neu</strong>", shown);
        // Saving on base 1 with a note gives version 2.
        Assert.Equal($"/ablage/datei/{doc}?m=docSaved", HostSession.To(await h.PostAsync(url, ("action", "save"), ("base", "1"), ("text", "**neu**"), ("note", "kürzer"))));
        // Saving the same text again is recognised as unchanged and makes no version 3.
        Assert.Equal($"/ablage/datei/{doc}?m=docUnchanged", HostSession.To(await h.PostAsync(url, ("action", "save"), ("base", "2"), ("text", "**neu**"))));
        var read = await DataAsync(h, "doc.read", new { id = doc });
        Assert.Equal(2, (int)read["version"]!);
        Assert.Equal("**neu**", (string)read["text"]!);
    }

    [Fact]
    public async Task Editor_page_carries_its_script_and_answers_live_preview_with_json()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Vorstand");
        var doc = await h.FileAsync(id, "Notiz.md", Text("# Notiz"));
        await h.SignInMemberAsync(1);
        var url = $"/ablage/datei/{doc}/bearbeiten";
        var page = await h.PageAsync(url);
        Assert.Contains("data-abe-cmd=\"bold\"", page);
        // The editor's toolbar buttons and the script that handles them come with the page.
        Assert.Contains("run(b.getAttribute(\"data-abe-cmd\"))", page);
        // With live=1 a preview answers with JSON instead of a whole page.
        using var live = await h.PostAsync(url, ("action", "preview"), ("live", "1"), ("base", "1"), ("text", "## Punkt\n\n- **eins**"));
        Assert.Equal("application/json", live.Content.Headers.ContentType!.MediaType);
        var html = (string)JsonNode.Parse(await live.Content.ReadAsStringAsync())!["html"]!;
        // A second-level heading renders as h3, one level down.
        Assert.Contains("Punkt</h3>", html);
        Assert.Contains("<strong>eins</strong>", html);
        // Live preview saves nothing, so the document stays at version 1.
        Assert.Equal(1, (int)(await DataAsync(h, "doc.read", new { id = doc }))["version"]!);
    }

    [Fact]
    public async Task Document_pdf_has_the_site_name_and_host_without_a_letterhead_set()
    {
        await using var h = await HostSession.StartAsync();
        var id = await h.FolderAsync("Aushänge", readMode: "public");
        var doc = await h.FileAsync(id, "Einladung.md", Text("# Einladung\n\nZur Versammlung"));
        // A guest may fetch the PDF because the folder is public, and no letterhead has been set.
        using var res = await h.GetAsync($"/ablage/datei/{doc}/pdf");
        Assert.Equal("application/pdf", res.Content.Headers.ContentType!.MediaType);
        var pdf = string.Concat(HostSession.PdfContents(await res.Content.ReadAsByteArrayAsync()));
        // Without a letterhead the PDF shows the site's name and the host the request came in on,
        // here the test server's 127.0.0.1.
        Assert.Contains("(Testverein)", pdf);
        Assert.Contains("(127.0.0.1)", pdf);
        Assert.Contains("(Zur Versammlung)", pdf);
    }

    [Fact]
    public async Task Search_finds_by_term_or_tag_in_readable_folders_and_lists_tags()
    {
        await using var h = await HostSession.StartAsync();
        var open = await h.FolderAsync("Aushänge", readMode: "public");
        var closed = await h.FolderAsync("Vorstand", readMode: "roles", readRoles: "vorstand");
        await h.FileAsync(open, "Haushaltsplan.pdf", Pdf, tags: "Finanzen");
        await h.FileAsync(closed, "Haushaltsentwurf.pdf", Pdf, tags: "Finanzen, Geheim");
        var guest = await h.PageAsync("/ablage/suche?q=haushalt");
        Assert.Contains("Haushaltsplan.pdf", guest);
        // A guest finds only the match in the public folder; "haushalt" matches the capitalised
        // name regardless of case.
        Assert.Contains("1 Treffer", guest);
        Assert.DoesNotContain("Haushaltsentwurf", guest);
        // The tag filter also ignores case and still respects read rights.
        var tagged = await h.PageAsync("/ablage/suche?tag=finanzen");
        Assert.Contains("Haushaltsplan.pdf", tagged);
        Assert.DoesNotContain("Haushaltsentwurf", tagged);
        var tags = await h.PageAsync("/ablage/suche");
        // The tag list counts only the files the visitor may read, so a tag found only on hidden
        // files is not listed at all.
        Assert.Contains("Finanzen <small>1</small>", tags);
        Assert.DoesNotContain("Geheim", tags);
        await h.SignInMemberAsync(1);
        // Member 1 may read both folders, so both files count for the tag.
        Assert.Contains("Finanzen <small>2</small>", await h.PageAsync("/ablage/suche"));
    }

    [Fact]
    public async Task Trash_lists_what_this_member_may_restore_and_restores_folder_and_file()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Vorstand");
        var sub = await h.FolderAsync("Altakten", id);
        var file = await h.FileAsync(id, "Entwurf.pdf", Pdf);
        await h.OpAsync("folder.delete", new { id = sub });
        await h.OpAsync("file.delete", new { id = file });
        await h.SignInMemberAsync(2);
        // Member 2 may not write the folder, so none of its trashed items are listed to that
        // member.
        Assert.Contains("Der Papierkorb ist leer.", await h.PageAsync("/ablage/papierkorb"));
        await h.SignInMemberAsync(1);
        var page = await h.PageAsync("/ablage/papierkorb");
        Assert.Contains("Altakten", page);
        Assert.Contains("Entwurf.pdf", page);
        // Restoring a folder leads to that folder's page, and restoring a file leads to that
        // file's page.
        Assert.Equal($"/ablage/ordner/{sub}?m=restored", HostSession.To(await h.PostAsync("/ablage/papierkorb", ("action", "restoreFolder"), ("id", sub.ToString()))));
        Assert.Equal($"/ablage/datei/{file}?m=restored", HostSession.To(await h.PostAsync("/ablage/papierkorb", ("action", "restoreFile"), ("id", file.ToString()))));
        Assert.Contains("Der Papierkorb ist leer.", await h.PageAsync("/ablage/papierkorb"));
        Assert.Contains("Entwurf.pdf", await h.PageAsync($"/ablage/ordner/{id}"));
    }

    [Fact]
    public async Task Guest_is_sent_to_sign_in_and_a_refused_reader_gets_404()
    {
        await using var h = await HostSession.StartAsync();
        var id = await h.FolderAsync("Vorstand", readMode: "roles", readRoles: "vorstand");
        var file = await h.FileAsync(id, "Kasse.pdf", Pdf);
        // A guest is sent to sign in, with the folder URL encoded as returnUrl to come back to.
        Assert.Equal($"/anmelden?returnUrl=%2Fablage%2Fordner%2F{id}", HostSession.To(await h.GetAsync($"/ablage/ordner/{id}")));
        // An unknown folder gives 404 without any sign-in.
        Assert.Equal(HttpStatusCode.NotFound, (await h.GetAsync("/ablage/ordner/999")).StatusCode);
        await h.SignInMemberAsync(2);
        // A signed-in member without read rights gets 404 on the folder, file and download pages,
        // just as for an unknown id.
        foreach (var url in new[] { $"/ablage/ordner/{id}", $"/ablage/datei/{file}", $"/ablage/datei/{file}/download" })
            Assert.Equal(HttpStatusCode.NotFound, (await h.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task Missing_second_factor_goes_to_the_security_page_when_required()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Vorstand");
        // The setting all asks every signed-in member for a second factor.
        await SettingsAsync(h, ("twoFactor", "all"));
        await h.SignInMemberAsync(1);
        // Without the second factor the member is sent to the security page with pflicht=1 and the
        // requested page kept as returnUrl.
        Assert.Equal($"/anmelden/sicherheit?pflicht=1&returnUrl=%2Fablage%2Fordner%2F{id}", HostSession.To(await h.GetAsync($"/ablage/ordner/{id}")));
        await h.ConfirmSecondFactorAsync();
        // After confirming, the same folder page opens with its writing tools.
        Assert.Contains("value=\"mkdir\"", await h.PageAsync($"/ablage/ordner/{id}"));
    }

    [Fact]
    public async Task Post_without_the_antiforgery_token_is_refused()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Vorstand");
        await h.SignInMemberAsync(1);
        // Posts straight through Client with only action and name, so no antiforgery token is
        // sent.
        using var res = await h.Client.PostAsync($"/ablage/ordner/{id}",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["action"] = "mkdir", ["name"] = "Heimlich" }));
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        // The refused post creates no folder.
        Assert.DoesNotContain("Heimlich", await h.PageAsync($"/ablage/ordner/{id}"));
    }

    [Fact]
    public async Task Upload_too_large_or_not_fitting_its_extension_is_refused_with_reason()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Vorstand");
        // Sets the upload limit to 1 MB.
        await SettingsAsync(h, ("maxMb", "1"));
        await h.SignInMemberAsync(1);
        using var res = await h.UploadAsync("/ablage/hochladen", [("folder", id.ToString())],
            ("file", "Gross.pdf", [.. Pdf, .. new byte[1024 * 1024]]), ("file", "Falsch.pdf", Text("kein PDF")), ("file", "Gut.pdf", Pdf));
        var html = await res.Content.ReadAsStringAsync();
        // With refusals the answer is a page listing them, not a redirect.
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Contains("<strong>Gross.pdf</strong>: Die Datei ist größer als 1 MB.", html);
        Assert.Contains("<strong>Falsch.pdf</strong>: Der Inhalt passt nicht zur Endung .pdf", html);
        Assert.Contains("1 Datei hochgeladen.", html);
        // Each refused file is left out on its own, and the good one is still stored.
        Assert.Equal("Gut.pdf", (string)(await FilesInAsync(h, id)).Single()!["name"]!);
    }

    [Fact]
    public async Task Editor_refuses_a_stale_base_version_and_keeps_the_text()
    {
        await using var h = await HostSession.StartAsync();
        var id = await WritableAsync(h, "Vorstand");
        var doc = await h.FileAsync(id, "Notiz.md", Text("eins"));
        // Another change moves the document to version 2 before the member saves.
        await h.OpAsync("doc.update", new { id = doc, text = "zwei", base_version = 1 });
        await h.SignInMemberAsync(1);
        // The form still carries base 1, so this save is stale.
        using var res = await h.PostAsync($"/ablage/datei/{doc}/bearbeiten", ("action", "save"), ("base", "1"), ("text", "meins"));
        var html = await res.Content.ReadAsStringAsync();
        // The refusal names the version saved in the meantime, keeps the member's own text in the
        // editor and moves the form's base on to 2.
        Assert.Contains("Version 2 gespeichert", html);
        Assert.Contains(">meins</textarea>", html);
        Assert.Contains("name=\"base\" value=\"2\"", html);
        // The stored text stays as the other change left it.
        Assert.Equal("zwei", (string)(await DataAsync(h, "doc.read", new { id = doc }))["text"]!);
    }
}
