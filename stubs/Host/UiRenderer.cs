// Part of the stand-in for the site platform (stubs/): draws the back office's Ui nodes
// (NorreRo.Plugin.Abstractions.Ui) as plain HTML for the host's admin layout. Every text is
// escaped; only UiHtml goes out as it is. POST forms (UiForm, UiAction) carry the antiforgery
// input and post to the page itself unless UiForm.Action says otherwise. A table shows all its
// rows (PageSize is not honoured); its search box and list filter hide rows with a small script.
using System.Net;
using System.Text;
using System.Text.Json;

namespace NorreRo.Plugin.Host;

public static class UiRenderer
{
    /// <summary>The few lines of CSS for what <see cref="Render"/> draws; the layout includes them.</summary>
    public const string Css = """
        :root{--line:#d1d5db}.stack{display:flex;flex-direction:column;gap:12px}.stack>*{margin:0}.inline{display:flex;flex-wrap:wrap;gap:6px;align-items:center}
        .cols{display:grid;grid-template-columns:minmax(0,2fr) minmax(0,1fr);gap:16px;align-items:start}@media(max-width:800px){.cols{grid-template-columns:1fr}}
        .card{border:1px solid var(--line);border-radius:8px;padding:14px}.card>h2{font-size:1.1em}
        .table-scroll{overflow-x:auto}.table-scroll table{border-collapse:collapse;width:100%}.table-scroll th,.table-scroll td{padding:6px 8px;border-bottom:1px solid var(--line);text-align:left;vertical-align:top}.table-scroll .num{text-align:right}.table-scroll td.actions{white-space:nowrap;width:1%}
        .btn{display:inline-flex;gap:4px;align-items:center;padding:5px 11px;border:1px solid #2563eb;border-radius:6px;background:#2563eb;color:#fff;text-decoration:none;font:inherit;cursor:pointer}.btn-secondary{background:#fff;color:#1f2937;border-color:var(--line)}.btn-danger{background:#b91c1c;border-color:#b91c1c}.btn-sm{padding:2px 7px;font-size:.9em}.btn-icon::after{content:attr(title)}form.inline-form{display:inline}
        .field{display:flex;flex-direction:column;gap:3px}.field input:not([type=checkbox]),.field select,.field textarea{font:inherit;padding:5px;max-width:100%}
        .muted{color:#6b7280;font-size:.92em}.nowrap{white-space:nowrap}.badge{display:inline-block;padding:0 6px;border-radius:9px;background:#e5e7eb;color:inherit;font-size:.85em;text-decoration:none}.empty{padding:16px;text-align:center;color:#6b7280}
        .alert{padding:8px 12px;border-radius:6px;background:#eef2ff}.alert-warn{background:#fef3c7}.alert-error{background:#fee2e2}.kv{display:grid;grid-template-columns:auto 1fr;gap:4px 12px}.kv dd{margin:0}
        .stat{display:inline-flex;flex-direction:column;padding:12px 16px;border:1px solid var(--line);border-radius:8px;color:inherit;text-decoration:none}.stat-value{font-size:1.8em;font-weight:600}.tone-warn{border-color:#d97706}.tone-error{border-color:#b91c1c}
        """;

    // Hides the rows of a [data-table] that miss the search text (row's data-search, else its text)
    // or the chosen filter value (one of the row's data-tags); added once where a table needs it.
    private const string FilterScript = """
        <script>document.addEventListener('input',function(e){var w=e.target.closest&&e.target.closest('[data-table]');if(!w)return;
        var s=w.querySelector('[data-q]'),f=w.querySelector('[data-f]'),q=s?s.value.trim().toLowerCase():'',v=f?f.value:'';
        w.querySelectorAll('tbody>tr').forEach(function(r){var a=!q||(r.dataset.search||r.textContent).toLowerCase().indexOf(q)>=0;
        var b=!v||(r.dataset.tags||'').split(/[\s,]+/).indexOf(v)>=0;r.hidden=!(a&&b);});});</script>
        """;

    /// <summary>The node as HTML; <paramref name="antiforgery"/> is the hidden input each POST form carries.</summary>
    public static string Render(UiNode node, string antiforgery)
    {
        var w = new Writer(antiforgery ?? "");
        w.Node(node);
        if (w.NeedsScript)
        {
            w.Sb.Append(FilterScript);
        }
        return w.Sb.ToString();
    }

    private static string E(string? text) => WebUtility.HtmlEncode(text ?? "");

