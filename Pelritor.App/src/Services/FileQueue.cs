/*
 * Keeps an ordered list of paths where no two are equal under FileSystemPaths.Comparer; Add,
 * Remove and Move all keep that rule, and Paths exposes the same list object, so readers see later
 * changes.
 */
using Pelritor.Core.Platform;

namespace Pelritor.App.Services;

/// <summary>
/// The files the queue has taken, and in what order.
///
/// It comes back read-only so the UI cannot break the rule for adding by appending to a list
/// it was handed.
/// </summary>
internal sealed class FileQueue
{
    private readonly List<string> _paths = new();

    public IReadOnlyList<string> Paths => _paths;

    /// <summary>
    /// Adds each path that is not in the queue already.
    /// </summary>
    public void Add(IEnumerable<string> paths)
    {
        // Later paths are checked against each accepted one, so duplicates within one batch are
        // dropped too and the first one keeps its position.
        foreach (var path in paths)
        {
            // One queue, one of each file.
            if (!_paths.Contains(path, FileSystemPaths.Comparer)) _paths.Add(path);
        }
    }

    /// <summary>
    /// Takes a file off the queue if it is in it, and says whether it was.
    /// </summary>
    public bool Remove(string path)
    {
        var at = _paths.FindIndex(p => FileSystemPaths.Comparer.Equals(p, path));
        if (at < 0) return false;
        _paths.RemoveAt(at);
        return true;
    }

    /// <summary>
    /// Moves the file at <paramref name="from"/> to <paramref name="to"/>. A move that would change
    /// nothing, or that is out of range, does nothing.
    /// </summary>
    public void Move(int from, int to)
    {
        // to is the final index: Move(0, 2) on [a, b, c] removes a to give [b, c], then inserts it
        // at 2, giving [b, c, a].
        if (from == to || from < 0 || to < 0 || from >= _paths.Count || to >= _paths.Count) return;
        var path = _paths[from];
        _paths.RemoveAt(from);
        _paths.Insert(to, path);
    }

    /// <summary>
    /// Forgets every file.
    /// </summary>
    public void Clear() => _paths.Clear();
}
