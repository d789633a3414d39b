/*
 * Registers the back-office pages of the filing area and implements the folder tree list and the
 * single-folder page. Register maps each route to a handler in this partial class, and the URL
 * helpers build the links both partial files use, so the routes and links have to stay in step.
 * Each handler loads the folder tree fresh for the request and handles a POST action before
 * rendering anything. A successful action ends in a redirect. A GET request, or a failed save,
 * renders the page. FolderAsync treats id 0 as "no folder" and then shows the form for a new
 * folder instead of a folder's contents.
 */
using System.Globalization;

namespace NorreRo.Plugin.Ablage;

public static partial class AblageAdmin
{
  /// <summary>
  /// Base path that every admin URL in this class is built from. FolderUrl(0) doubles as the
  /// new-folder form, because FolderAsync reads id 0 as "no folder".
  /// </summary>
  public const string Section = "/admin/p/ablage";

  public static string FolderUrl(long id) => $"{Section}/folders/{AblageText.I(id)}";
  public static string FileUrl(long id)   => $"{Section}/files/{AblageText.I(id)}";

  // ----- Routes ----------------------------------------------------

  public static void Register(IPluginBuilder b)
  {
    // Each Page pairs a route pattern under Section with a handler from this class, and Id reads
    // back the {id} segment. The folders link gets the folder, file and editor patterns as an
    // extra argument. Renaming a route here means changing the matching URL helper below as well.
    b.Admin
      .Section("ablage.nav", "ti-folders", AdminGroup.Content, 40)
      .Page("folders",                    null, FoldersAsync)
      .Page("folders/{id}",               null, FolderAsync)
      .Page("files/{id}",                 null, FileAsync)
      .Page("files/{id}/download",        null, DownloadAsync)
      .Page("files/{id}/edit",            null, EditAsync)
      .Page("files/{id}/pdf",             null, PdfAsync)
      .Page("search",                     null, SearchAsync)
      .Page("trash",                      null, TrashAsync)
      .Page("log",                        null, LogAsync)
      .Link("ablage.admin.folders",    "folders", "ti-folders",     null, false,
            new[] { "folders/{id}", "files/{id}", "files/{id}/edit" })
      .Link("ablage.admin.search",     "search",  "ti-search",      null, false)
      .Link("ablage.admin.trash",      "trash",   "ti-trash",       null, false)
      .Link("ablage.admin.log",        "log",     "ti-history",     null, false)
      .Link("ablage.admin.settings",   "_settings","ti-settings",   null, false);

    // The dashboard tile is registered apart from the pages and links to the folder list.
    b.Admin.Tile(TileAsync);
  }

