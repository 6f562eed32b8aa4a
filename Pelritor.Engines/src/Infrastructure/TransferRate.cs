namespace Pelritor.Engines.Infrastructure;

/// <summary>How fast a transfer is going, and how long it has left. Rates converge and are never computed to nearly nothing.</summary>
public sealed class TransferRate(TimeSpan window, TimeSpan? settle = null)
{
    private readonly Queue<(TimeSpan Elapsed, long Bytes)> _samples = [];
    private readonly double _settleSeconds = (settle ?? TimeSpan.FromSeconds(0.5)).TotalSeconds;

    /// <summary>Five seconds: long enough that the number means something, short enough to fall when the connection does.</summary>
    public TransferRate() : this(TimeSpan.FromSeconds(5)) { }

    /// <summary>Bytes a second across the window, so the rate is not a single noisy snapshot.</summary>
    public double BytesPerSecond { get; private set; }

    /// <summary>Raw counters watched over a window. Chunk boundaries can repeat a timestamp, so a sample without an elapsed span is ignored rather than read as no time at all.</summary>
    /// <remarks>Every sample after the first is kept until a later one lies a full window back. That turns the measure from "wait for the window to fill" into "converge, but never over fewer than half a second" — which is what makes it usable at all: a rate still climbing off a handful of early chunks reads as ten times the line, and blows the whole estimate up. The span is the denominator and the bytes count cumulatively, so trimming the front stays correct.</remarks>
    public void Add(TimeSpan elapsed, long bytes)
    {
        _samples.Enqueue((elapsed, bytes));
        while (_samples.Count > 2 && elapsed - _samples.ElementAt(1).Elapsed >= window)
        {
            _samples.Dequeue();
        }

        (TimeSpan elapsedT0, long bytesT0) = _samples.Peek();
        double span = (elapsed - elapsedT0).TotalSeconds;
        BytesPerSecond = span < _settleSeconds || span <= 0 ? BytesPerSecond : Math.Max(0, bytes - bytesT0) / span;
    }

    /// <summary>How long remains to move <paramref name="total"/> bytes at the current rate. None before a rate exists at all — a guessed number is worse than none.</summary>
    public TimeSpan? Remaining(long done, long total)
        => BytesPerSecond <= 0 ? null : TimeSpan.FromSeconds(Math.Max(0, total - done) / BytesPerSecond);
}
