// The rules the jobs rest on: rights with inheritance, roles and the second factor, the folder
// tree, file names and content signatures, the upload's byte check and the Markdown reader.
using System.Security.Cryptography;
using System.Text;

namespace NorreRo.Plugin.Ablage.Tests;

public class RulesTests
{
    /// <summary>
    /// Builds a folder named "F" plus its id, which the path assertions below depend on. Empty
    /// right strings mean the folder has no setting of its own, so it inherits one. Setting binned
    /// gives it a bin timestamp of now instead of null.
    /// </summary>
    private static Folder F(long id, long parent, string read = "", string readRoles = "", string write = "",
        string writeRoles = "", bool binned = false) =>
        new(id, parent, "F" + id, "", id, read, readRoles, write, writeRoles, null, "", "", null,
            binned ? DateTime.UtcNow : null, "", "", false);

    /// <summary>
    /// MemberId 7 makes the viewer signed in. The case-insensitive role set lets "lehrer" match a
    /// folder role written "Lehrer".
    /// </summary>
    private static Viewer Member(params string[] roles) =>
        new() { MemberId = 7, Roles = new HashSet<string>(roles, StringComparer.OrdinalIgnoreCase) };

    [Fact]
    public void Rights_are_inherited_from_the_nearest_folder_with_a_setting()
    {
        // Folder 1 has no setting, 2 is public, 3 inherits from 2, and 4 sets members only.
        var tree = new FolderTree([F(1, 0), F(2, 1, read: AblageRights.Public), F(3, 2), F(4, 3, read: AblageRights.Members)]);

        // Folder 1 has no setting anywhere in its chain, so the anonymous viewer is refused while
        // the backoffice viewer is still allowed.
        Assert.Equal(Access.None, AblageRights.CanRead(tree, Viewer.Anonymous, 1));
        Assert.Equal(Access.Allowed, AblageRights.CanRead(tree, Viewer.Backoffice, 1));
        Assert.Equal(Access.Allowed, AblageRights.CanRead(tree, Viewer.Anonymous, 3));
        Assert.Equal(2, AblageRights.Read(tree, 3).From);
        Assert.Equal(Access.None, AblageRights.CanRead(tree, Viewer.Anonymous, 4));
        Assert.Equal(Access.Allowed, AblageRights.CanRead(tree, Member(), 4));
        // An unknown id is refused rather than throwing.
        Assert.Equal(Access.None, AblageRights.CanRead(tree, Viewer.Anonymous, 99));
    }

    [Fact]
    public void Roles_must_be_held_by_a_signed_in_member_and_a_write_grant_also_opens_the_folder()
    {
        var tree = new FolderTree([F(1, 0, read: AblageRights.Roles, readRoles: "Lehrer", write: AblageRights.Roles, writeRoles: "upload")]);

        Assert.Equal(Access.Allowed, AblageRights.CanRead(tree, Member("lehrer"), 1));
        // Holding the read role grants no write right.
        Assert.Equal(Access.None, AblageRights.CanWrite(tree, Member("lehrer"), 1));
        Assert.Equal(Access.None, AblageRights.CanRead(tree, Member("eltern"), 1));
        // The role set here matches "Lehrer" exactly, but there is no MemberId. The refusal shows
        // that roles count only for a signed-in member.
        Assert.Equal(Access.None, AblageRights.CanRead(tree, new Viewer { Roles = new HashSet<string> { "Lehrer" } }, 1));
        // Wer schreiben darf, darf auch lesen.
        Assert.Equal(Access.Allowed, AblageRights.CanRead(tree, Member("Upload"), 1));
        Assert.Equal(Access.Allowed, AblageRights.CanWrite(tree, Member("Upload"), 1));
    }

    [Fact]
    public void The_second_factor_rule_asks_for_it_where_the_setting_says()
    {
        // Folder 1 is public to read and needs the team role to write. Folder 2 needs a signed-in
        // member to read.
        var tree = new FolderTree([F(1, 0, read: AblageRights.Public, write: AblageRights.Roles, writeRoles: "team"), F(2, 0, read: AblageRights.Members)]);
        var all = new Viewer { MemberId = 7, Roles = new HashSet<string> { "team" }, TwoFactorRule = "all" };
        var write = new Viewer { MemberId = 7, Roles = new HashSet<string> { "team" }, TwoFactorRule = "write" };

        Assert.Equal(Access.Allowed, AblageRights.CanRead(tree, all, 1));           // public: never asked
        // The rule "all" asks for the second factor even for reading a members-only folder.
        Assert.Equal(Access.NeedsTwoFactor, AblageRights.CanRead(tree, all, 2));
        Assert.Equal(Access.NeedsTwoFactor, AblageRights.CanWrite(tree, all, 1));
        // The rule "write" lets reading through and asks only on writes.
        Assert.Equal(Access.Allowed, AblageRights.CanRead(tree, write, 2));
        Assert.Equal(Access.NeedsTwoFactor, AblageRights.CanWrite(tree, write, 1));
        // TwoFactor true meets the strictest rule.
        Assert.Equal(Access.Allowed, AblageRights.CanWrite(tree, new Viewer { MemberId = 7, Roles = write.Roles, TwoFactorRule = "all", TwoFactor = true }, 1));
    }

