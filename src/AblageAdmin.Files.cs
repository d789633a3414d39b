/*
 * Implements the remaining back-office pages: file detail, document editor, PDF and download,
 * search, trash, activity log and the dashboard tile. Each handler builds an AblageStore from
 * ctx.Data, handles any POST action, and then either redirects or renders the page. FileAsync
 * brings together the metadata form, the version list with restore, a new-version upload, the
 * activity history and a preview chosen by file type. EditAsync round-trips the editor, keeping
 * the posted text and the version it started from. PDF output and file serving are handed on to
 * AblagePublic. TrashAsync restores or purges folders and files one at a time, or empties the
 * whole trash.
 */
using static System.FormattableString;

namespace NorreRo.Plugin.Ablage;

public static partial class AblageAdmin
{
  // ----- File detail: preview, metadata, history -------------------

  public static async Task<PluginResult> FileAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new AblageStore(ctx.Data);
    var tree  = await store.TreeAsync(ct);
    // An id that is missing or unknown goes back to the folder list instead of showing an error.
    if (await store.FileAsync(Id(ctx), ct) is not { } file) { return PluginResult.Redirect(Section + "/folders"); }

    var req   = ctx.Request;
    var actor = Actor.Of(ctx);
    string? error = null;

    if (req.IsPost)
    {
      switch (req.Action)
      {
        case "save":
        {
          // If the folder field does not parse, the file keeps its current folder.
          var newFolder = long.TryParse(req.F("folder"), out var f) ? f : file.FolderId;
          error = await AblageActions.UpdateFileAsync(ctx, store, actor, file,
            req.F("name"), req.F("title"), req.F("description"), req.F("tags"), newFolder, ct);
          // A failed save falls through to the page with the error shown. The form fields there
          // show the stored values, not the posted ones.
          if (error is null)
          {
            return PluginResult.Redirect(FileUrl(file.Id), ctx.T("ablage.admin.saved"));
          }
          break;
        }

        case "version":
        {
          var up = req.File("file");
          if (up is null || up.Length == 0)
          {
            return PluginResult.Redirect(FileUrl(file.Id), ctx.T("ablage.admin.noFileChosen"), true);
          }
          await using var stream = up.OpenRead();
          // The current file is passed as the existing file, so the upload is stored as its next
          // version. The note is passed through AblageText.Line with a limit of 200.
          var done = await AblageActions.UploadAsync(ctx, store, actor, file.FolderId, up.FileName, stream, file,
            AblageText.Line(req.F("note"), 200), 0, ct, "upload");
          return done.Error is not null
            ? PluginResult.Redirect(FileUrl(file.Id), done.Error, true)
            : PluginResult.Redirect(FileUrl(file.Id), ctx.T("ablage.admin.versionSaved", done.File!.Version));
        }

        case "restoreVersion":
        {
          // If the version number does not parse, the handler sets the no-version error without
          // calling RestoreVersionAsync. In that case v stays 0 but is never used.
          if (long.TryParse(req.F("v"), out var v))
          {
            error = await AblageActions.RestoreVersionAsync(ctx, store, actor, file, v, ct);
          }
          else
          {
            error = ctx.T("ablage.err.noVersion");
          }
          if (error is null)
          {
            return PluginResult.Redirect(FileUrl(file.Id), ctx.T("ablage.admin.versionRestored", v));
          }
          break;
        }

        case "trash":
          // After trashing, the page returns to the file's folder, with the file name in the
          // message.
          await AblageActions.TrashFileAsync(store, actor, file, ct);
          return PluginResult.Redirect(FolderUrl(file.FolderId), ctx.T("ablage.admin.trashedFile", file.Name));

        case "restore":
          error = await AblageActions.RestoreFileAsync(ctx, store, actor, file, ct);
          if (error is null)
          {
            return PluginResult.Redirect(FileUrl(file.Id), ctx.T("ablage.admin.restored", file.Name));
          }
          break;

        // This case only matches for a document file that is not trashed. Other files fall through
        // to the normal page.
        case "storePdf" when AblageDocs.IsDoc(file) && !file.IsTrashed:
        {
          var done = await AblageDocs.StorePdfAsync(ctx, store, actor, file, ct);
          if (done.Error is null && done.File is not null)
          {
            // The redirect goes to the page of the file that StorePdfAsync returns, using that
            // file's name and version.
            return PluginResult.Redirect(FileUrl(done.File.Id), ctx.T("ablage.admin.pdfStored", done.File.Name, done.File.Version));
          }
          error = done.Error;
          break;
        }
      }
    }

