/*
 * The files waiting on the home page's queue, shared by everything that hands files over (drops,
 * browser downloads, the command line). FileQueue keeps the order and the one-of-each rule; this
 * class tells listeners when the queue changed. Used from the UI thread.
 */
namespace Pelritor.App.Services;

public sealed class StagedFiles
{
    private readonly FileQueue _queue = new();

    /// <summary>Raised after every change of the queue.</summary>
    public event EventHandler? Changed;

    public IReadOnlyList<string> Paths => _queue.Paths;

    public int Count => _queue.Paths.Count;

    public void Add(IEnumerable<string> paths)
    {
        var before = Count;
        _queue.Add(paths);
        if (Count != before) Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Remove(string path)
    {
        if (_queue.Remove(path)) Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Move(int from, int to)
    {
        _queue.Move(from, to);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        if (Count == 0) return;
        _queue.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
