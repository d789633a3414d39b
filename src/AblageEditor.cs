/*
 * Builds the whole editing page as one HTML string and answers live preview requests with rendered
 * HTML as JSON. Render picks one of two Skin records and its matching CSS block, so the markup
 * stays the same for the back office and the public site and only the class names and CSS
 * variables change. The form holds the text, a hidden base version, a note and submit buttons, so
 * it saves and previews without script. The toolbar starts hidden, and the inline script read from
 * an embedded resource drives it. The shared layout CSS targets only the abe-* hooks that both
 * skins include.
 */
using System.Text;
using System.Text.Json.Nodes;
#nullable enable
namespace NorreRo.Plugin.Ablage;

/// <summary>Éditeur de texte d'Ablage : une barre de mise en forme, un bureau en écriture, en deux colonnes ou en
/// aperçu, et un repli sans JavaScript où le formulaire enregistre et prévisualise côté serveur.</summary>
internal static class AblageEditor
{
    /// <summary>Classes CSS propres à chaque chrome (back-office ou site).</summary>
    private sealed record Skin(string Form, string Bar, string Tool, string ToolText, string Seg, string SegBtn,
        string Primary, string Ghost, string Note);
    /// <summary>
    /// Values are positional and follow the Skin parameter order. Each class string pairs the
    /// back-office mat-* classes with the abe-* hooks, so the shared Css still lays out the tools,
    /// segments and note field.
    /// </summary>
    private static readonly Skin Back = new("abe abe--admin", "mat-toolbar abe-bar", "mat-btn mat-btn--sm mat-btn--icon mat-toolbar__btn abe-tool",
        "mat-btn mat-btn--sm mat-toolbar__btn abe-tool abe-tool--text", "mat-seg abe-seg", "mat-seg__btn abe-seg__btn", "btn",
        "btn btn-ghost", "mat-input abe-note");
    /// <summary>
    /// Only abe-* hooks and ab-btn here: the look of tools, segments and the note field comes from
    /// SiteCss rather than from host classes.
    /// </summary>
    private static readonly Skin Site = new("abe abe--site", "abe-bar", "abe-tool", "abe-tool abe-tool--text", "abe-seg",
        "abe-seg__btn", "ab-btn", "ab-btn ghost", "abe-note");

