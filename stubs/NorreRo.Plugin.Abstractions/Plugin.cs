// Stand-in for the site platform's plug-in SDK, written from the plug-in's call sites alone.
// The registration side: what a plug-in hands to the platform when it is loaded.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Abstractions;

/// <summary>A plug-in; the platform creates it and calls <see cref="Configure"/> once at start.</summary>
public interface IPlugin
{
    void Configure(IPluginBuilder b);
}

/// <summary>Everything a plug-in registers with the platform.</summary>
public interface IPluginBuilder
{
    /// <summary>The texts for one locale ("de", "en"), by key; <see cref="IPluginContext.T"/> reads them.</summary>
    void Strings(string locale, IReadOnlyDictionary<string, string> texts);

    IDataBuilder Data { get; }
    ISettingsBuilder Settings { get; }
    IAdminBuilder Admin { get; }

    /// <summary>A named list of choices that a block's select field names in <see cref="FieldSpec.OptionsSource"/>.</summary>
    void OptionsSource(string name, Func<IPluginContext, CancellationToken, Task<IEnumerable<FieldOption>>> options);

    /// <summary>A page block; the handler renders it for the current visitor, its fields in <see cref="IPluginContext.Block"/>.</summary>
    void Block(BlockSpec spec, Func<IPluginContext, CancellationToken, Task<PluginResult>> render);

    /// <summary>Link targets offered to the site's editors, under a group label (a text key).</summary>
    void LinkTargets(string groupLabel, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> targets);

    /// <summary>A handler for a platform event that answers nothing.</summary>
    void On(string name, Func<IPluginContext, JsonNode?, Task> handler);

    /// <summary>A handler for a platform event; a non-null answer is collected by the caller.</summary>
    void On(string name, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler);

    /// <summary>A background job; it answers how many items it dealt with.</summary>
    void Job(string name, JobSchedule schedule, Func<IPluginContext, CancellationToken, Task<int>> run);

    /// <summary>A public page at <paramref name="pattern"/> (with <c>{name}</c> route values, read by <see cref="IPluginRequest.R"/>).</summary>
    void Route(string pattern, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, PublicRouteOptions options);

    /// <summary>An operation for the assistant/API; the handler gets the JSON arguments and answers JSON.</summary>
    void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode>> handler);
}

/// <summary>The plug-in's part of the back office.</summary>
public interface IAdminBuilder
{
    /// <summary>The plug-in's section in the back-office navigation; <paramref name="order"/> sorts it within its group.</summary>
    IAdminSection Section(string label, string icon, AdminGroup group, int order);

    /// <summary>A tile on the back-office dashboard.</summary>
    void Tile(Func<IPluginContext, CancellationToken, Task<UiStat>> tile);
}

/// <summary>A back-office section: its pages and its navigation links.</summary>
public interface IAdminSection
{
    /// <summary>A page at <paramref name="pattern"/> below the section (e.g. <c>files/{id}</c>); <paramref name="permission"/> null: every admin.</summary>
    IAdminSection Page(string pattern, string? permission, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler);

    /// <summary>
    /// A navigation link (label and icon) to one of the section's pages. The link also shows as
    /// the current one on the pages matching <paramref name="activeOn"/>.
    /// </summary>
    IAdminSection Link(string label, string page, string icon, string? permission, bool newTab, IReadOnlyList<string>? activeOn = null);
}

/// <summary>Where a back-office section is listed.</summary>
public enum AdminGroup
{
    Content,
}

/// <summary>The plug-in's settings, shown by the platform's settings form.</summary>
public interface ISettingsBuilder
{
    ISettingsBuilder Add(SettingSpec spec);

    /// <summary>A whole number between <paramref name="lo"/> and <paramref name="hi"/>.</summary>
    ISettingsBuilder Number(string key, string label, long defaultValue, long lo, long hi, string? help = null);

    /// <summary>One of <paramref name="options"/>.</summary>
    ISettingsBuilder Choice(string key, string label, string defaultValue, IReadOnlyList<FieldOption> options, string? help = null);
}

/// <summary>The plug-in's tables; each gets an <c>id</c> primary key of its own.</summary>
public interface IDataBuilder
{
    void Table(string name, Action<IDataTableBuilder> columns);
}

/// <summary>The columns and indexes of one table.</summary>
public interface IDataTableBuilder
{
    /// <summary>A 64-bit integer column; <paramref name="defaultValue"/> is its SQL default as text.</summary>
    IDataTableBuilder Int(string name, bool notNull = false, string? defaultValue = null);

    /// <summary>A text column; <paramref name="defaultValue"/> is its default.</summary>
    IDataTableBuilder Text(string name, bool notNull = false, string? defaultValue = null);

    /// <summary>A point in time (UTC).</summary>
    IDataTableBuilder Timestamp(string name);

    IDataTableBuilder Index(params string[] columns);
    IDataTableBuilder UniqueIndex(params string[] columns);
}