    // All versions are loaded, but only the 50 most recent activities for this file.
    var versions = await store.VersionsOfAsync(file.Id, ct);
    var history  = await store.ActivityAsync("file", file.Id, 50, ct);
    var folders  = tree.Flat(withTrashed: false)
      .Select(x => Ui.Option(AblageText.I(x.Folder.Id), new string('\u00A0', x.Depth * 3) + x.Folder.Name)).ToList();
    // When the file's folder is missing, trashed or under a trashed one, it does not appear among
    // the options. A "—" option carrying its id is then put first, so the select still shows the
    // current value and saving keeps the folder.
    if (!tree.Exists(file.FolderId) || tree.IsGone(file.FolderId))
    {
      folders.Insert(0, Ui.Option(AblageText.I(file.FolderId), "—"));
    }

    // Calling TagsAsync with null supplies the tag suggestions across all folders, not only this
    // file's folder.
    var form = Ui.Form(
      error is not null ? Ui.Alert(error, UiTone.Error) : null,
      file.IsTrashed ? Ui.Alert(ctx.T("ablage.admin.isTrashed", AblageText.Stamp(ctx, file.Deleted), file.DeletedName), UiTone.Warn) : null,
      Ui.Input("name", ctx.T("ablage.field.fileName"), file.Name) with { Required = true, MaxLength = 120, Help = ctx.T("ablage.admin.nameHelp") },
      Ui.Input("title", ctx.T("ablage.field.title"), file.Title) with { MaxLength = 200 },
      Ui.Select("folder", ctx.T("ablage.field.folder"), AblageText.I(file.FolderId), folders.ToArray()),
      Ui.Tags("tags", ctx.T("ablage.field.tags"), file.Tags, (await store.TagsAsync(null, ct)).Select(x => x.Tag)),
      Ui.TextArea("description", ctx.T("ablage.field.description"), file.Description, rows: 3),
      Ui.FormActions(
        Ui.Submit(ctx.T("ablage.admin.save"), UiButtonKind.Primary, "action", "save"),
        file.IsTrashed
          ? Ui.Submit(ctx.T("ablage.admin.restore"), UiButtonKind.Secondary, "action", "restore", icon: "ti-arrow-back-up")
          : Ui.Submit(ctx.T("ablage.admin.toTrash"), UiButtonKind.Danger, "action", "trash", ctx.T("ablage.admin.trashFileConfirm", file.Name), "ti-trash")));

    // The current version gets a badge. Every version can be downloaded through DownloadUrl with
    // its version number. Restore is offered only for versions other than the current one, and
    // only while the file is not trashed.
    var versionTable = Ui.Table(
      new[]
      {
        Ui.Column(ctx.T("ablage.field.version")), Ui.Column(ctx.T("ablage.field.date")),
        Ui.Column(ctx.T("ablage.field.by")), Ui.Column(ctx.T("ablage.field.size"), true), Ui.Column("", false, true)
      },
      versions.Select(v => Ui.Row(
        Ui.Html($"v{AblageText.I(v.Version)}" + (v.Version == file.Version ? $" <span class=\"badge\">{AblageText.H(ctx.T("ablage.pub.current"))}</span>" : "")
           + (v.Note.Length > 0 ? $"<div class=\"muted\">{AblageText.H(v.Note)}</div>" : "")),
        Ui.Text(AblageText.Stamp(ctx, v.Created)) with { Inline = true },
        Ui.Text(v.CreatedName) with { Inline = true },
        AblageText.Size(ctx, v.Size),
        Ui.Inline(Ui.Button(ctx.T("ablage.admin.download"), DownloadUrl(file.Id, v.Version), UiButtonKind.Secondary, "ti-download", true) with { IconOnly = true },
          v.Version != file.Version && !file.IsTrashed
            ? Ui.Action(ctx.T("ablage.admin.restoreVersion"), new Dictionary<string, string> { ["action"] = "restoreVersion", ["v"] = AblageText.I(v.Version) },
              UiButtonKind.Secondary, ctx.T("ablage.pub.restoreVersionConfirm", v.Version), "ti-arrow-back-up") with { WithLabel = true }
            : null))));

