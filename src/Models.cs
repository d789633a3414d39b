namespace NorreRo.Plugin.Ablage;

/// <summary>An Ablage Ordner.</summary>
public sealed record Folder(
    long Id,
    long ParentId,
    string Name,
    string Description,
    long Sort,
    string ReadMode,
    string ReadRoles,
    string WriteMode,
    string WriteRoles,
    DateTime? Created,
    string CreatedBy,
    string CreatedName,
    DateTime? Updated,
    DateTime? Deleted,
    string DeletedBy,
    string DeletedName,
    bool Templates = false)
{
    /// <summary>True when this Ordner is in the trashed Ablage.</summary>
    public bool IsTrashed => Deleted is not null;
}

/// <summary>An Ablage File.</summary>
public sealed record FileItem(
    long Id,
    long FolderId,
    string Name,
    string Title,
    string Description,
    string Tags,
    string Ext,
    string Type,
    long Size,
    string Sha256,
    long Version,
    long Downloads,
    DateTime? Created,
    string CreatedBy,
    string CreatedName,
    DateTime? Updated,
    string UpdatedBy,
    string UpdatedName,
    DateTime? Deleted,
    string DeletedBy,
    string DeletedName)
{
    /// <summary>True when this File is in the trashed Ablage.</summary>
    public bool IsTrashed => Deleted is not null;

    /// <summary>The Tags as a list.</summary>
    public IReadOnlyList<string> TagList => AblageText.SplitTags(Tags);

    /// <summary>Title when set, else Name.</summary>
    public string Shown => Title.Length > 0 ? Title : Name;
}