    [Fact]
    public void A_binned_folder_and_all_below_it_are_closed_but_stay_restorable_by_writers()
    {
        // Only folder 1 is binned; folder 2 below it carries no bin time of its own.
        var tree = new FolderTree([F(1, 0, read: AblageRights.Public, write: AblageRights.Roles, writeRoles: "team", binned: true), F(2, 1)]);

        // The bin state comes from an ancestor, so folder 2 counts as gone.
        Assert.True(tree.IsGone(2));
        // Not even the backoffice viewer can read into the bin.
        Assert.Equal(Access.None, AblageRights.CanRead(tree, Viewer.Backoffice, 2));
        Assert.Equal(Access.None, AblageRights.CanWrite(tree, Member("team"), 2));
        // The ignoring variant checks the same write grant without the bin, so a writer can
        // restore the folder. An unknown id is still refused.
        Assert.Equal(Access.Allowed, AblageRights.CanWriteIgnoringTrash(tree, Member("team"), 2));
        Assert.Equal(Access.None, AblageRights.CanWriteIgnoringTrash(tree, Member("team"), 99));
    }

    [Fact]
    public void Roots_are_the_folders_one_may_open_below_folders_one_may_not()
    {
        var tree = new FolderTree([F(1, 0), F(2, 1, read: AblageRights.Members), F(3, 2), F(4, 0, read: AblageRights.Public)]);

        // For a member, folder 3 is readable but so is its parent 2, so only 2 and 4 are roots.
        // The order is not asserted, hence the sort.
        Assert.Equal(new long[] { 2, 4 }, AblageRights.Roots(tree, Member()).Select(f => f.Id).OrderBy(i => i));
        Assert.Equal(new long[] { 4 }, AblageRights.Roots(tree, Viewer.Anonymous).Select(f => f.Id));
    }

    [Fact]
    public void The_tree_gives_paths_refuses_loops_and_lists_loose_folders()
    {
        // 5 und 6 zeigen aufeinander, 7 hängt an einem fehlenden Ordner.
        var tree = new FolderTree([F(1, 0), F(2, 1), F(3, 2), F(4, 0, binned: true), F(8, 4), F(5, 6), F(6, 5), F(7, 42), F(9, 7)]);

        Assert.Equal("F1 / F2 / F3", tree.PathText(3));
        // The walk up from 5 stops after 5 and 6 instead of cycling.
        Assert.Equal(2, tree.SelfAndAncestors(5).Count());
        // The result is true when the second id is the first or lies below it; 3 sits under 1, and
        // 2 is itself.
        Assert.True(tree.WouldLoop(1, 3));
        Assert.True(tree.WouldLoop(2, 2));
        Assert.False(tree.WouldLoop(3, 1));

        var flat = tree.Flat();
        // The output is depth-first. Binned 4 with its child 8 and the looping pair 5 and 6 are
        // left out. Loose folder 7 shows at depth 0 with its child 9 at depth 1.
        Assert.Equal(new[] { (1L, 0), (2L, 1), (3L, 2), (7L, 0), (9L, 1) }, flat.Select(x => (x.Folder.Id, x.Depth)));
        Assert.Contains(tree.Flat(withTrashed: true), x => x.Folder.Id == 8 && x.Depth == 1);
    }

    /// <summary>
    /// Each case pairs an extension with leading bytes. The bytes accepted for .png are refused for
    /// .pdf, so a signature must match its own type.
    /// </summary>
    [Theory]
    [InlineData(".pdf", "255044462D312E34", true)]
    [InlineData(".pdf", "89504E470D0A1A0A", false)]
    [InlineData(".docx", "504B0304", true)]
    [InlineData(".xls", "D0CF11E0A1B11AE1", true)]
    [InlineData(".jpg", "FFD8FFE0", true)]
    [InlineData(".png", "89504E470D0A1A0A", true)]
    [InlineData(".gif", "474946383961", true)]
    [InlineData(".webp", "524946460000000057454250", true)]
    [InlineData(".md", "EFBBBF2320C3BC", true)]
    [InlineData(".txt", "0A", true)]
    [InlineData(".csv", "610062", false)]
    [InlineData(".txt", "C328", false)]
    [InlineData(".exe", "4D5A", false)]
    public void Content_must_fit_its_extension(string ext, string hex, bool fits) =>
        Assert.Equal(fits, AblageText.LooksLike(ext, Convert.FromHexString(hex)));

