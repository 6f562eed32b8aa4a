namespace Pelritor.Engines.Infrastructure;

/// <summary>Watches whether an engine is making progress.</summary>
/// <remarks>
/// A deadline only knows what a job is worth, not how long its work takes: a language-model request on a large
/// document can be legitimately slow, and the same engine finishes a small one in seconds. The watch gives a slow job
/// the time it needs and still stops one that has gone quiet. <see cref="Touch"/> says the engine did something; the
/// call gives up when nothing has happened for <c>Limit</c>. The clock is injected so tests do not wait in real time.
/// </remarks>
internal sealed class StallWatch
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(1);
    private readonly TimeProvider _time;
    private long _lastActivity;

    public StallWatch(TimeSpan limit, TimeProvider? time = null)
    {
        Limit = limit;
        _time = time ?? TimeProvider.System;
        _lastActivity = _time.GetTimestamp();
    }

    public TimeSpan Limit { get; }
    public void Touch() => Volatile.Write(ref _lastActivity, _time.GetTimestamp());
    public bool IsStalled => _time.GetElapsedTime(Volatile.Read(ref _lastActivity)) > Limit;

    /// <summary>Waits while the engine keeps making progress.</summary>
    /// <returns>False when the engine stalled and was given up on; exiting, or a caller cancellation, return normally or throw.</returns>
    public async Task<bool> WaitAsync(
        Task exited,
        CancellationToken cancellationToken,
        TimeSpan? interval = null)
    {
        while (!exited.IsCompleted)
        {
            await Task.WhenAny(exited, Task.Delay(interval ?? DefaultInterval, _time, cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();
            if (!exited.IsCompleted && IsStalled)
            {
                return false;
            }
        }

        await exited;
        return true;
    }
}
