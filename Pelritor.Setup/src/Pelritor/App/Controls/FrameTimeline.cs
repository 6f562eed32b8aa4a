namespace Pelritor.App.Controls;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The pure clock of a sliding animation: which of its frames is current, how long every one stays, and WHEN it
/// finished — so an animated poster yields one loop to the next slide at a defined instant instead of guessing
/// one second per loop. The media player's decoding loop is its only caller: it owns the clock and the decoder,
/// while this owns frame selection (so the loop can redraw only a changed frame — a per-tick downsampled decode of
/// a multi-megapixel poster spent half a frame-budget per decode without ever changing the picture) and the
/// pacing. Taking explicit <see cref="TimeSpan"/> steps — never stamping <see cref="DateTime.UtcNow"/> — keeps
/// every boundary decidable off the app's clock.
/// </summary>
public sealed class FrameTimeline
{
    /// <summary>
    /// Durations are in milliseconds, one per frame. The list is kept as given and not copied.
    /// </summary>
    private readonly IReadOnlyList<int> _durations;
    private readonly int _plays;
    private readonly double _loopMilliseconds;

    /// <summary>
    /// Milliseconds spent in the current frame so far; kept below that frame's duration except at
    /// the finished hold.
    /// </summary>
    private double _inFrame;
    private int _played;

    public FrameTimeline(IReadOnlyList<int> durations, int repetitionCount)
    {
        if (durations.Count == 0)
            throw new ArgumentException("An animation has at least one frame.", nameof(durations));

        _durations = durations;
        // RepetitionCount is the count of EXTRA plays; a negative count loops forever.
        _plays = repetitionCount < 0 ? 0 : repetitionCount + 1;
        // The loop length uses the same 1 ms floor as Advance, so the cap on a step is at least
        // one ms per frame; for example, durations 0, 40, 60 give 101.
        _loopMilliseconds = durations.Sum(static d => (double)Math.Max(1, d));
    }

    public int Frame { get; private set; }

    /// <summary>Every play has shown — the poster is on screen and will not change again.</summary>
    public bool IsFinished { get; private set; }

    /// <summary>
    /// How long before <see cref="Frame"/> ends — the longest the loop may sleep without missing the next
    /// picture. A single-frame animation never ends on its own (it IS its poster), so it only ends with the slide.
    /// </summary>
    public TimeSpan UntilNextFrame =>
        !IsFinished && _durations.Count >= 2
            ? TimeSpan.FromMilliseconds(Math.Max(0, Math.Max(1, _durations[Frame]) - _inFrame))
            : System.Threading.Timeout.InfiniteTimeSpan;

    /// <summary>
    /// Steps <paramref name="elapsed"/> forward and shows the current frame. Returns whether it changed — the
    /// caller's cue to repaint, since an ImageBrush only repaints when its source REFERENCE is reassigned.
    /// </summary>
    public bool Advance(TimeSpan elapsed)
    {
        if (IsFinished || _durations.Count < 2 || elapsed <= TimeSpan.Zero)
            return false;

        // Capping one step at a whole loop means a long stall (a suspended app, a debugger pause)
        // costs at most one pass through the frames instead of spinning through many loops at
        // once.
        _inFrame += Math.Min(elapsed.TotalMilliseconds, _loopMilliseconds);

        var last = Frame;
        // Frame durations below 1 ms count as 1 ms, as they do in the loop total, so a zero-length
        // frame can never make this loop run forever.
        while (_inFrame >= Math.Max(1, _durations[Frame]))
        {
            _inFrame -= Math.Max(1, _durations[Frame]);
            if (Frame + 1 < _durations.Count)
            {
                Frame++;
            }
            else if (_plays != 0 && ++_played >= _plays)
            {
                // Finished: hold the real final frame at zero progress rather than wrap and replay it.
                IsFinished = true;
                _inFrame = 0;
                break;
            }
            else
            {
                // Reached on an infinite loop (_plays is 0) or with plays still left, so the
                // animation wraps back to its first frame.
                Frame = 0;
            }
        }

        return Frame != last;
    }

    /// <summary>
    /// Brings back the state of a fresh instance, so the same animation can replay when its slide
    /// is shown again.
    /// </summary>
    public void Reset()
    {
        Frame = 0;
        _inFrame = 0;
        _played = 0;
        IsFinished = false;
    }
}
