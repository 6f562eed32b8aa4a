/*
 * Starts an outside program with a plain argument list and redirected streams, and keeps draining
 * its output and error pipes while it runs. It then waits for exit or for one of the stop
 * conditions. RunAsync collects both streams as text and can pass each line on, with an optional
 * stall watch; RunWithOutputAsync gives standard output as a raw stream to a caller's reader and
 * can watch memory. Both go through Start, then through readers that run alongside WaitAsync.
 * WaitAsync races "exited and fully read" against a timeout, the caller's cancellation and the
 * optional watchers, and kills the whole process tree when a stop condition wins.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Pelritor.Engines.Infrastructure;

/// <summary>Runs an outside program with its arguments passed as a list, never through a shell.</summary>
public static class ProcessRunner
{
    /// <summary>
    /// Memory is polled this often, so a program can sit above its limit for up to this long before
    /// it is stopped.
    /// </summary>
    private static readonly TimeSpan MemoryCheck = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Runs a program to its end and collects what it printed. A run past <paramref name="timeout"/>, or
    /// one that printed nothing for <paramref name="stallTimeout"/>, is stopped and comes back
    /// <see cref="ProcessResult.TimedOut"/>; a cancellation stops it and throws.
    /// </summary>
    /// <param name="onLine">Each line printed on either stream, as it comes.</param>
    public static async Task<ProcessResult> RunAsync(
        string executable,
        IEnumerable<string> arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken = default,
        string? workDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? onLine = null,
        TimeSpan? stallTimeout = null)
    {
        using var process = Start(executable, arguments, workDirectory, environment, redirectOutput: true);
        var output = new StringBuilder();
        var error = new StringBuilder();
        // With no stall limit there is no watch, and only the overall timeout applies.
        var watch = stallTimeout is { } limit ? new StallWatch(limit) : null;
        var reading = Task.WhenAll(
            ReadLinesAsync(process.StandardOutput, output, onLine, watch),
            ReadLinesAsync(process.StandardError, error, onLine, watch));
        var timedOut = !await WaitAsync(process, reading, timeout, watch, null, cancellationToken);
        // A stopped run has no meaningful exit code, so -1 is reported.
        return new ProcessResult(timedOut ? -1 : process.ExitCode, output.ToString(), error.ToString(), timedOut);
    }

    /// <summary>
    /// Runs a program whose output is read as a stream by <paramref name="readOutput"/>, for output too large to
    /// hold as text. The program is stopped when it uses more than <paramref name="memoryLimit"/> bytes.
    /// </summary>
    public static async Task<ProcessResult> RunWithOutputAsync(
        string executable,
        IEnumerable<string> arguments,
        Func<Stream, CancellationToken, Task> readOutput,
        TimeSpan timeout,
        CancellationToken cancellationToken = default,
        string? workDirectory = null,
        long memoryLimit = long.MaxValue)
    {
        using var process = Start(executable, arguments, workDirectory, null, redirectOutput: true);
        var error = new StringBuilder();
        var reading = Task.WhenAll(
            ReadOutputAsync(process, readOutput, cancellationToken),
            ReadLinesAsync(process.StandardError, error, null, null));
        // A mutable holder, because the memory watcher runs as a separate task and its finding
        // must be read after WaitAsync returns.
        var overMemory = new StrongBox<bool>();
        var timedOut = !await WaitAsync(process, reading, timeout, null, (memoryLimit, overMemory), cancellationToken);
        // Both watchers end WaitAsync through the same token, so a memory stop also comes back as
        // "not finished"; masking timedOut makes it report only StoppedForMemory.
        return new ProcessResult(timedOut || overMemory.Value ? -1 : process.ExitCode, "", error.ToString(),
            timedOut && !overMemory.Value, overMemory.Value);
    }

    private static Process Start(string executable, IEnumerable<string> arguments, string? workDirectory,
        IReadOnlyDictionary<string, string>? environment, bool redirectOutput)
    {
        // Shell execution is off, which redirection requires; ArgumentList hands each argument
        // over separately with no shell or quoting rules.
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = redirectOutput,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        if (workDirectory is not null) info.WorkingDirectory = workDirectory;
        if (environment is not null)
        {
            foreach (var (name, value) in environment) info.Environment[name] = value;
        }

        // Process.Start can return null, which is turned into an exception here.
        var process = Process.Start(info) ?? throw new InvalidOperationException($"{executable} could not be started.");
        // Closing input makes a program that reads standard input see end of file instead of
        // waiting forever.
        process.StandardInput.Close();
        return process;
    }

    /// <summary>A reader that gives up stops the program too, so it does not wait on a full pipe.</summary>
    private static async Task ReadOutputAsync(Process process, Func<Stream, CancellationToken, Task> readOutput,
        CancellationToken cancellationToken)
    {
        try
        {
            await readOutput(process.StandardOutput.BaseStream, cancellationToken);
        }
        catch
        {
            // Killing the program ends the pipe, so WaitAsync does not hang on a process blocked
            // writing to a full output buffer; the rethrow faults the reading task.
            Kill(process);
            throw;
        }
    }

    private static async Task ReadLinesAsync(StreamReader reader, StringBuilder text, Action<string>? onLine, StallWatch? watch)
    {
        var line = new StringBuilder();
        var buffer = new char[4096];
        int read;
        // The reader works on raw chunks rather than whole lines, so output without a line break
        // still touches the stall watch.
        while ((read = await reader.ReadAsync(buffer)) > 0)
        {
            watch?.Touch();
            lock (text) text.Append(buffer, 0, read);
            if (onLine is null) continue;
            for (int i = 0; i < read; i++)
            {
                // Progress is often redrawn with a carriage return rather than a new line.
                if (buffer[i] is '\n' or '\r')
                {
                    if (line.Length > 0) onLine(line.ToString());
                    line.Clear();
                }
                else line.Append(buffer[i]);
            }
        }
        // Text after the last line break is delivered once the stream ends.
        if (line.Length > 0) onLine?.Invoke(line.ToString());
    }

    /// <returns>False when the run was stopped for time, quiet or memory.</returns>
    private static async Task<bool> WaitAsync(Process process, Task reading, TimeSpan timeout, StallWatch? watch,
        (long Limit, StrongBox<bool> Over)? memory, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cancels on the caller's token, after the timeout, or when the memory watcher trips.
        if (timeout != Timeout.InfiniteTimeSpan) limit.CancelAfter(timeout);
        // Waiting on the readers as well as the exit means that a "finished" result carries
        // complete output.
        var exited = Task.WhenAll(process.WaitForExitAsync(CancellationToken.None), reading);
        // Fire-and-forget; the watcher ends on its own when the process exits or the limit token
        // is cancelled.
        if (memory is { } m) _ = WatchMemoryAsync(process, m.Limit, m.Over, limit);
        bool finished;
        try
        {
            // Task.WhenAny does not throw when the infinite delay is cancelled, so a timeout shows
            // up as the delay winning, and the comparison is false.
            finished = watch is null
                ? await Task.WhenAny(exited, Task.Delay(Timeout.Infinite, limit.Token)) == exited
                : await watch.WaitAsync(exited, limit.Token);
        }
        catch (OperationCanceledException)
        {
            finished = false;
        }

        if (finished)
        {
            // Cancelling here stops the memory watcher.
            limit.Cancel();
            // Awaiting again surfaces any exception thrown by a reader.
            await exited;
            return true;
        }

        Kill(process);
        try
        {
            // Waits for the pipes to drain after the kill, so no reader is left running.
            await exited;
        }
        catch (Exception e) when (e is OperationCanceledException or IOException)
        {
        }
        // A caller's cancellation throws instead of returning a timed-out result; a timeout or
        // watcher stop returns false.
        cancellationToken.ThrowIfCancellationRequested();
        return false;
    }

    private static async Task WatchMemoryAsync(Process process, long limit, StrongBox<bool> over, CancellationTokenSource stop)
    {
        try
        {
            while (!process.HasExited)
            {
                await Task.Delay(MemoryCheck, stop.Token);
                // Refresh is needed because Process caches WorkingSet64 between reads.
                process.Refresh();
                if (!process.HasExited && process.WorkingSet64 > limit)
                {
                    over.Value = true;
                    stop.Cancel();
                    return;
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or InvalidOperationException)
        {
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            // The whole tree is killed, so child programs the engine started stop too; a process
            // that exits between the check and the kill throws InvalidOperationException, which is
            // ignored.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// An async method cannot take a ref parameter, so this class carries the memory flag back out
    /// of the watcher.
    /// </summary>
    private sealed class StrongBox<T>
    {
        public T Value = default!;
    }
}