    // A trashed file gets no upload form. The null is passed to the card as it is.
    var uploadForm = file.IsTrashed ? null : Ui.Form(
      Ui.File("file", ctx.T("ablage.admin.chooseFile"), AblageText.Accept),
      Ui.Input("note", ctx.T("ablage.field.note"), "") with { MaxLength = 200 },
      Ui.FormActions(Ui.Submit(ctx.T("ablage.admin.uploadVersion"), UiButtonKind.Primary, "action", "version", icon: "ti-upload"))) with { Upload = true };

    var historyTable = Ui.Table(
      new[] { Ui.Column(ctx.T("ablage.field.date")), Ui.Column(ctx.T("ablage.field.by")), Ui.Column(ctx.T("ablage.admin.colAction")) },
      history.Select(a => Ui.Row(
        Ui.Text(AblageText.Stamp(ctx, a.At)) with { Inline = true },
        Ui.Text(a.ByName) with { Inline = true },
        AblagePublic.ActionText(ctx, a))),
      emptyText: ctx.T("ablage.admin.noHistory"));

    // Preview
    var editable = AblageDocs.IsDoc(file);
    // The preview is chosen in order. A document is rendered through AblageMarkdown together with
    // its own scoped styles. A PDF is shown in an iframe, and an image in an img tag. Anything
    // else gets an empty-state message.
    UiNode preview;
    if (editable)
    {
      // Missing document text renders as an empty preview.
      var text = await AblageDocs.ReadTextAsync(ctx, store, file, 0, ct) ?? "";
      preview = Ui.Html("<style>.ab-doc{line-height:1.6;overflow-wrap:anywhere}.ab-doc>*:first-child{margin-top:0}.ab-doc h2,.ab-doc h3,.ab-doc h4,.ab-doc h5,.ab-doc h6{margin:1.3em 0 .45em;line-height:1.25}\n"
        + ".ab-doc h2{font-size:1.45em}.ab-doc h3{font-size:1.2em}.ab-doc h4{font-size:1.05em}.ab-doc p{margin:0 0 .8em}.ab-doc ul,.ab-doc ol{margin:0 0 .8em;padding-left:1.5em}\n"
        + ".ab-doc li{margin:.15em 0}.ab-doc .ab-checks{list-style:none;padding-left:.4em}.ab-doc li.ab-nest{list-style:none}\n"
        + ".ab-doc .ab-check{display:inline-block;width:.95em;height:.95em;border:1.5px solid currentColor;border-radius:3px;vertical-align:-.1em;opacity:.75}\n"
        + ".ab-doc .ab-check.done{background:currentColor;box-shadow:inset 0 0 0 2px var(--bg,#fff)}\n"
        + ".ab-doc blockquote{margin:0 0 .8em;padding:.2em 1em;border-left:3px solid var(--accent,#2563eb);opacity:.9}.ab-doc blockquote p{margin:0}\n"
        + ".ab-doc code{font-family:ui-monospace,SFMono-Regular,Menlo,Consolas,monospace;font-size:.9em;background:rgba(127,127,127,.12);padding:.05em .3em;border-radius:4px}\n"
        + ".ab-doc pre{background:rgba(127,127,127,.1);padding:12px 14px;border-radius:8px;overflow-x:auto;margin:0 0 .8em}.ab-doc pre code{background:none;padding:0}\n"
        + ".ab-doc hr{border:0;border-top:1px solid rgba(127,127,127,.35);margin:1.4em 0}\n"
        + ".ab-doc-table{overflow-x:auto;margin:0 0 .9em}.ab-doc table{border-collapse:collapse;min-width:50%}.ab-doc th,.ab-doc td{border:1px solid rgba(127,127,127,.3);padding:6px 10px;text-align:left;vertical-align:top}\n"
        + ".ab-doc th{background:rgba(127,127,127,.08)}</style>"
        + AblageMarkdown.Html(text));
    }
    else if (file.Ext == ".pdf")
    {
      // "?inline=1" reaches DownloadAsync, which passes inline == "1" on to ServeAsync.
      preview = Ui.Html($"<iframe src=\"{DownloadUrl(file.Id)}?inline=1\" title=\"{AblageText.H(file.Shown)}\" style=\"width:100%;height:70vh;border:1px solid var(--line);border-radius:var(--mat-radius-lg,10px);background:#fff\"></iframe>");
    }
    else if (AblageText.IsImage(file.Ext))
    {
      // The image is loaded from the same inline download URL as the PDF preview.
      preview = Ui.Html($"<img src=\"{DownloadUrl(file.Id)}?inline=1\" alt=\"{AblageText.H(file.Shown)}\" style=\"max-width:100%;height:auto;border-radius:var(--mat-radius-lg,10px)\">");
    }
    else
    {
      preview = Ui.Empty(ctx.T("ablage.pub.noPreview"));
    }

