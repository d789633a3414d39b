namespace NorreRo.Plugin.Ablage;

/// <summary>Ein Eintrag im Protokoll.</summary>
public sealed record Activity(
    long Id, DateTime? At, string By, string ByName, string Action,
    string Kind, long ItemId, string ItemName, string Detail);
