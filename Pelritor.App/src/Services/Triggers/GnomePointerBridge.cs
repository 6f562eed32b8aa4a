/*
 * Runs a background loop that connects to a Unix domain socket, reads newline-separated pointer
 * states, and passes each parsed state to the received callback, reporting link status through the
 * status callback. Every attempt ends with a Disconnected or VersionMismatch status, then waits 1
 * or 5 seconds before retrying, until Dispose cancels the shared token. The two-argument
 * constructor starts no loop and never calls either callback.
 */
using System.IO;
using System.Net.Sockets;

namespace Pelritor.App.Services.Triggers;

// Reads pointer state lines from the GNOME extension's Unix socket and
// reconnects whenever the connection drops.
internal sealed class GnomePointerBridge : IDisposable
{
    private readonly Action<GnomePointerState> _received;
    private readonly Action<GnomeBridgeStatus> _status;
    private readonly CancellationTokenSource? _stop;
    private readonly Task? _reader;

    public GnomePointerBridge(Action<GnomePointerState> received, Action<GnomeBridgeStatus> status)
    {
        _received = received;
        _status = status;
        _stop = new CancellationTokenSource();
        _reader = Task.CompletedTask;
    }

    public GnomePointerBridge(string socketPath, Action<GnomePointerState> received, Action<GnomeBridgeStatus> status)
        : this(received, status)
    {
        // The callbacks may run before this constructor returns, for example when the first
        // connect fails at once.
        _reader = ReadAsync(socketPath);
    }

    public static string? SocketPath
    {
        get
        {
            var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // Only an absolute XDG_RUNTIME_DIR is used, and a relative or missing one gives null.
            // For example, "/run/user/1000" yields "/run/user/1000/pelritor-gnome/pointer.sock".
            return runtime != null && Path.IsPathFullyQualified(runtime)
                ? Path.Combine(runtime, "pelritor-gnome", "pointer.sock") : null;
        }
    }

    private async Task ReadAsync(string path)
    {
        var cancel = _stop!.Token;
        while (!cancel.IsCancellationRequested)
        {
            var mismatch = false;
            try
            {
                using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), cancel);

                // With ownsSocket false, the socket's own using statement closes it after the
                // reader and the stream are disposed.
                using var stream = new NetworkStream(socket, ownsSocket: false);
                using var reader = new StreamReader(stream);
                var connected = false;
                while (!cancel.IsCancellationRequested)
                {
                    // Each read gets its own 3-second limit linked to the stop token. A silent
                    // peer raises OperationCanceledException, which is swallowed like a dropped
                    // link and leads to a reconnect.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    timeout.CancelAfter(TimeSpan.FromSeconds(3));
                    var line = await reader.ReadLineAsync(timeout.Token);
                    if (line == null) break;

                    // A different protocol version ends the connection without throwing and
                    // lengthens the retry delay to 5 seconds. Any other invalid line throws and
                    // forces a reconnect after 1 second.
                    var result = GnomePointerState.Parse(line, out var next);
                    if (result == GnomePointerParse.OtherVersion)
                    {
                        mismatch = true;
                        break;
                    }

                    if (result != GnomePointerParse.Valid)
                        throw new IOException("Invalid GNOME pointer protocol.");

                    // Connected is reported once per connection, on its first valid line rather
                    // than when the socket connects.
                    if (!connected)
                    {
                        _status(GnomeBridgeStatus.Connected);
                        connected = true;
                    }

                    _received(next);
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException) { }
            finally
            {
                // This runs after every attempt, including failed connects and cancellation, so
                // Disconnected can be reported without an earlier Connected.
                _status(mismatch ? GnomeBridgeStatus.VersionMismatch : GnomeBridgeStatus.Disconnected);
            }

            try { await Task.Delay(TimeSpan.FromSeconds(mismatch ? 5 : 1), cancel); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        _stop!.Cancel();
        // The token source is disposed only after the loop finishes, because the loop still reads
        // its token while it winds down.
        _reader!.ContinueWith(_ => _stop.Dispose(), TaskScheduler.Default);
    }
}

/// <summary>The state of the link to the GNOME extension.</summary>
internal enum GnomeBridgeStatus { Connected, Disconnected, VersionMismatch }