    /// <summary>Charpente commune — disposition et comportement partagés par les deux chromes.</summary>
    private const string Css = """
        .abe{position:relative;display:flex;flex-direction:column;border:1px solid var(--abe-line);border-radius:var(--abe-radius-lg);background:var(--abe-desk);overflow:hidden;margin:0 0 18px}
        .abe-bar{display:flex;flex-wrap:wrap;align-items:center;gap:2px;padding:6px 8px;margin:0;border:0;border-bottom:1px solid var(--abe-line);border-radius:0;box-shadow:none;background:var(--abe-surface)}
        .abe-group{display:inline-flex;align-items:center;gap:2px}
        .abe-sep{width:1px;height:22px;margin:0 6px;background:var(--abe-line)}
        .abe-grow{flex:1 1 12px}
        .abe .abe-tool--text{font-weight:700;font-size:.85em;letter-spacing:.02em;min-width:34px;padding:0 8px}
        .abe-seg__btn span{display:inline}
        .abe-desk{display:grid;grid-template-columns:minmax(0,1fr);gap:0}
        .abe-desk[data-view=split]{grid-template-columns:minmax(0,1fr) minmax(0,1fr)}
        .abe-desk[data-view=write] .abe-pane--show,.abe-desk[data-view=preview] .abe-pane--write{display:none}
        .abe-pane{height:clamp(420px,calc(100vh - 290px),1400px);padding:18px;box-sizing:border-box;min-width:0}
        .abe-pane--show{overflow:auto}
        .abe-desk[data-view=split] .abe-pane--write{padding-right:9px}.abe-desk[data-view=split] .abe-pane--show{padding-left:9px}
        .abe-desk[data-view=write] .abe-sheet,.abe-desk[data-view=preview] .abe-sheet{max-width:860px;margin-left:auto;margin-right:auto}
        .abe-sheet{box-sizing:border-box;border-radius:6px;box-shadow:0 1px 2px rgba(15,23,42,.06),0 6px 22px rgba(15,23,42,.07);border:1px solid var(--abe-sheet-line)}
        .abe-sheet--write{height:100%;display:flex;background:var(--abe-sheet);color:var(--abe-sheet-text)}
        .abe-sheet--show{min-height:100%;padding:34px 44px 40px;background:var(--abe-paper);color:var(--abe-paper-text);position:relative;transition:opacity .15s}
        .abe.is-rendering .abe-sheet--show{opacity:.82}
        .abe-sheet-label{position:absolute;top:10px;right:14px;font-size:.72em;font-weight:600;letter-spacing:.06em;text-transform:uppercase;opacity:.45}
        .abe-prevnote{margin:0 0 12px;padding:8px 12px;border-radius:6px;font-size:.88em;background:rgba(217,119,6,.12)}
        textarea.abe-text{flex:1;display:block;width:100%;height:100%;min-height:0;box-sizing:border-box;margin:0;padding:34px 44px 40px;border:0;border-radius:6px;outline:none;resize:none;
          background:transparent;color:inherit;font:inherit;font-size:1rem;line-height:1.75;tab-size:4;box-shadow:none}
        textarea.abe-text::placeholder{opacity:.45}
        .abe-sheet--write:focus-within{box-shadow:0 0 0 2px color-mix(in srgb,var(--abe-accent) 35%,transparent),0 6px 22px rgba(15,23,42,.07)}
        .abe-foot{display:flex;flex-wrap:wrap;align-items:center;gap:10px 14px;padding:10px 12px;border-top:1px solid var(--abe-line);background:var(--abe-surface)}
        .abe-state{display:flex;align-items:center;gap:8px;font-size:.88em;color:var(--abe-muted);min-width:0}
        .abe-dot{flex:none;width:8px;height:8px;border-radius:50%;background:var(--abe-ok)}
        .abe.is-dirty .abe-dot{background:var(--abe-warn)}
        .abe-count::before{content:"·";margin-right:8px}.abe-count:empty{display:none}
        .abe .abe-note{flex:1 1 220px;max-width:460px;margin-left:auto;min-width:0}
        .abe-actions{display:flex;flex-wrap:wrap;gap:8px;align-items:center}
        .abe-help{margin:0;padding:14px 16px;border-top:1px solid var(--abe-line);background:var(--abe-surface);font-size:.9em}
        .abe-help-head{margin:0 0 8px}.abe-help table{border-collapse:collapse;width:100%}.abe-help td{padding:5px 8px;border-top:1px solid var(--abe-line);vertical-align:top}
        .abe-help tr:first-child td{border-top:0}.abe-help code{white-space:pre;font-family:var(--abe-mono);font-size:.92em}.abe-help p{margin:10px 0 0;color:var(--abe-muted)}
        .abe-js .abe-help{position:absolute;z-index:5;top:52px;right:10px;width:min(380px,calc(100% - 20px));max-height:calc(100% - 120px);overflow:auto;border:1px solid var(--abe-line);
          border-radius:var(--abe-radius-lg);box-shadow:0 12px 32px rgba(15,23,42,.18)}
        .abe-js .abe-help[hidden]{display:none}
        .abe [hidden]{display:none!important}
        .abe-sr{position:absolute;width:1px;height:1px;overflow:hidden;clip:rect(0 0 0 0);white-space:nowrap}
        .abe-sheet--show .ab-doc{font-size:1rem}.abe-sheet--show .ab-doc h2{font-size:1.6em;margin-top:0}
        @media(max-width:1100px){.abe-seg__btn span{display:none}}
        @media(max-width:900px){.abe .abe-seg__btn[data-abe-view=split]{display:none}.abe-pane{padding:10px;height:clamp(360px,calc(100vh - 240px),1000px)}
          textarea.abe-text,.abe-sheet--show{padding:20px 18px}.abe .abe-note{max-width:none;margin-left:0;flex-basis:100%;order:3}.abe-actions{margin-left:auto}}
        @media(max-width:560px){.abe-sep{display:none}.abe-bar{gap:0}}
        """;