    // The header buttons are built as nullable entries, and OfType drops the nulls. Download is
    // the primary button unless the file is an editable document, where editing takes that role.
    var left = new UiNode[]
    {
      Ui.PageHead(tree.Exists(file.FolderId) ? tree.PathText(file.FolderId) : null, null,
        new UiNode?[]
        {
          editable && !file.IsTrashed ? Ui.Button(ctx.T("ablage.pub.editDoc"), EditUrl(file.Id), UiButtonKind.Primary, "ti-pencil") : null,
          editable ? Ui.Button(ctx.T("ablage.pub.asPdf"), PdfUrl(file.Id), UiButtonKind.Secondary, "ti-file-type-pdf") with { NewTab = true } : null,
          editable && !file.IsTrashed ? Ui.Action(ctx.T("ablage.pub.storePdf"), "storePdf", null, UiButtonKind.Secondary, icon: "ti-file-export") with { WithLabel = true } : null,
          Ui.Button(ctx.T("ablage.admin.download"), DownloadUrl(file.Id), editable ? UiButtonKind.Secondary : UiButtonKind.Primary, "ti-download"),
          file.IsTrashed ? null : Ui.Button(ctx.T("ablage.admin.openArea"), PublicFile(file.Id), UiButtonKind.Secondary, "ti-external-link") with { NewTab = true }
        }.OfType<UiNode>().ToArray()),
      Ui.Card(ctx.T("ablage.admin.preview"), preview),
      Ui.Card(ctx.T("ablage.pub.versions"), versionTable, uploadForm),
      Ui.Card(ctx.T("ablage.pub.history"), historyTable)
    };

    // The digest is cut to its first 16 characters plus an ellipsis. A 64-character digest
    // therefore shows 16 characters, and a shorter value is shown whole.
    var right = new[]
    {
      Ui.Card(ctx.T("ablage.admin.fileData"), form),
      Ui.Card(Ui.KeyValue(
        (ctx.T("ablage.field.size"), AblageText.Size(ctx, file.Size)),
        (ctx.T("ablage.field.type"), file.Ext.TrimStart('.').ToUpperInvariant()),
        (ctx.T("ablage.admin.downloads"), AblageText.I(file.Downloads)),
        (ctx.T("ablage.admin.created"), AblageText.Stamp(ctx, file.Created) + (file.CreatedName.Length > 0 ? " · " + file.CreatedName : "")),
        ("SHA-256", file.Sha256.Length > 16 ? file.Sha256[..16] + "…" : file.Sha256)))
    };

