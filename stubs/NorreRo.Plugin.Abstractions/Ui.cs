// Stand-in for the site platform's plug-in SDK, written from the plug-in's call sites alone.
// Back-office pages as a tree of node records; the platform's renderer draws them.
namespace NorreRo.Plugin.Abstractions;

/// <summary>
/// Builds back-office page nodes. Null children are left out (they "take no place"); all texts
/// are plain text, escaped by the renderer, except <see cref="Html"/>.
/// </summary>
public static class Ui
{
    // ----- layout

    /// <summary>Nodes one below the other.</summary>
    public static UiStack Stack(params UiNode?[] children) => new(Some(children));

    /// <summary>Nodes side by side in one line, e.g. a table row's buttons.</summary>
    public static UiInline Inline(params UiNode?[] children) => new(Some(children));

    /// <summary>A wide main column and a narrow side column.</summary>
    public static UiColumns Columns(IReadOnlyList<UiNode> main, IReadOnlyList<UiNode> side) => new(main, side);

    public static UiCard Card(string title, params UiNode?[] children) => new(title, Some(children));
    public static UiCard Card(params UiNode?[] children) => new(null, Some(children));

    /// <summary>The head of a page, below the page title: a line such as a folder path, a lead text, and action buttons.</summary>
    public static UiPageHead PageHead(string? subtitle, string? lead, params UiNode?[] actions) => new(subtitle, lead, Some(actions));

    // ----- content

    /// <summary>Markup as it is (not escaped).</summary>
    public static UiHtml Html(string html) => new(html);

    public static UiText Text(string text) => new(text);
    public static UiMuted Muted(string text) => new(text);
    public static UiHeading Heading(string text, int level) => new(text, level);
    public static UiAlert Alert(string text, UiTone tone) => new(text, tone);

    /// <summary>An empty state, e.g. "no preview".</summary>
    public static UiEmpty Empty(string text) => new(text);

    public static UiLink Link(string text, string url) => new(text, url);
    public static UiKeyValue KeyValue(params (string Key, string Value)[] pairs) => new(pairs);
    public static UiStat Stat(string label, string value, string? note, UiTone tone, string? link) => new(label, value, note, tone, link);

    // ----- buttons

    /// <summary>A link styled as a button.</summary>
    public static UiButton Button(string label, string url, UiButtonKind kind = UiButtonKind.Primary, string? icon = null, bool small = false) =>
        new(label, url, kind, icon, small);

    /// <summary>A small POST form of one button that posts <c>action</c> and, unless null, <c>id</c> = <paramref name="value"/>.</summary>
    public static UiAction Action(string label, string action, string? value, UiButtonKind kind, string? confirm = null, string? icon = null) =>
        new(label, value is null ? new Dictionary<string, string> { ["action"] = action } : new Dictionary<string, string> { ["action"] = action, ["id"] = value },
            kind, confirm, icon);

    /// <summary>A small POST form of one button that posts <paramref name="fields"/>.</summary>
    public static UiAction Action(string label, IReadOnlyDictionary<string, string> fields, UiButtonKind kind, string? confirm = null, string? icon = null) =>
        new(label, fields, kind, confirm, icon);

    // ----- tables

    /// <summary>A table; <paramref name="search"/> is the placeholder of a search box over the rows (none if null).</summary>
    public static UiTable Table(IReadOnlyList<UiColumn> columns, IEnumerable<UiTableRow> rows,
        string? search = null, int? pageSize = null, string? emptyText = null) =>
        new(columns, rows.ToList(), search, pageSize, emptyText);

    /// <summary>A column; <paramref name="numeric"/> aligns right, <paramref name="actions"/> marks the buttons' column.</summary>
    public static UiColumn Column(string label, bool numeric = false, bool actions = false) => new(label, numeric, actions);

    /// <summary>A row; a null cell is empty.</summary>
    public static UiTableRow Row(params UiNode?[] cells) => new(null, cells);

    /// <summary>A row that the table's search box finds by <paramref name="search"/>.</summary>
    public static UiTableRow RowFor(string search, params UiNode?[] cells) => new(search, cells);

    /// <summary>A choice list above a table that shows only the rows whose <see cref="UiTableRow.Tags"/> hold the chosen value ("" for all).</summary>
    public static UiListFilter ListFilter(string label, params (string Value, string Label)[] options) =>
        new(label, options.Select(o => new UiOption(o.Value, o.Label)).ToList());

    // ----- forms

    /// <summary>A form, by default posted to the page itself.</summary>
    public static UiForm Form(params UiNode?[] children) => new(Some(children));

    public static UiFormActions FormActions(params UiNode?[] buttons) => new(Some(buttons));

    /// <summary>A submit button; posts <paramref name="name"/> = <paramref name="value"/> unless <paramref name="name"/> is null.</summary>
    public static UiSubmit Submit(string label, UiButtonKind kind = UiButtonKind.Primary, string? name = null, string? value = null,
        string? confirm = null, string? icon = null) => new(label, kind, name, value, confirm, icon);

    public static UiInput Input(string name, string label, string value) => new(name, label, value);
    public static UiTextArea TextArea(string name, string label, string value, int rows = 4) => new(name, label, value, rows);
    public static UiSelect Select(string name, string label, string value, params UiOption[] options) => new(name, label, value, options);
    public static UiOption Option(string value, string label) => new(value, label);

    /// <summary>A comma list of tags, with suggestions.</summary>
    public static UiTags Tags(string name, string label, string value, IEnumerable<string> suggestions) => new(name, label, value, suggestions.ToList());

