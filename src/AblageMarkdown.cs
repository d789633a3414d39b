/*
 * Converts note text into a list of block records and then into HTML, in two passes. Parse walks
 * the lines once and sorts each into a fence, heading, rule, quote, list item, table or paragraph
 * text. It hands each block's text to Inline, which splits it into styled runs that may carry a
 * link address. Html then walks those blocks, keeping a stack of open list containers so that
 * items of varying level nest, and Runs wraps each run in its tags. Every link address goes
 * through SafeUrl, and Plain and FirstHeading reuse the parsed runs to give text without markup.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Ablage;

/// <summary>
/// A small, deterministic Markdown reader for notes.
///
/// It is deliberately bounded: no HTML passes through, links accept only
/// http(s), mailto and same-site paths, and every scan is linear, so a
/// pathological note cannot run away. Anything it does not understand is
/// shown as the text that was written.
/// </summary>
public static class AblageMarkdown
{
    /// <summary>Longest source that is parsed; the rest is not shown.</summary>
    public const int MaxChars = 500_000;

    // Line break inside a merged paragraph, distinct from a real Enter so
    // the two can be told apart afterwards.
    private const char HardBreak = '\u2028';

    /// <summary>
    /// NonBacktracking selects the .NET regex engine whose matching time grows linearly with input
    /// length, so the patterns below cannot blow up on long lines.
    /// </summary>
    private const RegexOptions Linear = RegexOptions.CultureInvariant
        | RegexOptions.NonBacktracking;

    // CommonMark: a backslash makes one of these characters literal.
    private const string Escapable = @"\`*_{}[]()#+-.!|>~";

    // One inline scan never looks further than this, so a link with a
    // missing ")" costs at most a few thousand steps.
    private const int Window = 2000;

    /// <summary>
    /// Group 1 is the leading indentation, group 2 the marker (a bullet, or one to four digits
    /// followed by "." or ")"), and group 3 the item text. Whitespace is required after the marker,
    /// so "-5" and "1.5" stay text.
    /// </summary>
    private static readonly Regex ItemRx = new(
        @"^(\s*)([-*+•]|\d{1,4}[.)])\s+(.*)$", Linear);

    /// <summary>
    /// Matches a task box at the start of an item body: a space means unchecked, and x or X means
    /// checked. At least one following space is required, so "[x]" alone stays text.
    /// </summary>
    private static readonly Regex CheckRx = new(@"^\[([ xX])\]\s+", Linear);

    /// <summary>
    /// Opens a code block on ``` or ~~~ with at most three leading spaces; whatever follows on that
    /// line is ignored.
    /// </summary>
    private static readonly Regex FenceRx = new(@"^\s{0,3}(```|~~~)", Linear);

    /// <summary>
    /// Matches a delimiter row such as "| :-- | --: |" or "--|--": each cell needs at least two
    /// dashes with optional colons, and the outer pipes are optional. Alignment colons are accepted
    /// but not used.
    /// </summary>
    private static readonly Regex TableSepRx = new(
        @"^\|?\s*:?-{2,}:?\s*(\|\s*:?-{2,}:?\s*)*\|?$", Linear);

    /// <summary>
    /// CSS a page needs around <see cref="Html"/>. Small and fixed, so the
    /// shared shell can decide where to put it without knowing Ablage.
    /// </summary>
    // Colours are inherited, so the rendering follows the site theme
    // instead of carrying its own light/dark values.
    public const string Css =
        ".ab-doc{line-height:1.6;overflow-wrap:anywhere}" +
        ".ab-doc>*:first-child{margin-top:0}" +
        ".ab-doc h2,.ab-doc h3,.ab-doc h4,.ab-doc h5,.ab-doc h6{margin:1.3em 0 .45em;line-height:1.25}\n" +
        ".ab-doc h2{font-size:1.45em}.ab-doc h3{font-size:1.2em}.ab-doc h4{font-size:1.05em}" +
        ".ab-doc p{margin:0 0 .8em}.ab-doc ul,.ab-doc ol{margin:0 0 .8em;padding-left:1.5em}\n" +
        ".ab-doc li{margin:.15em 0}.ab-doc .ab-checks{list-style:none;padding-left:.4em}" +
        ".ab-doc li.ab-nest{list-style:none}\n" +
        ".ab-doc .ab-check{display:inline-block;width:.95em;height:.95em;border:1.5px solid currentColor;border-radius:3px;vertical-align:-.1em;opacity:.75}\n" +
        ".ab-doc .ab-check.done{background:currentColor;box-shadow:inset 0 0 0 2px var(--bg,#fff)}\n" +
        ".ab-doc blockquote{margin:0 0 .8em;padding:.2em 1em;border-left:3px solid var(--accent,#2563eb);opacity:.9}.ab-doc blockquote p{margin:0}\n" +
        ".ab-doc code{font-family:ui-monospace,SFMono-Regular,Menlo,Consolas,monospace;font-size:.9em;background:rgba(127,127,127,.12);padding:.05em .3em;border-radius:4px}\n" +
        ".ab-doc pre{background:rgba(127,127,127,.1);padding:12px 14px;border-radius:8px;overflow-x:auto;margin:0 0 .8em}.ab-doc pre code{background:none;padding:0}\n" +
        ".ab-doc hr{border:0;border-top:1px solid rgba(127,127,127,.35);margin:1.4em 0}\n" +
        ".ab-doc-table{overflow-x:auto;margin:0 0 .9em}.ab-doc table{border-collapse:collapse;min-width:50%}.ab-doc th,.ab-doc td{border:1px solid rgba(127,127,127,.3);padding:6px 10px;text-align:left;vertical-align:top}\n" +
        ".ab-doc th{background:rgba(127,127,127,.08)}";

    // A heading needs a space after its hashes, so "#hashtag" stays text.
    private static bool Heading(string line, string trimmed, out int level, out string text)
    {
        level = 0;
        text = "";
        // Four or more leading spaces mean indented text, not a heading; when Parse calls this,
        // tabs are already spaces.
        if (line.Length - line.TrimStart().Length >= 4) return false;
        while (level < trimmed.Length && trimmed[level] == '#') level++;
        // Only one to six hashes followed by a space qualify, so "#tag", "####### x" and a line of
        // only hashes return false.
        if (level is < 1 or > 6 || level >= trimmed.Length || trimmed[level] != ' ') return false;
        var t = trimmed[level..].Trim();
        var n = t.Length;
        while (n > 0 && t[n - 1] == '#') n--;
        // A closing run of hashes is dropped only if it follows a space or is all that is left, so
        // "## Title ##" gives "Title" while "## C#" keeps "C#", and "## ##" gives empty text.
        if (n < t.Length && (n == 0 || t[n - 1] == ' ')) t = t[..n].TrimEnd();
        text = t;
        return true;
    }

    // Three of one kind on a line of its own, nothing else.
    private static bool Rule(string line, string trimmed)
    {
        // Uses the same four-space limit as Heading; fewer than three characters cannot hold three
        // markers.
        if (line.Length - line.TrimStart().Length >= 4 || trimmed.Length < 3)
            return false;
        var kind = trimmed[0];
        if (kind is not ('*' or '-' or '_')) return false;
        var count = 0;
        foreach (var ch in trimmed)
        {
            // Spaces between markers are allowed, so "- - -" and "* * *" count, but mixing kinds
            // as in "-*-" fails at the first different character.
            if (ch == kind) count++;
            else if (ch != ' ') return false;
        }
        return count >= 3;
    }

    /// <summary>
    /// The blocks of a note. Unknown syntax becomes paragraph text rather
    /// than being dropped.
    /// </summary>
    public static IReadOnlyList<MdBlock> Parse(string text)
    {
        // Windows and old Mac line ends both become "\n" before splitting, and a null text parses
        // as empty. Text beyond MaxChars is cut before any scan.
        var normal = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        if (normal.Length > MaxChars)
            normal = normal[..MaxChars];
        var lines = normal.Split('\n');
        var blocks = new List<MdBlock>();
        var para = new List<string>();

        // Paragraph lines collect in para until a blank line or another block starts. FlushPara
        // turns them into one MdPara, and every block branch calls it first so the blocks keep
        // their order.
        void FlushPara()
        {
            if (para.Count == 0) return;
            blocks.Add(new MdPara(Inline(JoinLines(para))));
            para.Clear();
        }

        for (var i = 0; i < lines.Length; i++)
        {
            // Tabs count as one space for the indentation checks on this line.
            var line = lines[i].Replace('\t', ' ');

            if (line.Trim().Length == 0)
            {
                // A blank line only ends the current paragraph; it never produces a block of its
                // own.
                FlushPara();
                continue;
            }

            // All of these may interrupt a paragraph, as in the reference
            // behaviour: an unclosed fence runs to the end of the note.
            if (FenceRx.Match(line) is { Success: true } fence)
            {
                FlushPara();
                var code = new List<string>();
                // The opening line, including any language name after the fence, is skipped. The
                // block ends at the first line that starts with the same fence string after
                // leading spaces, so ``` is never closed by ~~~.
                i++;
                while (i < lines.Length
                    && !lines[i].TrimStart().StartsWith(fence.Groups[1].Value, StringComparison.Ordinal))
                {
                    code.Add(lines[i].Replace('\t', ' ').TrimEnd());
                    i++;
                }
                // When the closing line is found, continue plus the loop's increment steps over
                // it. If none is found, i reaches the end and the rest of the note is code.
                blocks.Add(new MdCode(string.Join("\n", code)));
                continue;
            }

            // Heading is tested before Rule, and both before list items, so "- - -" becomes a rule
            // and not a bullet item whose text is "- -".
            if (Heading(line, line.Trim(), out var level, out var heading))
            {
                FlushPara();
                blocks.Add(new MdHeading(level, Inline(heading)));
                continue;
            }

            if (Rule(line, line.Trim()))
            {
                FlushPara();
                blocks.Add(new MdRule());
                continue;
            }

            var trimmed = line.Trim();
            // Every following line that starts with ">" after trimming joins the quote; the first
            // line that does not ends it.
            if (trimmed.StartsWith('>'))
            {
                FlushPara();
                var quoted = new List<string>();
                for (; i < lines.Length; i++)
                {
                    var t = lines[i].Trim();
                    if (!t.StartsWith('>')) break;
                    var rest = t[1..];
                    // One space after ">" is removed; further ">" markers stay in the text.
                    quoted.Add(rest.StartsWith(' ') ? rest[1..].Trim() : rest.Trim());
                }
                // Steps back onto the last quoted line so that the for loop's increment lands on
                // the first line after the quote.
                i--;
                blocks.Add(new MdQuote(Inline(JoinLines(quoted))));
                continue;
            }

            if (ItemRx.Match(line) is { Success: true } item)
            {
                FlushPara();
                // Indentation in spaces decides both which lines continue the item and its nesting
                // level.
                var indent = item.Groups[1].Value.Length;
                var marker = item.Groups[2].Value;
                var parts = new List<string> { item.Groups[3].Value };
                // A following line continues this item only if it is non-blank, is not an item
                // itself, is indented deeper than this item and is not a fence. For example, "- a"
                // followed by "  b" gives the body "a b".
                while (i + 1 < lines.Length
                    && lines[i + 1].Trim().Length > 0
                    && !ItemRx.IsMatch(lines[i + 1])
                    && lines[i + 1].Length - lines[i + 1].TrimStart().Length > indent
                    && !FenceRx.IsMatch(lines[i + 1]))
                {
                    parts.Add(lines[++i].Trim());
                }

                var body = JoinLines(parts);
                bool? check = null;
                // A leading task box is cut from the body: "[x] buy" gives check true and body
                // "buy", "[ ] buy" gives false, and no box leaves check null, which Html uses to
                // tell checklists from plain items.
                if (CheckRx.Match(body) is { Success: true } box)
                {
                    check = box.Groups[1].Value != " ";
                    body = body[box.Length..];
                }

                // A number, not "1.": it gives an ordered list its start value.
                var number = 0;
                // marker[..^1] drops the "." or ")", so "07." gives 7 and "0." is raised to 1.
                // Bullets leave number 0, which Html renders as an unordered list.
                if (char.IsAsciiDigit(marker[0]) && int.TryParse(marker[..^1], out var parsed))
                    number = Math.Max(parsed, 1);

                // Two spaces of indent make one level, capped at 3: indent 0 or 1 is level 0,
                // indent 4 is level 2 and indent 10 is level 3.
                blocks.Add(new MdItem(Math.Min(indent / 2, 3), number, check, Inline(body)));
                continue;
            }

            // A table needs a row containing a pipe directly followed by a delimiter row; without
            // that second line the row stays paragraph text.
            if (trimmed.Contains('|')
                && i + 1 < lines.Length
                && TableSepRx.IsMatch(lines[i + 1].Trim())
                && lines[i + 1].Contains('-'))
            {
                FlushPara();
                var head = Cells(trimmed);
                var rows = new List<IReadOnlyList<IReadOnlyList<MdRun>>>();
                // Skips the header and delimiter rows; body rows run until a blank line or a line
                // without a pipe.
                i += 2;
                while (i < lines.Length
                    && lines[i].Trim().Length > 0
                    && lines[i].Contains('|'))
                {
                    var cells = Cells(lines[i].Trim());
                    while (cells.Count < head.Count) cells.Add("");
                    rows.Add(cells.Take(head.Count).Select(c => Inline(c)).ToList());
                    i++;
                }
                // Steps back for the same reason as the quote loop, so the line that ended the
                // table is read next.
                i--;
                blocks.Add(new MdTable(
                    head.Select(c => Inline(c)).ToList(),
                    rows));
                continue;
            }

            // Any line that no block rule claimed becomes paragraph text; JoinLines trims it
            // later.
            para.Add(line);
        }
        FlushPara();
        return blocks;
    }

    // Hard breaks survive merging; plain wraps collapse to a space.
    private static string JoinLines(List<string> lines)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // A line ends in a hard break if it ends in two spaces, or in one backslash but not
            // two. For example, a\ followed by b joins to "a", then HardBreak, then "b".
            var hard = l.EndsWith("  ", StringComparison.Ordinal)
                || (l.TrimEnd().EndsWith('\\') && !l.TrimEnd().EndsWith("\\\\", StringComparison.Ordinal));
            var t = l.Trim();
            if (hard && t.EndsWith('\\')) t = t[..^1].TrimEnd();
            sb.Append(t);
            // The last line never gets a separator, so a hard break on the final line is dropped.
            if (i < lines.Count - 1)
                sb.Append(hard ? HardBreak : ' ');
        }
        return sb.ToString();
    }

    private static List<string> Cells(string row)
    {
        var cells = row.Trim();
        if (cells.StartsWith('|')) cells = cells[1..];
        // A trailing "\|" is an escaped pipe in the last cell, so it is left for the loop below.
        if (cells.EndsWith('|') && !cells.EndsWith(@"\|", StringComparison.Ordinal))
            cells = cells[..^1];
        var result = new List<string>();
        var cell = new StringBuilder();
        for (var i = 0; i < cells.Length; i++)
        {
            // "\|" inside a cell becomes a literal pipe and does not split, so "| a | b\|c |"
            // gives the cells "a" and "b|c".
            if (cells[i] == '\\' && i + 1 < cells.Length && cells[i + 1] == '|')
            {
                cell.Append('|');
                i++;
                continue;
            }
            if (cells[i] == '|')
            {
                result.Add(cell.ToString().Trim());
                cell.Clear();
                continue;
            }
            cell.Append(cells[i]);
        }
        // The last cell is always added, and empty cells between adjacent pipes are kept, so
        // "a||b" gives three cells.
        result.Add(cell.ToString().Trim());
        return result;
    }

    // ---- inline -----------------------------------------------------------

    /// <summary>Inline runs for one line of text.</summary>
    public static IReadOnlyList<MdRun> Inline(string text)
    {
        var runs = new List<MdRun>();
        InlineInto(text ?? "", MdStyle.None, null, runs, 0);
        // Merge joins neighbouring pieces from the scan that share a style and a link.
        return Merge(runs);
    }

    /// <summary>
    /// Scans left to right, collecting plain characters in a buffer. Each construct that matches
    /// flushes the buffer, emits runs with the current style and href, and moves i past itself.
    /// Bold, italic and link labels recurse with the added style or href, and depth stops recursion
    /// after six levels, beyond which those markers stay text.
    /// </summary>
    private static void InlineInto(
        string s, MdStyle style, string? href, List<MdRun> runs, int depth)
    {
        var plain = new StringBuilder();
        void Flush()
        {
            if (plain.Length > 0)
            {
                // Here the HardBreak marks from JoinLines become "\n", which Runs later turns into
                // <br>.
                runs.Add(new MdRun(plain.ToString().Replace(HardBreak, '\n'), style, href));
                plain.Clear();
            }
        }

        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];

            // A backslash before one of Escapable adds that character as plain text, so "\*" never
            // starts emphasis; before any other character the backslash itself stays.
            if (c == '\\' && i + 1 < s.Length && Escapable.Contains(s[i + 1]))
            {
                plain.Append(s[++i]);
                continue;
            }

            if (c == '`')
            {
                // A code span ends at the next backtick and its inside is not scanned further;
                // "``" with nothing between the backticks stays as text.
                var close = s.IndexOf('`', i + 1);
                if (close > i + 1)
                {
                    Flush();
                    runs.Add(new MdRun(s[(i + 1)..close], style | MdStyle.Code, href));
                    i = close;
                    continue;
                }
            }

            if (depth < 6 && (c == '*' || c == '_'))
            {
                // Strong emphasis uses a doubled marker, and that is tried
                // first because a doubled run also reads as inner text.
                if (i + 1 < s.Length && s[i + 1] == c)
                {
                    var close = s.IndexOf(new string(c, 2), i + 2, StringComparison.Ordinal);
                    // The doubled close must come after at least one character, and neither the
                    // first nor the last inner character may be a space or the marker: "**a**" is
                    // bold, but "** a**" is not.
                    if (close > i + 2
                        && Inner(s[i + 2], c)
                        && Inner(s[close - 1], c)
                        && (c == '*' || WordEdge(s, i, close + 2)))
                    {
                        Flush();
                        InlineInto(s[(i + 2)..close], style | MdStyle.Bold, href, runs, depth + 1);
                        // Setting i to close + 1, followed by the loop's increment, moves past
                        // both closing markers.
                        i = close + 1;
                        continue;
                    }
                }
            }

            if (depth < 6 && (c == '*' || c == '_'))
            {
                // The first of a doubled marker never opens italic, and neither does a marker
                // followed by a space.
                if (i + 1 < s.Length && s[i + 1] != ' ' && s[i + 1] != c)
                {
                    // FindSingle skips escaped characters and doubled markers, so "*a **b** c*"
                    // closes on the final asterisk, and the inner pair is then read as bold inside
                    // the italic.
                    var close = FindSingle(s, c, i + 1);
                    if (close > i + 1 && Inner(s[close - 1], c)
                        && (c == '*' || WordEdge(s, i, close + 1)))
                    {
                        Flush();
                        InlineInto(s[(i + 1)..close], style | MdStyle.Italic, href, runs, depth + 1);
                        i = close;
                        continue;
                    }
                }
            }

            if (c == '[' && href == null && depth < 6)
            {
                var close = MatchingBracket(s, i);
                // A link needs "]" followed at once by "(". MatchingBracket balances brackets in
                // the label, so "[a [b] c](/x)" has the label "a [b] c".
                if (close > i && close + 1 < s.Length && s[close + 1] == '(')
                {
                    // The closing parenthesis is searched for only within Window characters, so an
                    // unclosed "(" costs bounded work and the text stays plain.
                    var end = s.IndexOf(')', close + 2, Math.Min(Window, s.Length - close - 2));
                    if (end > close + 1)
                    {
                        var target = s[(close + 2)..end].Trim();
                        var sp = target.IndexOf(' ');
                        // Only the part before the first space is the address, so a title written
                        // after it is dropped.
                        if (sp > 0) target = target[..sp];
                        Flush();
                        // The label is parsed with the link as its href, which stops links nesting
                        // inside it. When SafeUrl refuses the address, href is null and the label
                        // appears as plain text with the address gone.
                        InlineInto(s[(i + 1)..close], style, SafeUrl(target), runs, depth + 1);
                        i = end;
                        continue;
                    }
                }
            }

            if (c == '<' && href == null)
            {
                // An angle-bracket link shows the address itself as its text. Paths and fragments
                // are refused here, so something like "</p>" stays text.
                var end = s.IndexOf('>', i + 1, Math.Min(Window, s.Length - i - 1));
                if (end > i)
                {
                    var target = SafeUrl(s[(i + 1)..end]);
                    if (target != null && !target.StartsWith('/') && !target.StartsWith('#'))
                    {
                        Flush();
                        runs.Add(new MdRun(s[(i + 1)..end], style, target));
                        i = end;
                        continue;
                    }
                }
            }

            if (href == null && (c == 'h' || c == 'H')
                && (i == 0 || !char.IsLetterOrDigit(s[i - 1]))
                && (s.AsSpan(i).StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    || s.AsSpan(i).StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            {
                var end = i;
                while (end < s.Length && !char.IsWhiteSpace(s[end]) && s[end] != '<' && s[end] != HardBreak)
                    end++;
                while (end > i && ".,;:!?)\"'".Contains(s[end - 1])) end--;
                var candidate = s[i..end];
                var safe = SafeUrl(candidate);
                if (safe != null)
                {
                    Flush();
                    runs.Add(new MdRun(candidate, style, safe));
                    // end - 1 because the for loop increments i.
                    i = end - 1;
                    continue;
                }
            }

            plain.Append(c);
        }
        Flush();
    }

    /// <summary>
    /// True for a character that may stand just inside an emphasis marker: one that is neither
    /// whitespace nor the marker itself.
    /// </summary>
    private static bool Inner(char ch, char marker)
        => ch != marker && !char.IsWhiteSpace(ch);

    /// <summary>
    /// The character before start and the one at after must not be letters or digits; the ends of
    /// the string count as edges.
    /// </summary>
    private static bool WordEdge(string s, int start, int after)
        => (start == 0 || !char.IsLetterOrDigit(s[start - 1]))
           && (after >= s.Length || !char.IsLetterOrDigit(s[after]));

    /// <summary>
    /// Returns the index of the first lone c at or after from, or -1. A backslash skips the next
    /// character, and a doubled c is passed over as a pair.
    /// </summary>
    private static int FindSingle(string s, char c, int from)
    {
        for (int i = from; i < s.Length; i++)
            if (s[i] == '\\') i++;
            else if (s[i] == c)
            {
                if (i + 1 < s.Length && s[i + 1] == c) { i++; continue; }
                return i;
            }
        return -1;
    }

    // Inline links allow balanced brackets inside the label.
    private static int MatchingBracket(string s, int open)
    {
        // Counts bracket depth from the opening bracket, skipping escaped characters, and gives up
        // after Window characters; an unbalanced label gives -1.
        var depth = 0;
        for (int i = open; i < s.Length && i < open + Window; i++)
        {
            if (s[i] == '\\') { i++; continue; }
            if (s[i] == '[') depth++;
            else if (s[i] == ']') { if (--depth == 0) return i; }
        }
        return -1;
    }

    private static List<MdRun> Merge(List<MdRun> runs)
    {
        var merged = new List<MdRun>();
        // Empty runs are dropped first. A run whose style and href equal the previous run's is
        // then appended to it, so plain "a" and plain "b" become "ab".
        foreach (var run in runs.Where(r => r.Text.Length > 0))
        {
            if (merged.Count > 0 && merged[^1].Style == run.Style && merged[^1].Href == run.Href)
                merged[^1] = merged[^1] with { Text = merged[^1].Text + run.Text };
            else
                merged.Add(run);
        }
        return merged;
    }

    /// <summary>
    /// An address a reader may follow, or null. Pages come from their
    /// authors, so anything that could script is refused outright.
    /// </summary>
    public static string? SafeUrl(string? url)
    {
        var u = (url ?? "").Trim();
        // Any whitespace, control character, double quote, angle bracket or backslash refuses the
        // whole address, as does one longer than Window.
        if (u.Length == 0 || u.Length > Window
            || u.Any(ch => char.IsControl(ch) || char.IsWhiteSpace(ch)
                           || ch == '"' || ch == '<' || ch == '>' || ch == '\\'))
            return null;
        // Fragments and same-site paths pass as written; "//host/x" is refused because it names
        // another host.
        if (u.StartsWith('#')) return u;
        if (u.StartsWith('/'))
            return u.StartsWith("//", StringComparison.Ordinal) ? null : u;
        // A mailto address only needs something after the prefix; the rest is not checked.
        if (u.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return u.Length > 7 ? u : null;
        return Uri.TryCreate(u, UriKind.Absolute, out var absolute)
               && (absolute.Scheme == Uri.UriSchemeHttps || absolute.Scheme == Uri.UriSchemeHttp)
               && absolute.Host.Length > 0
            ? u : null;
    }

    // ---- projections ------------------------------------------------------

    /// <summary>Text without markup symbols, for excerpts and feeds.</summary>
    public static string Plain(IEnumerable<MdRun> runs)
        => string.Concat(runs.Select(r => r.Text))
            .Replace('\n', ' ');

    /// <summary>
    /// First heading's text, for when a note has no entry title.
    /// </summary>
    public static string FirstHeading(string text)
        => Parse(text)
            .OfType<MdHeading>()
            .Select(h => Plain(h.Runs).Trim())
            .FirstOrDefault(t => t.Length > 0)
        ?? "";

    /// <summary>
    /// One page of rendered body, with all text HTML-encoded.
    /// </summary>
    public static string Html(string text) => Html(Parse(text));

    /// <summary>A note's blocks as HTML.</summary>
    public static string Html(IReadOnlyList<MdBlock> blocks)
    {
        // Each list level on the stack always has exactly one open li, either the item's own or an
        // "ab-nest" wrapper, which is why CloseLists writes "</li>" before each container's end
        // tag.
        var sb = new StringBuilder("<div class=\"ab-doc\">");
        // List containers currently open, innermost on top.
        var open = new Stack<string>();
        void CloseLists(int toDepth)
        {
            while (open.Count > toDepth)
                sb.Append("</li></").Append(open.Pop()).Append('>');
        }

        foreach (var block in blocks)
        {
            if (block is MdItem item)
            {
                // A positive Number picks an ordered list; depth is the stack size this item
                // needs, one more than its level.
                var tag = item.Number > 0 ? "ol" : "ul";
                var depth = item.Level + 1;
                // Close deeper levels, switch the container if the kind changed.
                if (open.Count > depth) CloseLists(depth);
                // An item at the same level but of a different kind, such as bullets followed by
                // "1.", closes that list so that a new one of the right kind opens.
                if (open.Count == depth && open.Peek() != tag) CloseLists(depth - 1);
                // A sibling at the same level first closes the previous item's li.
                if (open.Count == depth) sb.Append("</li>");
                // Skipped levels are filled with unordered lists whose single li carries
                // "ab-nest". Only the innermost list gets the item's own tag, start value and
                // checklist class, so a first item at level 2 opens ul, ul, then its own list.
                while (open.Count < depth)
                {
                    var first = open.Count == depth - 1;
                    var t = first ? tag : "ul";
                    sb.Append('<').Append(t);
                    // start is written only for numbers above 1, so a list beginning "3." renders
                    // start="3".
                    if (first && t == "ol" && item.Number > 1)
                        sb.Append(" start=\"").Append(AblageText.I(item.Number)).Append('"');
                    if (first && item.Check is not null) sb.Append(" class=\"ab-checks\"");
                    sb.Append('>');
                    open.Push(t);
                    if (!first) sb.Append("<li class=\"ab-nest\">");
                }
                // The li is left open until the next item or CloseLists closes it, so deeper items
                // can nest inside it.
                sb.Append("<li>");
                if (item.Check is { } checkedNow)
                    sb.Append("<span class=\"ab-check")
                        .Append(checkedNow ? " done" : "")
                        .Append("\" role=\"img\" aria-label=\"")
                        .Append(checkedNow ? "[x]" : "[ ]")
                        .Append("\"></span> ");
                Runs(sb, item.Runs);
                continue;
            }

            // Any block that is not a list item ends all open lists.
            CloseLists(0);
            switch (block)
            {
                case MdHeading h:
                    // Heading levels shift down one, capped at 6: "#" renders h2, and both "#####"
                    // and "######" render h6.
                    var tag = "h" + Math.Min(h.Level + 1, 6);
                    sb.Append('<').Append(tag).Append('>');
                    Runs(sb, h.Runs);
                    sb.Append("</").Append(tag).Append('>');
                    break;
                case MdPara p:
                    sb.Append("<p>"); Runs(sb, p.Runs); sb.Append("</p>");
                    break;
                case MdQuote q:
                    sb.Append("<blockquote><p>");
                    Runs(sb, q.Runs);
                    sb.Append("</p></blockquote>");
                    break;
                case MdCode c:
                    // Code block text goes through AblageText.H and gets no inline parsing.
                    sb.Append("<pre><code>").Append(AblageText.H(c.Text)).Append("</code></pre>");
                    break;
                case MdRule:
                    sb.Append("<hr>");
                    break;
                case MdTable t:
                    sb.Append("<div class=\"ab-doc-table\"><table><thead><tr>");
                    foreach (var cell in t.Head)
                    {
                        sb.Append("<th>"); Runs(sb, cell); sb.Append("</th>");
                    }
                    sb.Append("</tr></thead><tbody>");
                    foreach (var row in t.Rows)
                    {
                        sb.Append("<tr>");
                        foreach (var cell in row)
                        {
                            sb.Append("<td>"); Runs(sb, cell); sb.Append("</td>");
                        }
                        sb.Append("</tr>");
                    }
                    sb.Append("</tbody></table></div>");
                    break;
            }
        }
        CloseLists(0);
        return sb.Append("</div>").ToString();
    }

    private static void Runs(StringBuilder sb, IReadOnlyList<MdRun> runs)
    {
        foreach (var run in runs)
        {
            // Newlines in run text come from hard breaks; they become <br> after the text passes
            // through AblageText.H.
            var inner = AblageText.H(run.Text).Replace("\n", "<br>");
            // Tags nest with code innermost, then em, then strong, and the link outermost, so a
            // bold link gives <a><strong>…</strong></a>.
            if (run.Style.HasFlag(MdStyle.Code)) inner = "<code>" + inner + "</code>";
            if (run.Style.HasFlag(MdStyle.Italic)) inner = "<em>" + inner + "</em>";
            if (run.Style.HasFlag(MdStyle.Bold)) inner = "<strong>" + inner + "</strong>";
            if (run.Href is { } target)
            {
                // Anything that leaves the page is marked.
                var outside = target.StartsWith("http", StringComparison.OrdinalIgnoreCase);
                // Only addresses starting with "http" get the new-tab and rel attributes;
                // fragments, paths and mailto open in place. The address passes through
                // AblageText.H before going into the quoted attribute.
                inner = "<a href=\"" + AblageText.H(target) + "\""
                        + (outside ? " rel=\"noopener noreferrer nofollow\" target=\"_blank\"" : "")
                        + ">" + inner + "</a>";
            }
            sb.Append(inner);
        }
    }
}