    /// <summary>Variables et habillage du chrome du site.</summary>
    private const string SiteCss = """
        .abe--site{--abe-line:var(--ab-line);--abe-accent:var(--ab-accent);--abe-radius-lg:var(--ab-radius);--abe-desk:var(--ab-soft);--abe-surface:var(--bg,#fff);
          --abe-sheet:var(--bg,#fff);--abe-sheet-text:inherit;--abe-sheet-line:var(--ab-line);--abe-paper:var(--bg,#fff);--abe-paper-text:inherit;--abe-muted:inherit;
          --abe-ok:#16a34a;--abe-warn:#d97706;--abe-mono:ui-monospace,SFMono-Regular,Menlo,Consolas,monospace}
        .abe--site .abe-state{opacity:.75}
        .abe--site .abe-tool{display:inline-flex;align-items:center;justify-content:center;width:34px;height:34px;padding:0;border:0;border-radius:8px;background:transparent;color:inherit;
          font:inherit;cursor:pointer}
        .abe--site .abe-tool:hover,.abe--site .abe-tool.is-active{background:var(--ab-soft)}.abe--site .abe-tool .ti{font-size:18px}
        .abe--site .abe-tool--text{width:auto}
        .abe--site .abe-tool:focus-visible,.abe--site .abe-seg__btn:focus-visible{outline:2px solid var(--ab-accent);outline-offset:1px}
        .abe--site .abe-seg{display:inline-flex;gap:2px;padding:3px;border-radius:9px;background:var(--ab-soft)}
        .abe--site .abe-seg__btn{display:inline-flex;align-items:center;gap:6px;height:28px;padding:0 10px;border:0;border-radius:7px;background:transparent;color:inherit;font:inherit;
          font-size:.88em;font-weight:600;cursor:pointer;opacity:.75}
        .abe--site .abe-seg__btn[aria-pressed=true]{background:var(--bg,#fff);opacity:1;color:var(--ab-accent);box-shadow:0 1px 3px rgba(0,0,0,.12)}
        .abe--site .abe-note{padding:8px 12px;border:1px solid var(--ab-line);border-radius:8px;font:inherit;background:transparent;color:inherit}
        """;

    /// <summary>Variables du back-office ; la feuille d'aperçu y garde un fond blanc fixe (<c>--bg</c>).</summary>
    private const string AdminCss = """
        .abe--admin{--abe-line:var(--mat-border);--abe-accent:var(--mat-accent);--abe-radius-lg:var(--mat-radius-lg);--abe-desk:var(--mat-surface-2);--abe-surface:var(--mat-surface);
          --abe-sheet:var(--mat-surface);--abe-sheet-text:var(--mat-text);--abe-sheet-line:var(--mat-border);--abe-paper:#fff;--abe-paper-text:#1f2937;--abe-muted:var(--mat-text-muted);
          --abe-ok:var(--mat-success);--abe-warn:var(--mat-warning);--abe-mono:var(--mat-mono)}
        .abe--admin .abe-tool.is-active{background:var(--mat-accent-soft-strong,var(--mat-surface-3));color:var(--mat-accent-text,var(--mat-accent))}
        .abe--admin .abe-sheet--show{--bg:#fff}
        .abe--admin .abe-sheet--show .ab-doc :is(h2,h3,h4,h5,h6,p,li,td,th,strong,em,blockquote,code,pre){color:inherit}
        .abe--admin .abe-sheet--show .ab-doc a{color:#2563eb}
        """;
    /// <summary>Aperçu en direct : répond en JSON avec le HTML rendu du texte envoyé quand la requête est un POST
    /// <c>preview</c> marqué <c>live=1</c>, sinon <c>null</c>.</summary>
    public static PluginResult? Live(IPluginContext ctx, string text)
    {
        // All three tests must hold. A GET, a save, or a preview posted without live=1 returns
        // null, so the caller goes on to its usual form handling.
        if (!ctx.Request.IsPost || ctx.Request.Action != "preview" || ctx.Request.F("live") != "1")
            return null; // l'enregistrement et « Aperçu » sans JavaScript passent par la forme normale
        // The rendered markup travels as an ordinary JSON string under the key "html". The
        // serializer escapes quotes and control characters, so the client gets the exact HTML
        // back.
        return PluginResult.Json(new JsonObject { ["html"] = AblageMarkdown.Html(text) });
    }

