// Stand-in for the site platform's plug-in SDK, written from the plug-in's call sites alone.
// Descriptions the plug-in registers: blocks, settings, link targets, jobs, routes, operations.
namespace NorreRo.Plugin.Abstractions;

/// <summary>A page block. <see cref="Name"/> and <see cref="Description"/> are text keys.</summary>
public sealed record BlockSpec(string Key, string Name, string Description)
{
    public string? Category { get; init; }

    /// <summary>The icon as inner SVG elements (24 × 24), without the enclosing <c>svg</c>.</summary>
    public string? IconSvg { get; init; }

    public IReadOnlyList<FieldSpec> Fields { get; init; } = [];
}

/// <summary>A field of a block. <see cref="Label"/>, <see cref="Placeholder"/> and option labels are text keys.</summary>
public sealed record FieldSpec(string Key, string Label, FieldKind Kind)
{
    /// <summary>The name of an options source registered with <see cref="IPluginBuilder.OptionsSource"/>.</summary>
    public string? OptionsSource { get; init; }

    public string? Placeholder { get; init; }
    public string? Default { get; init; }
    public IReadOnlyList<FieldOption> Options { get; init; } = [];
}

public enum FieldKind
{
    Text,
    Select,
}

/// <summary>One choice of a select field or setting.</summary>
public sealed record FieldOption(string Value, string Label);

/// <summary>A setting. <see cref="Label"/>, <see cref="Help"/>, <see cref="Group"/> and <see cref="AddLabel"/> are text keys.</summary>
public sealed record SettingSpec(string Key, string Label, SettingKind Kind = SettingKind.Text)
{
    public string? Help { get; init; }

    /// <summary>The heading the setting is listed under.</summary>
    public string? Group { get; init; }

    /// <summary>For <see cref="SettingKind.Lines"/>: the label of the button that adds a line.</summary>
    public string? AddLabel { get; init; }

    public string? Default { get; init; }
}

public enum SettingKind
{
    /// <summary>One line of text.</summary>
    Text,

    /// <summary>An uploaded file; the value is what <see cref="IPluginSite.LoadImageAsync"/> takes.</summary>
    File,

    /// <summary>Several lines, stored as one text with "\n".</summary>
    Lines,

    /// <summary>A colour as <c>#rrggbb</c>.</summary>
    Color,
}

/// <summary>A link target for the site's editors.</summary>
public sealed record LinkTarget(string Label, string Url);

/// <summary>When a job runs.</summary>
public sealed record JobSchedule(TimeSpan Interval)
{
    public static JobSchedule EveryInterval(TimeSpan interval) => new(interval);
}

/// <summary>How a public route may be called.</summary>
public sealed record PublicRouteOptions
{
    public PluginMethod Methods { get; init; } = PluginMethod.Get | PluginMethod.Post;

    /// <summary>Only signed-in members; others are sent to sign in.</summary>
    public bool RequireMember { get; init; }

    /// <summary>A POST must carry the token of <see cref="IPluginContext.Antiforgery"/>.</summary>
    public bool Antiforgery { get; init; }

    /// <summary>At most this many POSTs a minute from one client; null: no limit.</summary>
    public int? PostsPerMinute { get; init; }

    /// <summary>The largest request body; null: the platform's default.</summary>
    public int? MaxBodyMegabytes { get; init; }
}

[Flags]
public enum PluginMethod
{
    Get = 1,
    Post = 2,
}

/// <summary>An operation offered to the assistant and the API.</summary>
public sealed record PluginOperationSpec
{
    /// <param name="name">The operation's name, e.g. <c>file.list</c>.</param>
    /// <param name="description">What it does and which arguments it takes.</param>
    /// <param name="example">Example arguments as JSON text.</param>
    /// <param name="undoable">It changes data; its answer may carry an <c>undo</c> (name and args) that reverses it.</param>
    /// <param name="backOffice">It runs with the platform's back-office rank (no visitor's rights apply).</param>
    /// <param name="undo">It exists to reverse another operation.</param>
    public PluginOperationSpec(string name, string description, string example,
        bool undoable = false, bool backOffice = true, bool undo = false) =>
        (Name, Description, Example, Undoable, BackOffice, Undo) = (name, description, example, undoable, backOffice, undo);

    public string Name { get; }
    public string Description { get; }
    public string Example { get; }
    public bool Undoable { get; }
    public bool BackOffice { get; }
    public bool Undo { get; }
}