    [Fact]
    public void Names_extensions_tags_and_headers_are_cleaned_the_same_way_every_time()
    {
        Assert.Equal("Protokoll 12.03.2026 (v2).pdf", AblageText.WithExt("Protokoll 12.03.2026 (v2)", ".pdf"));
        // A known extension is replaced, not stacked.
        Assert.Equal("Plan.pdf", AblageText.WithExt("Plan.docx", ".pdf"));
        // The path prefix, colons and question marks are dropped, runs of spaces collapse to one,
        // and the ends are trimmed.
        Assert.Equal("Bericht 2026.pdf", AblageText.CleanName(" C:\\fake\\..  Bericht:  2026?.pdf "));
        // The extension comes back lower case; an extension outside the allowed set gives an empty
        // string.
        Assert.Equal(".pdf", AblageText.AllowedExt("Plan.PDF"));
        Assert.Equal("", AblageText.AllowedExt("setup.exe"));

        // Parts are trimmed and empties are dropped. "bau " repeats "Bau" regardless of case, so
        // only the first spelling stays. Joining and splitting again gives the same list.
        var tags = AblageText.SplitTags(" Bau, ,Plan,bau , 2026 ");
        Assert.Equal(new[] { "Bau", "Plan", "2026" }, tags);
        Assert.Equal(tags, AblageText.SplitTags(AblageText.JoinTags(tags)));

        // Whitespace runs become single spaces, then the text is cut to 12 characters, so "Zeile
        // mit Umbruch" ends at "Zeile mit Um". A second pass changes nothing.
        var line = AblageText.Line("  Zeile\nmit\tUmbruch  ", 12);
        Assert.Equal("Zeile mit Um", line);
        Assert.Equal(line, AblageText.Line(line, 12));
        // CRLF becomes LF, the control character goes, and the ends are trimmed while the inner
        // newline stays.
        Assert.Equal("a\nb", AblageText.Para(" a\r\nb\u0007 ", 100));
        Assert.Equal("&lt;a href=&quot;x&quot;&gt;&#39;\n", AblageText.H("<a href=\"x\">'\n"));

        // The plain filename turns "ü" and the quotes into underscores. filename* carries the
        // exact name percent-encoded as UTF-8.
        Assert.Equal("attachment; filename=\"Pr_fung _1_.pdf\"; filename*=UTF-8''Pr%C3%BCfung%20%221%22.pdf",
            AblageText.Disposition(false, "Prüfung \"1\".pdf"));
        Assert.StartsWith("inline;", AblageText.Disposition(true, "a.pdf"));
    }

    [Fact]
    public async Task The_checked_stream_counts_hashes_and_stops_past_its_limit()
    {
        var bytes = Encoding.UTF8.GetBytes(new string('x', 5000));
        // A limit equal to the length lets the whole copy pass.
        using (var exact = new CheckedStream(new MemoryStream(bytes), bytes.Length))
        {
            exact.CopyTo(Stream.Null);
            Assert.Equal(bytes.Length, exact.Length);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), exact.Sha256Hex());
            // Head is a true prefix of at least 16 bytes, shorter than the 5000 read.
            Assert.Equal(bytes.Take(exact.Head.Length), exact.Head);
            Assert.InRange(exact.Head.Length, 16, bytes.Length - 1);
        }
        // A limit one byte short makes the async copy throw.
        using var over = new CheckedStream(new MemoryStream(bytes), bytes.Length - 1);
        await Assert.ThrowsAsync<TooLargeException>(() => over.CopyToAsync(Stream.Null));
    }

    [Fact]
    public void Markdown_becomes_safe_html_with_lists_tasks_and_tables()
    {
        var html = AblageMarkdown.Html("- eins\n  - zwei\n- [x] erledigt\n\n1. a\n\n| A | B |\n|---|---|\n| 1 | **2** |\n\n" +
            "[böse](javascript:alert) [gut](https://example.org) <b>x</b>");

        // Two leading spaces nest the inner list inside the open item.
        Assert.Contains("<ul><li>eins<ul><li>zwei</li></ul></li>", html);
        Assert.Contains("<span class=\"ab-check done\"", html);
        Assert.Contains("<ol><li>a</li></ol>", html);
        // The dash row turns the first row into header cells; bold still works inside cells.
        Assert.Contains("<thead><tr><th>A</th><th>B</th></tr></thead><tbody><tr><td>1</td><td><strong>2</strong></td></tr></tbody>", html);
        // The javascript link loses its target but keeps its text. Raw tags are escaped, not
        // rendered.
        Assert.DoesNotContain("javascript", html);
        Assert.Contains("böse", html);
        Assert.Contains("<a href=\"https://example.org\"", html);
        Assert.Contains("&lt;b&gt;x&lt;/b&gt;", html);
    }
}
