// The back-office jobs 11–18 as an admin reaches them through the host: folder tree, folder page,
// file page with its editor, PDF and download, search, trash, log, dashboard tile and settings.
using System.Net;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Ablage.Tests;

/// <summary>
/// Each test starts a host session of its own, builds folders and files through the assistant
/// operations, signs in as admin and then drives the back-office pages with form posts. It asserts
/// on the decoded text of the page each redirect leads to.
/// </summary>
public class AdminJobsTests
{
    /// <summary>
    /// Every back-office URL in these tests is built from this section path.
    /// </summary>
    private const string Section = "/admin/p/ablage";

    [Fact]
    public async Task Folder_tree_moves_folders_up_and_down_trashes_them_and_marks_inherited_rights()
    {
        // Disposing the session stops the host and deletes its data folder, so each test starts
        // from an empty store.
        await using var h = await HostSession.StartAsync();
        // Only Alpha gets a read rule of its own. Gamma, created under Alpha with the default
        // empty mode, must show Alpha's rule as inherited.
        var alpha = await h.FolderAsync("Alpha", readMode: "public");
        var beta = await h.FolderAsync("Beta");
        await h.FolderAsync("Gamma", alpha);
        await h.SignInAdminAsync();

        // Moving Alpha down swaps it with its sibling Beta, so Beta's bold name must now come
        // first. The Cell patterns then check the first rule cell of each row.
        var html = await PostAsync(h, Section + "/folders", ("action", "down"), ("id", $"{alpha}"));
        Assert.True(html.IndexOf("<strong>Beta</strong>") < html.IndexOf("<strong>Alpha</strong>"), "Alpha moved down");
        Assert.Matches(Cell("Alpha", "Öffentlich \\(alle\\)"), html);
        Assert.Matches(Cell("Gamma", "Öffentlich \\(alle\\) · geerbt"), html);

        // Moving up reverses the previous step, so Alpha precedes Beta again.
        html = await PostAsync(h, Section + "/folders", ("action", "up"), ("id", $"{alpha}"));
        Assert.True(html.IndexOf("<strong>Alpha</strong>") < html.IndexOf("<strong>Beta</strong>"), "Alpha moved up");

        // Trashing reports the folder by name in the message, and the folder drops out of the
        // tree.
        html = await PostAsync(h, Section + "/folders", ("action", "trash"), ("id", $"{beta}"));
        Assert.Contains("Ordner „Beta“ liegt im Papierkorb.", html);
        Assert.DoesNotContain("<strong>Beta</strong>", html);
    }

    [Fact]
    public async Task Folder_page_creates_and_edits_a_folder_with_rights_and_takes_uploads_and_new_documents()
    {
        await using var h = await HostSession.StartAsync();
        await h.SignInAdminAsync();

        // Posting to folder id 0 creates a folder. The answer is a redirect to the new folder's
        // page, which serves as the URL for every later step.
        var created = await h.PostAsync(Section + "/folders/0", ("action", "save"), ("name", "Vorstand"), ("parent", "0"),
            ("read_mode", "roles"), ("read_roles", "vorstand"), ("write_mode", "roles"), ("write_roles", "lehrer"), ("templates", "on"));
        var url = HostSession.To(created);
        var html = await h.TextAsync(url);
        // Read and write rules appear as a definition list, and the ticked templates box comes
        // back checked.
        Assert.Contains("<dt>Lesen</dt><dd>Rollen: vorstand</dd><dt>Schreiben</dt><dd>Rollen: lehrer</dd>", html);
        Assert.Contains("name=\"templates\" checked>", html);

        // The second save renames the folder and widens reading to all members. The heading and
        // the read rule must follow.
        html = await PostAsync(h, url, ("action", "save"), ("name", "Vorstand intern"), ("parent", "0"), ("read_mode", "members"), ("write_mode", "roles"), ("write_roles", "lehrer"));
        Assert.Contains("<h1>Vorstand intern</h1>", html);
        Assert.Contains("<dt>Lesen</dt><dd>Alle angemeldeten Mitglieder</dd>", html);

        // Two uploads under the same name into one folder: the first makes a new file, the second
        // is stored as version 2 of that file.
        Assert.Contains("„Plan.pdf“ hochgeladen.", await FollowAsync(h, await h.UploadAsync(url, [("action", "upload")], ("file", "Plan.pdf", HostSession.Pdf))));
        Assert.Contains("„Plan.pdf“ als Version 2 gespeichert.", await FollowAsync(h, await h.UploadAsync(url, [("action", "upload")], ("file", "Plan.pdf", HostSession.Pdf))));

        // A new document redirects straight to the editor of a file whose name is the title with
        // .md appended.
        var doc = await h.PostAsync(url, ("action", "newDoc"), ("title", "Protokoll"));
        Assert.Matches($"^{Section}/files/\\d+/edit$", HostSession.To(doc));
        Assert.Contains("„Protokoll.md“ angelegt – jetzt schreiben.", await h.TextAsync(HostSession.To(doc)));
    }