    /// <summary>The URL escaped for an attribute; a scheme other than http(s), mailto or tel becomes "#".</summary>
    private static string Url(string url)
    {
        var s = new string(url.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        var colon = s.IndexOf(':');
        var end = s.IndexOfAny(['/', '?', '#']);
        var scheme = colon > 0 && (end < 0 || colon < end) ? s[..colon].ToLowerInvariant() : "";
        return E(scheme is "" or "http" or "https" or "mailto" or "tel" ? url : "#");
    }

    private static string Tone(UiTone tone) => tone switch
    {
        UiTone.Warn => "warn",
        UiTone.Error => "error",
        _ => "neutral",
    };

    private static string Kind(UiButtonKind kind) => kind switch
    {
        UiButtonKind.Secondary => "btn-secondary",
        UiButtonKind.Danger => "btn-danger",
        _ => "btn-primary",
    };

    private sealed class Writer(string antiforgery)
    {
        public readonly StringBuilder Sb = new();
        public bool NeedsScript;
        private int ids;

        public void Node(UiNode? node)
        {
            switch (node)
            {
                case null:
                    break;
                case UiHtml h:
                    Sb.Append(h.Html);
                    break;
                case UiText t:
                    Sb.Append(t.Inline ? "<span class=\"nowrap\">" : "<span>").Append(E(t.Text)).Append("</span>");
                    break;
                case UiMuted m:
                    Sb.Append("<div class=\"muted\">").Append(E(m.Text)).Append("</div>");
                    break;
                case UiEmpty em:
                    Sb.Append("<div class=\"empty\">").Append(E(em.Text)).Append("</div>");
                    break;
                case UiHeading h:
                    var level = Math.Clamp(h.Level, 1, 6);
                    Sb.Append("<h").Append(level).Append('>').Append(E(h.Text)).Append("</h").Append(level).Append('>');
                    break;
                case UiAlert a:
                    Sb.Append("<div class=\"alert alert-").Append(Tone(a.Tone)).Append("\" role=\"")
                        .Append(a.Tone == UiTone.Neutral ? "status" : "alert").Append("\">").Append(E(a.Text)).Append("</div>");
                    break;
                case UiLink l:
                    Sb.Append("<a href=\"").Append(Url(l.Url)).Append("\">").Append(E(l.Text)).Append("</a>");
                    break;
                case UiKeyValue kv:
                    Sb.Append("<dl class=\"kv\">");
                    foreach (var (key, value) in kv.Pairs)
                    {
                        Sb.Append("<dt>").Append(E(key)).Append("</dt><dd>").Append(E(value)).Append("</dd>");
                    }
                    Sb.Append("</dl>");
                    break;
                case UiStat s:
                    Stat(s);
                    break;
                case UiStack s:
                    Box("stack", s.Children);
                    break;
                case UiInline i:
                    Box("inline", i.Children);
                    break;
                case UiColumns c:
                    Sb.Append("<div class=\"cols\">");
                    Box("stack", c.Main);
                    Box("stack", c.Side);
                    Sb.Append("</div>");
                    break;
                case UiCard c:
                    Sb.Append("<section class=\"card stack\">");
                    if (c.Title is not null)
                    {
                        Sb.Append("<h2>").Append(E(c.Title)).Append("</h2>");
                    }
                    Nodes(c.Children);
                    Sb.Append("</section>");
                    break;
                case UiPageHead p:
                    PageHead(p);
                    break;
                case UiButton b:
                    Button(b);
                    break;
                case UiAction a:
                    Action(a);
                    break;
                case UiSubmit s:
                    Sb.Append("<button type=\"submit\" class=\"btn ").Append(Kind(s.Kind)).Append('"');
                    if (s.Name is not null)
                    {
                        Attr("name", s.Name).Attr("value", s.Value ?? "");
                    }
                    Confirm(s.Confirm).Sb.Append('>');
                    Face(s.Label, s.Icon, false).Sb.Append("</button>");
                    break;
                case UiFormActions f:
                    Box("inline", f.Buttons);
                    break;
                case UiForm f:
                    Form(f);
                    break;
                case UiField f:
                    Field(f);
                    break;
                case UiTable t:
                    Table(t);
                    break;
                default:
                    Sb.Append("<!-- no drawing for ").Append(E(node.GetType().Name)).Append(" -->");
                    break;
            }
        }

        private void Nodes(IEnumerable<UiNode?> nodes)
        {
            foreach (var n in nodes)
            {
                Node(n);
            }
        }

        private void Box(string cls, IEnumerable<UiNode?> nodes)
        {
            Sb.Append("<div class=\"").Append(cls).Append("\">");
            Nodes(nodes);
            Sb.Append("</div>");
        }

        private Writer Attr(string name, string? value)
        {
            if (value is not null)
            {
                Sb.Append(' ').Append(name).Append("=\"").Append(E(value)).Append('"');
            }
            return this;
        }

        /// <summary>onclick asking first; the text becomes a JS string literal, then an escaped attribute.</summary>
        private Writer Confirm(string? text) => text is null ? this : Attr("onclick", "return confirm(" + JsonSerializer.Serialize(text) + ")");

        /// <summary>Icon and label of a button; icon-only leaves the label to the title (shown by CSS, no icon font here).</summary>
        private Writer Face(string label, string? icon, bool iconOnly)
        {
            if (icon is not null)
            {
                Sb.Append("<i class=\"ti ").Append(E(icon.StartsWith("ti-") ? icon : "ti-" + icon)).Append("\" aria-hidden=\"true\"></i>");
            }
            if (!iconOnly || icon is null)
            {
                Sb.Append(E(label));
            }
            return this;
        }

        /// <summary>Opens a button or link tag with its classes, and title/aria-label when icon-only.</summary>
        private bool Open(string tag, UiButtonKind kind, bool small, string label, string? icon, bool iconOnly)
        {
            var only = iconOnly && icon is not null;
            Sb.Append('<').Append(tag).Append(" class=\"btn ").Append(Kind(kind)).Append(small ? " btn-sm" : "").Append(only ? " btn-icon\"" : "\"");
            if (only)
            {
                Attr("title", label).Attr("aria-label", label);
            }
            return only;
        }

        private void Button(UiButton b)
        {
            var only = Open("a", b.Kind, b.Small, b.Label, b.Icon, b.IconOnly);
            Sb.Append(" href=\"").Append(Url(b.Url)).Append('"');
            if (b.NewTab)
            {
                Sb.Append(" target=\"_blank\" rel=\"noopener\"");
            }
            Sb.Append('>');
            Face(b.Label, b.Icon, only).Sb.Append("</a>");
        }

        private void Action(UiAction a)
        {
            Sb.Append("<form method=\"post\" class=\"inline-form\">").Append(antiforgery);
            foreach (var (name, value) in a.Fields)
            {
                Sb.Append("<input type=\"hidden\"");
                Attr("name", name).Attr("value", value).Sb.Append('>');
            }
            var only = Open("button", a.Kind, true, a.Label, a.Icon, !a.WithLabel);
            Sb.Append(" type=\"submit\"");
            Confirm(a.Confirm).Sb.Append('>');
            Face(a.Label, a.Icon, only).Sb.Append("</button></form>");
        }

        private void Stat(UiStat s)
        {
            var tag = s.Link is null ? "div" : "a";
            Sb.Append('<').Append(tag).Append(" class=\"stat tone-").Append(Tone(s.Tone)).Append('"');
            if (s.Link is not null)
            {
                Sb.Append(" href=\"").Append(Url(s.Link)).Append('"');
            }
            Sb.Append("><span class=\"muted\">").Append(E(s.Label)).Append("</span><span class=\"stat-value\">").Append(E(s.Value)).Append("</span>");
            if (s.Note is not null)
            {
                Sb.Append("<span class=\"muted\">").Append(E(s.Note)).Append("</span>");
            }
            Sb.Append("</").Append(tag).Append('>');
        }

        private void PageHead(UiPageHead p)
        {
            if (p.Subtitle is null && p.Lead is null && p.Actions.Count == 0)
            {
                return;
            }
            Sb.Append("<div class=\"stack\">");
            if (p.Subtitle is not null)
            {
                Sb.Append("<div class=\"muted\">").Append(E(p.Subtitle)).Append("</div>");
            }
            if (p.Lead is not null)
            {
                Sb.Append("<p>").Append(E(p.Lead)).Append("</p>");
            }
            if (p.Actions.Count > 0)
            {
                Box("inline", p.Actions);
            }
            Sb.Append("</div>");
        }

        private void Form(UiForm f)
        {
            var get = string.Equals(f.Method, "get", StringComparison.OrdinalIgnoreCase);
            Sb.Append("<form class=\"stack\" method=\"").Append(get ? "get" : "post").Append('"');
            if (f.Action is not null)
            {
                Sb.Append(" action=\"").Append(Url(f.Action)).Append('"');
            }
            if (f.Upload && !get)
            {
                Sb.Append(" enctype=\"multipart/form-data\"");
            }
            Sb.Append('>').Append(get ? "" : antiforgery);
            Nodes(f.Children);
            Sb.Append("</form>");
        }

        private void Field(UiField f)
        {
            var id = "ui-f" + ++ids;
            Sb.Append("<div class=\"field\">");
            if (f is UiCheckbox c)
            {
                Sb.Append("<label><input type=\"checkbox\" value=\"on\"");
                Attr("name", c.Name).Sb.Append(c.Checked ? " checked" : "").Append("> ").Append(E(c.Label)).Append("</label>");
            }
            else
            {
                if (f.Label.Length > 0)
                {
                    Sb.Append("<label for=\"").Append(id).Append("\">").Append(E(f.Label)).Append("</label>");
                }
                switch (f)
                {
                    case UiInput i:
                        Sb.Append("<input type=\"text\" id=\"").Append(id).Append('"');
                        Attr("name", i.Name).Attr("value", i.Value).Attr("maxlength", i.MaxLength?.ToString()).Attr("placeholder", i.Placeholder);
                        Sb.Append(i.Required ? " required>" : ">");
                        break;
                    case UiTextArea t:
                        // The newline after the tag keeps a leading newline of the value (the parser drops the first one).
                        Sb.Append("<textarea id=\"").Append(id).Append('"');
                        Attr("name", t.Name).Attr("rows", Math.Max(1, t.Rows).ToString()).Sb.Append(">\n").Append(E(t.Value)).Append("</textarea>");
                        break;
                    case UiSelect s:
                        Sb.Append("<select id=\"").Append(id).Append('"');
                        Attr("name", s.Name).Sb.Append('>');
                        foreach (var o in s.Options)
                        {
                            Sb.Append("<option");
                            Attr("value", o.Value).Sb.Append(o.Value == s.Value ? " selected>" : ">").Append(E(o.Label)).Append("</option>");
                        }
                        Sb.Append("</select>");
                        break;
                    case UiTags t:
                        Sb.Append("<input type=\"text\" autocomplete=\"off\" id=\"").Append(id).Append("\" list=\"").Append(id).Append("-list\"");
                        Attr("name", t.Name).Attr("value", t.Value).Sb.Append("><datalist id=\"").Append(id).Append("-list\">");
                        foreach (var s in t.Suggestions)
                        {
                            Sb.Append("<option");
                            Attr("value", s).Sb.Append('>');
                        }
                        Sb.Append("</datalist>");
                        break;
                    case UiFile u:
                        Sb.Append("<input type=\"file\" id=\"").Append(id).Append('"');
                        Attr("name", u.Name).Attr("accept", u.Accept.Length > 0 ? u.Accept : null).Sb.Append('>');
                        break;
                }
            }
            if (f.Help is { Length: > 0 })
            {
                Sb.Append("<div class=\"muted\">").Append(E(f.Help)).Append("</div>");
            }
            Sb.Append("</div>");
        }

        private void Table(UiTable t)
        {
            var tools = t.Rows.Count > 0 && (t.Search is not null || t.Filter is not null);
            NeedsScript |= tools;
            Sb.Append(tools ? "<div class=\"stack\" data-table>" : "<div class=\"stack\">");
            if (tools)
            {
                Sb.Append("<div class=\"inline\">");
                if (t.Filter is { } lf)
                {
                    Sb.Append("<label>").Append(E(lf.Label)).Append(" <select data-f>");
                    foreach (var o in lf.Options)
                    {
                        Sb.Append("<option");
                        Attr("value", o.Value).Sb.Append('>').Append(E(o.Label)).Append("</option>");
                    }
                    Sb.Append("</select></label>");
                }
                if (t.Search is not null)
                {
                    Sb.Append("<input type=\"search\" data-q");
                    Attr("placeholder", t.Search).Attr("aria-label", t.Search).Sb.Append('>');
                }
                Sb.Append("</div>");
            }
            if (t.Rows.Count == 0)
            {
                if (t.EmptyText is not null)
                {
                    Sb.Append("<div class=\"empty\">").Append(E(t.EmptyText)).Append("</div>");
                }
            }
            else
            {
                string? Cls(int i) => i >= t.Columns.Count ? null : t.Columns[i].Numeric ? "num" : t.Columns[i].Actions ? "actions" : null;
                Sb.Append("<div class=\"table-scroll\"><table><thead><tr>");
                for (var i = 0; i < t.Columns.Count; i++)
                {
                    Sb.Append("<th");
                    Attr("class", Cls(i)).Sb.Append('>').Append(E(t.Columns[i].Label)).Append("</th>");
                }
                Sb.Append("</tr></thead><tbody>");
                foreach (var row in t.Rows)
                {
                    Sb.Append("<tr");
                    Attr("data-search", row.Search).Attr("data-tags", row.Tags).Sb.Append('>');
                    for (var i = 0; i < Math.Max(t.Columns.Count, row.Cells.Count); i++)
                    {
                        Sb.Append("<td");
                        Attr("class", Cls(i)).Sb.Append('>');
                        Node(i < row.Cells.Count ? row.Cells[i] : null);
                        Sb.Append("</td>");
                    }
                    Sb.Append("</tr>");
                }
                Sb.Append("</tbody></table></div>");
            }
            Nodes(t.Below);
            Sb.Append("</div>");
        }
    }
}
