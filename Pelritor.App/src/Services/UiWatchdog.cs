/*
 * Detects UI thread stalls by posting a callback through the supplied delegate once per second
 * from a timer and measuring how long it takes to run. Tick and Pong share the pending timestamp
 * and the reported flag under one lock, because they run on different threads. Only one ping is
 * outstanding at a time. Nothing ticks until Start is called.
 */
using Microsoft.Extensions.Logging;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using System.Threading;

namespace Pelritor.App.Services;

/// <summary>
/// Notices that the UI thread has stopped answering.
/// </summary>
/// <remarks>
/// Posts a ping to the UI thread every interval; if it is still unanswered after the threshold,
/// whatever gets in the thread's way gets a line in the log, and another once it answers again.
/// </remarks>
internal sealed class UiWatchdog : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    public static readonly TimeSpan DefaultThreshold = TimeSpan.FromSeconds(5);

    private readonly Action<Action> _post;
    private readonly ILogger _log;
    private readonly TimeProvider _time;
    private readonly TimeSpan _threshold;
    private readonly Lock _lock = new();

    /// <summary>
    /// This is set when a ping is posted and cleared when it runs or posting fails. Non-null means
    /// a ping is in flight.
    /// </summary>
    private DateTimeOffset? _pingSentAt;
    /// <summary>
    /// This limits the warning to one per stall. Pong resets it.
    /// </summary>
    private bool _reported;
    private ITimer? _timer;

    public UiWatchdog(Action<Action> post, ILogger log, TimeProvider? time = null, TimeSpan? threshold = null)
    {
        _post = post;
        _log = log;
        _time = time ?? TimeProvider.System;
        _threshold = threshold ?? DefaultThreshold;
    }

    /// <summary>
    /// The ??= means a repeated Start keeps the first timer.
    /// </summary>
    public void Start() => _timer ??= _time.CreateTimer(_ => Tick(), null, Interval, Interval);

    internal void Tick()
    {
        lock (_lock)
        {
            // A ping is still outstanding from an earlier tick, so the loop may be stalled.
            if (_pingSentAt is { } sentAt)
            {
                var stalled = _time.GetUtcNow() - sentAt;
                // With exact one-second ticks and the default threshold, a ping sent at 0 s is
                // still only 5 s old at the tick at 5 s, which is not greater. So the warning
                // comes at the tick at 6 s and reads 6 s.
                if (!_reported && stalled > _threshold)
                {
                    _reported = true;
                    _log.LogWarning("UI thread blocked for {Seconds:0} s", stalled.TotalSeconds);
                }
                return;
            }
            _pingSentAt = _time.GetUtcNow();
        }

        // The post runs outside the lock, so the timer thread does not hold the lock while the
        // post delegate runs.
        try { _post(Pong); }
        catch (InvalidOperationException)
        {
            // Dropping the mark lets the next tick try again instead of counting an unposted ping
            // as a stall.
            lock (_lock) _pingSentAt = null;
        }
    }

    private void Pong()
    {
        lock (_lock)
        {
            // Recovery is logged only after a warning. The duration is measured from the send
            // time, so it includes the wait before the warning.
            if (_reported && _pingSentAt is { } sentAt)
                _log.LogInformation("UI thread responsive again after {Seconds:0.0} s", (_time.GetUtcNow() - sentAt).TotalSeconds);
            _pingSentAt = null;
            _reported = false;
        }
    }

    public void Dispose()
    {
        // This stops further ticks. A ping already posted may still run Pong afterwards.
        _timer?.Dispose();
        _timer = null;
    }
}
