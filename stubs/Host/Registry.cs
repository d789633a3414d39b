// Stand-in for the site platform: the builder handed to IPlugin.Configure. It records every
// registration as it is made; Pages.cs, Settings.cs and Api.cs serve what it holds. A name
// registered twice is refused at start.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Host;

public sealed record RouteReg(string Pattern, Func<IPluginContext, CancellationToken, Task<PluginResult>> Handler, PublicRouteOptions Options);
public sealed record AdminPageReg(string Pattern, string? Permission, Func<IPluginContext, CancellationToken, Task<PluginResult>> Handler);
public sealed record AdminLinkReg(string Label, string Page, string Icon, string? Permission, bool NewTab, IReadOnlyList<string> ActiveOn);
public sealed record BlockReg(BlockSpec Spec, Func<IPluginContext, CancellationToken, Task<PluginResult>> Render);
public sealed record LinkGroupReg(string Label, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> Targets);
public sealed record JobReg(string Name, JobSchedule Schedule, Func<IPluginContext, CancellationToken, Task<int>> Run);
public sealed record OperationReg(PluginOperationSpec Spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode>> Handler);
public sealed record EventReg(string Name, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> Handler);

public enum SettingType { Text, File, Lines, Color, Number, Choice }

/// <summary>A declared setting, whichever of Add, Number and Choice declared it.</summary>
public sealed record SettingDef(string Key, string Label, SettingType Type, string? Default, string? Help, string? Group)
{
    public long Lo { get; init; }
    public long Hi { get; init; }
    public IReadOnlyList<FieldOption> Options { get; init; } = [];
}

public sealed class AdminSectionReg(string label, string icon, AdminGroup group, int order) : IAdminSection
{
    public string Label { get; } = label;
    public string Icon { get; } = icon;
    public AdminGroup Group { get; } = group;
    public int Order { get; } = order;
    public List<AdminPageReg> Pages { get; } = [];
    public List<AdminLinkReg> Links { get; } = [];

    public IAdminSection Page(string pattern, string? permission, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler)
    {
        Registry.Once(Pages.Select(p => p.Pattern), pattern, "admin page");
        Pages.Add(new AdminPageReg(pattern, permission, handler));
        return this;
    }

    public IAdminSection Link(string label, string page, string icon, string? permission, bool newTab, IReadOnlyList<string>? activeOn = null)
    {
        Links.Add(new AdminLinkReg(label, page, icon, permission, newTab, activeOn ?? []));
        return this;
    }
}

public sealed class Registry(IDataBuilder data) : IPluginBuilder, IAdminBuilder, ISettingsBuilder
{
    /// <summary>Texts by locale, then key.</summary>
    public Dictionary<string, Dictionary<string, string>> Texts { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<SettingDef> SettingDefs { get; } = [];
    public List<AdminSectionReg> Sections { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<UiStat>>> Tiles { get; } = [];
    public Dictionary<string, Func<IPluginContext, CancellationToken, Task<IEnumerable<FieldOption>>>> OptionsSources { get; } = [];
    public List<BlockReg> Blocks { get; } = [];
    public List<LinkGroupReg> LinkGroups { get; } = [];
    public List<EventReg> Events { get; } = [];
    public List<JobReg> Jobs { get; } = [];
    public List<RouteReg> Routes { get; } = [];
    public List<OperationReg> Operations { get; } = [];

    public IDataBuilder Data { get; } = data;
    public ISettingsBuilder Settings => this;
    public IAdminBuilder Admin => this;

    internal static void Once(IEnumerable<string> taken, string name, string what)
    {
        if (taken.Contains(name, StringComparer.Ordinal)) throw new InvalidOperationException($"The {what} '{name}' is registered twice.");
    }

    public void Strings(string locale, IReadOnlyDictionary<string, string> texts)
    {
        if (!Texts.TryGetValue(locale, out var table)) Texts[locale] = table = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, text) in texts) table[key] = text;
    }

    public void OptionsSource(string name, Func<IPluginContext, CancellationToken, Task<IEnumerable<FieldOption>>> options)
    {
        Once(OptionsSources.Keys, name, "options source");
        OptionsSources[name] = options;
    }

    public void Block(BlockSpec spec, Func<IPluginContext, CancellationToken, Task<PluginResult>> render)
    {
        Once(Blocks.Select(x => x.Spec.Key), spec.Key, "block");
        Blocks.Add(new BlockReg(spec, render));
    }

    public void LinkTargets(string groupLabel, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> targets) =>
        LinkGroups.Add(new LinkGroupReg(groupLabel, targets));

    public void On(string name, Func<IPluginContext, JsonNode?, Task> handler) =>
        Events.Add(new EventReg(name, async (ctx, payload, _) => { await handler(ctx, payload); return null; }));

    public void On(string name, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler) =>
        Events.Add(new EventReg(name, handler));

    public void Job(string name, JobSchedule schedule, Func<IPluginContext, CancellationToken, Task<int>> run)
    {
        Once(Jobs.Select(j => j.Name), name, "job");
        Jobs.Add(new JobReg(name, schedule, run));
    }

    public void Route(string pattern, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, PublicRouteOptions options)
    {
        Once(Routes.Select(r => r.Pattern), pattern, "route");
        Routes.Add(new RouteReg(pattern, handler, options));
    }

    public void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode>> handler)
    {
        Once(Operations.Select(o => o.Spec.Name), spec.Name, "operation");
        Operations.Add(new OperationReg(spec, handler));
    }

    // ----- IAdminBuilder

    public IAdminSection Section(string label, string icon, AdminGroup group, int order)
    {
        var section = new AdminSectionReg(label, icon, group, order);
        Sections.Add(section);
        return section;
    }

    public void Tile(Func<IPluginContext, CancellationToken, Task<UiStat>> tile) => Tiles.Add(tile);

    // ----- ISettingsBuilder

    public ISettingsBuilder Add(SettingSpec spec)
    {
        var type = spec.Kind switch
        {
            SettingKind.File => SettingType.File,
            SettingKind.Lines => SettingType.Lines,
            SettingKind.Color => SettingType.Color,
            _ => SettingType.Text,
        };
        return Declare(new SettingDef(spec.Key, spec.Label, type, spec.Default, spec.Help, spec.Group));
    }

    public ISettingsBuilder Number(string key, string label, long defaultValue, long lo, long hi, string? help = null) =>
        Declare(new SettingDef(key, label, SettingType.Number, defaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture), help, null)
        {
            Lo = lo, Hi = hi,
        });

    public ISettingsBuilder Choice(string key, string label, string defaultValue, IReadOnlyList<FieldOption> options, string? help = null) =>
        Declare(new SettingDef(key, label, SettingType.Choice, defaultValue, help, null) { Options = options });

    private ISettingsBuilder Declare(SettingDef def)
    {
        Once(SettingDefs.Select(d => d.Key), def.Key, "setting");
        SettingDefs.Add(def);
        return this;
    }
}