    [Fact]
    public async Task File_page_edits_versions_restores_trashes_and_stores_as_pdf_and_its_editor_pdf_and_download_serve_it()
    {
        await using var h = await HostSession.StartAsync();
        var folder = await h.FolderAsync("Akten");
        var id = await h.FileAsync(folder, "Notiz.md", "# Alt\n"u8.ToArray());
        await h.SignInAdminAsync();
        var url = $"{Section}/files/{id}";

        // Saving the name without an extension keeps the old one, so the page shows Vermerk.md.
        var html = await PostAsync(h, url, ("action", "save"), ("name", "Vermerk"), ("title", "Der Vermerk"), ("tags", "akte"), ("description", ""), ("folder", $"{folder}"));
        Assert.Contains("Gespeichert.", html);
        Assert.Contains("value=\"Vermerk.md\"", html);
        Assert.Contains("# Alt", await h.TextAsync(url + "/edit"));
        // The editor save names version 1 as its base and yields version 2, and the upload then
        // yields version 3.
        Assert.Contains("Gespeichert als Version 2.", await PostAsync(h, url + "/edit", ("action", "save"), ("text", "# Neu\n"), ("base", "1"), ("note", "")));
        Assert.Contains("Version 3 gespeichert.", await FollowAsync(h, await h.UploadAsync(url, [("action", "version"), ("note", "")], ("file", "x.md", "# Drei\n"u8.ToArray()))));
        // Restoring version 1 makes it current again, so a plain download returns the old text,
        // while ?v=2 still returns version 2.
        Assert.Contains("Version 1 ist wieder die aktuelle.", await PostAsync(h, url, ("action", "restoreVersion"), ("v", "1")));
        Assert.Equal("# Alt\n", await h.Client.GetStringAsync(url + "/download"));
        Assert.Equal("# Neu\n", await h.Client.GetStringAsync(url + "/download?v=2"));
        // The PDF route renders the current text. PdfContents inflates every compressed stream,
        // and "(Alt) Tj" is the text-showing operator for that line.
        Assert.Contains("(Alt) Tj", string.Concat(HostSession.PdfContents(await h.Client.GetByteArrayAsync(url + "/pdf"))));

        // A PDF copy is filed under the same base name with .pdf, starting at version 1 of its
        // own.
        Assert.Matches("Als „Vermerk.pdf“ abgelegt \\(Version 1\\)\\.", await PostAsync(h, url, ("action", "storePdf")));
        Assert.Contains("„Vermerk.md“ liegt im Papierkorb.", await PostAsync(h, url, ("action", "trash")));
        Assert.Contains("„Vermerk.md“ ist zurück.", await PostAsync(h, url, ("action", "restore")));
    }

    [Fact]
    public async Task File_page_keeps_a_file_in_a_folder_under_a_trashed_folder_when_saved()
    {
        // The file sits in 2019 under Archiv. Archiv is then trashed while Aktuell stays live, so
        // the folder choice on the file page has to cope with a parent that is no longer in the
        // tree.
        await using var h = await HostSession.StartAsync();
        var archive = await h.FolderAsync("Archiv");
        var sub = await h.FolderAsync("2019", archive);
        await h.FolderAsync("Aktuell");
        var id = await h.FileAsync(sub, "Alt.pdf", HostSession.Pdf);
        await h.OpAsync("folder.delete", new { id = archive });
        await h.SignInAdminAsync();
        var url = $"{Section}/files/{id}";

        // The test posts whatever the folder select would send unchanged. The save must then leave
        // the file in 2019 and change only its title.
        var folder = Sent(await h.TextAsync(url), "folder");
        Assert.Contains("Gespeichert.", await PostAsync(h, url, ("action", "save"), ("name", "Alt.pdf"), ("title", "Neu"), ("tags", ""), ("description", ""), ("folder", folder)));
        var file = (await h.OpAsync("file.read", new { id }))["data"]!;
        Assert.Equal(sub, (long)file["folder"]!);
        Assert.Equal("Neu", (string)file["title"]!);
    }

