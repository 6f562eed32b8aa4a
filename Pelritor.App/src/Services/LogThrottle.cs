/*
 * Keeps, per event kind, when the last line passed and how many events were held since, under one
 * lock; callers check TryEnter and append HeldText of the returned count.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pelritor.App.Services;

/// <summary>
/// Suppresses repeats of per-keystroke failure log lines: at most one line per
/// kind per interval, counting what was held back (which we surface on the
/// next line that passes).
/// </summary>
internal sealed class LogThrottle(TimeSpan interval, TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Dictionary<string, (DateTimeOffset Start, int Held)> _kinds =
        new(StringComparer.Ordinal);
    private readonly Lock _lock = new();

    /// <summary>
    /// True when this event earns a log line; `held` says how many events of
    /// the same kind were withheld since the last line that passed.
    /// </summary>
    public bool TryEnter(string kind, out int held)
    {
        using var _ = _lock.EnterScope();

        var now = _time.GetUtcNow();
        // The window runs from the last event that passed, and held events don't extend it: with a
        // 1s interval, events at 0.4s and 0.8s are held, and one at 1.1s passes with held 2.
        if (_kinds.TryGetValue(kind, out var state) && now - state.Start < interval)
        {
            _kinds[kind] = (state.Start, state.Held + 1);
            held = 0;
            return false;
        }

        // For a kind not seen before, state is the default, so held is 0.
        held = state.Held;
        _kinds[kind] = (now, 0);
        return true;
    }

    /// <summary>Suffix text for the line that passed, naming what it marks.</summary>
    public static string HeldText(int held) =>
        held <= 0 ? "" : $" ({held} more since the last one)";
}