    /// <summary>A checkbox that posts "on" when ticked.</summary>
    public static UiCheckbox Checkbox(string name, string label, bool isChecked) => new(name, label, isChecked);

    /// <summary>A file input; <paramref name="accept"/> as for <c>&lt;input accept&gt;</c>. Its form needs <see cref="UiForm.Upload"/>.</summary>
    public static UiFile File(string name, string label, string accept) => new(name, label, accept);

    private static IReadOnlyList<UiNode> Some(UiNode?[] nodes) => nodes.OfType<UiNode>().ToList();
}

/// <summary>A node of a back-office page. A plain string stands for a <see cref="UiText"/>.</summary>
public abstract record UiNode
{
    public static implicit operator UiNode(string text) => new UiText(text);
}

public sealed record UiStack(IReadOnlyList<UiNode> Children) : UiNode;
public sealed record UiInline(IReadOnlyList<UiNode> Children) : UiNode;
public sealed record UiColumns(IReadOnlyList<UiNode> Main, IReadOnlyList<UiNode> Side) : UiNode;
public sealed record UiCard(string? Title, IReadOnlyList<UiNode> Children) : UiNode;
public sealed record UiPageHead(string? Subtitle, string? Lead, IReadOnlyList<UiNode> Actions) : UiNode;
public sealed record UiHtml(string Html) : UiNode;

public sealed record UiText(string Text) : UiNode
{
    /// <summary>Kept on one line (no wrapping), e.g. a date in a table cell.</summary>
    public bool Inline { get; init; }
}

public sealed record UiMuted(string Text) : UiNode;
public sealed record UiHeading(string Text, int Level) : UiNode;
public sealed record UiAlert(string Text, UiTone Tone) : UiNode;
public sealed record UiEmpty(string Text) : UiNode;
public sealed record UiLink(string Text, string Url) : UiNode;
public sealed record UiKeyValue(IReadOnlyList<(string Key, string Value)> Pairs) : UiNode;

/// <summary>A dashboard figure: label, value, an optional note, and where it links to.</summary>
public sealed record UiStat(string Label, string Value, string? Note, UiTone Tone, string? Link) : UiNode;

public sealed record UiButton(string Label, string Url, UiButtonKind Kind, string? Icon, bool Small) : UiNode
{
    /// <summary>Shows only the icon; the label becomes its title.</summary>
    public bool IconOnly { get; init; }

    public bool NewTab { get; init; }
}

/// <summary>A one-button POST form with hidden <see cref="Fields"/>, asking <see cref="Confirm"/> first unless null.</summary>
public sealed record UiAction(string Label, IReadOnlyDictionary<string, string> Fields, UiButtonKind Kind, string? Confirm, string? Icon) : UiNode
{
    /// <summary>Shows the label beside the icon; otherwise only the icon, with the label as its title.</summary>
    public bool WithLabel { get; init; }
}

public sealed record UiTable(IReadOnlyList<UiColumn> Columns, IReadOnlyList<UiTableRow> Rows,
    string? Search, int? PageSize, string? EmptyText) : UiNode
{
    /// <summary>Nodes under the table, e.g. a "new" button.</summary>
    public IReadOnlyList<UiNode> Below { get; init; } = [];

    public UiListFilter? Filter { get; init; }
}

public sealed record UiColumn(string Label, bool Numeric, bool Actions);

public sealed record UiTableRow(string? Search, IReadOnlyList<UiNode?> Cells)
{
    /// <summary>What a <see cref="UiListFilter"/> matches, e.g. "file".</summary>
    public string? Tags { get; init; }
}

public sealed record UiListFilter(string Label, IReadOnlyList<UiOption> Options);
public sealed record UiOption(string Value, string Label);

public sealed record UiForm(IReadOnlyList<UiNode> Children) : UiNode
{
    /// <summary>Sent as multipart/form-data, for file inputs.</summary>
    public bool Upload { get; init; }

    /// <summary>Where the form is sent; null: the page itself.</summary>
    public string? Action { get; init; }

    /// <summary>"post" or "get".</summary>
    public string Method { get; init; } = "post";
}

public sealed record UiFormActions(IReadOnlyList<UiNode> Buttons) : UiNode;
public sealed record UiSubmit(string Label, UiButtonKind Kind, string? Name, string? Value, string? Confirm, string? Icon) : UiNode;

/// <summary>A form field posted as <see cref="Name"/>.</summary>
public abstract record UiField(string Name, string Label) : UiNode
{
    public string? Help { get; init; }
}

public sealed record UiInput(string Name, string Label, string Value) : UiField(Name, Label)
{
    public bool Required { get; init; }
    public int? MaxLength { get; init; }
    public string? Placeholder { get; init; }
}

public sealed record UiTextArea(string Name, string Label, string Value, int Rows) : UiField(Name, Label);
public sealed record UiSelect(string Name, string Label, string Value, IReadOnlyList<UiOption> Options) : UiField(Name, Label);
public sealed record UiTags(string Name, string Label, string Value, IReadOnlyList<string> Suggestions) : UiField(Name, Label);
public sealed record UiCheckbox(string Name, string Label, bool Checked) : UiField(Name, Label);
public sealed record UiFile(string Name, string Label, string Accept) : UiField(Name, Label);

public enum UiButtonKind
{
    Primary,
    Secondary,
    Danger,
}

public enum UiTone
{
    Neutral,
    Warn,
    Error,
}