    /// <summary>
    /// Output order is form, then style, then script. The toolbar carries the hidden attribute, so
    /// when the script is empty or never runs, the form still works through its submit buttons.
    /// backOffice picks both the Skin and the CSS variable block.
    /// </summary>
    public static string Render(IPluginContext ctx, Model m, bool backOffice)
    {
        // k supplies every class attribute below, so switching chrome never changes element
        // structure or data-abe-* hooks.
        var k = backOffice ? Back : Site;
        // Translated strings the client script needs, gathered into one object. It is serialized
        // to JSON and then HTML-escaped with H, because it sits inside the double-quoted
        // data-words attribute.
        var words = new JsonObject
        {
            ["unsaved"] = ctx.T("ablage.ed.unsaved"), ["word"] = ctx.T("ablage.ed.word"), ["words"] = ctx.T("ablage.ed.words"),
            ["previewFailed"] = ctx.T("ablage.ed.previewFailed"), ["linkText"] = ctx.T("ablage.ed.linkText"),
            ["column"] = ctx.T("ablage.ed.column"), ["bold"] = ctx.T("ablage.fmt.bold"), ["italic"] = ctx.T("ablage.fmt.italic"),
            ["code"] = ctx.T("ablage.ed.codeWord")
        };
        var sb = new StringBuilder();

        // data-abe-dirty appears only when m.Dirty is true. The base field carries m.BaseVersion
        // as formatted by AblageText.I, and every submit posts it back along with the text.
        sb.Append("<form method=\"post\" class=\"").Append(k.Form).Append("\" data-abe")
          .Append(m.Dirty ? " data-abe-dirty" : "").Append(" data-words=\"")
          .Append(AblageText.H(words.ToJsonString())).Append("\">")
          .Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"base\" value=\"")
          .Append(AblageText.I(m.BaseVersion)).Append("\">")
          // Premier bouton de soumission du formulaire : Entrée enregistre au lieu de prévisualiser.
          .Append("<button type=\"submit\" name=\"action\" value=\"save\" hidden tabindex=\"-1\" aria-hidden=\"true\"></button>");