    [Fact]
    public async Task Search_form_sends_its_query_by_get_and_finds_by_term_and_by_tag_cloud()
    {
        await using var h = await HostSession.StartAsync();
        var folder = await h.FolderAsync("Recht");
        var rules = await h.FileAsync(folder, "Beitragsordnung.pdf", HostSession.Pdf, tags: "satzung");
        await h.FileAsync(folder, "Kassenbericht.pdf", HostSession.Pdf);
        await h.SignInAdminAsync();

        var html = await h.TextAsync(Section + "/search");
        // The pattern captures the attributes of the form tag whose body holds the q field without
        // crossing a closing form tag. The test then submits that form the way a browser does, by
        // GET to its action.
        var form = Regex.Match(html, "<form([^>]*)>(?:(?!</form>).)*?name=\"q\"", RegexOptions.Singleline).Groups[1].Value;
        Assert.Contains("method=\"get\"", form);
        var action = Regex.Match(form, "action=\"([^\"]+)\"").Groups[1].Value;
        // The lower-case part "beitrag" must find Beitragsordnung.pdf and must not find the
        // untagged Kassenbericht.pdf.
        var found = await h.TextAsync(action + "?q=beitrag");
        Assert.Contains($"<a href=\"{Section}/files/{rules}\">Beitragsordnung.pdf</a>", found);
        Assert.DoesNotContain("Kassenbericht.pdf", found);

        // The tag cloud shows satzung with a count of 1, because only one file carries that tag.
        // Following its link lists that file.
        var tag = Regex.Match(html, "<a class=\"badge\" href=\"([^\"]+)\">satzung · 1</a>").Groups[1].Value;
        Assert.Contains($"<a href=\"{Section}/files/{rules}\">Beitragsordnung.pdf</a>", await h.TextAsync(tag));
    }

    [Fact]
    public async Task Trash_restores_and_purges_folders_and_files_and_empties()
    {
        await using var h = await HostSession.StartAsync();
        var folder = await h.FolderAsync("Ablage");
        // Three folders and three files are trashed through the operations, so the trash holds one
        // of each kind for restore, for purge and for what remains.
        var (back, gone, left) = (await h.FolderAsync("Zurück"), await h.FolderAsync("Weg"), await h.FolderAsync("Rest"));
        var (a, b, c) = (await h.FileAsync(folder, "A.pdf", HostSession.Pdf), await h.FileAsync(folder, "B.pdf", HostSession.Pdf), await h.FileAsync(folder, "C.pdf", HostSession.Pdf));
        foreach (var id in new[] { back, gone, left }) await h.OpAsync("folder.delete", new { id });
        foreach (var id in new[] { a, b, c }) await h.OpAsync("file.delete", new { id });
        await h.SignInAdminAsync();
        var url = Section + "/trash";

        Assert.Contains("„Zurück“ ist zurück.", await PostAsync(h, url, ("action", "restoreFolder"), ("id", $"{back}")));
        Assert.Contains("„Weg“ ist endgültig gelöscht.", await PostAsync(h, url, ("action", "purgeFolder"), ("id", $"{gone}")));
        Assert.Contains("„A.pdf“ ist zurück.", await PostAsync(h, url, ("action", "restoreFile"), ("id", $"{a}")));
        var html = await PostAsync(h, url, ("action", "purgeFile"), ("id", $"{b}"));
        Assert.Contains("„B.pdf“ ist endgültig gelöscht.", html);
        Assert.Contains("<strong>Rest</strong>", html);
        Assert.Contains("<strong>C.pdf</strong>", html);

        // Rest and C.pdf are the two entries left after the single-item actions, which gives the
        // count of 2.
        html = await PostAsync(h, url, ("action", "empty"));
        Assert.Contains("2 Einträge endgültig gelöscht.", html);
        Assert.Contains("Der Papierkorb ist leer.", html);
        // The folder tree then shows the restored folder and not the purged one, and A.pdf is back
        // in its folder.
        html = await h.TextAsync(Section + "/folders");
        Assert.Contains("<strong>Zurück</strong>", html);
        Assert.DoesNotContain("<strong>Weg</strong>", html);
        Assert.Contains("A.pdf", await h.TextAsync($"{Section}/folders/{folder}"));
    }

    [Fact]
    public async Task Log_lists_every_activity_with_its_kind_for_the_filter()
    {
        await using var h = await HostSession.StartAsync();
        var folder = await h.FolderAsync("Protokolle");
        var file = await h.FileAsync(folder, "Bericht.pdf", HostSession.Pdf);
        await h.SignInAdminAsync();

        var html = await h.TextAsync(Section + "/log");
        // The log's filter offers all, files and folders. Each row carries its kind in data-tags,
        // which the filter matches against.
        Assert.Matches("<select data-f><option value=\"\">Alle</option><option value=\"file\">Dateien</option><option value=\"folder\">Ordner</option></select>", html);
        // The (?:(?!</tr>).)* part keeps the match inside a single row, so the tag and the link
        // must belong to the same entry.
        Assert.Matches($"<tr data-search=\"[^\"]*\" data-tags=\"file\">(?:(?!</tr>).)*<a href=\"{Section}/files/{file}\">Bericht.pdf</a>", html);
        Assert.Matches($"<tr data-search=\"[^\"]*\" data-tags=\"folder\">(?:(?!</tr>).)*<a href=\"{Section}/folders/{folder}\">Protokolle</a>", html);
    }

