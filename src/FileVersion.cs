namespace NorreRo.Plugin.Ablage;

/// <summary>Eine historische Fassung einer Datei.</summary>
public sealed record FileVersion(
    long Id, long FileId, long Version, string Store, string Original, string Ext,
    string Type, long Size, string Sha256, string Note,
    DateTime? Created, string CreatedBy, string CreatedName);
