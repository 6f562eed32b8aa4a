/*
 * Runs a small HTTP and WebSocket server on the machine's private LAN address so that a phone can
 * pair with the desktop and exchange text messages and files in a shared folder. StartSessionAsync
 * chooses an address and a free port. It creates a single-use pairing secret embedded in a QR code
 * URL and a six-digit PIN that rotates every 30 seconds, then starts LocalWebServer with the
 * routes from ConfigureRoutes; StopSessionAsync undoes all of that. Pairing through either the
 * secret URL or the PIN creates a PairedDevice whose random token is set as a cookie and is
 * checked by TryValidateDeviceToken on every protected route. Messages go into a shared history
 * list and BroadcastAsync fans them out to open WebSocket clients, while most host-facing events
 * are posted to the Avalonia UI thread. _startLock serializes start and stop, and _clientsLock,
 * _history and _pinLock guard the shared collections and the PIN state.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using QRCoder;
using System.Security.Cryptography;

namespace Pelritor.App.Services.Connect;

/// <summary>
/// Holds at most one running connect session at a time, and disposing it through either interface
/// stops that session.
/// </summary>
public sealed class PelritorConnectService : IAsyncDisposable, IDisposable
{
    /// <summary>The variable naming the address a session listens on instead of the machine's LAN address.</summary>
    public const string AddressSetting = "PELRITOR_CONNECT_ADDRESS";

    private readonly ILogger<PelritorConnectService> _log;
    private readonly SharedFolderManager _folderManager;
    private LocalWebServer? _server;
    /// <summary>
    /// Holds 32 lowercase hex characters built from 16 random bytes. It is set to null when a
    /// device pairs through it or when a PIN is consumed, so each QR URL can pair only once.
    /// </summary>
    private string? _pairingSecret;
    /// <summary>
    /// Six digits once RefreshPin has run. It is read and replaced only under _pinLock.
    /// </summary>
    private string _currentPin = "";
    /// <summary>
    /// Starts at MinValue, so before the first refresh the PIN counts as expired and
    /// PinSecondsRemaining reports 0.
    /// </summary>
    private DateTime _pinExpiresAtUtc = DateTime.MinValue;
    /// <summary>
    /// Fires once per second while a session runs, either rotating the PIN or ticking the
    /// countdown.
    /// </summary>
    private Timer? _pinTimer;
    private readonly object _pinLock = new();
    /// <summary>
    /// Has a single slot, so StartSessionAsync and StopSessionAsync never overlap each other.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private string? _mobileUrl;
    /// <summary>
    /// Replaced by GenerateQrCode, which disposes the previous bitmap, and disposed again when the
    /// session stops.
    /// </summary>
    private Bitmap? _qrBitmap;

    /// <summary>
    /// The localizer feeds /api/strings. Until it is set, each key is returned as its own value.
    /// </summary>
    public void SetStringLocalizer(Func<string, string> localizer) => _stringLocalizer = localizer;

    /// <summary>
    /// Tracks wrong-PIN attempts per remote IP. FailedAttempts counts failures since the last
    /// success, and LockoutUntilUtc is set on the fifth failure.
    /// </summary>
    private sealed class ClientPinAttemptState
    {
        public int FailedAttempts { get; set; }
        public DateTime? LockoutUntilUtc { get; set; }
    }
    /// <summary>
    /// Lets at most three PIN-pairing requests run at once. A fourth request waits up to two
    /// seconds and then gets a 429 response.
    /// </summary>
    private readonly SemaphoreSlim _pinPairSemaphore = new(3, 3);
    /// <summary>
    /// Keyed by the remote address of each request and emptied at every session start.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, ClientPinAttemptState> _pinAttemptsByIp = new();
    private IPAddress _lanIp = IPAddress.Loopback;

    /// <summary>
    /// Once five devices are paired, pairing one more starts disconnecting the device that was seen
    /// least recently.
    /// </summary>
    private const int MaxPairedDevices = 5;

    private Func<string, string>? _stringLocalizer;

    public SharedFolderManager FolderManager => _folderManager;

    public PelritorConnectService(ILogger<PelritorConnectService> log, SharedFolderManager folderManager)
    {
        _log = log;
        _folderManager = folderManager;
    }

    public string? PairingSecret => _pairingSecret;
    public string? CurrentPin => _currentPin;
    /// <summary>
    /// Truncates to whole seconds and clamps at zero. For example, an expiry 12.7 seconds away
    /// reports 12, and an expiry already passed reports 0.
    /// </summary>
    public int PinSecondsRemaining => Math.Max(0, (int)(_pinExpiresAtUtc - DateTime.UtcNow).TotalSeconds);

    /// <summary>
    /// Does nothing if a session is already running. allowLoopback lets a session start when no LAN
    /// address is found.
    /// </summary>
    public async Task StartSessionAsync(bool allowLoopback = false)
    {
        await _startLock.WaitAsync().ConfigureAwait(false);
        try 
        {
            if (_isRunning) return;

            // An address from the environment variable wins when it parses. If the variable is
            // unset or unparsable, set stays null and the best-ranked LAN address is used.
            var ip = IPAddress.TryParse(Environment.GetEnvironmentVariable(AddressSetting), out var set) ? set : GetLocalLanIp();
            // Check if the network is up before trying to access FolderManager or PinPairSemaphore
            if (IPAddress.IsLoopback(ip) && !allowLoopback && set is null)
            {
                // A loopback address taken from the environment variable does not reach this
                // throw, because set is non-null in that case.
                throw new InvalidOperationException("No active private Wi-Fi or Ethernet network connection found.");
            }

            // Clears everything left over from an earlier session before the new secret, PIN and
            // server are created.
            _folderManager.Initialize();
            lock (_history) _history.Clear();
            lock (_clientsLock) _clients.Clear();
            _pairedDevices.Clear();
            _pinAttemptsByIp.Clear();

            // Generate fresh pairing secret
            _pairingSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

            // Generate initial 6-digit rotating PIN
            lock (_pinLock)
            {
                // Runs under _pinLock so that the timer and the PIN endpoint never see a new PIN
                // paired with an old expiry.
                RefreshPin();
            }

            // The first tick comes one second after start and then every second. Ticks that arrive
            // before _isRunning is set at the end of startup do nothing.
            _pinTimer = new Timer(_ =>
            {
                if (!_isRunning) return;
                // Once the 30-second window has passed, a new PIN is made and PinRefreshed is
                // raised. Otherwise only PinTicked is raised, so the UI can redraw the countdown.
                if (DateTime.UtcNow >= _pinExpiresAtUtc)
                {
                    lock (_pinLock)
                    {
                        RefreshPin();
                    }
                    Dispatcher.UIThread.Post(() => PinRefreshed?.Invoke());
                }
                else
                {
                    Dispatcher.UIThread.Post(() => PinTicked?.Invoke());
                }
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            _lanIp = ip;
            // Probes upward from port 3000 on the chosen address; see FindFreePort.
            _port = FindFreePort(_lanIp, 3000);
            // Scanning this URL opens /mobile/{secret}, which pairs the phone and consumes the
            // secret.
            _mobileUrl = $"http://{_lanIp}:{_port}/mobile/{_pairingSecret}";

            GenerateQrCode(_mobileUrl);

            _server = new LocalWebServer(_lanIp, _port, _log);
            try
            {
                // ConfigureRoutes is passed in so the server can map every endpoint before it
                // begins listening.
                await _server.StartAsync(ConfigureRoutes);
            }
            catch
            {
                // If the server fails to start, the timer and server are released and _isRunning
                // stays false, so a later call can try again from the beginning.
                _pinTimer?.Dispose();
                _pinTimer = null;
                await _server.DisposeAsync();
                _server = null;
                throw;
            }
            // Set only after the server is listening, which also enables the timer callback.
            _isRunning = true;
            _log.LogInformation("PelritorConnect session started at {Url}", _mobileUrl);
        }
        finally
        {
            _startLock.Release();
        }
    }

    /// <summary>
    /// Issues a fresh secret, for example after the previous one was consumed, and rebuilds the URL
    /// and QR code on the current address and port. It does not take _startLock or check whether a
    /// session is running.
    /// </summary>
    public void GenerateNewPairingSecret()
    {
        _pairingSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _mobileUrl = $"http://{_lanIp}:{_port}/mobile/{_pairingSecret}";
        GenerateQrCode(_mobileUrl);
    }

    /// <summary>
    /// Callers hold _pinLock. The upper bound of GetInt32 is exclusive, so the PIN falls in
    /// 100000–999999 and always has six digits. Each PIN is valid for 30 seconds.
    /// </summary>
    private void RefreshPin()
    {
        _currentPin = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        _pinExpiresAtUtc = DateTime.UtcNow.AddSeconds(30);
    }

    /// <summary>
    /// Does nothing if no session is running.
    /// </summary>
    public async Task StopSessionAsync()
    {
        await _startLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_isRunning) return;
            // Cleared first so that any timer callback already in flight returns without touching
            // the PIN.
            _isRunning = false;
            _pinTimer?.Dispose();
            _pinTimer = null;

            if (_server != null)
            {
                // The server is stopped before the client list is drained.
                await _server.StopAsync();
                await _server.DisposeAsync();
                _server = null;
            }

            List<ConnectClient> clients;
            lock (_clientsLock)
            {
                // Copies and clears the list under the lock, then disposes the clients outside it,
                // because DisposeAsync is awaited.
                clients = _clients.ToList();
                _clients.Clear();
            }

            foreach (var c in clients) await c.DisposeAsync();
            _pairedDevices.Clear();

            _folderManager.Clear();

            if (_qrBitmap != null)
            {
                _qrBitmap.Dispose();
                _qrBitmap = null;
            }

            // Unlike most events here, this one is raised on the calling thread, not posted, and
            // carries the reason "host_stopped".
            SessionEnded?.Invoke("host_stopped");
        }
        finally
        {
            _startLock.Release();
        }
    }

    /// <summary>
    /// An unknown id is a no-op. The device is found by a linear search over the paired devices.
    /// </summary>
    public async Task DisconnectDeviceAsync(string deviceId)
    {
        var device = _pairedDevices.Values.FirstOrDefault(d => d.Id == deviceId);
        if (device == null) return;

        // Removing the token makes every later request that carries it fail
        // TryValidateDeviceToken.
        _pairedDevices.TryRemove(device.Token, out _);
        List<ConnectClient> clients;
        lock (_clientsLock)
        {
            // Collects every socket that belongs to this device, because one device can hold
            // several.
            clients = _clients.Where(c => c.DeviceId == deviceId).ToList();
            _clients.RemoveAll(c => c.DeviceId == deviceId);
        }
        foreach (var c in clients)
        {
            try
            {
                // Each send and close sits in its own try, so a socket that has already failed is
                // still disposed.
                await c.SendAsync("{\"type\":\"device-disconnected\"}"); // Inform web client
            }
            catch { }
            try
            {
                if (c.Socket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    // WebSocket close codes 4000–4999 are reserved for applications, and 4001 is
                    // the code this service uses when the host removes a device.
                    await c.Socket.CloseAsync((System.Net.WebSockets.WebSocketCloseStatus)4001,
                        "Device disconnected by host", CancellationToken.None);
                }
            }
            catch { }
            await c.DisposeAsync();
        }
        // Posted after removal, so the handlers see the updated list and IsMobileConnected
        // reflects the disconnect.
        Dispatcher.UIThread.Post(() =>
        {
            PairedDevicesChanged?.Invoke();
            if (!IsMobileConnected) MobileDisconnected?.Invoke();
        });
    }

    public string? MobileUrl => _mobileUrl;
    /// <summary>
    /// Points at the server root, which redirects to /mobile, and carries no pairing secret.
    /// </summary>
    public string ManualUrl => $"http://{_lanIp}:{_port}";
    public Bitmap? QrBitmap => _qrBitmap;

    /// <summary>
    /// True while any mobile socket is open or any device is paired, so a paired device with no
    /// open socket still counts as connected.
    /// </summary>
    public bool IsMobileConnected
    {
        get
        {
            lock (_clientsLock)
            {
                return _clients.Any(c => c.Role == "mobile") || !_pairedDevices.IsEmpty;
            }
        }
    }

    public IReadOnlyList<PairedDevice> PairedDevices => _pairedDevices.Values.ToList();

    /// <summary>
    /// Returns the name of the device seen most recently, or null when nothing is paired.
    /// </summary>
    public string? ConnectedDeviceName => _pairedDevices.Values
        .OrderByDescending(d => d.LastSeen)
        .FirstOrDefault()?.Name;

    /// <summary>
    /// MobileConnected carries the friendly name of the newly paired device.
    /// </summary>
    public event Action<string>? MobileConnected;
    public event Action? MobileDisconnected;
    public event Action<ConnectMessage>? MessageReceived;
    public event Action? FilesChanged;
    /// <summary>
    /// SessionEnded carries a reason string.
    /// </summary>
    public event Action<string>? SessionEnded;
    public event Action? PinRefreshed;
    public event Action? PinTicked;
    public event Action? PairedDevicesChanged;

    private bool _isRunning;
    /// <summary>
    /// Locked on itself wherever it is read or written.
    /// </summary>
    private readonly List<ConnectMessage> _history = new();
    private readonly List<ConnectClient> _clients = new();
    private readonly object _clientsLock = new();
    /// <summary>
    /// Keyed by device token, with ordinal comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, PairedDevice> _pairedDevices = new(StringComparer.Ordinal);
    private int _port;

    public bool IsRunning => _isRunning;
    /// <summary>
    /// Returns a copy, so callers can enumerate it while new messages arrive.
    /// </summary>
    public IReadOnlyList<ConnectMessage> MessageHistory
    {
        get { lock (_history) return _history.ToArray(); }
    }



    /// <summary>
    /// Static assets, the page and the pairing routes need no token. The /api data routes,
    /// /download, /preview and /ws all require a valid device token.
    /// </summary>
    private void ConfigureRoutes(WebApplication app)
    {
        // Custom external stylesheets
        app.MapGet("/app.css", () => ServeEmbeddedResource("Pelritor.App.Resources.Connect.app.css", "text/css; charset=utf-8"));
        app.MapGet("/mobile.js", () => ServeEmbeddedResource("Pelritor.App.Resources.Connect.mobile.js", "application/javascript; charset=utf-8"));
        app.MapGet("/shared-files.js", () => ServeEmbeddedResource("Pelritor.App.Resources.Connect.shared-files.js", "application/javascript; charset=utf-8"));

        // Pairs a device through the secret embedded in the QR URL. Every failure returns 404, so
        // a wrong secret looks the same as one that was already used.
        app.MapGet("/mobile/{secret}", (string secret, HttpContext context) =>
        {
            // The field is read once so that the comparison and the CompareExchange below work on
            // the same value.
            var pairingSecret = _pairingSecret;
            if (string.IsNullOrEmpty(pairingSecret))
            {
                return Results.NotFound();
            }

            // FixedTimeEquals takes the same time for any inputs of equal length, and it returns
            // false for inputs of different lengths.
            var expectedBytes = Encoding.UTF8.GetBytes(pairingSecret);
            var providedBytes = Encoding.UTF8.GetBytes(secret ?? "");
            if (!CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes))
            {
                return Results.NotFound();
            }

            // Invalidate only on successful pair
            if (Interlocked.CompareExchange(ref _pairingSecret, null, pairingSecret) != pairingSecret)
            {
                // Reached when a concurrent request already swapped the secret to null, or a new
                // secret replaced it in between, so only one request can pair per secret.
                return Results.NotFound();
            }

            // The device name is derived from the User-Agent header.
            var device = PairNewDevice(context.Request.Headers.UserAgent.ToString());
            SetDeviceTokenCookie(context, device.Token);
            // The browser follows this redirect to /mobile with the token cookie already set.
            return Results.Redirect("/mobile", permanent: false);
        });

        app.MapGet("/mobile", (HttpContext context) => ServeMobileHtml());
        app.MapGet("/", (HttpContext context) => Results.Redirect("/mobile"));
        app.MapGet("/connect", (HttpContext context) => Results.Redirect("/mobile"));

        // API endpoints
        app.MapGet("/api/strings", (HttpContext context) =>
        {
            // These are the only keys the mobile page can fetch. A key not listed here is not
            // served.
            var keys = new[]
            {
                "connect.tab_text", "connect.tab_shared_folder", "connect.send", "connect.paste_clipboard",
                "connect.copy", "connect.copied", "connect.no_messages", "connect.no_files",
                "connect.upload_files", "connect.upload_folder", "connect.end_session", "connect.waiting_device",
                "connect.sender_pc", "connect.sender_phone", "connect.view", "connect.stored_locally",
                "connect.caption", "connect.input_placeholder", "connect.manual_instruction_pin", "connect.disconnect_device",
                "connect.title"
            };
            var dict = new Dictionary<string, string>();
            foreach (var k in keys)
            {
                // Falls back to the key itself when no localizer is set or when the localizer
                // returns null.
                dict[k] = _stringLocalizer?.Invoke(k) ?? k;
            }
            return Results.Json(dict);
        });

        app.MapPost("/api/pair/pin", async (HttpContext context) =>
        {
            // Waits up to two seconds for one of the three slots before answering 429.
            if (!await _pinPairSemaphore.WaitAsync(TimeSpan.FromSeconds(2)))
            {
                return Results.StatusCode(429);
            }
            try
            {
                // Linking to RequestAborted means a client that disconnects also cancels the read,
                // and the read is cut off after five seconds in any case.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
                // The whole body is read first, and the 2048 limit below is then checked on its
                // length in characters.
                var json = await reader.ReadToEndAsync(cts.Token);
                if (json.Length > 2048)
                {
                    return Results.BadRequest(new { error = "payload_too_large" });
                }
                PinPairRequest? data;
                try
                {
                    // Any deserialization exception becomes invalid_json. A body of the JSON
                    // literal null deserializes to null and is caught by the check below.
                    data = JsonSerializer.Deserialize<PinPairRequest>(json);
                }
                catch
                {
                    return Results.BadRequest(new { error = "invalid_json" });
                }
                if (data == null || string.IsNullOrWhiteSpace(data.Pin))
                {
                    return Results.BadRequest(new { error = "missing_pin" });
                }

                // A request with no known remote address is counted in the loopback bucket.
                var remoteIp = context.Connection.RemoteIpAddress ?? IPAddress.Loopback;
                var state = _pinAttemptsByIp.GetOrAdd(remoteIp, _ => new ClientPinAttemptState());

                // The lockout check, PIN comparison, rotation and counters all happen under
                // _pinLock, so the timer cannot rotate the PIN between checking and consuming it.
                lock (_pinLock)
                {
                    // A locked-out client is turned away without comparing the PIN or counting the
                    // attempt.
                    if (state.LockoutUntilUtc.HasValue && DateTime.UtcNow < state.LockoutUntilUtc.Value)
                    {
                        // The remaining seconds are truncated, so 119.6 seconds left reports 119.
                        var lockoutSec = (int)(state.LockoutUntilUtc.Value - DateTime.UtcNow).TotalSeconds;
                        return Results.Json(new { error = "locked_out", seconds = lockoutSec }, statusCode: 429);
                    }

                    // Trimmed, so spaces around the typed PIN still match.
                    var enteredPinBytes = Encoding.UTF8.GetBytes(data.Pin.Trim());
                    var currentPinBytes = Encoding.UTF8.GetBytes(_currentPin);

                    // The expiry is checked here as well because the timer can lag up to a second
                    // behind the actual expiry.
                    if (DateTime.UtcNow < _pinExpiresAtUtc && CryptographicOperations.FixedTimeEquals(enteredPinBytes, currentPinBytes))
                    {
                        state.FailedAttempts = 0;
                        state.LockoutUntilUtc = null;

                        // Rotate PIN on success
                        RefreshPin();

                        // Invalidate QR secret once a PIN is consumed (since rotating PIN replaces it)
                        _pairingSecret = null;

                        // Tells the host UI that a new PIN is showing.
                        Dispatcher.UIThread.Post(() => PinRefreshed?.Invoke());

                        // A DeviceName sent by the client also goes through
                        // ParseFriendlyDeviceName, so "My iPhone" becomes "iPhone" and a name with
                        // no known keyword becomes "Connected Device".
                        var device = PairNewDevice((data.DeviceName ?? context.Request.Headers.UserAgent.ToString()));
                        SetDeviceTokenCookie(context, device.Token);
                        // The token is returned in the body as well as in the cookie, so the
                        // client can also send it as a Bearer header.
                        return Results.Ok(new { token = device.Token, name = device.Name, deviceId = device.Id });
                    }
                    else
                    {
                        // Wrong PIN
                        state.FailedAttempts++;

                        // Worked example: failures one to four return attemptsLeft 4, 3, 2 and 1,
                        // and the fifth locks the IP for two minutes. The count is not reset when
                        // the lockout ends, so the next wrong PIN makes it 6 and locks again at
                        // once.
                        if (state.FailedAttempts >= 5)
                        {
                            state.LockoutUntilUtc = DateTime.UtcNow.AddMinutes(2);
                            return Results.Json(new { error = "locked_out", seconds = 120 }, statusCode: 429);
                        }
                        else
                        {
                            return Results.Json(new { error = "invalid_pin", attemptsLeft = 5 - state.FailedAttempts }, statusCode: 401);
                        }
                    }
                }
            }
            finally
            {
                _pinPairSemaphore.Release();
            }
        });

        // Validation here also refreshes the device's LastSeen, like every other protected route.
        app.MapGet("/api/auth/check", (HttpContext context) =>
        {
            if (!TryValidateDeviceToken(context, out var device))
            {
                return Results.Json(new { authenticated = false }, statusCode: 401);
            }
            return Results.Ok(new { authenticated = true, deviceId = device.Id, deviceName = device.Name });
        });

        app.MapGet("/api/history", (HttpContext context) =>
        {
            if (!TryValidateDeviceToken(context, out _)) return Results.Unauthorized();
            lock (_history) return Results.Json(_history.ToArray());
        });

        // Expects a JSON object with a string "text" property. A missing property, wrong type or
        // bad JSON all end in the 400 response.
        app.MapPost("/api/send", async (HttpContext context) =>
        {
            if (!TryValidateDeviceToken(context, out _)) return Results.Unauthorized();
            string text;
            try
            {
                using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
                var json = await reader.ReadToEndAsync();
                using var doc = JsonDocument.Parse(json);
                text = doc.RootElement.GetProperty("text").GetString() ?? "";
            }
            catch
            {
                return Results.BadRequest(new { error = "Invalid message JSON" });
            }

            if (string.IsNullOrWhiteSpace(text))
                return Results.BadRequest(new { error = "Text is empty" });

            // Stored with sender "mobile" and a Unix timestamp in milliseconds.
            var msg = new ConnectMessage(Guid.NewGuid().ToString("N"), text, "mobile", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            lock (_history) _history.Add(msg);

            Dispatcher.UIThread.Post(() => MessageReceived?.Invoke(msg));
            // Fire-and-forget. The broadcast goes to every open socket, including those of the
            // device that sent the message.
            _ = BroadcastAsync(JsonSerializer.Serialize(new { type = "message", message = msg }));

            return Results.Ok(new { success = true, message = msg });
        });

        app.MapGet("/api/files", (HttpContext context) =>
        {
            if (!TryValidateDeviceToken(context, out _)) return Results.Unauthorized();
            var files = _folderManager.GetFiles();
            var usage = _folderManager.GetUsage();
            return Results.Json(new { files, usage });
        });

        // Accepts a multipart form, uses only its first file, and reads an optional relativePath
        // field.
        app.MapPost("/api/upload", async (HttpContext context) =>
        {
            if (!TryValidateDeviceToken(context, out _)) return Results.Unauthorized();

            var bodySizeFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // The limit can only be changed while the feature is not read-only, which is before
            // the body starts to be read.
            if (bodySizeFeature is { IsReadOnly: false })
            {
                bodySizeFeature.MaxRequestBodySize = 534_773_760L;
            }

            try
            {
                var form = await context.Request.ReadFormAsync();
                var file = form.Files.FirstOrDefault();
                if (file == null || file.Length == 0)
                {
                    return Results.BadRequest(new { error = "No file uploaded" });
                }

                // An absent field gives an empty string.
                var relativePath = form["relativePath"].ToString();

                await using var stream = file.OpenReadStream();
                var savedFile = await _folderManager.SaveStreamAsync(
                    stream,
                    file.FileName,
                    relativePath,
                    "mobile",
                    file.ContentType,
                    file.Length);

                Dispatcher.UIThread.Post(() => FilesChanged?.Invoke());
                _ = BroadcastAsync(JsonSerializer.Serialize(new { type = "files-changed" }));

                return Results.Ok(new { success = true, file = savedFile.ToMetadata() });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to upload file from mobile");
                return Results.StatusCode(500);
            }
        });

        // Served as octet-stream with the stored file name, and range processing allows resumed or
        // partial downloads.
        app.MapGet("/download/{id}", (string id, HttpContext context) =>
        {
            if (!TryValidateDeviceToken(context, out _)) return Results.Unauthorized();
            var file = _folderManager.GetFile(id);
            if (file == null || !File.Exists(file.DiskPath))
            {
                return Results.NotFound();
            }

            return Results.File(file.DiskPath, "application/octet-stream", file.Name, enableRangeProcessing: true);
        });

        app.MapGet("/preview/{id}", (string id, HttpContext context) =>
        {
            if (!TryValidateDeviceToken(context, out _)) return Results.Unauthorized();
            var file = _folderManager.GetFile(id);
            if (file == null || !File.Exists(file.DiskPath))
            {
                return Results.NotFound();
            }

            // nosniff stops the browser from guessing another content type, and the sandbox policy
            // runs the response as a sandboxed document in an opaque origin.
            context.Response.Headers.XContentTypeOptions = "nosniff";
            context.Response.Headers.ContentSecurityPolicy = "sandbox";

            var ext = Path.GetExtension(file.Name).ToLowerInvariant();
            // Only these extensions are shown inline. Every other type gets an attachment
            // disposition, so the browser downloads it instead.
            var isImageOrPdf = ext is ".png" or ".jpg" or ".gif" or ".bmp" or ".pdf" or ".jpeg" or ".webp" or ".avif";
            if (!isImageOrPdf)
            {
                // The name is percent-escaped with EscapeDataString before being placed in the
                // quoted filename.
                context.Response.Headers.ContentDisposition = "attachment; filename=\"" + Uri.EscapeDataString(file.Name) + "\"";
            }

            var mime = SharedFolderManager.GuessMimeType(file.Name);
            return Results.File(file.DiskPath, mime, enableRangeProcessing: true);
        });

        app.MapGet("/api/folder.zip", async (HttpContext context, CancellationToken ct) =>
        {
            // The status code is set directly, because this handler writes the response itself and
            // returns no IResult.
            if (!TryValidateDeviceToken(context, out _))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            // ASP.NET Core servers reject synchronous writes to the response body by default, and
            // this lets any synchronous writes from the zip writer go through.
            var bodyControl = context.Features.Get<IHttpBodyControlFeature>();
            if (bodyControl is not null)
                bodyControl.AllowSynchronousIO = true;

            context.Response.ContentType = "application/zip";
            context.Response.Headers.ContentDisposition = "attachment; filename=\"shared-folder.zip\"";

            // A non-blank path query zips just that folder. Without one, the whole shared folder
            // is zipped.
            if (context.Request.Query.TryGetValue("path", out var requestedPath) &&
                !string.IsNullOrWhiteSpace(requestedPath))
            {
                await _folderManager.WriteFolderZipAsync(requestedPath.ToString(), context.Response.Body, ct)
                    .ConfigureAwait(false);
            }
            else
            {
                await _folderManager.WriteAllZipAsync(context.Response.Body, ct).ConfigureAwait(false);
            }
            await context.Response.Body.FlushAsync(ct).ConfigureAwait(false);
        });

        // Native desktop websocket endpoint
        app.MapGet("/ws", async (HttpContext context) =>
        {
            // A plain HTTP request to /ws gets 400. Token validation comes after that check.
            if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            if (!TryValidateDeviceToken(context, out var device)) return Results.Unauthorized();

            var ws = await context.WebSockets.AcceptWebSocketAsync();
            // Every socket accepted here gets the role "mobile", which IsMobileConnected counts.
            var client = new ConnectClient(Guid.NewGuid().ToString("N"), device.Id, "mobile", device.Name, ws);

            lock (_clientsLock) _clients.Add(client);
            // Awaited for the socket's whole lifetime. The handler's finally block removes the
            // client from the list.
            await HandleWebSocketClientAsync(client);

            return Results.Empty;
        });
    }

    /// <summary>
    /// Callers include the PIN route, which calls it while holding _pinLock.
    /// </summary>
    private PairedDevice PairNewDevice(string? userAgent)
    {
        // DisconnectDeviceAsync removes the token before its first await, so the count is already
        // back to four when the new device is added. Five paired devices thus stay at five.
        if (_pairedDevices.Count >= MaxPairedDevices)
        {
            // Disconnect the oldest
            var oldest = _pairedDevices.Values.OrderBy(d => d.LastSeen).FirstOrDefault();
            if (oldest != null)
            {
                _ = DisconnectDeviceAsync(oldest.Id);
            }
        }

        var id = Guid.NewGuid().ToString("N");
        // The token is 48 lowercase hex characters built from 24 random bytes, and it doubles as
        // the dictionary key.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        var name = ParseFriendlyDeviceName(userAgent);
        var now = DateTime.UtcNow;
        var device = new PairedDevice(id, token, name, userAgent, now, now);
        _pairedDevices[token] = device;

        Dispatcher.UIThread.Post(() =>
        {
            PairedDevicesChanged?.Invoke();
            MobileConnected?.Invoke(device.Name);
        });

        return device;
    }

    /// <summary>
    /// Checks run in order and the first match wins. Samsung and Pixel are recognized only inside
    /// Android agents, and a string containing both "Android" and "Windows" gives "Android Device".
    /// </summary>
    private static string ParseFriendlyDeviceName(string? ua)
    {
        if (string.IsNullOrWhiteSpace(ua)) return "Mobile Device";
        if (ua.Contains("iPhone", StringComparison.OrdinalIgnoreCase)) return "iPhone";
        if (ua.Contains("iPad", StringComparison.OrdinalIgnoreCase)) return "iPad";
        if (ua.Contains("Android", StringComparison.OrdinalIgnoreCase))
        {
            if (ua.Contains("Samsung", StringComparison.OrdinalIgnoreCase)) return "Samsung Phone";
            if (ua.Contains("Pixel", StringComparison.OrdinalIgnoreCase)) return "Google Pixel";
            return "Android Device";
        }
        if (ua.Contains("Macintosh", StringComparison.OrdinalIgnoreCase)) return "Mac";
        if (ua.Contains("Windows", StringComparison.OrdinalIgnoreCase)) return "Windows PC";
        return "Connected Device";
    }

    private static void SetDeviceTokenCookie(HttpContext context, string token)
    {
        // HttpOnly keeps the token out of page scripts, and Path "/" sends it to every route.
        // IsEssential lets the cookie through cookie-consent checks.
        context.Response.Cookies.Append("pelritor_token", token, new CookieOptions
        {
            Path = "/",
            SameSite = SameSiteMode.Lax,
            HttpOnly = true,
            IsEssential = true
        });
    }

    /// <summary>
    /// A Bearer Authorization header takes precedence. The pelritor_token cookie is used only when
    /// the header yields no token.
    /// </summary>
    public bool TryValidateDeviceToken(HttpContext context, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PairedDevice? device)
    {
        device = null;
        string? providedToken = null;

        if (context.Request.Headers.TryGetValue("Authorization", out var authHeader) &&
            authHeader.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            providedToken = authHeader.ToString().Substring("Bearer ".Length).Trim();
        }

        if (string.IsNullOrEmpty(providedToken) && context.Request.Cookies.TryGetValue("pelritor_token", out var cookieToken))
        {
            providedToken = cookieToken;
        }

        if (string.IsNullOrEmpty(providedToken)) return false;

        var providedBytes = Encoding.UTF8.GetBytes(providedToken);
        // Compares against each stored token in constant time and stops at the first match.
        foreach (var kvp in _pairedDevices)
        {
            var tokenBytes = Encoding.UTF8.GetBytes(kvp.Key);
            if (CryptographicOperations.FixedTimeEquals(providedBytes, tokenBytes))
            {
                // The record copy updates LastSeen. If another request changed the entry first,
                // TryUpdate leaves that version in place, but validation still succeeds.
                var updated = kvp.Value with { LastSeen = DateTime.UtcNow };
                _pairedDevices.TryUpdate(kvp.Key, updated, kvp.Value);
                device = updated;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sends an init snapshot of history, files, usage and device name, then reads messages until
    /// the socket closes.
    /// </summary>
    private async Task HandleWebSocketClientAsync(ConnectClient client)
    {
        try
        {
            var historyList = MessageHistory;
            var filesList = _folderManager.GetFiles();
            var usage = _folderManager.GetUsage();
            var hello = JsonSerializer.Serialize(new
            {
                type = "init",
                history = historyList,
                files = filesList,
                usage,
                deviceName = client.DeviceName
            });
            await client.SendAsync(hello);

            // Frames arrive in chunks of up to 4096 bytes and are assembled into ms until
            // EndOfMessage.
            var buffer = new byte[4096];
            using var ms = new MemoryStream();

            while (client.Socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                // Reset for each message. The buffer is reused for the whole connection.
                ms.SetLength(0);
                System.Net.WebSockets.WebSocketReceiveResult result;
                do
                {
                    result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) break;
                    ms.Write(buffer, 0, result.Count);
                    // A message that grows past 65536 bytes closes the socket with MessageTooBig
                    // and ends the handler.
                    if (ms.Length > 65536)
                    {
                        await client.Socket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.MessageTooBig,
                            "Message too large", CancellationToken.None);
                        return;
                    }
                } while (!result.EndOfMessage);

                // A Close frame leaves the outer loop.
                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) break;

                var input = Encoding.UTF8.GetString(ms.ToArray());
                try
                {
                    using var doc = JsonDocument.Parse(input);
                    // Only messages with type "text" and non-blank text are acted on. Any other
                    // message, or invalid JSON, is ignored by the inner catch and the loop
                    // continues.
                    if (doc.RootElement.TryGetProperty("type", out var typeProp) && typeProp.GetString() == "text")
                    {
                        if (doc.RootElement.TryGetProperty("text", out var textProp))
                        {
                            var text = textProp.GetString();
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                var msg = new ConnectMessage(Guid.NewGuid().ToString("N"), text, "mobile", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                                lock (_history) _history.Add(msg);
                                Dispatcher.UIThread.Post(() => MessageReceived?.Invoke(msg));
                                _ = BroadcastAsync(JsonSerializer.Serialize(new { type = "message", message = msg }));
                            }
                        }
                    }
                }
                catch { }
            }
        }
        catch { }
        finally
        {
            // Runs on every exit path. MobileDisconnected fires only if, at that point, no mobile
            // socket and no paired device remain.
            lock (_clientsLock) _clients.Remove(client);
            await client.DisposeAsync();
            Dispatcher.UIThread.Post(() =>
            {
                if (!IsMobileConnected) MobileDisconnected?.Invoke();
            });
        }
    }

    /// <summary>
    /// Used for messages from the host side. Blank text is dropped, and the rest is stored with
    /// sender "pc" and broadcast.
    /// </summary>
    public void SendTextMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var msg = new ConnectMessage(Guid.NewGuid().ToString("N"), text, "pc", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        lock (_history) _history.Add(msg);

        Dispatcher.UIThread.Post(() => MessageReceived?.Invoke(msg));
        _ = BroadcastAsync(JsonSerializer.Serialize(new { type = "message", message = msg }));
    }

    /// <summary>
    /// An exception from the folder manager propagates before any event or broadcast is raised.
    /// </summary>
    public async Task AddLocalFileAsync(string localPath, string? relativePath)
    {
        await _folderManager.AddLocalFileAsync(localPath, relativePath);
        Dispatcher.UIThread.Post(() => FilesChanged?.Invoke());
        _ = BroadcastAsync(JsonSerializer.Serialize(new { type = "files-changed" }));
    }

    /// <summary>
    /// Sends to a snapshot of the clients without awaiting them, so the method completes at once
    /// and any send failures are not observed here.
    /// </summary>
    public async Task BroadcastAsync(string payload)
    {
        List<ConnectClient> clients;
        lock (_clientsLock) clients = _clients.ToList();
        foreach (var c in clients)
        {
            _ = c.SendAsync(payload);
        }
    }

    /// <summary>
    /// Reads the embedded page on every request. If the resource is missing, the response is 404.
    /// </summary>
    private static IResult ServeMobileHtml()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream("Pelritor.App.Resources.Connect.mobile.html");
        if (stream == null) return Results.NotFound();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Results.Text(reader.ReadToEnd(), "text/html; charset=utf-8");
    }

    /// <summary>
    /// Serves any embedded text resource under the given content type, or 404 when the name is not
    /// found.
    /// </summary>
    private static IResult ServeEmbeddedResource(string resourceName, string contentType)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null) return Results.NotFound();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Results.Text(reader.ReadToEnd(), contentType);
    }

    /// <summary>
    /// The old bitmap is disposed before the new one is built, so a failure leaves _qrBitmap null
    /// and is only logged. The code uses error-correction level Q and 20 pixels per module, with
    /// quiet zones.
    /// </summary>
    private void GenerateQrCode(string url)
    {
        try
        {
            _qrBitmap?.Dispose();
            _qrBitmap = null;
            using var qrGenerator = new QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);
            var pngBytes = qrCode.GetGraphic(20, drawQuietZones: true);
            using var ms = new MemoryStream(pngBytes);
            _qrBitmap = new Bitmap(ms);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not generate QR bitmap in current environment.");
        }
    }

    /// <summary>
    /// Ranks the private IPv4 addresses of interfaces that are up. Scores work like this: Wi-Fi
    /// with a gateway scores 150, Ethernet with a gateway 140, and a virtual-named Ethernet adapter
    /// with a gateway 60. With no candidates, the default tuple's null address falls back to
    /// loopback.
    /// </summary>
    public static IPAddress GetLocalLanIp()
    {
        var candidates = new List<(IPAddress Address, int Score)>();

        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            // Filter out virtual adapters like vEthernet (WSL), Hyper-V, Docker, etc.
            var nameAndDesc = $"{ni.Description} {ni.Name}".ToLowerInvariant();
            var isVirtual = nameAndDesc.Contains("vethernet") || nameAndDesc.Contains("wsl") ||
                            nameAndDesc.Contains("virtual") || nameAndDesc.Contains("hyper-v") ||
                            nameAndDesc.Contains("docker") || nameAndDesc.Contains("vmware") ||
                            nameAndDesc.Contains("virtualbox") || nameAndDesc.Contains("tailscale") ||
                            nameAndDesc.Contains("zerotier");

            var props = ni.GetIPProperties();

            // Check if this interface has a default gateway (internet capability)
            var hasGateway = props.GatewayAddresses.Any(g => g.Address is not null &&
                                                             !g.Address.Equals(IPAddress.Any) &&
                                                             !g.Address.Equals(IPAddress.None));

            foreach (var addresses in props.UnicastAddresses)
            {
                var ip = addresses.Address;
                if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                // IsPrivateIp on LocalWebServer decides which addresses count as private.
                if (!LocalWebServer.IsPrivateIp(ip)) continue;

                // Rank routable IPs (with a real gateway, e.g. Wi-Fi/Ethernet) highest;
                // among them, prefer real Wi-Fi/Ethernet interface types.
                var score = 0;
                if (hasGateway) score += 100;
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) score += 50;
                else if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet) score += 40;
                if (isVirtual) score -= 80;

                candidates.Add((ip, score));
            }
        }

        // OrderByDescending is a stable sort, so when scores tie, the address enumerated first
        // wins.
        var ranked = candidates.OrderByDescending(c => c.Score).FirstOrDefault();
        return ranked.Address ?? IPAddress.Loopback;
    }

    /// <summary>
    /// Tries ports startPort to startPort+499 by briefly binding a listener to each. If none binds,
    /// it returns startPort.
    /// </summary>
    private static int FindFreePort(IPAddress ip, int startPort)
    {
        for (var port = startPort; port < startPort + 500; port++)
        {
            try
            {
                var listener = new TcpListener(ip, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch (SocketException)
            {
                continue;
            }
        }
        return startPort;
    }

    /// <summary>
    /// Delegates to StopSessionAsync, so disposing a stopped service is a no-op.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopSessionAsync();
    }

    /// <summary>The program's services are disposed at exit without waiting: the session ends there.</summary>
    public void Dispose() => Task.Run(StopSessionAsync).GetAwaiter().GetResult();
}