        // Built with the hidden attribute and marked data-abe-js. The rule .abe
        // [hidden]{display:none!important} overrides the toolbar's own display:flex, so it stays
        // invisible unless something removes the attribute.
        sb.Append("<div class=\"").Append(k.Bar).Append("\" role=\"toolbar\" aria-label=\"")
          .Append(AblageText.H(ctx.T("ablage.ed.toolbar"))).Append("\" data-abe-js hidden>");
        sb.Append("<div class=\"abe-group\">");
        // Heading buttons show the literal text H1–H3 rather than an icon. The cmd value becomes
        // data-abe-cmd, which is the only link between a button and its action.
        Text(sb, k, "h1", "H1", ctx.T("ablage.ed.h1")); Text(sb, k, "h2", "H2", ctx.T("ablage.ed.h2")); Text(sb, k, "h3", "H3", ctx.T("ablage.ed.h3"));
        sb.Append("</div><span class=\"abe-sep\" aria-hidden=\"true\"></span><div class=\"abe-group\">");
        // Icon buttons. The cmd names here are the values the client matches, so renaming one
        // changes the button's behaviour.
        Tool(sb, k, "bold", "ti-bold", ctx.T("ablage.ed.bold")); Tool(sb, k, "italic", "ti-italic", ctx.T("ablage.ed.italic"));
        Tool(sb, k, "code", "ti-code", ctx.T("ablage.ed.code"));
        sb.Append("</div><span class=\"abe-sep\" aria-hidden=\"true\"></span><div class=\"abe-group\">");
        Tool(sb, k, "ul", "ti-list", ctx.T("ablage.ed.ul")); Tool(sb, k, "ol", "ti-list-numbers", ctx.T("ablage.ed.ol"));
        Tool(sb, k, "task", "ti-list-check", ctx.T("ablage.ed.task")); Tool(sb, k, "quote", "ti-blockquote", ctx.T("ablage.ed.quote"));
        sb.Append("</div><span class=\"abe-sep\" aria-hidden=\"true\"></span><div class=\"abe-group\">");
        Tool(sb, k, "link", "ti-link", ctx.T("ablage.ed.link")); Tool(sb, k, "table", "ti-table", ctx.T("ablage.ed.table"));
        Tool(sb, k, "rule", "ti-separator-horizontal", ctx.T("ablage.ed.rule"));
        // abe-grow has flex:1 1 12px, so it takes the spare width and pushes the view switch and
        // help button to the right end of the bar.
        sb.Append("</div><span class=\"abe-grow\"></span>");
        // Every view button starts with aria-pressed="false", so no view is marked in server
        // output. Below 900px the CSS hides the split button.
        sb.Append("<div class=\"").Append(k.Seg).Append("\" role=\"group\" aria-label=\"").Append(AblageText.H(ctx.T("ablage.ed.view"))).Append("\">");
        View(sb, k, "write", "ti-pencil", ctx.T("ablage.ed.write"));
        View(sb, k, "split", "ti-layout-columns", ctx.T("ablage.ed.split"));
        View(sb, k, "preview", "ti-eye", ctx.T("ablage.pub.preview"));
        sb.Append("</div>");
        // The help button reports aria-expanded="false". The panel it refers to is emitted later
        // by Help without a hidden attribute, so with no script it shows as a plain block under
        // the footer.
        sb.Append("<button type=\"button\" class=\"").Append(k.Tool).Append("\" data-abe-help aria-expanded=\"false\" title=\"")
          .Append(AblageText.H(ctx.T("ablage.pub.formatHelp"))).Append("\" aria-label=\"")
          .Append(AblageText.H(ctx.T("ablage.pub.formatHelp"))).Append("\"><i class=\"ti ti-help\" aria-hidden=\"true\"></i></button>");
        sb.Append("</div>");

