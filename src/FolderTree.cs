/*
 * Holds all folders in memory, indexed by id and by parent id, and answers tree questions from
 * that snapshot. The upward questions share SelfAndAncestors and its guard against loops. The
 * downward walks track visited ids so looping data never repeats a folder. Parent id 0 means the
 * top level.
 */
namespace NorreRo.Plugin.Ablage;

/// <summary>The folders, arranged — and the questions worth answering about them.</summary>
/// <remarks>
/// Each of these walks upwards a handful of steps or down breadth-first.
/// </remarks>
public sealed class FolderTree
{
    public FolderTree(IEnumerable<Folder> folders)
    {
        All = folders.ToList();
        // ToDictionary throws if two folders share an id.
        _byId = All.ToDictionary(f => f.Id);
        _children = All.ToLookup(f => f.ParentId);
    }

    public IReadOnlyList<Folder> All { get; }
    private readonly Dictionary<long, Folder> _byId;
    private readonly ILookup<long, Folder> _children;

    public bool Exists(long id) => _byId.ContainsKey(id);
    public Folder? Get(long id) => _byId.TryGetValue(id, out var f) ? f : null;
    public IEnumerable<Folder> Children(long parentId) => _children[parentId].OrderBy(f => f.Sort).ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>The folder itself, then its parents, up to the top.</summary>
    /// <remarks>Stops rather than following a parent chain that goes round, so a bad row cannot hang the page.</remarks>
    public IEnumerable<Folder> SelfAndAncestors(long id)
    {
        var seen = new HashSet<long>();
        // Stops at the top, at a parent id missing from the tree, at a repeated id, or after 64
        // folders; an unknown id yields nothing.
        for (var f = Get(id); f != null && seen.Add(f.Id) && seen.Count <= 64; f = f.ParentId == 0 ? null : Get(f.ParentId))
            yield return f;
    }

    /// <summary>Top-down route to a folder, for a breadcrumb.</summary>
    public IReadOnlyList<Folder> Path(long id) => SelfAndAncestors(id).Reverse().ToList();

    /// <summary>Whether a folder, or any folder above it, has been binned.</summary>
    public bool IsGone(long id) => SelfAndAncestors(id).Any(f => f.IsTrashed);

    /// <summary>Every folder below this one.</summary>
    public IReadOnlyList<Folder> Descendants(long id)
    {
        var result = new List<Folder>();
        // Seeding seen with the start keeps the folder itself out of the result even if a loop
        // leads back; order is breadth-first, unsorted.
        var seen = new HashSet<long> { id };
        var queue = new Queue<long>();
        queue.Enqueue(id);
        while (queue.Count > 0)
        {
            foreach (var c in _children[queue.Dequeue()])
                if (seen.Add(c.Id)) { result.Add(c); queue.Enqueue(c.Id); }
        }
        return result;
    }

    /// <summary>Whether moving <paramref name="id"/> under <paramref name="newParent"/> would put a folder underneath itself.</summary>
    public bool WouldLoop(long id, long newParent) => newParent == id || newParent != 0 && Descendants(id).Any(d => d.Id == newParent);

    /// <summary>Every folder in top-down order with how deep it sits — for a dropdown of destinations.</summary>
    public IReadOnlyList<(Folder Folder, int Depth)> Flat(bool withTrashed = false)
    {
        var list = new List<(Folder, int)>();
        var seen = new HashSet<long>();
        void Walk(long parent, int depth)
        {
            foreach (var f in Children(parent))
            {
                // Marked seen before the trash test, so a binned folder is not listed again as a
                // loose one below.
                if (!seen.Add(f.Id)) continue;
                // A binned folder is left out together with everything under it unless withTrashed
                // is set.
                if (withTrashed || !f.IsTrashed) { list.Add((f, depth)); Walk(f.Id, depth + 1); }
            }
        }
        Walk(0, 0);
        // Anything else left loose under a parent that does not exist.
        foreach (var f in All.Where(f => !seen.Contains(f.Id) && f.ParentId != 0 && !Exists(f.ParentId) && (withTrashed || !f.IsTrashed)))
        {
            seen.Add(f.Id);
            // A loose folder is listed at depth 0 with its subtree from depth 1; the Where is
            // lazy, so folders already reached are skipped.
            list.Add((f, 0));
            Walk(f.Id, 1);
        }
        return list;
    }

    /// <summary>The names on the way down, joined into one line.</summary>
    public string PathText(long id) => string.Join(" / ", Path(id).Select(f => f.Name));
}
