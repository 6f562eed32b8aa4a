/*
 * Runs a trim of managed, engine and native memory once the conversion queue has gone quiet,
 * instead of right after each job. Every finished job calls Request, which sets a pending flag and
 * restarts a one-shot timer. When the timer fires, OnQuiet re-arms it if the queue is busy, or
 * clears the flag and runs the trim. The flags are guarded by _lock, but the trim itself runs
 * outside the lock. Trim measures memory before and after, releases engine caches, runs two full
 * collections and trims the working set and native heap, then logs the result.
 */
using System.Diagnostics;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;
using Pelritor.Platform.Linux;
using Pelritor.Platform.Windows;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services;

/// <summary>
/// Returns memory to the operating system at quiet moments, once the conversion queue has been
/// idle for <see cref="IdleDelay"/>, rather than while a conversion is still running.
/// </summary>
public sealed class MemoryTrimmer : IDisposable
{
    private readonly Lock _lock = new();
    private readonly Func<bool> _busy;
    private readonly Action _trim;
    private readonly TimeSpan _delay;
    private readonly Timer _timer;
    private bool _requested;
    private bool _disposed;
    private const long Megabyte = 1024 * 1024;
    public static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A job may start while the timer is firing, between the check and the release. The trim
    /// then runs in the middle of that job.
    /// </summary>
    public MemoryTrimmer(JobQueue queue, ILogger<MemoryTrimmer> log)
        : this(() => queue.IsBusy, () => Trim(log), IdleDelay)
    {
        // Every finished job counts as a request, so the trim waits until the last job in a run
        // has been followed by a full idle delay.
        queue.JobFinished += (_, _) => Request();
    }

    internal MemoryTrimmer(Func<bool> busy, Action trim, TimeSpan delay)
    {
        _busy = busy;
        _trim = trim;
        _delay = delay;
        _timer = new Timer(_ => OnQuiet());
    }

    // Number of trims that have run so far.
    internal int Trims => Volatile.Read(ref _trims);
    private int _trims;

    /// <summary>
    /// Each call moves the single timer's due time to one delay from now. With the 30-second
    /// default, jobs that finish at 0 s and 10 s give one trim at about 40 s, not two.
    /// </summary>
    public void Request()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _requested = true;
            _timer.Change(_delay, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnQuiet()
    {
        lock (_lock)
        {
            if (!_requested || _disposed) return;
            if (_busy())
            {
                // The request stays pending, so the check repeats one delay later until the queue
                // is idle.
                _timer.Change(_delay, Timeout.InfiniteTimeSpan);
                return;
            }
            // The flag is cleared inside the lock, but the slow trim runs after the lock is
            // released, so Request and Dispose are not held up by a long collection.
            _requested = false;
        }
        _trim();
        Interlocked.Increment(ref _trims);
    }

    internal static void Trim(ILogger log)
    {
        try
        {
            var stopwatch = Stopwatch.StartNew();
            var beforeBytes = PrivateMegabytes();
            var beforeOwn = ProcessMemoryUsage.Current();

            EngineCaches.Release();
            // The first blocking collection queues unreachable finalizable objects. Waiting for
            // their finalizers lets the second, aggressive and compacting collection reclaim them
            // and give committed memory back.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: false);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);

            ProcessMemory.TrimWorkingSet();
            NativeHeap.Trim();

            var afterful = GC.GetGCMemoryInfo();
            var committed = afterful.TotalCommittedBytes / Megabyte;

            // The detailed figures are logged only when own-usage readings exist both before and
            // after the trim; otherwise the log falls back to private bytes from the process.
            if (beforeOwn is { } ownBefore && ProcessMemoryUsage.Current() is { } ownAfter)
            {
                var heapNative = NativeHeap.Usage();
                log.LogInformation(
                    "Trimmed memory: own {Before} MB → {After} MB, resident {Resident} MB, anonymous {Anonymous} MB (managed heap {Heap} MB of {Committed} MB committed, malloc {MallocUsed} MB used, {MallocFree} MB free) in {Elapsed} ms",
                    ownBefore.OwnBytes / Megabyte, ownAfter.OwnBytes / Megabyte,
                    ownAfter.ResidentBytes / Megabyte, ownAfter.AnonymousBytes / Megabyte,
                    GC.GetTotalMemory(false) / Megabyte, committed,
                    heapNative?.InUseBytes / Megabyte, heapNative?.FreeBytes / Megabyte,
                    stopwatch.ElapsedMilliseconds);
            }
            else
            {
                log.LogInformation("Trimmed memory: private {Before} MB → {After} MB (managed heap {Heap} MB of {Committed} MB committed) in {Elapsed} ms",
                    beforeBytes, PrivateMegabytes(), GC.GetTotalMemory(false) / Megabyte, committed, stopwatch.ElapsedMilliseconds);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Every failure except running out of memory is logged here, so Trim never throws into
            // the timer callback.
            log.LogWarning(error, "Could not trim memory");
        }
    }

    private static long PrivateMegabytes()
    {
        using var process = Process.GetCurrentProcess();
        // Integer division drops the fraction, so 1.9 MB of private memory is logged as 1.
        return process.PrivateMemorySize64 / Megabyte;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Setting the flag under the lock makes any later Request, and a callback that is
            // already queued, return without trimming.
            _disposed = true;
            _timer.Dispose();
        }
    }
}