    [Fact]
    public async Task Dashboard_tile_counts_live_files_and_the_trash()
    {
        await using var h = await HostSession.StartAsync();
        var folder = await h.FolderAsync("Zählen");
        await h.FileAsync(folder, "Eins.pdf", HostSession.Pdf);
        await h.FileAsync(folder, "Zwei.pdf", HostSession.Pdf);
        await h.OpAsync("file.delete", new { id = await h.FileAsync(folder, "Drei.pdf", HostSession.Pdf) });
        await h.SignInAdminAsync();

        // Two live files give the value 2. Drei.pdf, trashed through the operation, counts only as
        // one item in the trash note.
        Assert.Contains($"<a class=\"stat tone-neutral\" href=\"{Section}/folders\"><span class=\"muted\">Dateien in der Ablage</span><span class=\"stat-value\">2</span><span class=\"muted\">1 im Papierkorb</span></a>",
            await h.TextAsync("/admin"));
    }

    [Fact]
    public async Task Settings_area_title_size_limit_trash_days_and_second_factor_rule_take_effect()
    {
        await using var h = await HostSession.StartAsync();
        var folder = await h.FolderAsync("Mitglieder", readMode: "members");
        await h.SignInAdminAsync();
        // All four settings are saved in one post to the settings page.
        Assert.Contains("Einstellungen gespeichert.", await PostAsync(h, Section + "/_settings",
            ("title", "Vereinsakten"), ("maxMb", "1"), ("trashDays", "5"), ("twoFactor", "all")));

        // The new area title shows as the heading of the public area.
        Assert.Contains("<h1>Vereinsakten</h1>", await h.TextAsync("/ablage"));
        // One MiB of zero bytes plus the PDF header pushes the upload just past the 1 MB limit.
        var big = HostSession.Pdf.Concat(new byte[1024 * 1024]).ToArray();
        Assert.Contains("Die Datei ist größer als 1 MB.", await FollowAsync(h, await h.UploadAsync($"{Section}/folders/{folder}", [("action", "upload")], ("file", "Gross.pdf", big))));

        // The trash page states the five-day retention.
        Assert.Contains("nach 5 Tagen", await h.TextAsync(Section + "/trash"));

        // Member 2 has no second factor in the session's config. With the rule set to all, opening
        // a members-only folder must redirect to the second-factor page.
        await h.SignInMemberAsync(2);
        var res = await h.GetAsync($"/ablage/ordner/{folder}");
        Assert.StartsWith("/anmelden/sicherheit", res.Headers.Location?.OriginalString);
    }

    /// <summary>A tree row whose first rule cell (read) says exactly this.</summary>
    private static string Cell(string folder, string rule) =>
        $"<strong>{folder}</strong>(?:(?!</tr>).)*?</td><td><span class=\"nowrap\">{rule}</span>";

    /// <summary>The page a redirect leads to, with the message it carries.</summary>
    private static async Task<string> FollowAsync(HostSession h, HttpResponseMessage res) => await h.TextAsync(HostSession.To(res));

    /// <summary>
    /// Sends the form with its token and requires a redirect, then answers the decoded text of the
    /// page it leads to.
    /// </summary>
    private static async Task<string> PostAsync(HostSession h, string url, params (string, string)[] fields) =>
        await FollowAsync(h, await h.PostAsync(url, fields));

    /// <summary>What a browser sends for a select: its selected option, else its first.</summary>
    private static string Sent(string html, string name)
    {
        // Takes the markup between the opening and closing tags of the first select with this
        // name. The lazy match stops at the first closing tag.
        var select = Regex.Match(html, $"<select[^>]*name=\"{name}\"[^>]*>(.*?)</select>", RegexOptions.Singleline).Groups[1].Value;
        // Group 1 is each option's value, and group 2 succeeds only on options marked selected.
        var options = Regex.Matches(select, "<option value=\"([^\"]*)\"( selected)?>");
        // Falls back to the first option as a browser would. A select with no options fails the
        // test here.
        return (options.FirstOrDefault(o => o.Groups[2].Success) ?? options[0]).Groups[1].Value;
    }
}
