/*
 * Collapses the one-process-per-file launches of a file-manager selection into a single answer.
 * The first lone file that belongs to a multi-file selection reads that selection through the
 * supplied delegate, returns all of it, and records the other files as expected. Later launches
 * carrying those files then return nothing for them. Every call stamps _last, which drives both
 * the one-second gate and the fifteen-second expiry.
 */
using Pelritor.Core.Platform;

namespace Pelritor.App.Services;

/// <summary>
/// Merges launches that belong to one file-manager selection. A file manager may
/// launch one process per selected file; when a single file arrives that is part
/// of the current multi-file selection, the whole selection is answered at once and
/// the other files of it are expected to arrive on their own and are swallowed.
///
/// Owned and called from the UI thread, so nothing here locks.
/// </summary>
internal sealed class SelectionLaunches
{
    private readonly Func<IReadOnlyList<string>> _readSelection;
    private readonly TimeProvider _time;
    /// <summary>
    /// Files of an answered selection that have not arrived yet; FileSystemPaths.Comparer lets
    /// launch paths and selection paths match.
    /// </summary>
    private readonly HashSet<string> _expected;
    private DateTimeOffset _last;

    public SelectionLaunches(Func<IReadOnlyList<string>> readSelection, TimeProvider? time = null)
    {
        _readSelection = readSelection;
        _time = time ?? TimeProvider.System;
        _expected = new(FileSystemPaths.Comparer);
        // MinValue makes the first gap huge, so the first launch passes the one-second gate.
        _last = DateTimeOffset.MinValue;
    }

    /// <summary>The paths this launch carries, minus those already answered. When a single
    /// file arrives, nothing else is owed and the last launch is not too recent, the current
    /// selection is read; if it holds that file and at least one more, the whole selection is
    /// answered and its other files are expected later.</summary>
    public IReadOnlyList<string> Arrived(IReadOnlyList<string> files)
    {
        var now = _time.GetUtcNow();
        // Measured from the previous call of any kind, so each launch in a burst refreshes the
        // clock.
        var within = now - _last;
        _last = now;
        // an expectation left too long ago must not swallow a later, unrelated file
        if (within > ExpectFor)
            _expected.Clear();
        // Remove both drops an expected file and consumes its expectation; with {b,c} expected, a
        // launch of b returns an empty list.
        var own = files.Where(f => !_expected.Remove(f)).ToList();

        // A lone file arriving 0.5 s after another launch, or while expectations remain, is
        // returned as it is, without reading the selection.
        if (files.Count != 1 || own.Count != 1 || _expected.Count > 0 || within < NewRequestAfter)
            return own;
        var selection = _readSelection();
        if (selection.Count < 2 || !selection.Contains(own[0], FileSystemPaths.Comparer))
            return own;
        _expected.UnionWith(selection);
        // For selection {a,b,c} arriving as a, this leaves {b,c} expected and returns [a,b,c].
        _expected.Remove(own[0]);    // this one is answered here
        return selection;
    }

    /// <summary>A selection is only read when this long has passed since the last launch.</summary>
    private static readonly TimeSpan NewRequestAfter = TimeSpan.FromSeconds(1);

    /// <summary>How long the remaining files of an answered selection are expected.</summary>
    private static readonly TimeSpan ExpectFor = TimeSpan.FromSeconds(15);
}