        // Rendered once from m.Text and inserted as is, not passed through H. Only the textarea
        // copy below is escaped.
        var html = AblageMarkdown.Html(m.Text);
        // The starting view comes from the model. After a server-side "preview" submit,
        // ServerPreview gives split, so the text and its rendering sit side by side. Otherwise
        // write is used, and the CSS hides the show pane.
        sb.Append("<div class=\"abe-desk\" data-abe-desk data-view=\"").Append(m.ServerPreview ? "split" : "write").Append("\">");
        // label for="abe-text" matches the textarea id, so the visually hidden label still names
        // the field. The text goes through H, so Markdown containing "</textarea>" stays inside
        // the box instead of closing it.
        sb.Append("<div class=\"abe-pane abe-pane--write\" data-abe-pane=\"write\"><div class=\"abe-sheet abe-sheet--write\">")
          .Append("<label class=\"abe-sr\" for=\"abe-text\">").Append(AblageText.H(ctx.T("ablage.pub.text"))).Append("</label>")
          .Append("<textarea id=\"abe-text\" name=\"text\" class=\"abe-text\" rows=\"24\" spellcheck=\"true\" maxlength=\"")
          .Append(AblageText.I(AblageDocs.MaxTextChars)).Append("\" placeholder=\"")
          .Append(AblageText.H(ctx.T("ablage.ed.placeholder"))).Append("\">")
          .Append(AblageText.H(m.Text)).Append("</textarea></div></div>");
        // The preview note paragraph starts empty and hidden. The server never fills it, and its
        // role="status" lets later text in it be announced.
        sb.Append("<div class=\"abe-pane abe-pane--show\" data-abe-pane=\"show\"><div class=\"abe-sheet abe-sheet--show\">")
          .Append("<div class=\"abe-sheet-label\" aria-hidden=\"true\"><i class=\"ti ti-eye\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.preview"))).Append("</div>")
          .Append("<p class=\"abe-prevnote\" data-abe-prevnote role=\"status\" hidden></p>")
          .Append("<div data-abe-show>").Append(html).Append("</div></div></div>");
        sb.Append("</div>");

        // The status line shows the "unsaved" label when m.Dirty is true and m.SavedState
        // otherwise. The word count span is left empty, so the .abe-count:empty rule hides it
        // along with its dot separator.
        sb.Append("<div class=\"abe-foot\">")
          .Append("<div class=\"abe-state\"><span class=\"abe-dot\" aria-hidden=\"true\"></span>")
          .Append("<span data-abe-status aria-live=\"polite\">")
          .Append(AblageText.H(m.Dirty ? ctx.T("ablage.ed.unsaved") : m.SavedState)).Append("</span>")
          .Append("<span class=\"abe-count\" data-abe-count></span></div>")
          .Append("<input type=\"text\" name=\"note\" class=\"").Append(k.Note).Append("\" maxlength=\"200\" value=\"")
          .Append(AblageText.H(m.Note)).Append("\" placeholder=\"")
          .Append(AblageText.H(ctx.T("ablage.pub.notePlaceholder"))).Append("\" aria-label=\"")
          .Append(AblageText.H(ctx.T("ablage.field.note"))).Append("\">")
          .Append("<div class=\"abe-actions\">")
          .Append("<a class=\"").Append(k.Ghost).Append("\" href=\"").Append(AblageText.H(m.CancelUrl)).Append("\">")
          .Append(AblageText.H(ctx.T("ablage.pub.cancel"))).Append("</a>")
          // Sans JavaScript, ce bouton soumet le formulaire pour un aperçu rendu côté serveur.
          .Append("<button type=\"submit\" name=\"action\" value=\"preview\" class=\"").Append(k.Ghost).Append("\" data-abe-nojs>")
          .Append("<i class=\"ti ti-eye\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.preview"))).Append("</button>")
          .Append("<button type=\"submit\" name=\"action\" value=\"save\" class=\"").Append(k.Primary).Append("\" data-abe-save title=\"")
          .Append(AblageText.H(ctx.T("ablage.ed.saveKey"))).Append("\"><i class=\"ti ti-device-floppy\" aria-hidden=\"true\"></i> ")
          .Append(AblageText.H(ctx.T("ablage.pub.save"))).Append("</button></div></div>");

        // The help panel sits inside the form after the footer. The closing form tag follows it,
        // so the panel shares the .abe container that the CSS positions it against.
        sb.Append(Help(ctx)).Append("</form>");

        // The shared Css comes first, then the chrome block that defines the --abe-* variables.
        // The .ab-doc typography follows last and styles the rendered Markdown in the preview
        // pane. The whole block is emitted again on every render.
        sb.Append("<style>").Append(Css).Append(backOffice ? AdminCss : SiteCss)
          .Append(".ab-doc{line-height:1.6;overflow-wrap:anywhere}.ab-doc>*:first-child{margin-top:0}.ab-doc h2,.ab-doc h3,.ab-doc h4,.ab-doc h5,.ab-doc h6{margin:1.3em 0 .45em;line-height:1.25}\n"
            + ".ab-doc h2{font-size:1.45em}.ab-doc h3{font-size:1.2em}.ab-doc h4{font-size:1.05em}.ab-doc p{margin:0 0 .8em}.ab-doc ul,.ab-doc ol{margin:0 0 .8em;padding-left:1.5em}\n"
            + ".ab-doc li{margin:.15em 0}.ab-doc .ab-checks{list-style:none;padding-left:.4em}.ab-doc li.ab-nest{list-style:none}\n"
            + ".ab-doc .ab-check{display:inline-block;width:.95em;height:.95em;border:1.5px solid currentColor;border-radius:3px;vertical-align:-.1em;opacity:.75}\n"
            + ".ab-doc .ab-check.done{background:currentColor;box-shadow:inset 0 0 0 2px var(--bg,#fff)}\n"
            + ".ab-doc blockquote{margin:0 0 .8em;padding:.2em 1em;border-left:3px solid var(--accent,#2563eb);opacity:.9}.ab-doc blockquote p{margin:0}\n"
            + ".ab-doc code{font-family:ui-monospace,SFMono-Regular,Menlo,Consolas,monospace;font-size:.9em;background:rgba(127,127,127,.12);padding:.05em .3em;border-radius:4px}\n"
            + ".ab-doc pre{background:rgba(127,127,127,.1);padding:12px 14px;border-radius:8px;overflow-x:auto;margin:0 0 .8em}.ab-doc pre code{background:none;padding:0}\n"
            + ".ab-doc hr{border:0;border-top:1px solid rgba(127,127,127,.35);margin:1.4em 0}\n"
            + ".ab-doc-table{overflow-x:auto;margin:0 0 .9em}.ab-doc table{border-collapse:collapse;min-width:50%}.ab-doc th,.ab-doc td{border:1px solid rgba(127,127,127,.3);padding:6px 10px;text-align:left;vertical-align:top}\n"
            + ".ab-doc th{background:rgba(127,127,127,.08)}")
          .Append("</style>");
        // Script.Value reads the resource only on first use and caches it. When the resource is
        // missing, this emits an empty script, the toolbar stays hidden and the page behaves as
        // the no-JS form.
        sb.Append("<script>").Append(Script.Value)
          .Append("</script>");
        return sb.ToString();
    }

    /// <summary>
    /// The icon class is appended unescaped, and callers pass only fixed names. The translated
    /// label is escaped for both title and aria-label.
    /// </summary>
    private static void Tool(StringBuilder sb, Skin k, string cmd, string icon, string label) =>
        sb.Append("<button type=\"button\" class=\"").Append(k.Tool).Append("\" data-abe-cmd=\"").Append(cmd)
          .Append("\" title=\"").Append(AblageText.H(label)).Append("\" aria-label=\"").Append(AblageText.H(label))
          .Append("\"><i class=\"ti ").Append(icon).Append("\" aria-hidden=\"true\"></i></button>");

    /// <summary>
    /// The visible text is appended unescaped, so only the fixed strings H1, H2 and H3 are passed
    /// in. The label is escaped as in Tool.
    /// </summary>
    private static void Text(StringBuilder sb, Skin k, string cmd, string text, string label) =>
        sb.Append("<button type=\"button\" class=\"").Append(k.ToolText).Append("\" data-abe-cmd=\"").Append(cmd)
          .Append("\" title=\"").Append(AblageText.H(label)).Append("\" aria-label=\"").Append(AblageText.H(label))
          .Append("\">").Append(text).Append("</button>");

    /// <summary>
    /// No aria-label: the span text names the button. The CSS hides that span below 1100px, and the
    /// title attribute still shows the label on hover.
    /// </summary>
    private static void View(StringBuilder sb, Skin k, string view, string icon, string label) =>
        sb.Append("<button type=\"button\" class=\"").Append(k.SegBtn).Append("\" data-abe-view=\"").Append(view)
          .Append("\" aria-pressed=\"false\" title=\"").Append(AblageText.H(label))
          .Append("\"><i class=\"ti ").Append(icon).Append("\" aria-hidden=\"true\"></i>")
          .Append("<span>").Append(AblageText.H(label)).Append("</span></button>");

    /// <summary>Encadré d'aide : un exemple de syntaxe et son libellé par ligne.</summary>
    private static string Help(IPluginContext ctx)
    {
        // Each row pairs a literal syntax sample with a translation key, and the key is resolved
        // by ctx.T when the panel is built. The table sample holds real newlines, which become
        // line breaks below.
        var rows = new (string Sample, string Label)[]
        {
            ("# …   ## …   ### …", "ablage.fmt.heading"), ("**…**", "ablage.fmt.bold"), ("*…*", "ablage.fmt.italic"),
            ("- …", "ablage.fmt.list"), ("1. …", "ablage.fmt.numbered"), ("- [ ] …   - [x] …", "ablage.fmt.task"),
            ("> …", "ablage.fmt.quote"),
            ("[…](https://…)", "ablage.fmt.link"),
            ("| A | B |\n| --- | --- |\n| 1 | 2 |", "ablage.fmt.table"), ("---", "ablage.fmt.rule"),
            ("`…`", "ablage.fmt.code"), ("… \\", "ablage.fmt.break")
        };
        var sb = new StringBuilder("<div class=\"abe-help\" data-abe-helppanel>")
            .Append("<div class=\"abe-help-head\"><strong>").Append(AblageText.H(ctx.T("ablage.pub.formatHelp")))
            .Append("</strong></div><table><tbody>");
        // H runs before Replace, so the inserted <br> tags survive escaping. For example, "| A | B
        // |\n| --- | --- |\n| 1 | 2 |" becomes three lines joined by <br>.
        foreach (var (sample, label) in rows)
            sb.Append("<tr><td><code>").Append(AblageText.H(sample).Replace("\n", "<br>"))
              .Append("</code></td><td>").Append(AblageText.H(ctx.T(label))).Append("</td></tr>");
        // Two closing paragraphs follow the table: the keyboard hints, then a note about
        // placeholders. Both are translated and escaped like the rows.
        return sb.Append("</tbody></table><p>").Append(AblageText.H(ctx.T("ablage.ed.keys"))).Append("</p>")
                 .Append("<p>").Append(AblageText.H(ctx.T("ablage.fmt.placeholders"))).Append("</p></div>").ToString();
    }

    /// <summary>Script du client, lu dans la ressource embarquée ; <c>&lt;/script</c> y est échappé pour ne pas
    /// fermer la balise.</summary>
    private static readonly Lazy<string> Script = new(() =>
    {
        // The name must match the manifest name of the embedded resource exactly. If it does not
        // match, the stream is null and the script becomes an empty string.
        using var s = typeof(AblageEditor).Assembly.GetManifestResourceStream("NorreRo.Plugin.Ablage.Resources.ablage-editor.js");
        if (s == null)
            return "";
        using var reader = new StreamReader(s, Encoding.UTF8);
        // The comparison ignores case, so both "</script" and "</SCRIPT" become "<\/script"-style
        // text. The browser's HTML parser then cannot end the inline script early.
        return reader.ReadToEnd().Replace("</script", "<\\/script", StringComparison.OrdinalIgnoreCase);
    });

    /// <summary>État de la page d'édition.</summary>
    public sealed record Model(string Text, string Note, long BaseVersion, string SavedState, string CancelUrl,
        bool Dirty, bool ServerPreview);
}
