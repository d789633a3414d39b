/*
 * Serves the public pages of the document area: start page, folder and file views, search, trash,
 * document editor, PDF output, downloads and multi-file upload. Every handler follows the same
 * path. It builds an AblageStore over ctx.Data, resolves the Viewer, loads the FolderTree, runs
 * Gate against the relevant folder, then handles any POST action and renders HTML. After a POST
 * that fails, it reloads tree or file so the page shows current data. Successful changes redirect
 * with an "m" query value that Notice turns into a message. All markup goes through Page, which
 * adds the shared styles and the confirmation script.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Ablage;

/// <summary>Der Bereich für alle: ein Ordner mit Dateien, auf der Website lesen, herunterladen, suchen,
/// und – wenn man angemeldet ist – hinzufügen. Jeder sieht nur, was er lesen darf.</summary>
public static class AblagePublic
{
  /// <summary>
  /// Client script that shows a dialog before submitting any form inside an .ablage block that
  /// carries data-confirm on the form or its submit button. The window.__abAsk flag keeps the
  /// listener to one even if several pages' worth of markup include the script. Without
  /// HTMLDialogElement the form submits unasked. After "yes" the form is marked abAsked so the
  /// resubmit passes straight through. requestSubmit(b) keeps the pressed button's name and value;
  /// the fallback copies them into a hidden input, because plain submit() would drop them. Dialog
  /// texts come from the data-ab-yes and data-ab-no attributes that Page writes.
  /// </summary>
  private const string AskScript =
    "<script>(function(){if(window.__abAsk)return;window.__abAsk=1;\n" +
    "document.addEventListener('submit',function(e){var f=e.target,b=e.submitter;if(!f.closest||!f.closest('.ablage')||f.dataset.abAsked)return;\n" +
    "var q=(b&&b.getAttribute('data-confirm'))||f.getAttribute('data-confirm');if(!q||typeof HTMLDialogElement!=='function')return;e.preventDefault();\n" +
    "var m=f.closest('.ablage'),d=document.createElement('dialog');d.className='ab-dialog';\n" +
    "d.innerHTML='<p></p><div class=\"ab-actions\"><button type=\"button\" class=\"ab-btn ghost\"></button><button type=\"button\" class=\"ab-btn\"></button></div>';\n" +
    "d.querySelector('p').textContent=q;var k=d.querySelectorAll('button');k[0].textContent=m.getAttribute('data-ab-no')||'Abbrechen';k[1].textContent=m.getAttribute('data-ab-yes')||'Ja';\n" +
    "k[0].onclick=function(){d.close();};d.addEventListener('close',function(){d.remove();});\n" +
    "k[1].onclick=function(){d.close();f.dataset.abAsked='1';if(b&&f.requestSubmit)f.requestSubmit(b);else{if(b&&b.name){var h=document.createElement('input');h.type='hidden';h.name=b.name;h.value=b.value;f.appendChild(h);}f.submit();}};\n" +
    "m.appendChild(d);d.showModal();k[1].focus();});})();</script>";

  /// <summary>
  /// Area styles, all scoped under .ablage. Each colour and radius first tries an --ablage-*
  /// variable, then a general site variable such as --line or --accent, then a fixed default, so a
  /// site theme can override them at either level.
  /// </summary>
  public const string Css = """
    .ablage{--ab-line:var(--ablage-line,var(--line,rgba(127,127,127,.25)));--ab-accent:var(--ablage-accent,var(--accent,#2563eb));--ab-on-accent:var(--ablage-on-accent,#fff);--ab-soft:var(--ablage-soft,rgba(127,127,127,.07));--ab-radius:var(--ablage-radius,10px);--ab-danger:var(--ablage-danger,#b42318);color:inherit}
    .ablage h1,.ablage h2{font-family:var(--font-head,inherit)}.ablage h1{margin:0 0 8px;font-size:clamp(1.5rem,3vw,2.1rem);overflow-wrap:anywhere}.ablage h2{font-size:1.15em;margin:26px 0 10px}
    .ab-muted{opacity:.7}.ab-small{font-size:.88em}.ab-lead{margin:0 0 6px}.ab-sr{position:absolute;width:1px;height:1px;overflow:hidden;clip:rect(0 0 0 0)}
    .ab-toolbar{display:flex;flex-wrap:wrap;gap:12px;align-items:center;justify-content:space-between;margin:0 0 16px;padding:0 0 12px;border-bottom:1px solid var(--ab-line)}
    .ab-search{display:flex;gap:6px;flex:1 1 260px;max-width:440px}.ab-search input{flex:1;min-width:0;padding:8px 12px;border:1px solid var(--ab-line);border-radius:8px;font:inherit;background:transparent;color:inherit}
    .ab-me{font-weight:600;display:inline-flex;gap:6px;align-items:center}
    .ab-btn,.ablage button.ab-btn{display:inline-flex;align-items:center;gap:6px;padding:9px 16px;border-radius:var(--btn-radius,8px);border:1px solid var(--ab-accent);background:var(--ab-accent);color:var(--ab-on-accent);font:inherit;font-weight:600;cursor:pointer;text-decoration:none;white-space:nowrap}
    .ablage a.ab-btn{color:var(--ab-on-accent)}.ab-btn.ghost,.ablage a.ab-btn.ghost,.ablage button.ab-btn.ghost{background:transparent;color:inherit;border-color:var(--ab-line)}.ab-btn.sm{padding:5px 11px;font-size:.9em}
    .ab-btn.danger,.ablage button.ab-btn.danger{background:transparent;color:var(--ab-danger);border-color:color-mix(in srgb,var(--ab-danger) 40%,transparent)}.ab-btn:hover{filter:brightness(.94)}
    .ab-link{border:0;background:none;padding:0 4px;color:inherit;font:inherit;cursor:pointer;text-decoration:underline}
    .ab-crumbs{display:flex;flex-wrap:wrap;gap:8px;align-items:center;font-size:.9em;margin:0 0 12px;opacity:.85}.ab-crumbs a{text-decoration:none}
    .ab-head{display:flex;flex-wrap:wrap;gap:12px 24px;align-items:flex-end;justify-content:space-between;margin:0 0 18px}.ab-head p{margin:0}
    .ab-actions{display:flex;flex-wrap:wrap;gap:8px;align-items:center}.ab-inline{display:inline}
    .ab-folders{display:grid;grid-template-columns:repeat(auto-fill,minmax(230px,1fr));gap:12px;margin:0 0 20px}
    .ab-folder{display:flex;gap:12px;align-items:flex-start;padding:14px 16px;border:1px solid var(--ab-line);border-radius:var(--ab-radius);text-decoration:none;color:inherit}
    .ab-folder:hover{border-color:var(--ab-accent)}.ab-folder>i{font-size:1.6rem;color:var(--ab-accent)}.ab-folder span{display:flex;flex-direction:column;gap:3px;min-width:0}.ab-folder small{font-size:.85em}
    .ab-table-wrap{overflow-x:auto;border:1px solid var(--ab-line);border-radius:var(--ab-radius);margin:0 0 16px}
    .ab-table{width:100%;border-collapse:collapse}.ab-table th,.ab-table td{padding:10px 14px;border-top:1px solid var(--ab-line);text-align:left;vertical-align:top}
    .ab-table thead th{border-top:0;background:var(--ab-soft);font-size:.86em}.ab-table .r{text-align:right;white-space:nowrap}.ab-name{font-weight:600;text-decoration:none}
    .ab-row-actions{white-space:nowrap;text-align:right}.ab-row-actions a,.ab-row-actions button{font-size:1.1em;text-decoration:none}
    .ab-tag{display:inline-block;padding:1px 8px;margin:2px 2px 0 0;border-radius:99px;font-size:.78em;background:var(--ab-soft);border:1px solid var(--ab-line);text-decoration:none;color:inherit}
    .ab-empty{padding:28px;border:1px dashed var(--ab-line);border-radius:var(--ab-radius);text-align:center}
    .ab-notice{padding:10px 14px;border-radius:8px;margin:0 0 16px;background:var(--ab-soft);border:1px solid var(--ab-line)}.ab-notice.ok{background:rgba(22,163,74,.1);border-color:rgba(22,163,74,.3)}.ab-notice.err{background:rgba(220,38,38,.08);border-color:rgba(220,38,38,.3)}
    .ab-notice ul{margin:6px 0 0}
    .ab-file{display:grid;grid-template-columns:minmax(0,1fr) 260px;gap:18px;margin:0 0 10px}
    .ab-preview{border:1px solid var(--ab-line);border-radius:var(--ab-radius);overflow:hidden;background:var(--ab-soft);min-height:200px}
    .ab-preview iframe{display:block;width:100%;height:72vh;border:0;background:#fff}.ab-preview img{display:block;max-width:100%;height:auto;margin:0 auto}
    .ab-noprev{display:grid;place-items:center;text-align:center;padding:48px 16px}.ab-noprev i{font-size:3rem;opacity:.6}
    .ab-meta dl{display:grid;grid-template-columns:auto 1fr;gap:6px 12px;margin:0}.ab-meta dt{opacity:.7;font-size:.9em}.ab-meta dd{margin:0;overflow-wrap:anywhere}.ab-desc{margin:14px 0 0;line-height:1.55}
    @media(max-width:800px){.ab-file{grid-template-columns:1fr}.ab-preview iframe{height:60vh}}
    .ab-tools{display:grid;gap:12px;margin:22px 0 0}
    .ab-box{border:1px solid var(--ab-line);border-radius:var(--ab-radius);padding:14px 16px}.ab-box h2{margin:0 0 10px}.ab-box summary{cursor:pointer;font-weight:600}
    .ab-box form{margin-top:10px}.ab-box input[type=file]{display:block;margin:0 0 8px;max-width:100%}
    .ab-field{display:block;margin:0 0 10px}.ab-field span{display:block;font-weight:600;margin:0 0 5px;font-size:.92em}
    .ab-field input,.ab-field textarea,.ab-field select{width:100%;box-sizing:border-box;padding:9px 12px;border:1px solid var(--ab-line);border-radius:8px;font:inherit;background:transparent;color:inherit}
    .ab-dialog{max-width:420px;padding:20px 22px;border:1px solid var(--ab-line);border-radius:var(--ab-radius);background:var(--bg,#fff);color:inherit}.ab-dialog::backdrop{background:rgba(0,0,0,.35)}.ab-dialog p{margin:0 0 16px}.ab-dialog .ab-actions{justify-content:flex-end}
    .ab-paper{background:var(--bg,#fff);padding:22px 26px;min-height:0}.ab-file .ab-paper{max-height:none;padding:34px 44px 40px;box-shadow:0 1px 2px rgba(15,23,42,.06),0 6px 22px rgba(15,23,42,.07)}
    .ab-file .ab-paper .ab-doc h2{font-size:1.6em;margin-top:0}@media(max-width:800px){.ab-file .ab-paper{padding:20px 18px}}
    .ab-history{list-style:none;margin:10px 0 0;padding:0;display:grid;gap:6px;font-size:.92em}
    .ab-block h2,.ab-block h3{margin:0 0 10px}.ab-block ul{list-style:none;margin:0;padding:0}.ab-block li{display:flex;gap:10px;align-items:center;padding:8px 0;border-top:1px solid var(--ab-line)}
    .ab-block li:first-child{border-top:0}.ab-block li a{font-weight:600;text-decoration:none}.ab-block li small{margin-left:auto;opacity:.7;white-space:nowrap}
    """;

  /// <summary>
  /// Styles for rendered document text under .ab-doc, including checklist boxes (.ab-check, .done),
  /// nested list items and scrollable table wrappers. Page always emits them together with Css.
  /// </summary>
  private const string DocCss =
    ".ab-doc{line-height:1.6;overflow-wrap:anywhere}.ab-doc>*:first-child{margin-top:0}.ab-doc h2,.ab-doc h3,.ab-doc h4,.ab-doc h5,.ab-doc h6{margin:1.3em 0 .45em;line-height:1.25}\n" +
    ".ab-doc h2{font-size:1.45em}.ab-doc h3{font-size:1.2em}.ab-doc h4{font-size:1.05em}.ab-doc p{margin:0 0 .8em}.ab-doc ul,.ab-doc ol{margin:0 0 .8em;padding-left:1.5em}\n" +
    ".ab-doc li{margin:.15em 0}.ab-doc .ab-checks{list-style:none;padding-left:.4em}.ab-doc li.ab-nest{list-style:none}\n" +
    ".ab-doc .ab-check{display:inline-block;width:.95em;height:.95em;border:1.5px solid currentColor;border-radius:3px;vertical-align:-.1em;opacity:.75}\n" +
    ".ab-doc .ab-check.done{background:currentColor;box-shadow:inset 0 0 0 2px var(--bg,#fff)}\n" +
    ".ab-doc blockquote{margin:0 0 .8em;padding:.2em 1em;border-left:3px solid var(--accent,#2563eb);opacity:.9}.ab-doc blockquote p{margin:0}\n" +
    ".ab-doc code{font-family:ui-monospace,SFMono-Regular,Menlo,Consolas,monospace;font-size:.9em;background:rgba(127,127,127,.12);padding:.05em .3em;border-radius:4px}\n" +
    ".ab-doc pre{background:rgba(127,127,127,.1);padding:12px 14px;border-radius:8px;overflow-x:auto;margin:0 0 .8em}.ab-doc pre code{background:none;padding:0}\n" +
    ".ab-doc hr{border:0;border-top:1px solid rgba(127,127,127,.35);margin:1.4em 0}\n" +
    ".ab-doc-table{overflow-x:auto;margin:0 0 .9em}.ab-doc table{border-collapse:collapse;min-width:50%}.ab-doc th,.ab-doc td{border:1px solid rgba(127,127,127,.3);padding:6px 10px;text-align:left;vertical-align:top}\n" +
    ".ab-doc th{background:rgba(127,127,127,.08)}";

  /// <summary>
  /// Binds every public address to its handler.
  /// </summary>
  public static void Register(IPluginBuilder b)
  {
    // Read-only routes accept GET only.
    var open = new PublicRouteOptions { Methods = PluginMethod.Get };
    // Ändern geht nur mit CSRF-Schutz.
    var edit = new PublicRouteOptions { Antiforgery = true, PostsPerMinute = 120 };

    // Search, start page, download and PDF never change data, so they use the GET-only options.
    b.Route("/ablage", IndexAsync, open);
    b.Route("/ablage/suche", SearchAsync, open);
    // Trash, folder, file and edit pages render on GET and handle their form actions on POST, so
    // they use the antiforgery-protected, rate-limited options.
    b.Route("/ablage/papierkorb", TrashAsync, edit);
    b.Route("/ablage/ordner/{id}", FolderAsync, edit);
    b.Route("/ablage/datei/{id}", FileAsync, edit);
    b.Route("/ablage/datei/{id}/download", DownloadAsync, open);
    b.Route("/ablage/datei/{id}/bearbeiten", EditAsync, edit);
    b.Route("/ablage/datei/{id}/pdf", PdfAsync, open);
    // Upload is POST-only, requires a signed-in member and allows request bodies up to 200 MB.
    // That body limit is separate from the per-file limit that UploadAsync checks against
    // AblageSettings.MaxBytes.
    b.Route("/ablage/hochladen", UploadAsync, new PublicRouteOptions { Methods = PluginMethod.Post, RequireMember = true, Antiforgery = true, PostsPerMinute = 120, MaxBodyMegabytes = 200 });
  }

  /// <summary>
  /// Reads the {id} route value. NumberStyles.None accepts digits only, so "-5", " 5" or "5a" all
  /// give 0 rather than an exception.
  /// </summary>
  private static long Id(IPluginContext ctx) =>
    long.TryParse(ctx.Request.R("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0;

  /// <summary>
  /// Current address including the locale prefix, used as the returnUrl after sign-in or two-factor
  /// setup. The query string is not included.
  /// </summary>
  private static string Here(IPluginContext ctx) => ctx.Site.LocalePrefix(ctx.Locale) + ctx.Request.Path;

  private static PluginResult SignIn(IPluginContext ctx) =>
    PluginResult.Redirect("/anmelden?returnUrl=" + Uri.EscapeDataString(Here(ctx)));

  /// <summary>
  /// pflicht=1 is sent along to the security page together with the escaped return address.
  /// </summary>
  private static PluginResult TwoFactor(IPluginContext ctx) =>
    PluginResult.Redirect("/anmelden/sicherheit?pflicht=1&returnUrl=" + Uri.EscapeDataString(Here(ctx)));

  /// <summary>Was passiert, wenn jemand etwas Gesperrtes öffnet.</summary>
  private static PluginResult? Gate(IPluginContext ctx, FolderTree tree, Viewer v, long folderId)
  {
    // Reading rights decide the outcome. An Allowed result returns null, and the caller continues.
    var access = AblageRights.CanRead(tree, v, folderId);
    if (access == Access.Allowed) return null;

    // Wer nicht angemeldet ist und einen bestehenden Ordner öffnet, wird zur Anmeldung geschickt;
    // alle anderen sehen nur "nicht gefunden".
    if (access == Access.NeedsTwoFactor) return TwoFactor(ctx);
    // Only an anonymous, non-admin visitor on a folder that exists and is not gone is sent to sign
    // in. Everyone else who is refused gets the same 404 page, whether the folder is missing or
    // merely forbidden.
    if (!v.SignedIn && !v.Admin && tree.Exists(folderId) && !tree.IsGone(folderId)) return SignIn(ctx);

    return NotFound(ctx);
  }

  /// <summary>
  /// Full HTML not-found page with a link back to the area start, sent with status 404.
  /// </summary>
  private static PluginResult NotFound(IPluginContext ctx) => Page(ctx, ctx.T("ablage.pub.notFound"),
    $"<h1>{AblageText.H(ctx.T("ablage.pub.notFound"))}</h1><p>{AblageText.H(ctx.T("ablage.pub.notFoundText"))}</p>" +
    $"<p><a class=\"ab-btn ghost\" href=\"{AblageUrls.Base(ctx)}\">{AblageText.H(ctx.T("ablage.pub.toStart"))}</a></p>").WithStatus(404);

  /// <summary>Startseite: die freigegebenen Hauptordner; die letzten Änderungen erst für die, die reinschauen dürfen.</summary>
  public static async Task<PluginResult> IndexAsync(IPluginContext ctx, CancellationToken ct)
  {
    // The start page needs no gate: Roots already returns only the top folders this viewer may
    // see.
    var store = new AblageStore(ctx.Data);
    var v = await AblageActions.ViewerAsync(ctx, ct);
    var tree = await store.TreeAsync(ct);
    var roots = AblageRights.Roots(tree, v);
    var sb = new StringBuilder();
    sb.Append(Toolbar(ctx, v, ""));
    sb.Append("<h1>").Append(AblageText.H(AblageSettings.AreaTitle(ctx))).Append("</h1>");

    // With no visible roots, the page shows a sign-in prompt to anonymous visitors and a "nothing
    // yet" note to anyone signed in or admin, and stops there.
    if (roots.Count == 0)
    {
      sb.Append("<div class=\"ab-empty\">");
      if (!v.SignedIn && !v.Admin)
        sb.Append("<p>").Append(AblageText.H(ctx.T("ablage.pub.signInFirst"))).Append("</p>")
          .Append("<p><a class=\"ab-btn\" href=\"").Append(AblageText.H("/anmelden?returnUrl=" + Uri.EscapeDataString(AblageUrls.Base(ctx)))).Append("\">")
          .Append(AblageText.H(ctx.T("ablage.pub.signIn"))).Append("</a></p>");
      else sb.Append("<p>").Append(AblageText.H(ctx.T("ablage.pub.nothingYet"))).Append("</p>");
      sb.Append("</div>");
      return Page(ctx, AblageSettings.AreaTitle(ctx), sb.ToString());
    }

    sb.Append("<div class=\"ab-folders\">");
    // Each root card is built with an awaited file count, one store call per folder.
    foreach (var f in roots) sb.Append(await FolderCardAsync(ctx, store, tree, v, f, ct));
    sb.Append("</div>");

    // The recent-changes list is limited to files in folders the viewer can fully read, so the
    // start page shows them only to people allowed to look inside.
    var readable = Readable(tree, v);
    // At most 8 recent files.
    var recent = await store.RecentAsync(readable, 8, ct);
    if (recent.Count > 0)
      sb.Append("<h2>").Append(AblageText.H(ctx.T("ablage.pub.recent"))).Append("</h2>").Append(FileTable(ctx, tree, recent, showFolder: true));

    // Anonymous visitors get a hint that signing in may show more, with a link that returns to the
    // area start.
    if (!v.SignedIn && !v.Admin)
      sb.Append("<p class=\"ab-muted\">").Append(AblageText.H(ctx.T("ablage.pub.moreWhenSignedIn")))
        .Append(" <a href=\"").Append(AblageText.H("/anmelden?returnUrl=" + Uri.EscapeDataString(AblageUrls.Base(ctx)))).Append("\">")
        .Append(AblageText.H(ctx.T("ablage.pub.signIn"))).Append("</a></p>");

    return Page(ctx, AblageSettings.AreaTitle(ctx), sb.ToString());
  }

  /// <summary>Alles, was dieser Viewer lesen darf.</summary>
  public static IReadOnlyList<long> Readable(FolderTree tree, Viewer v) =>
    tree.All.Where(f => AblageRights.CanRead(tree, v, f.Id) == Access.Allowed).Select(f => f.Id).ToList();

  /// <summary>
  /// Renders one folder as a clickable card with description, a public or locked icon, and counts
  /// of files and subfolders.
  /// </summary>
  private static async Task<string> FolderCardAsync(IPluginContext ctx, AblageStore store, FolderTree tree, Viewer v, Folder f, CancellationToken ct)
  {
    // The file count comes straight from the store for this folder and is not filtered by rights.
    var files = await store.CountFilesAsync(f.Id, ct);
    // Was hier nicht darf, darf auch nicht in der Zählung auftauchen: sonst würde man verraten, dass da mehr ist.
    var folders = tree.Children(f.Id).Count(c => !c.IsTrashed && AblageRights.CanRead(tree, v, c.Id) != Access.Hidden);
    // The globe icon appears only when the effective read rule for this folder has Mode "public";
    // every other mode shows the lock.
    var icon = AblageRights.Read(tree, f.Id).Mode == AblageRights.Public ? "ti-world" : "ti-lock";

    var sb = new StringBuilder("<a class=\"ab-folder\" href=\"").Append(AblageUrls.Folder(ctx, f.Id)).Append("\">")
      .Append("<i class=\"ti ti-folder\" aria-hidden=\"true\"></i><span><strong>").Append(AblageText.H(f.Name)).Append("</strong>");
    if (f.Description.Length > 0) sb.Append("<small>").Append(AblageText.H(f.Description)).Append("</small>");
    sb.Append("<small class=\"ab-muted\"><i class=\"ti ").Append(icon).Append("\" aria-hidden=\"true\"></i> ")
      .Append(AblageText.H(Count(ctx, "ablage.count.file.", files)));
    // The subfolder count is added only when it is above zero, so an empty folder shows just the
    // file count.
    if (folders > 0) sb.Append(" · ").Append(AblageText.H(Count(ctx, "ablage.count.folder.", folders)));
    sb.Append("</small></span></a>");
    return sb.ToString();
  }

  /// <summary>Mit Mehrzahl: "1 Datei", aber "3 Dateien".</summary>
  public static string Count(IPluginContext ctx, string prefix, long n) =>
    ctx.T(prefix + (n == 1 ? "1" : "n"), AblageText.I(n));

  /// <summary>Ein Ordner – hier geht auch das Anlegen, Umbenennen und Verschieben in den Papierkorb.</summary>
  public static async Task<PluginResult> FolderAsync(IPluginContext ctx, CancellationToken ct)
  {
    // Shows one folder and handles its POST actions: create subfolder, rename, trash folder, trash
    // file, new document.
    var store = new AblageStore(ctx.Data);
    var v = await AblageActions.ViewerAsync(ctx, ct);
    var tree = await store.TreeAsync(ct);
    var id = Id(ctx);
    // The gate runs before anything else, so a refused visitor never learns whether the folder has
    // content.
    var gate = Gate(ctx, tree, v, id);
    if (gate is not null) return gate;

    // The null-forgiving access relies on a passed gate meaning the folder is present in the tree.
    var folder = tree.Get(id)!;
    // Writing is checked separately from reading. Readers without write rights get the page
    // without tools, and their POSTs are answered with 404 or the two-factor redirect.
    var write = AblageRights.CanWrite(tree, v, id);
    string? error = null;

    // Every POST branch either redirects on success or sets error and falls through to render the
    // page again with the notice.
    if (ctx.Request.IsPost)
    {
      if (write == Access.NeedsTwoFactor) return TwoFactor(ctx);
      if (write != Access.Allowed) return NotFound(ctx);

      // The acting user is recorded with each change.
      var who = Actor.Of(ctx);
      switch (ctx.Request.Action)
      {
        // Creates a subfolder under this one. On success the browser goes to the new folder.
        case "mkdir":
          var (newFolder, mkError) = await AblageActions.CreateFolderAsync(ctx, store, who, id,
            ctx.Request.F("name"), ctx.Request.F("description"), null, ct);
          if (mkError == null) return PluginResult.Redirect(AblageUrls.Folder(ctx, newFolder) + "?m=folderCreated");
          error = mkError;
          break;

        // Renames the folder and changes its description. parentId, rights and sort stay unchanged
        // because null is passed.
        case "rename":
          var upError = await AblageActions.UpdateFolderAsync(ctx, store, who, folder,
            name: ctx.Request.F("name"), description: ctx.Request.F("description"), parentId: null, rights: null, sort: null, ct: ct);
          if (upError == null) return PluginResult.Redirect(AblageUrls.Folder(ctx, id) + "?m=saved");
          error = upError;
          break;

        case "trash":
          // Einen Ordner wegwerfen darf, wer ihn bearbeiten darf und sein übergeordneter Ordner auch.
          if (folder.ParentId == 0 && !v.Admin || folder.ParentId != 0 && AblageRights.CanWrite(tree, v, folder.ParentId) != Access.Allowed)
          { error = ctx.T("ablage.err.cannotTrashFolder"); break; }
          await AblageActions.TrashFolderAsync(store, who, folder, ct);
          // After trashing, the browser goes to the parent folder, or to the area start for a root
          // folder.
          return PluginResult.Redirect((folder.ParentId != 0 ? AblageUrls.Folder(ctx, folder.ParentId) : AblageUrls.Base(ctx)) + "?m=trashed");

        case "trashFile":
          // The file must exist, not already be trashed, and sit in this very folder. This page's
          // write right therefore cannot be used to trash a file from elsewhere by changing the
          // posted id.
          if (long.TryParse(ctx.Request.F("id"), out var fid) && await store.FileAsync(fid, ct) is { IsTrashed: false } file && file.FolderId == id)
          { await AblageActions.TrashFileAsync(store, who, file, ct); return PluginResult.Redirect(AblageUrls.Folder(ctx, id) + "?m=trashed"); }
          return NotFound(ctx);

        // Creates a document and opens it straight in the editor. An error, such as a template
        // that is gone, is shown on this page instead.
        case "newDoc":
        {
          var (made, docError) = await NewDocAsync(ctx, store, tree, v, who, id,
            ctx.Request.F("title"), ctx.Request.F("template"), ct);
          if (made is not null) return PluginResult.Redirect(AblageUrls.Edit(ctx, made.Id) + "?m=docCreated");
          error = docError;
          break;
        }
      }

      // Reload after a failed action so the rendered tree and folder reflect whatever the store
      // now holds.
      tree = await store.TreeAsync(ct);
      folder = tree.Get(id)!;
    }

    // Files of this folder come from the store. Subfolders are shown unless CanRead says Hidden,
    // so folders that need two-factor still appear.
    var files = await store.FilesInAsync(id, ct);
    var subs = tree.Children(id).Where(c => !c.IsTrashed && AblageRights.CanRead(tree, v, c.Id) != Access.Hidden).ToList();
    var sb = new StringBuilder();
    sb.Append(Toolbar(ctx, v, ""));
    sb.Append(Crumbs(ctx, tree, v, id));
    sb.Append(Notice(ctx, error));

    sb.Append("<div class=\"ab-head\"><div><h1><i class=\"ti ti-folder\" aria-hidden=\"true\"></i> ").Append(AblageText.H(folder.Name)).Append("</h1>");
    if (folder.Description.Length > 0) sb.Append("<p class=\"ab-lead\">").Append(AblageText.H(folder.Description)).Append("</p>");
    // The lock or globe icon plus a translated description of who may read this folder.
    sb.Append("<p class=\"ab-muted ab-small\"><i class=\"ti ")
      .Append(AblageRights.Read(tree, id).Mode == AblageRights.Public ? "ti-world" : "ti-lock").Append("\" aria-hidden=\"true\"></i> ")
      .Append(AblageText.H(ctx.T("ablage.pub.whoReads", AblageRights.Describe(ctx, AblageRights.Read(tree, id))))).Append("</p></div>");
    // The backoffice shortcut is offered only to admins who can also write here.
    if (write == Access.Allowed && v.Admin)
      sb.Append("<div class=\"ab-actions\"><a class=\"ab-btn ghost\" href=\"").Append(AblageAdmin.FolderUrl(id)).Append("\"><i class=\"ti ti-settings\" aria-hidden=\"true\"></i> ")
        .Append(AblageText.H(ctx.T("ablage.pub.inBackoffice"))).Append("</a></div>");
    sb.Append("</div>");

    if (subs.Count > 0)
    {
      sb.Append("<div class=\"ab-folders\">");
      foreach (var c in subs) sb.Append(await FolderCardAsync(ctx, store, tree, v, c, ct));
      sb.Append("</div>");
    }

    // Trash buttons in the file rows appear only for writers: trashFrom carries this folder's id,
    // and 0 turns them off.
    if (files.Count > 0) sb.Append(FileTable(ctx, tree, files, showFolder: false, trashFrom: write == Access.Allowed ? id : 0));
    else if (subs.Count == 0) sb.Append("<div class=\"ab-empty\"><p>").Append(AblageText.H(ctx.T("ablage.pub.emptyFolder"))).Append("</p></div>");

    // Writers get the tool boxes. Readers who would gain write access through two-factor get a
    // link to set it up instead.
    if (write == Access.Allowed) sb.Append(WriterTools(ctx, v, tree, folder, await AblageDocs.TemplatesAsync(store, tree, v, ct)));
    else if (write == Access.NeedsTwoFactor)
      sb.Append("<p class=\"ab-notice\">").Append(AblageText.H(ctx.T("ablage.pub.twoFactorToWrite")))
        .Append(" <a href=\"").Append(AblageText.H("/anmelden/sicherheit?pflicht=1&returnUrl=" + Uri.EscapeDataString(Here(ctx)))).Append("\">")
        .Append(AblageText.H(ctx.T("ablage.pub.twoFactorSetUp"))).Append("</a></p>");

    return Page(ctx, folder.Name, sb.ToString());
  }

  /// <summary>Ein neues, leeres Dokument anlegen. Gibt das Ergebnis oder eine Fehlermeldung zurück – eine
  /// Vorlage, die es nicht (mehr) gibt, soll nicht stillschweigend ein leeres raufspielen.</summary>
  public static async Task<(FileItem? File, string? Error)> NewDocAsync(IPluginContext ctx, AblageStore store, FolderTree tree, Viewer v, Actor who,
    long folderId, string title, string templateId, CancellationToken ct)
  {
    // Without a usable template id, the new document starts with empty text.
    var text = "";
    // A template id that is not a positive number, including the empty "no template" choice,
    // counts as no template.
    if (long.TryParse(templateId, out var tid) && tid > 0)
    {
      // Was der Viewer nicht lesen darf, ist auch nicht als Vorlage zu haben.
      var template = (await AblageDocs.TemplatesAsync(store, tree, v, ct)).FirstOrDefault(t => t.Id == tid);
      // A named template that cannot be found returns an error instead of quietly creating an
      // empty document.
      if (template is null) return (null, ctx.T("ablage.err.noTemplate"));
      // Template text has its placeholders filled with the title, cut to 120 characters, and the
      // author's name. A template with no readable text counts as empty.
      text = AblageDocs.Fill(ctx, await AblageDocs.ReadTextAsync(ctx, store, template, 0, ct) ?? "",
        title: AblageText.Line(title, 120), author: who.Name);
    }

    // Creation itself, including title checks and naming, is left to AblageDocs.CreateAsync, which
    // returns either the new file or an error.
    return await AblageDocs.CreateAsync(ctx, store, who, folderId, title, text, ct);
  }

  /// <summary>
  /// Builds the writer tool boxes for a folder: new document, upload, new folder, edit folder with
  /// its trash button, and the trash link.
  /// </summary>
  private static string WriterTools(IPluginContext ctx, Viewer v, FolderTree tree, Folder folder, IReadOnlyList<FileItem> templates)
  {
    var sb = new StringBuilder("<div class=\"ab-tools\">");

    // Ein neues Dokument schreiben.
    sb.Append("<details class=\"ab-box\"><summary><i class=\"ti ti-file-pencil\" aria-hidden=\"true\"></i> ")
      .Append(AblageText.H(ctx.T("ablage.pub.newDoc"))).Append("</summary>")
      .Append("<form method=\"post\">").Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"newDoc\">")
      .Append(Field(ctx.T("ablage.field.title"), "<input type=\"text\" name=\"title\" required maxlength=\"120\" placeholder=\"" + AblageText.H(ctx.T("ablage.pub.newDocPlaceholder")) + "\">"));

    // The template chooser appears only when at least one template is available. Its first option
    // has an empty value, which NewDocAsync treats as no template.
    if (templates.Count > 0)
    {
      var opts = new StringBuilder("<option value=\"\">").Append(AblageText.H(ctx.T("ablage.pub.noTemplate"))).Append("</option>");
      // Template names are shown without their file extension.
      foreach (var t in templates) opts.Append("<option value=\"").Append(AblageText.I(t.Id)).Append("\">").Append(AblageText.H(AblagePrint.StripExt(t.Shown))).Append("</option>");
      sb.Append(Field(ctx.T("ablage.pub.template"), "<select name=\"template\">" + opts + "</select>"));
    }

    sb.Append("<p class=\"ab-muted ab-small\">").Append(AblageText.H(ctx.T("ablage.pub.newDocHint"))).Append("</p>")
      .Append("<button class=\"ab-btn\" type=\"submit\">").Append(AblageText.H(ctx.T("ablage.pub.newDocButton"))).Append("</button></form></details>");

    // Hochladen nur für Angemeldete – sonst der Weg ins Backoffice.
    if (v.SignedIn)
    {
      // The upload form posts to the separate upload route and names the target folder in the
      // hidden "folder" field. "multiple" lets UploadAsync receive several files at once.
      sb.Append("<form class=\"ab-box\" method=\"post\" action=\"").Append(AblageUrls.Upload(ctx)).Append("\" enctype=\"multipart/form-data\">")
        .Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"folder\" value=\"").Append(AblageText.I(folder.Id)).Append("\">")
        .Append("<h2><i class=\"ti ti-upload\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.upload"))).Append("</h2>")
        .Append("<input type=\"file\" name=\"file\" multiple required accept=\"").Append(AblageText.H(AblageText.Accept)).Append("\">")
        .Append("<p class=\"ab-muted ab-small\">").Append(AblageText.H(ctx.T("ablage.pub.uploadHint", AblageText.Size(ctx, AblageSettings.MaxBytes(ctx))))).Append("</p>")
        .Append("<button class=\"ab-btn\" type=\"submit\">").Append(AblageText.H(ctx.T("ablage.pub.uploadButton"))).Append("</button></form>");
    }
    else
      sb.Append("<p class=\"ab-box ab-muted\">").Append(AblageText.H(ctx.T("ablage.pub.adminUpload"))).Append(" <a href=\"")
        .Append(AblageAdmin.FolderUrl(folder.Id)).Append("\">").Append(AblageText.H(ctx.T("ablage.pub.inBackoffice"))).Append("</a></p>");

    // Creating a folder posts "mkdir" back to this folder page.
    sb.Append("<details class=\"ab-box\"><summary><i class=\"ti ti-folder-plus\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.newFolder"))).Append("</summary>")
      .Append("<form method=\"post\">").Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"mkdir\">")
      .Append(Field(ctx.T("ablage.field.name"), "<input type=\"text\" name=\"name\" required maxlength=\"120\">"))
      .Append(Field(ctx.T("ablage.field.description"), "<textarea name=\"description\" rows=\"2\" maxlength=\"1000\"></textarea>"))
      .Append("<p class=\"ab-muted ab-small\">").Append(AblageText.H(ctx.T("ablage.pub.newFolderHint"))).Append("</p>")
      .Append("<button class=\"ab-btn\" type=\"submit\">").Append(AblageText.H(ctx.T("ablage.pub.create"))).Append("</button></form></details>");

    // The rename form is prefilled with the current name and description, both escaped.
    sb.Append("<details class=\"ab-box\"><summary><i class=\"ti ti-pencil\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.editFolder"))).Append("</summary>")
      .Append("<form method=\"post\">").Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"rename\">")
      .Append(Field(ctx.T("ablage.field.name"), "<input type=\"text\" name=\"name\" required maxlength=\"120\" value=\"" + AblageText.H(folder.Name) + "\">"))
      .Append(Field(ctx.T("ablage.field.description"), "<textarea name=\"description\" rows=\"2\" maxlength=\"1000\">" + AblageText.H(folder.Description) + "</textarea>"))
      .Append("<div class=\"ab-actions\"><button class=\"ab-btn\" type=\"submit\">").Append(AblageText.H(ctx.T("ablage.pub.save"))).Append("</button></div></form>");
    // The trash button appears for admins, or when the folder has a parent the viewer may write.
    // The POST handler checks its own rule again before acting.
    if (v.Admin || (folder.ParentId != 0 && AblageRights.CanWrite(tree, v, folder.ParentId) == Access.Allowed))
      sb.Append("<form method=\"post\" class=\"ab-inline\">").Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"trash\">")
        .Append("<button class=\"ab-btn danger\" type=\"submit\" data-confirm=\"").Append(AblageText.H(ctx.T("ablage.pub.trashFolderConfirm", folder.Name)))
        .Append("\"><i class=\"ti ti-trash\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.trashFolder"))).Append("</button></form>");
    sb.Append("</details>");

    // Every writer gets a link to the trash page.
    sb.Append("<p class=\"ab-small\"><a href=\"").Append(AblageUrls.Trash(ctx)).Append("\"><i class=\"ti ti-trash\" aria-hidden=\"true\"></i> ")
      .Append(AblageText.H(ctx.T("ablage.pub.trash"))).Append("</a></p>");
    return sb.Append("</div>").ToString();
  }

  /// <summary>
  /// Wraps a control in a labelled field. The label is escaped here, but the control markup is
  /// inserted as given, so callers escape any values inside it.
  /// </summary>
  private static string Field(string label, string control) =>
    $"<label class=\"ab-field\"><span>{AblageText.H(label)}</span>{control}</label>";

  /// <summary>Eine einzelne Datei: Vorschau, Daten, alle Versionen, und für die, die schreiben dürfen, das Bearbeiten.</summary>
  public static async Task<PluginResult> FileAsync(IPluginContext ctx, CancellationToken ct)
  {
    // Shows one file with preview, details and versions, and handles edit, restore-version, trash
    // and store-as-PDF actions.
    var store = new AblageStore(ctx.Data);
    var v = await AblageActions.ViewerAsync(ctx, ct);
    var file = await store.FileAsync(Id(ctx), ct);
    // Trashed files answer 404 here; they are reachable only through the trash page.
    if (file is null || file.IsTrashed) return NotFound(ctx);

    var tree = await store.TreeAsync(ct);
    // Rights come from the folder that holds the file.
    var gate = Gate(ctx, tree, v, file.FolderId);
    if (gate is not null) return gate;

    var write = AblageRights.CanWrite(tree, v, file.FolderId);
    string? error = null;

    if (ctx.Request.IsPost)
    {
      if (write == Access.NeedsTwoFactor) return TwoFactor(ctx);
      if (write != Access.Allowed) return NotFound(ctx);
      var who = Actor.Of(ctx);
      switch (ctx.Request.Action)
      {
        case "edit":
          // The target folder defaults to the current one when the posted value is missing or not
          // a number.
          var target = long.TryParse(ctx.Request.F("folder"), out var fid) ? fid : file.FolderId;
          // Moving elsewhere needs write access to the target folder as well as the current one.
          if (target != file.FolderId && AblageRights.CanWrite(tree, v, target) != Access.Allowed)
            { error = ctx.T("ablage.err.noWriteThere"); break; }
          error = await AblageActions.UpdateFileAsync(ctx, store, who, file,
            ctx.Request.F("name"), ctx.Request.F("title"), ctx.Request.F("description"), ctx.Request.F("tags"), target, ct);
          if (error != null) break;
          return PluginResult.Redirect(AblageUrls.File(ctx, file.Id) + "?m=saved");

        case "restoreVersion":
          // A version number that does not parse is reported as an error before any store call.
          if (!long.TryParse(ctx.Request.F("v"), out var version)) { error = ctx.T("ablage.err.noVersion"); break; }
          error = await AblageActions.RestoreVersionAsync(ctx, store, who, file, version, ct);
          if (error != null) break;
          return PluginResult.Redirect(AblageUrls.File(ctx, file.Id) + "?m=versionRestored");

        // Trashing returns the browser to the folder the file was in.
        case "trash":
          await AblageActions.TrashFileAsync(store, who, file, ct);
          return PluginResult.Redirect(AblageUrls.Folder(ctx, file.FolderId) + "?m=trashed");

        case "storePdf":
          // storePdf applies to documents only. For other files the action does nothing and the
          // page is shown again.
          if (!AblageDocs.IsDoc(file)) break;
          var made = await AblageDocs.StorePdfAsync(ctx, store, who, file, ct);
          if (made.Error != null || made.File is null) { error = made.Error; break; }
          // On success the browser goes to the newly stored PDF file, not the source document.
          return PluginResult.Redirect(AblageUrls.File(ctx, made.File.Id) + "?m=pdfStored");
      }
      // Reload so the page shows the file as it is after a failed or partial change. If it cannot
      // be loaded, the old copy is kept.
      file = await store.FileAsync(file.Id, ct) ?? file; // nach einer Änderung neu lesen
    }

    var versions = await store.VersionsOfAsync(file.Id, ct);
    var sb = new StringBuilder();
    sb.Append(Toolbar(ctx, v, ""));
    sb.Append(Crumbs(ctx, tree, v, file.FolderId, linkLast: true));
    sb.Append(Notice(ctx, error));

    // The heading shows the display name. When a title is set, the plain file name is shown
    // beneath it.
    sb.Append("<div class=\"ab-head\"><div><h1><i class=\"ti ").Append(AblageText.Icon(file.Ext)).Append("\" aria-hidden=\"true\"></i> ")
      .Append(AblageText.H(file.Shown)).Append("</h1>");
    if (file.Title.Length > 0) sb.Append("<p class=\"ab-muted\">").Append(AblageText.H(file.Name)).Append("</p>");
    var isDoc = AblageDocs.IsDoc(file);
    sb.Append("</div><div class=\"ab-actions\">");
    // Documents get editing (for writers), a PDF view in a new tab, and for writers a button that
    // stores a PDF copy in the area.
    if (isDoc)
    {
      if (write == Access.Allowed) sb.Append("<a class=\"ab-btn\" href=\"").Append(AblageUrls.Edit(ctx, file.Id)).Append("\"><i class=\"ti ti-pencil\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.editDoc"))).Append("</a>");
      sb.Append("<a class=\"ab-btn ghost\" href=\"").Append(AblageUrls.Pdf(ctx, file.Id)).Append("\" target=\"_blank\" rel=\"noopener\"><i class=\"ti ti-file-type-pdf\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.asPdf"))).Append("</a>");
      if (write == Access.Allowed)
        sb.Append("<form method=\"post\" class=\"ab-inline\">").Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"storePdf\"><button class=\"ab-btn ghost\" type=\"submit\" title=\"").Append(AblageText.H(ctx.T("ablage.pub.storePdfHint"))).Append("\"><i class=\"ti ti-file-export\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.storePdf"))).Append("</button></form>");
    }
    // The download button is the main action for ordinary files; for documents it is drawn as a
    // secondary one.
    sb.Append("<a class=\"ab-btn").Append(isDoc ? " ghost" : "").Append("\" href=\"").Append(AblageUrls.Download(ctx, file.Id, 0, inline: false)).Append("\"><i class=\"ti ti-download\" aria-hidden=\"true\"></i> ")
      .Append(AblageText.H(ctx.T("ablage.pub.download"))).Append("</a>");
    // "Open in new tab" is offered only for extensions that AblageText.Inline allows to be shown
    // in the browser.
    if (AblageText.Inline(file.Ext))
      sb.Append("<a class=\"ab-btn ghost\" href=\"").Append(AblageUrls.Download(ctx, file.Id, 0, inline: true)).Append("\" target=\"_blank\" rel=\"noopener\"><i class=\"ti ti-external-link\" aria-hidden=\"true\"></i> ")
        .Append(AblageText.H(ctx.T("ablage.pub.openNew"))).Append("</a>");
    sb.Append("</div></div>");

    // Preview choice, in order: documents are rendered from their text, PDFs in an iframe, images
    // as img, and anything else gets a "no preview" box.
    sb.Append("<div class=\"ab-file\"><div class=\"ab-preview").Append(isDoc ? " ab-paper" : "").Append("\">");
    if (isDoc)
      sb.Append(AblageMarkdown.Html(await AblageDocs.ReadTextAsync(ctx, store, file, 0, ct) ?? ""));
    else if (file.Ext == ".pdf")
      sb.Append("<iframe src=\"").Append(AblageUrls.Download(ctx, file.Id, 0, inline: true)).Append("\" title=\"").Append(AblageText.H(file.Shown)).Append("\" loading=\"lazy\"></iframe>");
    else if (AblageText.IsImage(file.Ext))
      sb.Append("<img src=\"").Append(AblageUrls.Download(ctx, file.Id, 0, inline: true)).Append("\" alt=\"").Append(AblageText.H(file.Shown)).Append("\">");
    else
      sb.Append("<div class=\"ab-noprev\"><i class=\"ti ").Append(AblageText.Icon(file.Ext)).Append("\" aria-hidden=\"true\"></i><p>")
        .Append(AblageText.H(ctx.T("ablage.pub.noPreview"))).Append("</p></div>");
    sb.Append("</div><aside class=\"ab-meta\"><dl>");

    // Local helper that appends one definition-list row. The label is escaped; the value must
    // already be HTML.
    void Row(string label, string html) => sb.Append("<dt>").Append(AblageText.H(label)).Append("</dt><dd>").Append(html).Append("</dd>");
    Row(ctx.T("ablage.field.size"), AblageText.H(AblageText.Size(ctx, file.Size)));
    Row(ctx.T("ablage.field.version"), AblageText.H(AblageText.I(file.Version)));
    // The name of the person who last changed the file appears only to signed-in visitors or
    // admins.
    Row(ctx.T("ablage.field.changed"), AblageText.H(AblageText.Stamp(ctx, file.Updated)) +
      (file.UpdatedName.Length > 0 && (v.SignedIn || v.Admin) ? "<br><span class=\"ab-muted\">" + AblageText.H(file.UpdatedName) + "</span>" : ""));
    if (file.TagList.Count > 0)
      Row(ctx.T("ablage.field.tags"), string.Concat(file.TagList.Select(t => $"<a class=\"ab-tag\" href=\"{AblageText.H(AblageUrls.Search(ctx, "", t))}\">{AblageText.H(t)}</a> ")));
    sb.Append("</dl>");
    // The description is escaped first and then line breaks become <br>, so no user markup can get
    // through.
    if (file.Description.Length > 0) sb.Append("<p class=\"ab-desc\">").Append(AblageText.H(file.Description).Replace("\n", "<br>")).Append("</p>");
    sb.Append("</aside></div>");

    // The version table is shown when there is history to see (more than one version) or when the
    // viewer may write.
    if (versions.Count > 1 || write == Access.Allowed)
    {
      sb.Append("<h2>").Append(AblageText.H(ctx.T("ablage.pub.versions"))).Append("</h2><div class=\"ab-table-wrap\"><table class=\"ab-table\"><thead><tr>")
        .Append("<th>").Append(AblageText.H(ctx.T("ablage.field.version"))).Append("</th><th>").Append(AblageText.H(ctx.T("ablage.field.date"))).Append("</th>")
        .Append("<th>").Append(AblageText.H(ctx.T("ablage.field.by"))).Append("</th><th class=\"r\">").Append(AblageText.H(ctx.T("ablage.field.size"))).Append("</th><th></th></tr></thead><tbody>");
      foreach (var ver in versions)
      {
        // The current version is marked, and an optional version note appears beneath its number.
        sb.Append("<tr><td>v").Append(AblageText.I(ver.Version))
          .Append(ver.Version == file.Version ? " <span class=\"ab-tag\">" + AblageText.H(ctx.T("ablage.pub.current")) + "</span>" : "")
          .Append(ver.Note.Length > 0 ? "<br><small class=\"ab-muted\">" + AblageText.H(ver.Note) + "</small>" : "").Append("</td>")
          .Append("<td>").Append(AblageText.H(AblageText.Stamp(ctx, ver.Created))).Append("</td>")
          .Append("<td>").Append(v.SignedIn || v.Admin ? AblageText.H(ver.CreatedName) : "").Append("</td>")
          .Append("<td class=\"r\">").Append(AblageText.H(AblageText.Size(ctx, ver.Size))).Append("</td><td class=\"ab-row-actions\">")
          .Append("<a href=\"").Append(AblageUrls.Download(ctx, file.Id, ver.Version)).Append("\" title=\"").Append(AblageText.H(ctx.T("ablage.pub.download"))).Append("\"><i class=\"ti ti-download\" aria-label=\"").Append(AblageText.H(ctx.T("ablage.pub.download"))).Append("\"></i></a>");
        // Restore is offered for every version except the current one, and only to writers.
        if (write == Access.Allowed && ver.Version != file.Version)
          sb.Append("<form method=\"post\" class=\"ab-inline\">").Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"restoreVersion\">")
            .Append("<input type=\"hidden\" name=\"v\" value=\"").Append(AblageText.I(ver.Version)).Append("\">")
            .Append("<button class=\"ab-link\" type=\"submit\" data-confirm=\"").Append(AblageText.H(ctx.T("ablage.pub.restoreVersionConfirm", ver.Version)))
            .Append("\">").Append(AblageText.H(ctx.T("ablage.pub.restoreVersion"))).Append("</button></form>");
        sb.Append("</td></tr>");
      }
      sb.Append("</tbody></table></div>");
    }

    if (write == Access.Allowed)
    {
      sb.Append("<div class=\"ab-tools\">");
      // Uploading a new version needs a signed-in member because the upload route requires one.
      // "file_id" tells UploadAsync to add a version instead of a new file, and no "multiple"
      // attribute is set.
      if (v.SignedIn)
        sb.Append("<form class=\"ab-box\" method=\"post\" action=\"").Append(AblageUrls.Upload(ctx)).Append("\" enctype=\"multipart/form-data\">")
          .Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"file_id\" value=\"").Append(AblageText.I(file.Id)).Append("\">")
          .Append("<h2><i class=\"ti ti-upload\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.newVersion"))).Append("</h2>")
          .Append("<input type=\"file\" name=\"file\" required accept=\"").Append(AblageText.H(AblageText.Accept)).Append("\">")
          .Append(Field(ctx.T("ablage.field.note"), "<input type=\"text\" name=\"note\" maxlength=\"200\">"))
          .Append("<button class=\"ab-btn\" type=\"submit\">").Append(AblageText.H(ctx.T("ablage.pub.uploadVersion"))).Append("</button></form>");

      // The move-to list holds only folders the viewer may write, each paired with its depth in
      // the tree.
      var dirs = tree.Flat().Where(x => AblageRights.CanWrite(tree, v, x.Folder.Id) == Access.Allowed).ToList();
      // The edit box starts open after a failed edit, so the error and the form are visible
      // together.
      sb.Append("<details class=\"ab-box\"").Append(error != null ? " open" : "").Append("><summary><i class=\"ti ti-pencil\" aria-hidden=\"true\"></i> ")
        .Append(AblageText.H(ctx.T("ablage.pub.editFile"))).Append("</summary>")
        .Append("<form method=\"post\">").Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"edit\">")
        .Append(Field(ctx.T("ablage.field.fileName"), "<input type=\"text\" name=\"name\" required maxlength=\"120\" value=\"" + AblageText.H(file.Name) + "\">"))
        .Append(Field(ctx.T("ablage.field.title"), "<input type=\"text\" name=\"title\" maxlength=\"200\" value=\"" + AblageText.H(file.Title) + "\">"))
        .Append(Field(ctx.T("ablage.field.tags"), $"<input type=\"text\" name=\"tags\" maxlength=\"400\" value=\"{AblageText.H(file.Tags)}\" placeholder=\"{AblageText.H(ctx.T("ablage.field.tagsHint"))}\">"))
        .Append(Field(ctx.T("ablage.field.description"), "<textarea name=\"description\" rows=\"3\" maxlength=\"2000\">" + AblageText.H(file.Description) + "</textarea>"));
      var options = new StringBuilder();
      // Depth sets the indentation with non-breaking spaces, three per level. Example: depth 2
      // puts six before the name. The current folder is preselected.
      foreach (var (d, depth) in dirs)
        options.Append("<option value=\"").Append(AblageText.I(d.Id)).Append('"').Append(d.Id == file.FolderId ? " selected" : "")
          .Append('>').Append(new string('\u00A0', depth * 3)).Append(AblageText.H(d.Name)).Append("</option>");
      sb.Append(Field(ctx.T("ablage.field.folder"), "<select name=\"folder\">" + options + "</select>"))
        .Append("<div class=\"ab-actions\"><button class=\"ab-btn\" type=\"submit\">").Append(AblageText.H(ctx.T("ablage.pub.save"))).Append("</button></div></form>")
        .Append("<form method=\"post\" class=\"ab-inline\">").Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"trash\">")
        .Append("<button class=\"ab-btn danger\" type=\"submit\" data-confirm=\"").Append(AblageText.H(ctx.T("ablage.pub.trashFileConfirm", file.Name)))
        .Append("\"><i class=\"ti ti-trash\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.trashFile"))).Append("</button></form></details>");

      // Writers also see up to 20 logged actions for this file.
      var log = await store.ActivityAsync("file", file.Id, 20, ct);
      if (log.Count > 0)
      {
        sb.Append("<details class=\"ab-box\"><summary><i class=\"ti ti-history\" aria-hidden=\"true\"></i> ")
          .Append(AblageText.H(ctx.T("ablage.pub.history"))).Append("</summary><ul class=\"ab-history\">");
        foreach (var a in log)
          sb.Append("<li><span class=\"ab-muted\">").Append(AblageText.H(AblageText.Stamp(ctx, a.At))).Append("</span> ")
            .Append(AblageText.H(a.ByName)).Append(" – ").Append(AblageText.H(ActionText(ctx, a))).Append("</li>");
        sb.Append("</ul></details>");
      }
      sb.Append("</div>");
    }

    return Page(ctx, file.Shown, sb.ToString());
  }

  /// <summary>Übersetzt eine gespeicherte Aktion; ein Detail steht in Klammern dahinter.</summary>
  public static string ActionText(IPluginContext ctx, Activity a)
  {
    // Looks up "ablage.log." plus the stored action name. This relies on T returning the key
    // itself when no translation exists, in which case the raw action name is shown.
    var key = "ablage.log." + a.Action;
    var text = ctx.T(key);
    if (text == key) text = a.Action;
    // A non-empty detail is appended in brackets. Example: action "renamed" with detail "a.txt"
    // gives "<translation> (a.txt)".
    return a.Detail.Length > 0 ? text + " (" + a.Detail + ")" : text;
  }

  /// <summary>Ein Markdown-Dokument im Browser bearbeiten.</summary>
  public static async Task<PluginResult> EditAsync(IPluginContext ctx, CancellationToken ct)
  {
    // Editing requires a non-trashed document, read access and then write access. Each failed
    // check returns 404 or a redirect.
    var store = new AblageStore(ctx.Data);
    var v = await AblageActions.ViewerAsync(ctx, ct);
    var file = await store.FileAsync(Id(ctx), ct);
    if (file is null || file.IsTrashed || !AblageDocs.IsDoc(file)) return NotFound(ctx);
    var tree = await store.TreeAsync(ct);
    var gate = Gate(ctx, tree, v, file.FolderId);
    if (gate is not null) return gate;
    var write = AblageRights.CanWrite(tree, v, file.FolderId);
    if (write == Access.NeedsTwoFactor) return TwoFactor(ctx);
    if (write != Access.Allowed) return NotFound(ctx);

    string text;
    var note = "";
    // baseVersion is the version the editor's text started from. It goes into the form so a save
    // can be checked against newer changes.
    var baseVersion = file.Version;
    string? error = null;
    var asked = false;
    if (ctx.Request.IsPost)
    {
      // On POST the submitted text and note are used; the note is cut to 200 characters. A base
      // value that does not parse becomes 0.
      text = AblageDocs.Normalize(ctx.Request.F("text"));
      note = AblageText.Line(ctx.Request.F("note"), 200);
      baseVersion = long.TryParse(ctx.Request.F("base"), out var b) ? b : 0;

      // AblageEditor.Live may answer the request itself. If it returns a result, that is sent
      // instead of the page.
      var live = AblageEditor.Live(ctx, text);
      if (live is not null) return live;

      if (ctx.Request.Action == "save")
      {
        // Saving hands the text and base version to SaveAsync, which reports either an error or
        // whether anything changed.
        var saved = await AblageDocs.SaveAsync(ctx, store, Actor.Of(ctx), file, text, baseVersion, note, ct);
        if (saved.Error == null)
          return PluginResult.Redirect(AblageUrls.File(ctx, file.Id) + (saved.Changed ? "?m=docSaved" : "?m=docUnchanged"));
        error = saved.Error;
        // After a failed save, the form is given the file's current version as its base, so the
        // next attempt is measured against what is stored now.
        baseVersion = file.Version;
      }
      else asked = true;
    }
    else
    {
      // On GET the editor starts from the current stored text, or empty if none can be read.
      text = await AblageDocs.ReadTextAsync(ctx, store, file, 0, ct) ?? "";
    }

    var sb = new StringBuilder();
    sb.Append(Toolbar(ctx, v, ""));
    sb.Append(Crumbs(ctx, tree, v, file.FolderId, linkLast: true));
    sb.Append(Notice(ctx, error));
    sb.Append("<div class=\"ab-head\"><div><h1><i class=\"ti ti-file-pencil\" aria-hidden=\"true\"></i> ")
      .Append(AblageText.H(AblagePrint.StripExt(file.Shown))).Append("</h1></div></div>");

    // The editor receives text, note, base version, a line stating the current version and change
    // time, the file URL, and whether this render follows a POST.
    sb.Append(AblageEditor.Render(ctx, new AblageEditor.Model(text, note, baseVersion,
      ctx.T("ablage.ed.state", AblageText.I(file.Version), AblageText.Stamp(ctx, file.Updated)),
      AblageUrls.File(ctx, file.Id), ctx.Request.IsPost, asked), backOffice: false));

    return Page(ctx, ctx.T("ablage.pub.editTitle", AblagePrint.StripExt(file.Shown)), sb.ToString());
  }

  /// <summary>Dasselbe Dokument als PDF.</summary>
  public static async Task<PluginResult> PdfAsync(IPluginContext ctx, CancellationToken ct)
  {
    // PDF of a document for readers; ordinary files get 404.
    var store = new AblageStore(ctx.Data);
    var v = await AblageActions.ViewerAsync(ctx, ct);
    var file = await store.FileAsync(Id(ctx), ct);
    if (file is null || file.IsTrashed || !AblageDocs.IsDoc(file)) return PluginResult.NotFound();
    var tree = await store.TreeAsync(ct);
    var gate = Gate(ctx, tree, v, file.FolderId);
    // Gate redirects (sign-in, two-factor) pass through. Its HTML 404 page is replaced with a bare
    // NotFound, as befits a file address.
    if (gate is not null) return gate.Kind == PluginResult.ResultKind.Redirect ? gate : PluginResult.NotFound();

    return await PdfOfAsync(ctx, store, file, ct);
  }

  /// <summary>Ohne Rechteprüfung – die bekommen die aufrufenden Seiten schon mit.</summary>
  public static async Task<PluginResult> PdfOfAsync(IPluginContext ctx, AblageStore store, FileItem file, CancellationToken ct)
  {
    var text = await AblageDocs.ReadTextAsync(ctx, store, file, 0, ct);
    // A document whose text cannot be read gives 404.
    if (text is null) return PluginResult.NotFound();
    // The PDF is built from the text and sent under the file's display name.
    return AblagePrint.Result(await AblagePrint.DocumentAsync(ctx, file, text, ct), file.Shown);
  }

  /// <summary>Herunterladen einer Datei – oder einer alten Fassung: <c>/datei/{id}/download?v=2</c>.</summary>
  public static async Task<PluginResult> DownloadAsync(IPluginContext ctx, CancellationToken ct)
  {
    // Delivers a file or an older version to readers, with the same gate handling as PdfAsync.
    var store = new AblageStore(ctx.Data);
    var v = await AblageActions.ViewerAsync(ctx, ct);
    var file = await store.FileAsync(Id(ctx), ct);
    if (file is null) return PluginResult.NotFound();
    var tree = await store.TreeAsync(ct);
    if (file.IsTrashed) return PluginResult.NotFound();

    var gate = Gate(ctx, tree, v, file.FolderId);
    if (gate is not null) return gate.Kind == PluginResult.ResultKind.Redirect ? gate : PluginResult.NotFound();

    // A missing or unparsable "v" leaves ver at 0, which ServeAsync treats as the current version.
    long.TryParse(ctx.Request.Q("v"), out var ver);
    // inline=1 asks for the file to be shown in the browser rather than saved.
    return await ServeAsync(ctx, store, file, ver, ctx.Request.Q("inline") == "1", ct);
  }

  /// <summary>Liefert die Datei (oder eine frühere Fassung).</summary>
  public static async Task<PluginResult> ServeAsync(IPluginContext ctx, AblageStore store, FileItem file, long version, bool inline, CancellationToken ct)
  {
    // Version 0 or below means the file's current version.
    var ver = await store.VersionAsync(file.Id, version > 0 ? version : file.Version, ct);
    // The stored name must pass ctx.Files.IsValidName before any open is attempted. A missing
    // version or store entry gives 404.
    if (ver is null || !ctx.Files.IsValidName(ver.Store)) return PluginResult.NotFound();
    var stream = await ctx.Files.OpenAsync(ver.Store, ct);
    if (stream is null) return PluginResult.NotFound();

    // Nur echte Herunterlader zählen; im Browser angezeigt wird nicht gezählt.
    var show = inline && AblageText.Inline(ver.Ext);
    // Only real downloads raise the "downloads" counter by 1.
    // The opened stream is disposed if the count fails, as it is not handed to the response then.
    if (!show)
      try { await store.Files.IncrementAsync(file.Id, "downloads", 1, ct: ct); }
      catch { await stream.DisposeAsync(); throw; }

    // Der Name bekommt die Endung dieser Fassung.
    var name = AblageText.WithExt(file.Name, ver.Ext);
    // Older versions get the version number in the name. Example: "Bericht.pdf" at current version
    // 5, with version 2 requested, passes "Bericht (v2)" and version 2's extension to WithExt.
    if (ver.Version != file.Version) name = AblageText.WithExt(Path.GetFileNameWithoutExtension(file.Name) + " (v" + AblageText.I(ver.Version) + ")", ver.Ext);

    // Bilddateien (SVG!) können Skript enthalten – darum für sie eine strenge CSP.
    var csp = AblageText.IsImage(ver.Ext) ? "default-src 'none'; img-src 'self'; style-src 'unsafe-inline'; frame-ancestors 'self'; sandbox" : "frame-ancestors 'self'";

    // Every response is also marked nosniff, private and not storable, and noindex.
    return PluginResult.FromStream(stream, AblageText.TypeOf(ver.Ext))
      .WithHeader("Content-Disposition", AblageText.Disposition(show, name))
      .WithHeader("X-Content-Type-Options", "nosniff")
      .WithHeader("Cache-Control", "private, no-store")
      .WithHeader("X-Robots-Tag", "noindex")
      .WithHeader("Content-Security-Policy", csp);
  }

  /// <summary>Suche. Ohne Begriff werden die Schlagworte angeboten.</summary>
  public static async Task<PluginResult> SearchAsync(IPluginContext ctx, CancellationToken ct)
  {
    // Search over readable folders. With no term it shows the tag list instead of results.
    var store = new AblageStore(ctx.Data);
    var v = await AblageActions.ViewerAsync(ctx, ct);
    var tree = await store.TreeAsync(ct);
    // The term is cut to 100 characters and the tag to 40.
    var q = AblageText.Line(ctx.Request.Q("q"), 100);
    var tag = AblageText.Line(ctx.Request.Q("tag"), 40);
    var readable = Readable(tree, v);

    IReadOnlyList<FileItem> hits;
    // A tag takes priority over a search term. Example: ?q=plan&tag=haus runs only the tag search
    // for "haus".
    if (tag.Length > 0) hits = await store.TaggedAsync(tag, readable, ct);
    else hits = await store.SearchAsync(q, readable, max: 100, ct: ct);

    var sb = new StringBuilder();
    sb.Append(Toolbar(ctx, v, q));
    sb.Append("<nav class=\"ab-crumbs\"><a href=\"").Append(AblageUrls.Base(ctx)).Append("\">").Append(AblageText.H(AblageSettings.AreaTitle(ctx))).Append("</a></nav>");
    // The heading names the tag, the term, or plain "search", in that order of priority.
    sb.Append("<h1>").Append(AblageText.H(tag.Length > 0 ? ctx.T("ablage.pub.taggedTitle", tag) : q.Length > 0 ? ctx.T("ablage.pub.searchTitle", q) : ctx.T("ablage.pub.search"))).Append("</h1>");

    // With neither term nor tag, the page lists the tags used in readable folders, each with its
    // file count.
    if (q.Length == 0 && tag.Length == 0)
    {
      var tags = await store.TagsAsync(readable, ct);
      if (tags.Count > 0)
        sb.Append("<p>").Append(string.Concat(tags.Select(t => $"<a class=\"ab-tag\" href=\"{AblageText.H(AblageUrls.Search(ctx, "", t.Tag))}\">{AblageText.H(t.Tag)} <small>{AblageText.I(t.Count)}</small></a> "))).Append("</p>");
    }
    else if (hits.Count == 0)
      sb.Append("<div class=\"ab-empty\"><p>").Append(AblageText.H(ctx.T("ablage.pub.noHits"))).Append("</p></div>");
    else
      sb.Append("<p class=\"ab-muted\">").Append(AblageText.H(Count(ctx, "ablage.count.hit.", hits.Count))).Append("</p>")
        .Append(FileTable(ctx, tree, hits, showFolder: true));

    return Page(ctx, ctx.T("ablage.pub.search"), sb.ToString());
  }

  /// <summary>Papierkorb: wer hier etwas findet und schreiben darf, holt es rein.</summary>
  public static async Task<PluginResult> TrashAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new AblageStore(ctx.Data);
    var v = await AblageActions.ViewerAsync(ctx, ct);
    if (!v.SignedIn && !v.Admin) return SignIn(ctx);
    var tree = await store.TreeAsync(ct);
    string? error = null;

    // A POST without a numeric "id" is ignored, and the page simply renders.
    if (ctx.Request.IsPost && long.TryParse(ctx.Request.F("id"), out var id))
    {
      var who = Actor.Of(ctx);
      // A trashed root folder can be restored only by an admin. Any other trashed folder needs
      // write access to its parent, checked with CanWriteIgnoringTrash.
      if (ctx.Request.Action == "restoreFolder" && tree.Get(id) is { IsTrashed: true } folder &&
          ((folder.ParentId == 0 && v.Admin) || (folder.ParentId != 0 && AblageRights.CanWriteIgnoringTrash(tree, v, folder.ParentId) == Access.Allowed)))
      {
        error = await AblageActions.RestoreFolderAsync(ctx, store, who, folder, ct);
        // After restoring, the browser opens the restored folder.
        if (error == null) return PluginResult.Redirect(AblageUrls.Folder(ctx, folder.Id) + "?m=restored");
      }
      else if (ctx.Request.Action == "restoreFile" && await store.FileAsync(id, ct) is { IsTrashed: true } file &&
               AblageRights.CanWriteIgnoringTrash(tree, v, file.FolderId) == Access.Allowed)
      {
        error = await AblageActions.RestoreFileAsync(ctx, store, who, file, ct);
        if (error == null) return PluginResult.Redirect(AblageUrls.File(ctx, file.Id) + "?m=restored");
      }
      else return NotFound(ctx);
      // Reload after a failed restore so the list reflects the current state.
      tree = await store.TreeAsync(ct);
    }

    // Uses the same rule as the restore check, so every listed folder can be restored by this
    // viewer. Newest deletions come first.
    var folders = tree.All.Where(f => f.IsTrashed && (f.ParentId == 0 ? v.Admin : AblageRights.CanWriteIgnoringTrash(tree, v, f.ParentId) == Access.Allowed))
                          .OrderByDescending(f => f.Deleted).ToList();
    // Trashed files are shown only where the viewer could restore them.
    var files = (await store.TrashedFilesAsync(ct)).Where(f => AblageRights.CanWriteIgnoringTrash(tree, v, f.FolderId) == Access.Allowed).ToList();

    var sb = new StringBuilder();
    sb.Append(Toolbar(ctx, v, ""));
    sb.Append("<nav class=\"ab-crumbs\"><a href=\"").Append(AblageUrls.Base(ctx)).Append("\">").Append(AblageText.H(AblageSettings.AreaTitle(ctx))).Append("</a></nav>");
    sb.Append("<h1><i class=\"ti ti-trash\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.trash"))).Append("</h1>").Append(Notice(ctx, error));
    // The hint includes the number of days from AblageSettings.Days.
    sb.Append("<p class=\"ab-muted\">").Append(AblageText.H(ctx.T("ablage.pub.trashHint", AblageSettings.Days(ctx)))).Append("</p>");

    // With nothing to show, the page ends with an empty-trash note and no table.
    if (folders.Count == 0 && files.Count == 0)
      return Page(ctx, ctx.T("ablage.pub.trash"), sb.Append("<div class=\"ab-empty\"><p>").Append(AblageText.H(ctx.T("ablage.pub.trashEmpty"))).Append("</p></div>").ToString());

    sb.Append("<div class=\"ab-table-wrap\"><table class=\"ab-table\"><thead><tr><th>").Append(AblageText.H(ctx.T("ablage.field.name")))
      .Append("</th><th>").Append(AblageText.H(ctx.T("ablage.field.folder"))).Append("</th><th>").Append(AblageText.H(ctx.T("ablage.pub.trashedBy")))
      .Append("</th><th></th></tr></thead><tbody>");
    foreach (var f in folders)
      sb.Append("<tr><td><i class=\"ti ti-folder\" aria-hidden=\"true\"></i> ").Append(AblageText.H(f.Name)).Append("</td>")
        .Append("<td>").Append(AblageText.H(f.ParentId == 0 ? "/" : tree.PathText(f.ParentId))).Append("</td>")
        .Append("<td>").Append(AblageText.H(AblageText.Stamp(ctx, f.Deleted))).Append("<br><small class=\"ab-muted\">").Append(AblageText.H(f.DeletedName)).Append("</small></td>")
        .Append("<td class=\"ab-row-actions\">").Append(RestoreButton(ctx, "restoreFolder", f.Id)).Append("</td></tr>");
    foreach (var f in files)
      sb.Append("<tr><td><i class=\"ti ").Append(AblageText.Icon(f.Ext)).Append("\" aria-hidden=\"true\"></i> ").Append(AblageText.H(f.Shown)).Append("</td>")
        .Append("<td>").Append(AblageText.H(tree.PathText(f.FolderId))).Append("</td>")
        .Append("<td>").Append(AblageText.H(AblageText.Stamp(ctx, f.Deleted))).Append("<br><small class=\"ab-muted\">").Append(AblageText.H(f.DeletedName)).Append("</small></td>")
        .Append("<td class=\"ab-row-actions\">").Append(RestoreButton(ctx, "restoreFile", f.Id)).Append("</td></tr>");
    sb.Append("</tbody></table></div>");
    return Page(ctx, ctx.T("ablage.pub.trash"), sb.ToString());
  }

  /// <summary>
  /// One-button form that posts the restore action and the item id back to the trash page.
  /// </summary>
  private static string RestoreButton(IPluginContext ctx, string action, long id) =>
    $"<form method=\"post\" class=\"ab-inline\">{ctx.Antiforgery}<input type=\"hidden\" name=\"action\" value=\"{action}\">" +
    $"<input type=\"hidden\" name=\"id\" value=\"{AblageText.I(id)}\">" +
    $"<button class=\"ab-btn ghost sm\" type=\"submit\"><i class=\"ti ti-arrow-back-up\" aria-hidden=\"true\"></i> {AblageText.H(ctx.T("ablage.pub.restore"))}</button></form>";

  /// <summary>Hochladen einer oder mehrerer Dateien. Im Ordner kommen sie als neue Datei, am Ende einer Anfrage
  /// zeigt die Seite an, was durchging und was aus welchem Grund nicht.</summary>
  public static async Task<PluginResult> UploadAsync(IPluginContext ctx, CancellationToken ct)
  {
    // Takes one or more uploaded files, either as new files in a folder or as one new version of
    // an existing file.
    var store = new AblageStore(ctx.Data);
    var v = await AblageActions.ViewerAsync(ctx, ct);
    var tree = await store.TreeAsync(ct);

    // Entweder "file_id" (neue Version an eine Datei) oder "folder" (neue Datei im Ordner).
    FileItem? into = null;
    long folderId;
    // A positive "file_id" selects version mode. The file must exist and not be trashed, and its
    // folder becomes the target.
    if (long.TryParse(ctx.Request.F("file_id"), out var fid) && fid > 0)
    {
      into = await store.FileAsync(fid, ct);
      if (into is null || into.IsTrashed) return NotFound(ctx);
      folderId = into.FolderId;
    }
    else if (!long.TryParse(ctx.Request.F("folder"), out folderId)) return NotFound(ctx);

    // Writing to the target folder is required in both modes.
    var access = AblageRights.CanWrite(tree, v, folderId);
    if (access == Access.NeedsTwoFactor) return TwoFactor(ctx);
    if (access != Access.Allowed) return NotFound(ctx);

    // Only non-empty parts from the "file" field count. At most 50 are taken for a folder and 1
    // for a new version; extra parts are ignored.
    var uploads = ctx.Request.Files.Where(f => f.Field == "file" && f.Length > 0)
      .Take(into is null ? 50 : 1).ToList();
    var back = into is null ? AblageUrls.Folder(ctx, folderId) : AblageUrls.File(ctx, into.Id);
    // With nothing usable, the browser goes back with the "nothing" message.
    if (uploads.Count == 0) return PluginResult.Redirect(back + "?m=nothing");

    var who = Actor.Of(ctx);
    var ok = 0;
    var asVersion = 0;
    var problems = new List<(string File, string Reason)>();
    var max = AblageSettings.MaxBytes(ctx);
    // Each file is handled on its own: one failure is recorded and does not stop the others.
    foreach (var up in uploads)
    {
      // Files over the size limit are refused before their stream is opened, with the limit shown
      // in the reason.
      if (up.Length > max) { problems.Add((up.FileName, ctx.T("ablage.err.tooLarge", AblageText.Size(ctx, max)))); continue; }
      // `await using` disposes each stream at the end of its loop pass.
      await using var stream = up.OpenRead();
      var result = await AblageActions.UploadAsync(ctx, store, who, folderId, up.FileName, stream, into,
        AblageText.Line(ctx.Request.F("note"), 200), max, ct);
      // A folder upload becomes a new version (NewVersion) when the folder already holds a file of
      // that name. These are counted apart, so the message can report them.
      if (result.Error == null) { ok++; if (result.NewVersion) asVersion++; }
      else problems.Add((up.FileName, result.Error));
    }

    // When all files went through, the browser is redirected. Example: three files, one stored as
    // a version, gives "?m=uploaded&n=3&v=1". Version mode gives "versionUploaded".
    if (problems.Count == 0)
      return PluginResult.Redirect(back + "?m=" + (into is null
        ? "uploaded&n=" + AblageText.I(ok) + (asVersion > 0 ? "&v=" + AblageText.I(asVersion) : "")
        : "versionUploaded"));

    // Was durchging, bleibt – die übrigen werden mit einem Grund gezeigt.
    var sb = new StringBuilder();
    // Otherwise a result page lists what succeeded and, for each refused file, its cleaned name
    // and the reason.
    sb.Append("<h1>").Append(AblageText.H(ctx.T("ablage.pub.uploadResult"))).Append("</h1>");
    if (ok > 0) sb.Append("<p class=\"ab-notice ok\">").Append(AblageText.H(Count(ctx, "ablage.count.uploaded.", ok))).Append("</p>");
    sb.Append("<div class=\"ab-notice err\"><p>").Append(AblageText.H(ctx.T("ablage.pub.uploadRefused"))).Append("</p><ul>");
    foreach (var (name, reason) in problems)
      sb.Append("<li><strong>").Append(AblageText.H(AblageText.CleanName(name))).Append("</strong>: ").Append(AblageText.H(reason)).Append("</li>");
    sb.Append("</ul></div><p><a class=\"ab-btn\" href=\"").Append(AblageText.H(back)).Append("\">").Append(AblageText.H(ctx.T("ablage.pub.back"))).Append("</a></p>");
    // Status 422 when every file was refused; 200 when at least one was stored.
    return Page(ctx, ctx.T("ablage.pub.uploadResult"), sb.ToString()).WithStatus(problems.Count == uploads.Count ? 422 : 200);
  }

  /// <summary>Die Dateiliste.</summary>
  public static string FileTable(IPluginContext ctx, FolderTree tree, IReadOnlyList<FileItem> files, bool showFolder, long trashFrom = 0)
  {
    var sb = new StringBuilder("<div class=\"ab-table-wrap\"><table class=\"ab-table\"><thead><tr><th>").Append(AblageText.H(ctx.T("ablage.field.name"))).Append("</th>");
    if (showFolder) sb.Append("<th>").Append(AblageText.H(ctx.T("ablage.field.folder"))).Append("</th>");
    sb.Append("<th class=\"r\">").Append(AblageText.H(ctx.T("ablage.field.size"))).Append("</th><th>").Append(AblageText.H(ctx.T("ablage.field.changed")))
      .Append("</th><th></th></tr></thead><tbody>");
    foreach (var f in files)
    {
      sb.Append("<tr><td><a class=\"ab-name\" href=\"").Append(AblageUrls.File(ctx, f.Id)).Append("\"><i class=\"ti ").Append(AblageText.Icon(f.Ext))
        .Append("\" aria-hidden=\"true\"></i> ").Append(AblageText.H(f.Shown)).Append("</a>");
      if (f.Title.Length > 0) sb.Append("<br><small class=\"ab-muted\">").Append(AblageText.H(f.Name)).Append("</small>");
      // Each tag links to the tag search.
      if (f.TagList.Count > 0) sb.Append("<br>").Append(string.Concat(f.TagList.Select(t => $"<a class=\"ab-tag\" href=\"{AblageText.H(AblageUrls.Search(ctx, "", t))}\">{AblageText.H(t)}</a> ")));
      sb.Append("</td>");
      // The folder column shows an empty name when the folder is not in the tree.
      if (showFolder) sb.Append("<td><a href=\"").Append(AblageUrls.Folder(ctx, f.FolderId)).Append("\">").Append(AblageText.H(tree.Get(f.FolderId)?.Name ?? "")).Append("</a></td>");
      sb.Append("<td class=\"r\">").Append(AblageText.H(AblageText.Size(ctx, f.Size))).Append("</td>")
        .Append("<td>").Append(AblageText.H(AblageText.Day(ctx, f.Updated))).Append("</td>")
        .Append("<td class=\"ab-row-actions\"><a href=\"").Append(AblageUrls.Download(ctx, f.Id)).Append("\" title=\"").Append(AblageText.H(ctx.T("ablage.pub.download"))).Append("\"><i class=\"ti ti-download\" aria-label=\"").Append(AblageText.H(ctx.T("ablage.pub.download"))).Append("\"></i></a>");
      // The trash form has no action attribute, so it posts to the current page. Only the folder
      // page sets trashFrom, and its trashFile handler checks that the file belongs to that
      // folder.
      if (trashFrom > 0) sb.Append("<form method=\"post\" class=\"ab-inline\">").Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"trashFile\"><input type=\"hidden\" name=\"id\" value=\"")
        .Append(AblageText.I(f.Id)).Append("\"><button class=\"ab-link\" type=\"submit\" title=\"").Append(AblageText.H(ctx.T("ablage.pub.trashFile")))
        .Append("\" data-confirm=\"").Append(AblageText.H(ctx.T("ablage.pub.trashFileConfirm", f.Name)))
        .Append("\"><i class=\"ti ti-trash\" aria-label=\"").Append(AblageText.H(ctx.T("ablage.pub.trashFile"))).Append("\"></i></button></form>");
      sb.Append("</td></tr>");
    }
    return sb.Append("</tbody></table></div>").ToString();
  }

  /// <summary>
  /// Search bar plus an indicator of who is viewing. The current term is written back into the
  /// search field.
  /// </summary>
  private static string Toolbar(IPluginContext ctx, Viewer v, string q)
  {
    // The search form sends GET requests to the /suche address under the area base.
    var sb = new StringBuilder("<div class=\"ab-toolbar\"><form class=\"ab-search\" method=\"get\" action=\"").Append(AblageUrls.Base(ctx)).Append("/suche\" role=\"search\">")
      .Append("<input type=\"search\" name=\"q\" value=\"").Append(AblageText.H(q)).Append("\" placeholder=\"").Append(AblageText.H(ctx.T("ablage.pub.searchPlaceholder")))
      .Append("\" aria-label=\"").Append(AblageText.H(ctx.T("ablage.pub.search"))).Append("\"><button class=\"ab-btn\" type=\"submit\"><i class=\"ti ti-search\" aria-hidden=\"true\"></i><span class=\"ab-sr\">")
      .Append(AblageText.H(ctx.T("ablage.pub.search"))).Append("</span></button></form>");
    // Signed-in members see their name. Admins who are not signed in as members see an admin
    // badge; anonymous visitors see neither.
    if (v.SignedIn) sb.Append("<span class=\"ab-me\"><i class=\"ti ti-user\" aria-hidden=\"true\"></i> ").Append(AblageText.H(v.Name)).Append("</span>");
    else if (v.Admin) sb.Append("<span class=\"ab-me\"><i class=\"ti ti-shield\" aria-hidden=\"true\"></i> ").Append(AblageText.H(ctx.T("ablage.pub.asAdmin"))).Append("</span>");
    return sb.Append("</div>").ToString();
  }

  /// <summary>
  /// Breadcrumb from the area title down to the folder. Path entries the viewer may not see are
  /// left out.
  /// </summary>
  private static string Crumbs(IPluginContext ctx, FolderTree tree, Viewer v, long folderId, bool linkLast = false)
  {
    var sb = new StringBuilder("<nav class=\"ab-crumbs\" aria-label=\"").Append(AblageText.H(ctx.T("ablage.pub.path"))).Append("\"><a href=\"").Append(AblageUrls.Base(ctx)).Append("\">").Append(AblageText.H(AblageSettings.AreaTitle(ctx))).Append("</a>");
    var path = tree.Path(folderId).Where(f => AblageRights.CanRead(tree, v, f.Id) != Access.Hidden).ToList();
    for (var i = 0; i < path.Count; i++)
    {
      sb.Append("<span aria-hidden=\"true\">/</span>");
      // Every entry except the last is a link. linkLast also links the last one, which file and
      // editor pages use because the folder is not the current page there.
      if (i < path.Count - 1 || linkLast) sb.Append("<a href=\"").Append(AblageUrls.Folder(ctx, path[i].Id)).Append("\">").Append(AblageText.H(path[i].Name)).Append("</a>");
      else sb.Append("<span>").Append(AblageText.H(path[i].Name)).Append("</span>");
    }
    return sb.Append("</nav>").ToString();
  }

  private static string Notice(IPluginContext ctx, string? error)
  {
    // An explicit error wins over any message from the query string.
    if (error != null) return "<div class=\"ab-notice err\" role=\"alert\">" + AblageText.H(error) + "</div>";
    var m = ctx.Request.Q("m");
    // Only known message codes are shown, so an arbitrary "m" value never reaches the
    // translations.
    if (!Messages.Contains(m)) return "";
    // For "uploaded", a numeric "n" produces a counted message. Otherwise the code's own
    // translation is used.
    var text = m == "uploaded" && long.TryParse(ctx.Request.Q("n"), out var n) ? Count(ctx, "ablage.count.uploaded.", n) : ctx.T("ablage.msg." + m);
    // A positive "v" adds how many of the uploads became new versions.
    if (m == "uploaded" && long.TryParse(ctx.Request.Q("v"), out var nv) && nv > 0) text += " " + Count(ctx, "ablage.count.asVersion.", nv);
    // "nothing" and "docUnchanged" are shown neutrally; every other message is styled as success.
    return $"<div class=\"ab-notice {(m == "nothing" || m == "docUnchanged" ? "" : "ok")}\" role=\"status\">{AblageText.H(text)}</div>";
  }

  /// <summary>
  /// Message codes that the redirects in this class produce and that Notice will display.
  /// </summary>
  private static readonly HashSet<string> Messages = new() { "uploaded", "versionUploaded", "versionRestored", "folderCreated", "saved", "trashed", "restored", "nothing", "docCreated", "docSaved", "docUnchanged", "pdfStored" };

  /// <summary>
  /// Wraps every page the same way: the styles, an .ablage container with the dialog button labels
  /// that the confirmation script reads, the script itself, and a noindex header.
  /// </summary>
  public static PluginResult Page(IPluginContext ctx, string title, string body) =>
    PluginResult.Page($"<style>{Css}{DocCss}</style><section class=\"section\"><div class=\"container\">" +
      $"<div class=\"ablage\" data-ab-yes=\"{AblageText.H(ctx.T("ablage.pub.confirmYes"))}\" data-ab-no=\"{AblageText.H(ctx.T("ablage.pub.confirmNo"))}\">{body}</div></div></section>{AskScript}", title)
      .WithHeader("X-Robots-Tag", "noindex");
}