    return PluginResult.Page(Ui.Columns(left, right), file.Shown);
  }

  // ----- Document editor -------------------------------------------

  public static async Task<PluginResult> EditAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new AblageStore(ctx.Data);
    // Only existing document files can be edited. A trashed document goes to its detail page,
    // where it can be restored.
    if (await store.FileAsync(Id(ctx), ct) is not { } file || !AblageDocs.IsDoc(file)) { return PluginResult.Redirect(Section + "/folders"); }
    if (file.IsTrashed) { return PluginResult.Redirect(FileUrl(file.Id)); }

    var req = ctx.Request;
    var note = "";
    // baseVersion is the version the editor started from. It travels in the "base" form field and
    // is handed to SaveAsync together with the text.
    var baseVersion = file.Version;
    string? error = null;
    var asked = false;
    string text;

    if (req.IsPost)
    {
      text = AblageDocs.Normalize(req.F("text"));
      note = AblageText.Line(req.F("note"), 200);
      baseVersion = long.TryParse(req.F("base"), out var bv) ? bv : 0L;
      // AblageEditor.Live gets the normalized text first. When it returns a result, that result is
      // the whole response and nothing is saved.
      if (AblageEditor.Live(ctx, text) is { } live) { return live; }

      // Any POST action other than save sets asked and re-renders the editor with the posted text
      // and note.
      if (req.Action == "save")
      {
        var saved = await AblageDocs.SaveAsync(ctx, store, Actor.Of(ctx), file, text, baseVersion, note, ct);
        if (saved.Error is null)
        {
          return PluginResult.Redirect(FileUrl(file.Id),
            saved.Changed ? ctx.T("ablage.admin.docSaved", saved.File!.Version) : ctx.T("ablage.msg.docUnchanged"));
        }
        error = saved.Error;
        // After a failed save the editor is based on the stored version again, while it keeps the
        // posted text.
        baseVersion = file.Version;
      }
      else
      {
        asked = true;
      }
    }
    else
    {
      // A GET loads the stored text, and missing text gives an empty editor.
      text = await AblageDocs.ReadTextAsync(ctx, store, file, 0, ct) ?? "";
    }

    var tree = await store.TreeAsync(ct);
    var editor = AblageEditor.Render(ctx, new AblageEditor.Model(text, note, baseVersion,
      ctx.T("ablage.ed.state", AblageText.I(file.Version), AblageText.Stamp(ctx, file.Updated)),
      FileUrl(file.Id), req.IsPost, asked), true);

    return PluginResult.Page(Ui.Stack(
      Ui.PageHead(tree.Exists(file.FolderId) ? tree.PathText(file.FolderId) : null, null),
      error is null ? null : Ui.Alert(error, UiTone.Error),
      Ui.Html(editor)), ctx.T("ablage.pub.editTitle", AblagePrint.StripExt(file.Shown)));
  }

  // ----- PDF and download ------------------------------------------

  public static async Task<PluginResult> PdfAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new AblageStore(ctx.Data);
    // A missing file or a file that is not a document gives NotFound rather than a redirect,
    // because this URL is opened in a new tab.
    if (await store.FileAsync(Id(ctx), ct) is not { } file || !AblageDocs.IsDoc(file)) { return PluginResult.NotFound(); }
    return await AblagePublic.PdfOfAsync(ctx, store, file, ct);
  }

  public static async Task<PluginResult> DownloadAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new AblageStore(ctx.Data);
    if (await store.FileAsync(Id(ctx), ct) is not { } file) { return PluginResult.NotFound(); }
    // A missing or unparsable "v" gives 0, the same value DownloadUrl uses when no version is
    // chosen.
    var version = long.TryParse(ctx.Request.Q("v"), out var v) ? v : 0L;
    return await AblagePublic.ServeAsync(ctx, store, file, version, ctx.Request.Q("inline") == "1", ct);
  }

  // ----- Search ----------------------------------------------------

  public static async Task<PluginResult> SearchAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new AblageStore(ctx.Data);
    var tree  = await store.TreeAsync(ct);
    // The query is passed through AblageText.Line with a limit of 100 and the tag with a limit of
    // 40.
    var q     = AblageText.Line(ctx.Request.Q("q"), 100);
    var tag   = AblageText.Line(ctx.Request.Q("tag"), 40);
    // Folders that IsGone reports are dropped. Tag lookup, full-text search and the tag cloud are
    // all limited to the remaining folder ids.
    var all   = tree.All.Where(f => !tree.IsGone(f.Id)).Select(f => f.Id).ToList();

    // A tag takes priority over the text query. Full-text search returns at most 300 hits. With
    // neither a tag nor a query the hit list is empty.
    var hits = tag.Length > 0
      ? await store.TaggedAsync(tag, all, ct)
      : q.Length > 0 ? await store.SearchAsync(q, all, 300, ct) : Array.Empty<FileItem>();
    var cloud = await store.TagsAsync(all, ct);

    // The form sends by GET to the search page itself, so the query ends up in its own URL.
    var form = Ui.Form(
      Ui.Input("q", ctx.T("ablage.admin.searchLabel"), q) with { Placeholder = ctx.T("ablage.pub.searchPlaceholder") },
      Ui.FormActions(Ui.Submit(ctx.T("ablage.pub.search"), icon: "ti-search")))
      with { Action = Section + "/search", Method = "get" };

    var nodes = new List<UiNode> { Ui.Card(form) };

    if (cloud.Count > 0)
    {
      nodes.Add(Ui.Card(ctx.T("ablage.field.tags"),
        Ui.Html(string.Concat(cloud.Select(t =>
          Invariant($"<a class=\"badge\" href=\"{Section}/search?tag={Uri.EscapeDataString(t.Tag)}\">{AblageText.H(t.Tag)} · {AblageText.I(t.Count)}</a> "))))));
    }

    // The results table, with its "no hits" text, only appears once a query or tag has been given.
    if (q.Length > 0 || tag.Length > 0)
    {
      nodes.Add(Ui.Table(
        new[]
        {
          Ui.Column(ctx.T("ablage.field.name")), Ui.Column(ctx.T("ablage.field.folder")),
          Ui.Column(ctx.T("ablage.field.changed")), Ui.Column("", false, true)
        },
        hits.Select(f => Ui.Row(
          Ui.Link(f.Shown, FileUrl(f.Id)),
          Ui.Link(tree.PathText(f.FolderId), FolderUrl(f.FolderId)),
          Ui.Text(AblageText.Stamp(ctx, f.Updated)) with { Inline = true },
          Ui.Button(ctx.T("ablage.admin.download"), DownloadUrl(f.Id), UiButtonKind.Secondary, "ti-download", true) with { IconOnly = true })),
        emptyText: ctx.T("ablage.pub.noHits")));
    }

    return PluginResult.Page(Ui.Stack(nodes.ToArray()), ctx.T("ablage.admin.search"));
  }

  // ----- Trash -----------------------------------------------------

  public static async Task<PluginResult> TrashAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new AblageStore(ctx.Data);
    var tree  = await store.TreeAsync(ct);
    var who   = Actor.Of(ctx);

    if (ctx.Request.IsPost)
    {
      // An id that does not parse becomes 0. The lookups in each case then find nothing, and the
      // action falls through to the plain redirect.
      var id  = long.TryParse(ctx.Request.F("id"), out var v) ? v : 0L;
      switch (ctx.Request.Action)
      {
        case "restoreFolder":
        {
          // Restore only acts on a folder in the tree that is trashed. A non-null result from
          // RestoreFolderAsync blocks the restore and comes back as an error message.
          if (tree.Get(id) is { IsTrashed: true } f)
          {
            var blocked = await AblageActions.RestoreFolderAsync(ctx, store, who, f, ct);
            return PluginResult.Redirect(Section + "/trash", blocked ?? ctx.T("ablage.admin.restored", f.Name), blocked is not null);
          }
          break;
        }

        case "purgeFolder":
        {
          // Purging requires a folder that is in the tree and trashed, just as restoring does.
          if (tree.Get(id) is { IsTrashed: true } reaped)
          {
            await AblageActions.PurgeFolderAsync(ctx, store, who, reaped, ct);
            return PluginResult.Redirect(Section + "/trash", ctx.T("ablage.admin.purged", reaped.Name));
          }
          break;
        }

        case "restoreFile":
        {
          // Files are looked up in the store, because trashed files are not part of the folder
          // tree.
          if (await store.FileAsync(id, ct) is { IsTrashed: true } tf)
          {
            var blockedFile = await AblageActions.RestoreFileAsync(ctx, store, who, tf, ct);
            return PluginResult.Redirect(Section + "/trash", blockedFile ?? ctx.T("ablage.admin.restored", tf.Name), blockedFile is not null);
          }
          break;
        }

        case "purgeFile":
        {
          if (await store.FileAsync(id, ct) is { IsTrashed: true } tpf)
          {
            await AblageActions.PurgeFileAsync(ctx, store, who, tpf, ct);
            return PluginResult.Redirect(Section + "/trash", ctx.T("ablage.admin.purged", tpf.Name));
          }
          break;
        }

        case "empty":
        {
          // Trashed folders are purged first, each one read again with FolderAsync and skipped
          // when no row is found. Trashed files are fetched only after that, so the file list
          // reflects the folder purges. The count covers both folders and files.
          var done = 0;
          foreach (var tf in tree.All.Where(f => f.IsTrashed).ToList())
          {
            if (await store.FolderAsync(tf.Id, ct) is { } row) { await AblageActions.PurgeFolderAsync(ctx, store, who, row, ct); done++; }
          }
          foreach (var tpf in await store.TrashedFilesAsync(ct))
          {
            await AblageActions.PurgeFileAsync(ctx, store, who, tpf, ct); done++;
          }
          return PluginResult.Redirect(Section + "/trash", ctx.T("ablage.admin.emptied", done));
        }
      }
      // Unknown actions and ids that match nothing end in a redirect back to the trash, without a
      // message.
      return PluginResult.Redirect(Section + "/trash");
    }

    var rows = new List<UiTableRow>();
    // The folders come first, most recently deleted at the top. Each shows "/" for top level or
    // its parent's path.
    foreach (var f in tree.All.Where(f => f.IsTrashed).OrderByDescending(f => f.Deleted))
    {
      rows.Add(Ui.Row(
        Ui.Html($"<i class=\"ti ti-folder\" aria-hidden=\"true\"></i> <strong>{AblageText.H(f.Name)}</strong>"),
        f.ParentId == 0 ? "/" : tree.PathText(f.ParentId),
        Ui.Text(AblageText.Stamp(ctx, f.Deleted) + " · " + f.DeletedName) with { Inline = true },
        TrashActions(ctx, "Folder", f.Id, f.Name)));
    }
    // A trashed file whose folder no longer exists shows "—" as its folder.
    foreach (var f in await store.TrashedFilesAsync(ct))
    {
      rows.Add(Ui.Row(
        Ui.Html($"<a href=\"{FileUrl(f.Id)}\"><i class=\"ti {AblageText.Icon(f.Ext)}\" aria-hidden=\"true\"></i> <strong>{AblageText.H(f.Shown)}</strong></a>"),
        tree.Exists(f.FolderId) ? tree.PathText(f.FolderId) : "—",
        Ui.Text(AblageText.Stamp(ctx, f.Deleted) + " · " + f.DeletedName) with { Inline = true },
        TrashActions(ctx, "File", f.Id, f.Name)));
    }

    // The "empty trash" button only appears when there is at least one row.
    var table = Ui.Table(
      new[] { Ui.Column(ctx.T("ablage.field.name")), Ui.Column(ctx.T("ablage.field.folder")), Ui.Column(ctx.T("ablage.pub.trashedBy")), Ui.Column("", false, true) },
      rows, emptyText: ctx.T("ablage.pub.trashEmpty")) with
    {
      Below = rows.Count == 0 ? Array.Empty<UiNode>()
        : new UiNode[] { Ui.Action(ctx.T("ablage.admin.emptyTrash"), "empty", null, UiButtonKind.Danger, ctx.T("ablage.admin.emptyConfirm"), "ti-trash-x") with { WithLabel = true } }
    };

    // The hint shows the number of days returned by AblageSettings.Days.
    return PluginResult.Page(Ui.Stack(table, Ui.Muted(ctx.T("ablage.pub.trashHint", AblageSettings.Days(ctx)))),
      ctx.T("ablage.admin.trash"));
  }

  /// <summary>
  /// The action names are built from kind, so "Folder" gives "restoreFolder" and "purgeFolder",
  /// which match the cases in TrashAsync. kind must therefore be exactly "Folder" or "File".
  /// </summary>
  static UiNode TrashActions(IPluginContext ctx, string kind, long id, string name)
    => Ui.Inline(
      Ui.Action(ctx.T("ablage.admin.restore"), "restore" + kind, AblageText.I(id), UiButtonKind.Secondary, icon: "ti-arrow-back-up") with { WithLabel = true },
      Ui.Action(ctx.T("ablage.admin.purge"), "purge" + kind, AblageText.I(id), UiButtonKind.Danger, ctx.T("ablage.admin.purgeConfirm", name), "ti-trash-x"));

  // ----- Log -------------------------------------------------------

  public static async Task<PluginResult> LogAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new AblageStore(ctx.Data);
    // This is called with no kind and id 0, unlike FileAsync's call for one file, and loads at
    // most 1000 entries.
    var log   = await store.ActivityAsync(null, 0, 1000, ct);

    // The item link goes to the file page when Kind is "file" and to the folder page otherwise.
    // Tags carries the kind, which matches the "file" and "folder" values of the filter below.
    var rows = log.Select(a => Ui.RowFor($"{a.ByName} {a.ItemName} {a.Action} {a.Detail}",
      Ui.Text(AblageText.Stamp(ctx, a.At)) with { Inline = true },
      Ui.Text(a.ByName) with { Inline = true },
      a.Kind == "file" ? Ui.Link(a.ItemName, FileUrl(a.ItemId)) : Ui.Link(a.ItemName, FolderUrl(a.ItemId)),
      AblagePublic.ActionText(ctx, a)) with { Tags = a.Kind });

    // The table shows 50 rows per page.
    var table = Ui.Table(
      new[] { Ui.Column(ctx.T("ablage.field.date")), Ui.Column(ctx.T("ablage.field.by")), Ui.Column(ctx.T("ablage.admin.colItem")), Ui.Column(ctx.T("ablage.admin.colAction")) },
      rows, search: ctx.T("ablage.admin.searchLog"), pageSize: 50, emptyText: ctx.T("ablage.admin.noHistory"))
      with
      {
        Filter = Ui.ListFilter(ctx.T("ablage.admin.colItem"),
          ("", ctx.T("ablage.admin.all")), ("file", ctx.T("ablage.admin.files")), ("folder", ctx.T("ablage.admin.foldersShort")))
      };

    return PluginResult.Page(Ui.Stack(table, Ui.Muted(ctx.T("ablage.admin.logHelp"))), ctx.T("ablage.admin.log"));
  }

  // ----- Dashboard tile --------------------------------------------

  public static async Task<UiStat> TileAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new AblageStore(ctx.Data);
    // Files with a null "deleted" column count as live; the rest count as trashed. The trash note
    // only appears when at least one file is trashed.
    var files = await store.Files.CountAsync(
      DataQuery.Everything.Where("deleted", DataOp.IsNull), ct);
    var trash = await store.Files.CountAsync(
      DataQuery.Everything.Where("deleted", DataOp.IsNotNull), ct);

    return Ui.Stat(ctx.T("ablage.tile"), AblageText.I(files),
      trash > 0 ? ctx.T("ablage.tileTrash", trash) : null, UiTone.Neutral,
      Section + "/folders");
  }
}
