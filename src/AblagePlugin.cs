/*
 * Wires the document store into the host. Configure hands the builder to each part's registration,
 * then adds a folder options source, the page block, link targets, erase and export handlers, a
 * site search handler and a six-hour purge job. Most handlers build a fresh AblageStore over
 * ctx.Data, load the folder tree and read from it. Link targets and the options list walk the
 * flattened tree, search filters by what an anonymous viewer may read, and the block checks the
 * current viewer's rights on one folder before listing its files as HTML. Event payloads are read
 * only for "id", "q" and "max", and missing or mistyped values fall back to defaults.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Ablage;

/// <summary>
/// Ablage-Plugin: registriert Texte, Daten, Einstellungen, oeffentliche und interne Seiten,
/// den Seitenbaustein "Dateiordner", Verknuepfungsziele, DSGVO-Ereignisse, die Portalsuche
/// und die Papierkorb-Automatik.
/// </summary>
public sealed class AblagePlugin : IPlugin
{
    /// <summary>
    /// Key the folder block is registered under in BlockSpec.
    /// </summary>
    public const string FolderBlock = "ablage_folder";
    /// <summary>
    /// Block icon given as inner SVG path elements, without an enclosing svg element.
    /// </summary>
    private const string SvgFolder = "<path d=\"M5 4h4l3 3h7a2 2 0 0 1 2 2v8a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2v-11a2 2 0 0 1 2 -2\"/><path d=\"M12 11v5\"/><path d=\"M9.5 13.5l2.5 2.5l2.5 -2.5\"/>";

    /// <summary>
    /// Runs every registration in one pass against the same builder, and the settings get
    /// declarations from both AblageSettings and AblagePrint. The options source name "folders" is
    /// what the block's folder field names in OptionsSource, so the two strings must match. Each
    /// option label is indented by three non-breaking spaces per tree depth, so depth 2 gives six.
    /// FolderBlockAsync reads the stored option value back with long.TryParse.
    /// </summary>
    public void Configure(IPluginBuilder b)
    {
        AblageStrings.Register(b);
        AblageStore.Declare(b.Data);
        AblageSettings.Declare(b.Settings);
        AblagePrint.Declare(b.Settings);
        AblagePublic.Register(b);
        AblageAdmin.Register(b);
        AblageOps.Register(b);

        // Auswahlliste des Baustein-Ordnerfeldes aus dem Verzeichnis (mit Einrueckung)
        b.OptionsSource("folders", async (ctx, ct) =>
            (await new AblageStore(ctx.Data).TreeAsync(ct)).Flat(false)
                .Select(x => new FieldOption(AblageText.I(x.Folder.Id),
                    new string('\u00A0', x.Depth * 3) + x.Folder.Name))
                .ToList());

        // Seitenbaustein: Verzeichnis aus einem Ordner. Rechte der Besucherin werden aufgeloest.
        b.Block(
            new BlockSpec(FolderBlock, "ablage.block.name", "ablage.block.description")
            {
                Category = "media", IconSvg = SvgFolder,
                Fields =
                [
                    new FieldSpec("folder", "ablage.block.folder", FieldKind.Select) { OptionsSource = "folders" },
                    new FieldSpec("heading", "ablage.block.heading", FieldKind.Text) { Placeholder = "ablage.block.headingPlaceholder" },
                    new FieldSpec("show", "ablage.block.show", FieldKind.Select)
                    {
                        Default = "list",
                        Options =
                        [
                            new FieldOption("list", "ablage.block.showList"),
                            new FieldOption("details", "ablage.block.showDetails"),
                        ],
                    },
                ],
            }, FolderBlockAsync);

        // Verknuepfungsziele: Ablage und ihre Ordner
        b.LinkTargets("ablage.links.group", LinksAsync);

        // ---- DSGVO auf Anforderung (Host) ----
        b.On("host.member.erase", async (ctx, payload) =>
        {
            // IdOf yields 0 for a missing or unreadable id, so the erase runs only for positive
            // ids and does nothing otherwise.
            var id = IdOf(payload);
            if (id > 0) await AblageActions.EraseMemberAsync(ctx, id);
        });
        b.On("host.member.export", async (ctx, payload, ct) =>
        {
            // With no usable id the handler returns null, so the host receives no export data from
            // this plugin.
            var id = IdOf(payload);
            return id <= 0 ? null : await AblageActions.ExportMemberAsync(ctx, id, ct);
        });

        // Portalsuche
        b.On("site.search", SiteSearchAsync);

        // Papierkorb-Automatik
        b.Job("trash-purge", JobSchedule.EveryInterval(TimeSpan.FromHours(6)),
            (ctx, ct) => AblageActions.PurgeExpiredAsync(ctx, ct));
    }

    /// <summary>
    /// Returns the "id" member only when it is a JSON value convertible to long. A null payload, a
    /// missing key or a non-integer value gives 0, and negative ids pass through to the callers'
    /// positive check.
    /// </summary>
    private static long IdOf(JsonNode? payload) =>
        payload?["id"] is JsonValue v && v.TryGetValue<long>(out var id) ? id : 0;

    // ======================================================= Verknuepfungsziele

    private static async Task<IEnumerable<LinkTarget>> LinksAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The tree is loaded once and used both for the folder list and for each folder's path
        // text.
        var tree = await new AblageStore(ctx.Data).TreeAsync(ct);
        // The area root comes first, titled by the configured area title, ahead of the per-folder
        // entries.
        var list = new List<LinkTarget> { new(AblageSettings.AreaTitle(ctx), "/ablage") };
        // Each folder gets a link whose text is built from its full path in the tree and whose URL
        // is built from its id.
        list.AddRange(tree.Flat(false).Select(x => new LinkTarget(
            ctx.T("ablage.links.folder", tree.PathText(x.Folder.Id)), "/ablage/ordner/" + AblageText.I(x.Folder.Id))));
        return list;
    }

    // ======================================================= Portalsuche

    private static async Task<JsonNode?> SiteSearchAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        // A missing "q", or one that is not a string, becomes empty and is rejected by the length
        // check below.
        var q = payload?["q"] is JsonValue qv && qv.TryGetValue<string>(out var qs) ? qs : "";
        // Without a usable "max" the limit is 5. A given value is clamped to 1..20, so 50 becomes
        // 20 and 0 becomes 1.
        var max = payload?["max"] is JsonValue mv && mv.TryGetValue<int>(out var m) ? Math.Clamp(m, 1, 20) : 5;
        // Queries shorter than two characters after trimming contribute nothing; " a " has length
        // 1. The untrimmed q is what goes to SearchAsync.
        if (q.Trim().Length < 2) return null;
        var store = new AblageStore(ctx.Data);
        var tree = await store.TreeAsync(ct);
        // Die Suche laeuft als Gast: sie zeigt nur die oeffentlichen Dateien.
        var readable = AblagePublic.Readable(tree, Viewer.Anonymous);
        // Only folders in the readable set are searched, and at most max hits come back.
        var hits = await store.SearchAsync(q, readable, max, ct);
        // Returns null rather than an empty items array when nothing matches.
        if (hits.Count == 0) return null;
        var items = new JsonArray();
        // Each hit uses its description as text, or the folder path when the description is empty.
        // Every item carries the same fixed score of 0.8.
        foreach (var f in hits)
            items.Add(new JsonObject
            {
                ["title"] = f.Shown,
                ["url"] = "/ablage/datei/" + AblageText.I(f.Id),
                ["kind"] = ctx.T("ablage.search.kind"),
                ["text"] = f.Description.Length > 0 ? f.Description : tree.PathText(f.FolderId),
                ["score"] = 0.8d,
            });
        return new JsonObject { ["items"] = items };
    }

    // ======================================================= Baustein

    private static async Task<PluginResult> FolderBlockAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Returns an HTML fragment. Visitors get an empty string when the folder is unset,
        // unknown, gone or not readable, while the editor preview gets a hint instead.
        var block = ctx.Block;
        var store = new AblageStore(ctx.Data);
        var tree = await store.TreeAsync(ct);
        var viewer = await AblageActions.ViewerAsync(ctx, ct);
        // A field that does not parse as long, an id not in the tree, or a folder for which IsGone
        // is true all lead to the same choose-a-folder hint.
        if (!long.TryParse(block.Get("folder"), out var folderId) || !tree.Exists(folderId) || tree.IsGone(folderId))
            return PluginResult.Fragment(ctx.IsEditorPreview ? Hint(ctx.T("ablage.block.choose")) : "");
        // Kein Sichtrecht: der Baustein faellt still weg; nur die Editor-Vorschau weist darauf hin.
        if (AblageRights.CanRead(tree, viewer, folderId) != Access.Allowed)
            return PluginResult.Fragment(ctx.IsEditorPreview ? Hint(ctx.T("ablage.block.hidden")) : "");
        // Files are loaded only after the rights check has passed.
        var files = await store.FilesInAsync(folderId, ct);
        // Trim makes a whitespace-only heading count as empty, so the folder's own name is used.
        var heading = block.Get("heading").Trim(); if (heading.Length == 0) heading = tree.Get(folderId).Name;
        // Only the exact value "details" switches on descriptions and dates. The default "list"
        // and any other value give the short list.
        var details = block.Get("show") == "details";

        // The style sheet is written inline with every render and includes rules for many ab-
        // classes beyond this block's list. Each --ab- variable first reads an --ablage- property,
        // so a page can override it without touching the theme.
        var h = new StringBuilder(
            // Die Farben nehmen die des Themes auf.
            "<style>.ablage{--ab-line:var(--ablage-line,var(--line,rgba(127,127,127,.25)));"
            + "--ab-accent:var(--ablage-accent,var(--accent,#2563eb));--ab-on-accent:var(--ablage-on-accent,#fff);"
            + "--ab-soft:var(--ablage-soft,rgba(127,127,127,.07));--ab-radius:var(--ablage-radius,10px);"
            + "--ab-danger:var(--ablage-danger,#b42318);color:inherit}\n"
            + ".ablage h1,.ablage h2{font-family:var(--font-head,inherit)}.ablage h1{margin:0 0 8px;font-size:clamp(1.5rem,3vw,2.1rem);overflow-wrap:anywhere}"
            + ".ablage h2{font-size:1.15em;margin:26px 0 10px}\n.ab-muted{opacity:.7}.ab-small{font-size:.88em}.ab-lead{margin:0 0 6px}"
            + ".ab-sr{position:absolute;width:1px;height:1px;overflow:hidden;clip:rect(0 0 0 0)}\n"
            + ".ab-toolbar{display:flex;flex-wrap:wrap;gap:12px;align-items:center;justify-content:space-between;margin:0 0 16px;padding:0 0 12px;border-bottom:1px solid var(--ab-line)}\n"
            + ".ab-search{display:flex;gap:6px;flex:1 1 260px;max-width:440px}.ab-search input{flex:1;min-width:0;padding:8px 12px;border:1px solid var(--ab-line);border-radius:8px;font:inherit;background:transparent;color:inherit}\n"
            + ".ab-me{font-weight:600;display:inline-flex;gap:6px;align-items:center}\n"
            + ".ab-btn,.ablage button.ab-btn{display:inline-flex;align-items:center;gap:6px;padding:9px 16px;border-radius:var(--btn-radius,8px);"
            + "border:1px solid var(--ab-accent);background:var(--ab-accent);color:var(--ab-on-accent);font:inherit;font-weight:600;cursor:pointer;text-decoration:none;white-space:nowrap}\n"
            + ".ablage a.ab-btn{color:var(--ab-on-accent)}"
            + ".ab-btn.ghost,.ablage a.ab-btn.ghost,.ablage button.ab-btn.ghost{background:transparent;color:inherit;border-color:var(--ab-line)}"
            + ".ab-btn.sm{padding:5px 11px;font-size:.9em}\n"
            + ".ab-btn.danger,.ablage button.ab-btn.danger{background:transparent;color:var(--ab-danger);border-color:color-mix(in srgb,var(--ab-danger) 40%,transparent)}"
            + ".ab-btn:hover{filter:brightness(.94)}\n"
            + ".ab-link{border:0;background:none;padding:0 4px;color:inherit;font:inherit;cursor:pointer;text-decoration:underline}\n"
            + ".ab-crumbs{display:flex;flex-wrap:wrap;gap:8px;align-items:center;font-size:.9em;margin:0 0 12px;opacity:.85}.ab-crumbs a{text-decoration:none}\n"
            + ".ab-head{display:flex;flex-wrap:wrap;gap:12px 24px;align-items:flex-end;justify-content:space-between;margin:0 0 18px}.ab-head p{margin:0}\n"
            + ".ab-actions{display:flex;flex-wrap:wrap;gap:8px;align-items:center}.ab-inline{display:inline}\n"
            + ".ab-folders{display:grid;grid-template-columns:repeat(auto-fill,minmax(230px,1fr));gap:12px;margin:0 0 20px}\n"
            + ".ab-folder{display:flex;gap:12px;align-items:flex-start;padding:14px 16px;border:1px solid var(--ab-line);border-radius:var(--ab-radius);text-decoration:none;color:inherit}\n"
            + ".ab-folder:hover{border-color:var(--ab-accent)}.ab-folder>i{font-size:1.6rem;color:var(--ab-accent)}.ab-folder span{display:flex;flex-direction:column;gap:3px;min-width:0}.ab-folder small{font-size:.85em}\n"
            + ".ab-table-wrap{overflow-x:auto;border:1px solid var(--ab-line);border-radius:var(--ab-radius);margin:0 0 16px}\n"
            + ".ab-table{width:100%;border-collapse:collapse}.ab-table th,.ab-table td{padding:10px 14px;border-top:1px solid var(--ab-line);text-align:left;vertical-align:top}\n"
            + ".ab-table thead th{border-top:0;background:var(--ab-soft);font-size:.86em}.ab-table .r{text-align:right;white-space:nowrap}.ab-name{font-weight:600;text-decoration:none}\n"
            + ".ab-row-actions{white-space:nowrap;text-align:right}.ab-row-actions a,.ab-row-actions button{font-size:1.1em;text-decoration:none}\n"
            + ".ab-tag{display:inline-block;padding:1px 8px;margin:2px 2px 0 0;border-radius:99px;font-size:.78em;background:var(--ab-soft);border:1px solid var(--ab-line);text-decoration:none;color:inherit}\n"
            + ".ab-empty{padding:28px;border:1px dashed var(--ab-line);border-radius:var(--ab-radius);text-align:center}\n"
            + ".ab-notice{padding:10px 14px;border-radius:8px;margin:0 0 16px;background:var(--ab-soft);border:1px solid var(--ab-line)}.ab-notice.ok{background:rgba(22,163,74,.1);border-color:rgba(22,163,74,.3)}.ab-notice.err{background:rgba(220,38,38,.08);border-color:rgba(220,38,38,.3)}\n"
            + ".ab-notice ul{margin:6px 0 0}\n"
            + ".ab-file{display:grid;grid-template-columns:minmax(0,1fr) 260px;gap:18px;margin:0 0 10px}\n"
            + ".ab-preview{border:1px solid var(--ab-line);border-radius:var(--ab-radius);overflow:hidden;background:var(--ab-soft);min-height:200px}\n"
            + ".ab-preview iframe{display:block;width:100%;height:72vh;border:0;background:#fff}.ab-preview img{display:block;max-width:100%;height:auto;margin:0 auto}\n"
            + ".ab-noprev{display:grid;place-items:center;text-align:center;padding:48px 16px}.ab-noprev i{font-size:3rem;opacity:.6}\n"
            + ".ab-meta dl{display:grid;grid-template-columns:auto 1fr;gap:6px 12px;margin:0}.ab-meta dt{opacity:.7;font-size:.9em}.ab-meta dd{margin:0;overflow-wrap:anywhere}.ab-desc{margin:14px 0 0;line-height:1.55}\n"
            + "@media(max-width:800px){.ab-file{grid-template-columns:1fr}.ab-preview iframe{height:60vh}}\n"
            + ".ab-tools{display:grid;gap:12px;margin:22px 0 0}\n"
            + ".ab-box{border:1px solid var(--ab-line);border-radius:var(--ab-radius);padding:14px 16px}.ab-box h2{margin:0 0 10px}.ab-box summary{cursor:pointer;font-weight:600}\n"
            + ".ab-box form{margin-top:10px}.ab-box input[type=file]{display:block;margin:0 0 8px;max-width:100%}\n"
            + ".ab-field{display:block;margin:0 0 10px}.ab-field span{display:block;font-weight:600;margin:0 0 5px;font-size:.92em}\n"
            + ".ab-field input,.ab-field textarea,.ab-field select{width:100%;box-sizing:border-box;padding:9px 12px;border:1px solid var(--ab-line);border-radius:8px;font:inherit;background:transparent;color:inherit}\n"
            + ".ab-dialog{max-width:420px;padding:20px 22px;border:1px solid var(--ab-line);border-radius:var(--ab-radius);background:var(--bg,#fff);color:inherit}.ab-dialog::backdrop{background:rgba(0,0,0,.35)}.ab-dialog p{margin:0 0 16px}.ab-dialog .ab-actions{justify-content:flex-end}\n"
            // Die Vorschau eines eingebetteten Textdokuments ist ein Blatt Papier.
            + ".ab-paper{background:var(--bg,#fff);padding:22px 26px;min-height:0}"
            + ".ab-file .ab-paper{max-height:none;padding:34px 44px 40px;box-shadow:0 1px 2px rgba(15,23,42,.06),0 6px 22px rgba(15,23,42,.07)}\n"
            + ".ab-file .ab-paper .ab-doc h2{font-size:1.6em;margin-top:0}@media(max-width:800px){.ab-file .ab-paper{padding:20px 18px}}\n"
            // Aktivitaetschronik
            + ".ab-history{list-style:none;margin:10px 0 0;padding:0;display:grid;gap:6px;font-size:.92em}\n"
            + ".ab-block h2,.ab-block h3{margin:0 0 10px}.ab-block ul{list-style:none;margin:0;padding:0}"
            + ".ab-block li{display:flex;gap:10px;align-items:center;padding:8px 0;border-top:1px solid var(--ab-line)}\n"
            + ".ab-block li:first-child{border-top:0}.ab-block li a{font-weight:600;text-decoration:none}.ab-block li small{margin-left:auto;opacity:.7;white-space:nowrap}</style>")
            .Append("<section class=\"section\"><div class=\"container\"><div class=\"ablage ab-block\">")
            .Append("<h2>").Append(AblageText.H(heading)).Append("</h2>");
        // An empty folder renders a muted notice instead of an empty list.
        if (files.Count == 0)
            h.Append("<p class=\"ab-muted\">").Append(AblageText.H(ctx.T("ablage.pub.emptyFolder"))).Append("</p>");
        else
        {
            h.Append("<ul>");
            foreach (var f in files)
            {
                // The icon class is chosen from the file extension.
                h.Append("<li><i class=\"ti ").Append(AblageText.Icon(f.Ext)).Append("\" aria-hidden=\"true\"></i>");
                // Each file name links to the download URL for its id.
                h.Append("<a href=\"").Append(AblageUrls.Download(ctx, f.Id)).Append("\">").Append(AblageText.H(f.Shown)).Append("</a>");
                if (details && f.Description.Length > 0)
                    h.Append("<span class=\"ab-muted ab-small\">").Append(AblageText.H(f.Description)).Append("</span>");
                // Shows the extension without its dot in upper case, so ".pdf" becomes "PDF",
                // followed by the size.
                h.Append("<small>").Append(AblageText.H(f.Ext.TrimStart('.').ToUpperInvariant()))
                    .Append(" · ").Append(AblageText.H(AblageText.Size(ctx, f.Size)));
                // The update date is appended only in details mode.
                if (details) h.Append(" · ").Append(AblageText.H(AblageText.Day(ctx, f.Updated)));
                h.Append("</small></li>");
            }
            h.Append("</ul>");
        }
        // Closes the section, container and wrapper elements opened before the heading.
        return PluginResult.Fragment(h.Append("</div></div></section>").ToString());
    }

    /// <summary>
    /// Hint carries its own inline style because the block's style sheet is not written on the
    /// paths that return a hint.
    /// </summary>
    private static string Hint(string text) =>
        "<section class=\"section\"><div class=\"container\"><p style=\"padding:16px;border:1px dashed rgba(127,127,127,.4);border-radius:8px;opacity:.8\">"
        + AblageText.H(text) + "</p></div></section>";
}