  /// <summary>
  /// NumberStyles.None rejects signs, spaces and group separators. For example "12" gives 12, while
  /// "-3", " 12" or "abc" give 0. Callers treat 0 as having no id: FolderAsync then shows the
  /// new-folder form, and the file handlers find nothing to load.
  /// </summary>
  static long Id(IPluginContext ctx)
    => long.TryParse(ctx.Request.R("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
  /// <summary>
  /// These links lead to the public-facing area outside Section, and the pages open them in a new
  /// tab.
  /// </summary>
  static string PublicFolder(long id) => "/ablage/ordner/" + AblageText.I(id);
  static string PublicFile(long id)   => "/ablage/datei/"  + AblageText.I(id);
  static string EditUrl(long id)        => FileUrl(id) + "/edit";
  static string PdfUrl(long id)         => FileUrl(id) + "/pdf";
  /// <summary>
  /// A version of 0 or less leaves out the query, so the current version is served. DownloadUrl(7,
  /// 3) ends in "/files/7/download?v=3". The preview appends "?inline=1" to the unversioned form,
  /// so the two query strings never meet.
  /// </summary>
  static string DownloadUrl(long id, long version = 0)
    => FileUrl(id) + "/download" + (version > 0 ? "?v=" + AblageText.I(version) : "");

  /// Short human label for an access rule, marked when inherited.
  static string RuleText(IPluginContext ctx, AblageRights.Rule r, long folderId)
    => AblageRights.Describe(ctx, r) + (r.From != folderId ? " · " + ctx.T("ablage.rights.inherited") : "");

  // ----- Folders: one page for the tree ----------------------------

  public static async Task<PluginResult> FoldersAsync(IPluginContext ctx, CancellationToken ct)
  {
    // The tree is used both to check the posted id and to render the rows. A POST only acts when
    // its id parses and names a folder in this tree; any other POST falls through to the normal
    // page.
    var store = new AblageStore(ctx.Data);
    var tree  = await store.TreeAsync(ct);

    if (ctx.Request.IsPost && long.TryParse(ctx.Request.F("id"), out var fid) && tree.Get(fid) is { } target)
    {
      var actor = Actor.Of(ctx);
      // Up, down and unknown actions end in a plain redirect back to the list, so reloading the
      // page does not repeat the move.
      switch (ctx.Request.Action)
      {
        case "up":   await MoveAsync(store, tree, target, -1, ct); break;
        case "down": await MoveAsync(store, tree, target,  1, ct); break;
        case "trash":
          await AblageActions.TrashFolderAsync(store, actor, target, ct);
          return PluginResult.Redirect(Section + "/folders", ctx.T("ablage.admin.trashedFolder", target.Name));
      }
      return PluginResult.Redirect(Section + "/folders");
    }

    var rows = new List<UiTableRow>();
    // Flat skips trashed folders and yields each folder with its depth. The depth sets a 24px
    // indent per level, so depth 2 gives 48px, and every level below the top also gets the corner
    // icon.
    foreach (var (f, depth) in tree.Flat(withTrashed: false))
    {
      // This runs one count query per listed folder.
      var files  = await store.CountFilesAsync(f.Id, ct);
      var indent = depth > 0 ? "<i class=\"ti ti-corner-down-right muted\" aria-hidden=\"true\"></i> " : "";
      var name   = Ui.Html($"<div style=\"padding-left:{depth * 24}px\">{indent}<i class=\"ti ti-folder\" aria-hidden=\"true\"></i> <a href=\"{FolderUrl(f.Id)}\"><strong>{AblageText.H(f.Name)}</strong></a>"
                         + (f.Description.Length > 0 ? $"<div class=\"muted\">{AblageText.H(f.Description)}</div>" : "") + "</div>");

      // Builds the same non-trashed sibling list that MoveAsync builds, so the arrows match what a
      // move can do. The first sibling gets no up arrow and the last gets no down arrow. An only
      // child gets neither.
      var siblings = tree.Children(f.ParentId).Where(x => !x.IsTrashed).ToList();
      var at       = siblings.FindIndex(x => x.Id == f.Id);
      var order = Ui.Inline(
        at > 0 ? Ui.Action(ctx.T("ablage.admin.up"), "up", AblageText.I(f.Id), UiButtonKind.Secondary, icon: "ti-arrow-up") : null,
        at >= 0 && at < siblings.Count - 1 ? Ui.Action(ctx.T("ablage.admin.down"), "down", AblageText.I(f.Id), UiButtonKind.Secondary, icon: "ti-arrow-down") : null,
        Ui.Button(ctx.T("ablage.admin.addSub"), FolderUrl(0) + "?parent=" + AblageText.I(f.Id), UiButtonKind.Secondary, "ti-folder-plus", true) with { IconOnly = true },
        Ui.Button(ctx.T("ablage.admin.edit"), FolderUrl(f.Id), UiButtonKind.Secondary, "ti-pencil", true),
        Ui.Action(ctx.T("ablage.admin.toTrash"), "trash", AblageText.I(f.Id), UiButtonKind.Danger, ctx.T("ablage.admin.trashFolderConfirm", f.Name), "ti-trash"));

      // The effective read and write rules come from AblageRights. RuleText marks a rule as
      // inherited when it comes from an ancestor rather than from this folder.
      var read  = AblageRights.Read(tree, f.Id);
      var write = AblageRights.Write(tree, f.Id);
      rows.Add(Ui.RowFor($"{tree.PathText(f.Id)} {f.Description}",
        name,
        Ui.Text(RuleText(ctx, read, f.Id)) with { Inline = true },
        Ui.Text(RuleText(ctx, write, f.Id)) with { Inline = true },
        AblageText.I(files), order));
    }

    // The last column has no header and holds the action buttons. The button below the table opens
    // FolderUrl(0), which is the new-folder form.
    var table = Ui.Table(
      new[]
      {
        Ui.Column(ctx.T("ablage.admin.colFolder")), Ui.Column(ctx.T("ablage.admin.colRead")),
        Ui.Column(ctx.T("ablage.admin.colWrite")), Ui.Column(ctx.T("ablage.admin.colFiles"), true),
        Ui.Column("", false, true)
      },
      rows, search: ctx.T("ablage.admin.searchFolders"), emptyText: ctx.T("ablage.admin.noFolders")) with
    {
      Below = new[] { Ui.Button(ctx.T("ablage.admin.newFolder"), FolderUrl(0), icon: "ti-plus") }
    };

    return PluginResult.Page(Ui.Stack(
      Ui.PageHead(null, null,
        Ui.Button(ctx.T("ablage.admin.openArea"), "/ablage", UiButtonKind.Secondary, "ti-external-link") with { NewTab = true }),
      table,
      Ui.Muted(ctx.T("ablage.admin.treeHelp")),
      Ui.Card(ctx.T("ablage.admin.templates"),
        Ui.Muted(ctx.T("ablage.admin.templatesHelp")))), ctx.T("ablage.admin.folders"));
  }

  /// Swap a folder with its neighbour among its siblings, then renumber.
  static async Task MoveAsync(AblageStore store, FolderTree tree, Folder f, int by, CancellationToken ct)
  {
    // Example, with siblings in the order Children returns them, A(sort 10), B(20), C(30): moving
    // C up (by = -1) gives at = 2 and to = 1, and the list becomes A, C, B. Renumbering then
    // writes C = 20 and B = 30 and leaves A alone. Rows whose sort already fits are not updated.
    var siblings = tree.Children(f.ParentId).Where(x => !x.IsTrashed).ToList();
    var at = siblings.FindIndex(x => x.Id == f.Id);
    var to = at + by;
    // A move past either end does nothing, for example up on the first sibling or down on the
    // last.
    if (at < 0 || to < 0 || to >= siblings.Count) { return; }

    (siblings[at], siblings[to]) = (siblings[to], siblings[at]);
    // Every sibling is renumbered in steps of 10, not just the two that swapped. Uneven or
    // duplicate sort values therefore become 10, 20, 30… after any move.
    for (var i = 0; i < siblings.Count; i++)
      if (siblings[i].Sort != (i + 1) * 10)
        await store.Folders.UpdateAsync(siblings[i].Id,
          new Dictionary<string, object?> { ["sort"] = (long)((i + 1) * 10) }, ct);
  }

  // ----- Folder: contents + edit + rights --------------------------

  public static async Task<PluginResult> FolderAsync(IPluginContext ctx, CancellationToken ct)
  {
    var store = new AblageStore(ctx.Data);
    var tree  = await store.TreeAsync(ct);
    // Id 0 means a new folder. A positive id that is not in the tree redirects back to the list
    // instead of showing an empty form.
    var id    = Id(ctx);
    var folder = id > 0 ? tree.Get(id) : null;
    if (id > 0 && folder is null) { return PluginResult.Redirect(Section + "/folders"); }

    var req   = ctx.Request;
    var actor = Actor.Of(ctx);
    string? error = null;
    // On a POST the parent comes from the form field. On a GET it comes from the query, which the
    // "add subfolder" buttons set as ?parent=. Without either it falls back to the folder's
    // current parent, or 0 (top level) for a new folder.
    var parent = long.TryParse(req.IsPost ? req.F("parent") : req.Q("parent"), out var p0) ? p0 : folder?.ParentId ?? 0L;

    if (req.IsPost)
    {
      // Upload, trash and newDoc only match when a folder is open. On the new-folder form those
      // actions fall through and the form is shown again.
      switch (req.Action)
      {
        case "save":
        {
          var rights = AblageActions.Rights.Clean(req.F("read_mode"), req.F("read_roles"), req.F("write_mode"), req.F("write_roles"));
          if (folder is null)
          {
            // The templates flag is set in a second step, once the new id exists. Only after both
            // steps does the handler redirect to the new folder's page.
            var (newId, problem) = await AblageActions.CreateFolderAsync(ctx, store, actor, parent, req.F("name"), req.F("description"), rights, ct);
            if (problem is null)
            {
              // The checkbox counts as ticked when the posted value is "on", "true" or "1". The
              // same test appears in the update branch and in the re-rendered checkbox.
              var asTemplates = req.F("templates") is "on" or "true" or "1";
              await AblageActions.SetTemplatesAsync(store, actor, newId, asTemplates, ct);
              return PluginResult.Redirect(FolderUrl(newId), ctx.T("ablage.admin.saved"));
            }
            error = problem;
          }
          else
          {
            // UpdateFolderAsync gets the posted parent. A null result means success and leads to
            // the templates step and the redirect.
            error = await AblageActions.UpdateFolderAsync(ctx, store, actor, folder, req.F("name"), req.F("description"), parent, rights, null, ct);
            if (error is null)
            {
              var asTemplates = req.F("templates") is "on" or "true" or "1";
              await AblageActions.SetTemplatesAsync(store, actor, folder.Id, asTemplates, ct);
              return PluginResult.Redirect(FolderUrl(folder.Id), ctx.T("ablage.admin.saved"));
            }
          }
          // A failed save falls through to render the form again. The fields then refill from the
          // posted values and the error is shown above them.
          break;
        }

        case "upload" when folder is not null:
        {
          var file = req.File("file");
          // A missing or zero-length upload redirects back with the last argument set to true, the
          // same form every error redirect in this class uses.
          if (file is null || file.Length == 0)
          {
            return PluginResult.Redirect(FolderUrl(folder.Id), ctx.T("ablage.admin.noFileChosen"), true);
          }

          // The await using keeps the stream open until UploadAsync has finished and disposes it
          // when the case block ends.
          await using var stream = file.OpenRead();
          // No existing file is passed. The result's NewVersion flag still picks the message: when
          // the upload became a new version of an existing file, the version number is shown.
          var done = await AblageActions.UploadAsync(ctx, store, actor, folder.Id, file.FileName, stream, null, "", 0, ct, "upload");
          return done.Error is not null
            ? PluginResult.Redirect(FolderUrl(folder.Id), done.Error, true)
            : PluginResult.Redirect(FolderUrl(folder.Id),
                done.NewVersion ? ctx.T("ablage.admin.uploadedVersion", done.File!.Name, done.File.Version)
                                : ctx.T("ablage.admin.uploaded", done.File!.Name));
        }

        case "trashFile" when folder is not null:
        {
          // The file id comes from the form, and only a file that exists and is not trashed is
          // moved to the trash. Anything else just redirects back to the folder.
          if (long.TryParse(req.F("id"), out var fileId) && await store.FileAsync(fileId, ct) is { } file && !file.IsTrashed)
          {
            await AblageActions.TrashFileAsync(store, actor, file, ct);
            return PluginResult.Redirect(FolderUrl(folder.Id), ctx.T("ablage.admin.trashedFile", file.Name));
          }
          return PluginResult.Redirect(FolderUrl(folder.Id));
        }

        case "trash" when folder is not null:
        {
          await AblageActions.TrashFolderAsync(store, actor, folder, ct);
          return PluginResult.Redirect(Section + "/folders", ctx.T("ablage.admin.trashedFolder", folder.Name));
        }

        case "newDoc" when folder is not null:
        {
          // Viewer.Backoffice is passed as the viewer. On success the new document opens straight
          // in the editor; on failure the problem text comes back as an error redirect.
          var (doc, problem) = await AblagePublic.NewDocAsync(ctx, store, tree, Viewer.Backoffice, actor, folder.Id,
            req.F("title"), req.F("template"), ct);
          return doc is not null
            ? PluginResult.Redirect(EditUrl(doc.Id), ctx.T("ablage.admin.docCreated", doc.Name))
            : PluginResult.Redirect(FolderUrl(folder.Id), problem ?? "", true);
        }
      }
    }

    // The known roles fill the suggestions of both role tag inputs.
    var known = await AblageActions.KnownRolesAsync(ctx, tree, ct);

    // ----- Folder edit card ----------------------------------------

    var name       = req.IsPost ? req.F("name")        : folder?.Name        ?? "";
    // After a failed save every field shows the posted value, so nothing typed is lost. Otherwise
    // the fields show the stored folder, or are empty for a new one.
    var about      = req.IsPost ? req.F("description") : folder?.Description ?? "";
    var readMode   = req.IsPost ? AblageRights.CleanRead(req.F("read_mode"))   : folder?.ReadMode    ?? "";
    var writeMode  = req.IsPost ? AblageRights.CleanWrite(req.F("write_mode")) : folder?.WriteMode   ?? "";
    var readRoles  = req.IsPost ? req.F("read_roles")  : folder?.ReadRoles   ?? "";
    var writeRoles = req.IsPost ? req.F("write_roles") : folder?.WriteRoles  ?? "";

    // The folder must not be moved below itself.
    var parentForRule = folder?.ParentId ?? parent;
    // The folder itself and all its descendants are removed from the parent choices. For a new
    // folder nothing is excluded.
    var excluded = folder is null ? new HashSet<long>()
                 : tree.Descendants(folder.Id).Select(d => d.Id).Append(folder.Id).ToHashSet();

    // The value "0" stands for top level, the same value the parent fallback above uses.
    var folderOptions = new List<UiOption> { Ui.Option("0", ctx.T("ablage.admin.topLevel")) };
    // Each level is indented by three non-breaking spaces, so plain whitespace trimming does not
    // remove the indent.
    folderOptions.AddRange(tree.Flat(withTrashed: false).Where(x => !excluded.Contains(x.Folder.Id))
      .Select(x => Ui.Option(AblageText.I(x.Folder.Id), new string('\u00A0', x.Depth * 3) + x.Folder.Name)));

    // Describes what an empty mode would inherit, which is the effective rule of the folder's
    // stored parent. For a new folder it uses the chosen parent instead. At top level it describes
    // a "none" rule with no roles.
    string inherited(Func<FolderTree, long, AblageRights.Rule> pick)
      => parentForRule != 0
        ? AblageRights.Describe(ctx, pick(tree, parentForRule))
        : AblageRights.Describe(ctx, new AblageRights.Rule("none", Array.Empty<string>(), 0));

    // The entries left null, the missing error and the trash button on a new folder, take no place
    // in the form.
    var editNodes = new UiNode[]
    {
      error is not null ? Ui.Alert(error, UiTone.Error) : null,
      Ui.Input("name", ctx.T("ablage.field.name"), name) with { Required = true, MaxLength = 120 },
      Ui.Select("parent", ctx.T("ablage.admin.parent"), AblageText.I(parent), folderOptions.ToArray()),
      Ui.TextArea("description", ctx.T("ablage.field.description"), about, rows: 2),

      Ui.Heading(ctx.T("ablage.admin.rights"), 3),
      Ui.Select("read_mode", ctx.T("ablage.admin.readMode"), readMode,
        Ui.Option("", ctx.T("ablage.admin.inheritAs", inherited(AblageRights.Read))),
        Ui.Option("public",  ctx.T("ablage.rights.public")),
        Ui.Option("members", ctx.T("ablage.rights.members")),
        Ui.Option("roles",   ctx.T("ablage.admin.byRoles")),
        Ui.Option("none",    ctx.T("ablage.rights.none"))),
      Ui.Tags("read_roles", ctx.T("ablage.admin.readRoles"), readRoles, known) with { Help = ctx.T("ablage.admin.rolesHelp") },
      Ui.Select("write_mode", ctx.T("ablage.admin.writeMode"), writeMode,
        Ui.Option("", ctx.T("ablage.admin.inheritAs", inherited(AblageRights.Write))),
        Ui.Option("roles", ctx.T("ablage.admin.byRoles")),
        Ui.Option("none", ctx.T("ablage.rights.none"))),
      Ui.Tags("write_roles", ctx.T("ablage.admin.writeRoles"), writeRoles, known) with { Help = ctx.T("ablage.admin.writeHelp") },
      Ui.Checkbox("templates", ctx.T("ablage.admin.isTemplates"),
        req.IsPost ? req.F("templates") is "on" or "true" or "1" : folder?.Templates ?? false)
        with { Help = ctx.T("ablage.admin.isTemplatesHelp") },

      Ui.FormActions(
        Ui.Submit(ctx.T("ablage.admin.save"), UiButtonKind.Primary, "action", "save"),
        folder is not null ? Ui.Submit(ctx.T("ablage.admin.toTrash"), UiButtonKind.Danger, "action", "trash", ctx.T("ablage.admin.trashFolderConfirm", folder.Name), "ti-trash") : null)
    };
    var form = Ui.Form(editNodes);

    // Without an open folder there is nothing else to show.
    if (folder is null)
    {
      // A new folder has no contents yet, so only the form and a help card on rights are shown.
      return PluginResult.Page(Ui.Columns(
        new UiNode[] { Ui.Card(form) },
        new UiNode[] { Ui.Card(ctx.T("ablage.admin.rights"), Ui.Muted(ctx.T("ablage.admin.rightsHelp"))) }),
        ctx.T("ablage.admin.newFolder"));
    }

    // ----- Contents of the open folder ------------------------------

    var files = await store.FilesInAsync(folder.Id, ct);
    // The file's display name links to its detail page, and the stored file name appears below it
    // when a title exists. The search box only appears when the folder holds more than 8 files.
    var fileTable = Ui.Table(
      new[]
      {
        Ui.Column(ctx.T("ablage.field.name")), Ui.Column(ctx.T("ablage.field.version")),
        Ui.Column(ctx.T("ablage.field.size"), true),
        Ui.Column(ctx.T("ablage.field.changed")), Ui.Column("", false, true)
      },
      files.Select(f => Ui.RowFor($"{f.Name} {f.Title} {f.Tags}",
        Ui.Html($"<a href=\"{FileUrl(f.Id)}\"><i class=\"ti {AblageText.Icon(f.Ext)}\" aria-hidden=\"true\"></i> <strong>{AblageText.H(f.Shown)}</strong></a>"
              + (f.Title.Length > 0 ? $"<div class=\"muted\">{AblageText.H(f.Name)}</div>" : "")),
        Ui.Text("v" + AblageText.I(f.Version)) with { Inline = true },
        AblageText.Size(ctx, f.Size),
        Ui.Text(AblageText.Stamp(ctx, f.Updated) + (f.UpdatedName.Length > 0 ? " · " + f.UpdatedName : "")) with { Inline = true },
        Ui.Inline(Ui.Button(ctx.T("ablage.admin.download"), DownloadUrl(f.Id), UiButtonKind.Secondary, "ti-download", true) with { IconOnly = true },
                  Ui.Button(ctx.T("ablage.admin.edit"), FileUrl(f.Id), UiButtonKind.Secondary, "ti-pencil", true),
                  Ui.Action(ctx.T("ablage.admin.toTrash"), new Dictionary<string, string> { ["action"] = "trashFile", ["id"] = AblageText.I(f.Id) },
                    UiButtonKind.Danger, ctx.T("ablage.admin.trashFileConfirm", f.Name), "ti-trash")))),
      search: files.Count > 8 ? ctx.T("ablage.admin.searchFiles") : null, emptyText: ctx.T("ablage.admin.noFiles"));

    // Upload = true marks the form as an upload form. The help text shows the size limit taken
    // from AblageSettings.MaxBytes.
    var uploadForm = Ui.Form(
      Ui.File("file", ctx.T("ablage.admin.chooseFile"), AblageText.Accept) with { Help = ctx.T("ablage.admin.uploadHelp", AblageText.Size(ctx, AblageSettings.MaxBytes(ctx))) },
      Ui.FormActions(Ui.Submit(ctx.T("ablage.admin.upload"), UiButtonKind.Primary, "action", "upload", icon: "ti-upload"))) with { Upload = true };

    // New document
    var templates = await AblageDocs.TemplatesAsync(store, tree, Viewer.Backoffice, ct);
    // The empty value means "no template". Each label is the template name without its extension,
    // followed by its folder path.
    var templateOptions = new List<UiOption> { Ui.Option("", ctx.T("ablage.pub.noTemplate")) };
    templateOptions.AddRange(templates.Select(t => Ui.Option(AblageText.I(t.Id), AblagePrint.StripExt(t.Shown) + " · " + tree.PathText(t.FolderId))));
    // The template picker is left out when there are no templates, and the hint below changes to
    // match.
    var newDocForm = Ui.Form(
      Ui.Input("title", ctx.T("ablage.field.title"), "") with { Required = true, MaxLength = 120, Placeholder = ctx.T("ablage.pub.newDocPlaceholder") },
      templates.Count > 0 ? Ui.Select("template", ctx.T("ablage.pub.template"), "", templateOptions.ToArray()) : null,
      Ui.Muted(templates.Count > 0 ? ctx.T("ablage.pub.newDocHint") : ctx.T("ablage.admin.noTemplatesYet")),
      Ui.FormActions(Ui.Submit(ctx.T("ablage.pub.newDocButton"), UiButtonKind.Primary, "action", "newDoc", icon: "ti-file-pencil")));

    // Only subfolders that are not trashed are listed, each with its effective read rule.
    var subfolders = tree.Children(folder.Id).Where(c => !c.IsTrashed).ToList();
    var subTable = Ui.Table(
      new[] { Ui.Column(ctx.T("ablage.admin.colFolder")), Ui.Column(ctx.T("ablage.admin.colRead")) },
      subfolders.Select(c => Ui.Row(
        Ui.Link(c.Name, FolderUrl(c.Id)),
        RuleText(ctx, AblageRights.Read(tree, c.Id), c.Id))),
      emptyText: ctx.T("ablage.admin.noSubfolders"))
      with { Below = new[] { Ui.Button(ctx.T("ablage.admin.addSub"), FolderUrl(0) + "?parent=" + AblageText.I(folder.Id), UiButtonKind.Secondary, "ti-folder-plus", true) } };

    var contents = new UiNode[]
    {
      Ui.PageHead(tree.PathText(folder.Id), null,
        Ui.Button(ctx.T("ablage.admin.openArea"), PublicFolder(folder.Id), UiButtonKind.Secondary, "ti-external-link") with { NewTab = true }),
      Ui.Card(ctx.T("ablage.admin.files"), fileTable, uploadForm),
      Ui.Card(ctx.T("ablage.pub.newDoc"), newDocForm),
      Ui.Card(ctx.T("ablage.admin.subfolders"), subTable)
    };

    // The side column holds the edit form and the effective rules. RuleText marks a rule that
    // comes from an ancestor.
    var side = new UiNode[]
    {
      Ui.Card(ctx.T("ablage.admin.folderSettings"), form),
      Ui.Card(ctx.T("ablage.admin.effective"), Ui.KeyValue(
        (ctx.T("ablage.admin.colRead"), RuleText(ctx, AblageRights.Read(tree, folder.Id), folder.Id)),
        (ctx.T("ablage.admin.colWrite"), RuleText(ctx, AblageRights.Write(tree, folder.Id), folder.Id)),
        (ctx.T("ablage.admin.created"), AblageText.Stamp(ctx, folder.Created) + (folder.CreatedName.Length > 0 ? " · " + folder.CreatedName : ""))))
    };

    return PluginResult.Page(Ui.Columns(contents, side), folder.Name);
  }
}
