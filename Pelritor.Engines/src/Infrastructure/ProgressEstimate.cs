namespace Pelritor.Engines.Infrastructure;

/// <summary>
/// Moves a progress bar through a span while an engine that reports nothing works: it approaches the top of the
/// span as the expected time passes, and never reaches it until the work is done.
/// </summary>
public static class ProgressEstimate
{
    private static readonly TimeSpan Beat = TimeSpan.FromMilliseconds(250);

    /// <summary>Reports from <paramref name="low"/> towards <paramref name="high"/> until disposed.</summary>
    public static IDisposable Start(IProgress<double>? progress, TimeSpan expected, double low, double high)
    {
        if (progress is null) return new Timer(_ => { });
        var started = TimeProvider.System.GetTimestamp();
        progress.Report(low);
        return new Timer(_ =>
        {
            // Two thirds of the span by the expected time, then slower and slower.
            double elapsed = TimeProvider.System.GetElapsedTime(started).TotalSeconds;
            double share = 1 - Math.Exp(-elapsed / Math.Max(0.001, expected.TotalSeconds) * 1.1);
            progress.Report(low + (high - low) * share);
        }, null, Beat, Beat);
    }
}
