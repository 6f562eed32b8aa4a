/*
 * Manages a local Ollama server from a desktop window: it finds the executable, starts or stops a
 * server process it launched itself, lists installed models through /api/tags, pulls new models
 * with streamed progress, deletes models, and runs a sample translation.
 * CheckServerAndLoadModelsAsync is the central refresh step. Start, stop, delete and pull all end
 * by calling it, and it rebuilds Models from the server's reply. ActiveModelName marks the model
 * shown as in use. UseModelAsync is the only method here that writes it back to the persisted
 * settings. The launched process is kept in static state, so it outlives any one window instance.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.App.Views;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;
using Pelritor.Engines.Translation;

namespace Pelritor.App.ViewModels;

public sealed partial class OllamaModelManagerViewModel : ObservableObject
{
    /// <summary>
    /// Used only by DeleteModelAsync. It sends no proxy traffic, follows no redirects, and allows a
    /// 5-second connect and a 30-second overall timeout. Every other request builds its own client
    /// with its own timeout.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new HttpClient(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(5)
    })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
    private static Uri OllamaBase => OllamaEndpoint.Base;
    /// <summary>
    /// Holds only a process started by StartServerAsync. Because it is static,
    /// StopPelritorStartedServer can kill that process without a view model instance, and an Ollama
    /// server started elsewhere is never touched.
    /// </summary>
    private static Process? _pelritorStartedOllamaProcess;

    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;

    [ObservableProperty] private bool _canStopServer;
    [ObservableProperty] private bool _isOllamaInstalled;
    [ObservableProperty] private bool _isServerRunning;
    [ObservableProperty] private bool _isCloudWarningVisible;
    [ObservableProperty] private bool _canPull;
    [ObservableProperty] private bool _isPulling;
    [ObservableProperty] private double _pullProgress;
    [ObservableProperty] private bool _isTesting;
    [ObservableProperty] private bool _testHasError;
    [ObservableProperty] private string _serverStatusText = "";
    [ObservableProperty] private ObservableCollection<OllamaModelItem> _models = [];
    [ObservableProperty] private string _newModelName = "";
    [ObservableProperty] private string _pullStatusText = "";
    [ObservableProperty] private string _activeModelName = "";
    [ObservableProperty] private string _testResultText = "";

    public Window? OwnerWindow { get; set; }

    /// <summary>
    /// Resolves the localizer and store from AppHost for callers that cannot supply them.
    /// </summary>
    public OllamaModelManagerViewModel() : this(AppHost.Get<ILocalizer>(), AppHost.Get<UserDataStore>()) { }

    public OllamaModelManagerViewModel(ILocalizer loc, UserDataStore store)
    {
        _loc = loc;
        _store = store;
        // Sets the backing field directly, so no change notification fires during construction.
        _activeModelName = store.Settings.PreferredOllamaModel ?? "";
        UpdateCanStopServer();
        // The status check is not awaited, so the constructor returns first and the status
        // properties fill in when the check completes.
        _ = RefreshStatusAsync();
    }

    /// <summary>
    /// Kills the whole process tree and waits up to one second. Errors from Kill are ignored, and
    /// the process is always disposed and the field cleared. Does nothing if nothing was started or
    /// the process already exited.
    /// </summary>
    public static void StopPelritorStartedServer()
    {
        var p = _pelritorStartedOllamaProcess;
        if (p is null || p.HasExited) return;

        try
        {
            p.Kill(true);
            p.WaitForExit(1000);
        }
        catch { }
        finally
        {
            p.Dispose();
            _pelritorStartedOllamaProcess = null;
        }
    }

    // ========== EVENTS ==========
    partial void OnIsServerRunningChanged(bool value)
    {
        // CanPull depends on the server state, so the name handler is rerun to recompute it.
        OnNewModelNameChanged(NewModelName);
    }

    /// <summary>
    /// A blank name hides the warning and disables pulling. A cloud model name shows the warning
    /// and blocks pulling. Otherwise pulling needs a running server and no pull in progress; for
    /// example "llama3" with the server stopped gives CanPull false.
    /// </summary>
    partial void OnNewModelNameChanged(string value)
    {
        var name = value.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            IsCloudWarningVisible = false;
            CanPull = false;
            return;
        }

        var isCloud = TranslationService.IsCloudModel(name);
        IsCloudWarningVisible = isCloud;
        CanPull = !isCloud && !IsPulling && IsServerRunning;
    }

    [RelayCommand]
    public async Task TestConnectionAsync()
    {
        // Ignores a second request while a test is still running.
        if (IsTesting) return;

        IsTesting = true;
        TestHasError = false;
        TestResultText = _loc["engines.ollama.testing"];

        try
        {
            // Falls back to TranslationService's preferred local model when none is active. If
            // that also yields null, the result text says "local model".
            var model = !string.IsNullOrWhiteSpace(ActiveModelName)
                ? ActiveModelName
                : await TranslationService.GetPreferredLocalOllamaModelAsync();

            // A one-off service configured only with the model name; the other two constructor
            // arguments are null.
            var service = new TranslationService(
                new Core.Presets.TranslateOptions { Model = model },
                null,
                null
            );

            var targetLang = "es"; // simple test
            // Any failure, including a missing model or a stopped server, is caught below and
            // shown with the localized failure prefix.
            var result = await service.TranslateTextAsync("Hello, world!", targetLang);
            TestResultText = $"\"Hello, world!\" → \"{result}\"  ({model ?? "local model"})";
            TestHasError = false;
        }
        catch (Exception ex)
        {
            TestResultText = _loc["engines.ollama.failed"] + " " + ex.Message;
            TestHasError = true;
        }
        finally
        {
            IsTesting = false;
        }
    }

    // ========== STATUS & MODELS ==========
    [RelayCommand]
    public async Task RefreshStatusAsync()
    {
        // The install check runs synchronously before the HTTP status check.
        IsOllamaInstalled = CheckIsOllamaInstalled();
        await CheckServerAndLoadModelsAsync();
    }

    /// <summary>
    /// Search order: on Windows, the per-user install folder under LocalApplicationData; then every
    /// PATH entry; then, on other systems, fixed Unix directories. Returns the first existing file,
    /// or null.
    /// </summary>
    private static string? FindOllamaExe()
    {
        if (OperatingSystem.IsWindows())
        {
            var localPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Ollama", "ollama.exe");
            if (File.Exists(localPath)) return localPath;
        }

        // On Windows, the user and machine PATH values are read fresh and appended to this
        // process's PATH. Null values become empty segments, which RemoveEmptyEntries drops.
        var searchDirs = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (OperatingSystem.IsWindows())
            searchDirs = string.Join(Path.PathSeparator,
                searchDirs,
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User),
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine));

        var exeName = OperatingSystem.IsWindows() ? "ollama.exe" : "ollama";

        foreach (var dir in searchDirs.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                // Strips surrounding quotes and expands %VAR% references in each entry. An entry
                // that makes Path.Combine throw is skipped.
                var candidate = Path.Combine(Environment.ExpandEnvironmentVariables(dir.Trim('"')), exeName);
                if (File.Exists(candidate)) return candidate;
            }
            catch { }
        }

        if (!OperatingSystem.IsWindows())
        {
            // Checked only when no PATH entry contained the executable.
            foreach (var p in new[] { "/usr/local/bin", "/opt/homebrew/bin", "/usr/bin", "/bin" })
            {
                var path = Path.Combine(p, "ollama");
                if (File.Exists(path)) return path;
            }
        }

        return null;
    }

    private static bool CheckIsOllamaInstalled() => FindOllamaExe() is not null;

    private void UpdateCanStopServer()
    {
        var p = _pelritorStartedOllamaProcess;
        // Stopping is offered only for a process this code launched that is still alive.
        CanStopServer = p is not null && !p.HasExited;
    }

    private async Task CheckServerAndLoadModelsAsync()
    {
        UpdateCanStopServer();
        try
        {
            // Any non-success status or exception here, such as a refused connection or a timeout,
            // leads to the server being reported as stopped with an empty model list.
            using var client = new HttpClient { Timeout = TranslatorConverter.CheckLimit };
            using var response = await client.GetAsync(new Uri(OllamaBase, "/api/tags"));

            if (!response.IsSuccessStatusCode)
            {
                IsServerRunning = false;
                ServerStatusText = _loc["engines.ollama.server_stopped"];
                Models = [];
                return;
            }

            IsServerRunning = true;
            ServerStatusText = _loc["engines.ollama.server_running"] + $" ({OllamaEndpoint.Address})";

            using var stream = await response.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            var list = new List<OllamaModelItem>();
            var root = doc.RootElement;

            if (root.TryGetProperty("models", out var modelsEl) && modelsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in modelsEl.EnumerateArray())
                {
                    var name = m.TryGetProperty("name", out var nEl) ? nEl.GetString() : null;
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // A missing or non-integer size gives 0 and empty size text. Otherwise the
                    // size is shown in decimal gigabytes; for example 4_700_000_000 becomes "4.7
                    // GB".
                    var size = m.TryGetProperty("size", out var sEl) && sEl.TryGetInt64(out var s) ? s : 0L;
                    var sizeGb = size > 0 ? $"{size / 1_000_000_000.0:0.0} GB" : "";
                    // A model counts as cloud if either its name or its JSON element says so.
                    // Cloud items are never marked in use and their action is disabled.
                    var isCloud = TranslationService.IsCloudModel(name) || TranslationService.IsCloudModelElement(m);
                    var isUsing = !isCloud && string.Equals(name, ActiveModelName, StringComparison.OrdinalIgnoreCase);

                    list.Add(new OllamaModelItem
                    {
                        Name = name,
                        SizeFormatted = sizeGb,
                        IsCloud = isCloud,
                        IsUsing = isUsing,
                        ActionText = isCloud ? _loc["engines.ollama.cloud_blocked"] : isUsing ? _loc["engines.ollama.using_model"] : _loc["engines.ollama.use_model"],
                        IsActionEnabled = !isCloud && !isUsing
                    });
                }
            }

            // Reconciles the in-use mark after listing. The active or preferred name is matched
            // case-insensitively, and ActiveModelName takes the item's exact casing. Only when no
            // preferred name exists is the first local model marked. Settings are not written
            // here.
            var preferred = string.IsNullOrWhiteSpace(ActiveModelName)
                ? await TranslationService.GetPreferredLocalOllamaModelAsync()
                : ActiveModelName;

            if (!string.IsNullOrWhiteSpace(preferred))
            {
                var preferredItem = list.FirstOrDefault(m => string.Equals(m.Name, preferred, StringComparison.OrdinalIgnoreCase));
                if (preferredItem is not null)
                {
                    preferredItem.IsUsing = true;
                    preferredItem.ActionText = _loc["engines.ollama.using_model"];
                    preferredItem.IsActionEnabled = false;
                    ActiveModelName = preferredItem.Name;
                }
            }
            else
            {
                var firstLocal = list.FirstOrDefault(m => !m.IsCloud);
                if (firstLocal is not null)
                {
                    firstLocal.IsUsing = true;
                    firstLocal.ActionText = _loc["engines.ollama.using_model"];
                    firstLocal.IsActionEnabled = false;
                    ActiveModelName = firstLocal.Name;
                }
            }

            // Replaces the whole collection, so items from earlier lists, including any passed to
            // commands, no longer belong to Models.
            Models = new ObservableCollection<OllamaModelItem>(list);
        }
        catch
        {
            IsServerRunning = false;
            ServerStatusText = _loc["engines.ollama.server_stopped"];
            Models = [];
        }
    }

    [RelayCommand]
    public async Task UseModelAsync(OllamaModelItem item)
    {
        // Cloud items and the item already in use are ignored.
        if (item.IsCloud || item.IsUsing) return;

        item.ActionText = _loc["engines.ollama.starting"];
        item.IsActionEnabled = false;

        // Clears the in-use mark on every other item so that only one shows as in use. Cloud items
        // go back to their blocked text and stay disabled.
        foreach (var other in Models)
        {
            if (other == item) continue;
            if (other.IsUsing)
            {
                other.IsUsing = false;
                other.ActionText = other.IsCloud ? _loc["engines.ollama.cloud_blocked"] : _loc["engines.ollama.use_model"];
                other.IsActionEnabled = !other.IsCloud;
            }
        }

        try
        {
            // Warm-up request: an empty prompt to /api/generate asks Ollama to load the model. The
            // response, any error and the 15-second timeout are all ignored, so the selection
            // below is saved even if the server never answered.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var warmupPayload = new { model = item.Name, prompt = "", stream = false };
            _ = await client.PostAsJsonAsync(new Uri(OllamaBase, "/api/generate"), warmupPayload);
        }
        catch { }

        ActiveModelName = item.Name;
        // Persisted so the choice is preferred the next time models are listed.
        _store.Settings.PreferredOllamaModel = item.Name;
        _store.SaveSettings();

        item.IsUsing = true;
        item.ActionText = _loc["engines.ollama.using_model"];
        item.IsActionEnabled = false;
    }

    [RelayCommand]
    public async Task StopServerAsync()
    {
        // Only a process this code launched is killed. An externally started server keeps running,
        // and the refresh below still reports it as running.
        var p = _pelritorStartedOllamaProcess;
        if (p is not null && !p.HasExited)
        {
            try
            {
                p.Kill(entireProcessTree: true);
                await p.WaitForExitAsync();
            }
            catch { }
            finally
            {
                p.Dispose();
                _pelritorStartedOllamaProcess = null;
            }
        }

        UpdateCanStopServer();
        // A short pause before querying the server status again. TranslatorConverter.PerformCheck
        // then runs on the thread pool after the refresh.
        await Task.Delay(300);
        await RefreshStatusAsync();
        await Task.Run(TranslatorConverter.PerformCheck);
    }

    [RelayCommand]
    public async Task DeleteModelAsync(OllamaModelItem item)
    {
        // Prevents a second delete of the same item while one is in flight.
        if (item.IsDeleting) return;

        // Uses OwnerWindow when set, otherwise any open OllamaModelManagerWindow. With no window
        // to host the confirmation dialog, the delete silently does nothing.
        var window = OwnerWindow ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?
            .Windows.FirstOrDefault(w => w is OllamaModelManagerWindow);
        if (window is null) return;

        var confirmMsg = _loc.Format("engines.ollama.delete_confirm", item.Name);
        var confirmed = await AppHost.Get<WindowService>().ConfirmAsync(window, confirmMsg, isDestructive: true);
        if (!confirmed) return;

        item.IsDeleting = true;
        try
        {
            var payload = new { name = item.Name };
            // A DELETE request with a JSON body holding the model name.
            using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(OllamaBase, "/api/delete"));
            request.Content = JsonContent.Create(payload);
            using var response = await SharedHttpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                await AppHost.Get<WindowService>().MessageAsync(window, _loc.Format("engines.ollama.delete_failed", item.Name));
                return;
            }

            // Removed locally first. The reload below then replaces the collection with the
            // server's list.
            Models.Remove(item);

            // Deleting the active model clears it and the saved preference, so the reload falls
            // back to TranslationService's preferred local model or the first local one.
            if (string.Equals(ActiveModelName, item.Name, StringComparison.OrdinalIgnoreCase))
            {
                ActiveModelName = "";
                _store.Settings.PreferredOllamaModel = null;
                _store.SaveSettings();
            }

            await CheckServerAndLoadModelsAsync();
        }
        catch
        {
            // Covers network failures and timeouts from the delete request itself; the reload
            // handles its own errors.
            await AppHost.Get<WindowService>().MessageAsync(window, _loc.Format("engines.ollama.delete_failed", item.Name));
        }
        finally
        {
            item.IsDeleting = false;
        }
    }

    [RelayCommand]
    public async Task StartServerAsync()
    {
        // Without an executable, nothing is started and the status is not refreshed.
        var exe = FindOllamaExe();
        if (exe is null) return;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "serve",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            if (OllamaEndpoint.IgnoredValue is not null)
                psi.Environment["OLLAMA_HOST"] = $"{OllamaEndpoint.Base.Host}:{OllamaEndpoint.Base.Port}";
            // Start failures are swallowed and polling still runs, so an already running server is
            // still detected.
            _pelritorStartedOllamaProcess = Process.Start(psi);
            UpdateCanStopServer();
        }
        catch { }

        // Polls /api/tags up to 10 times, 500 ms apart with a 300 ms request timeout, and stops at
        // the first success. The refresh runs whether or not the server ever answered.
        for (int i = 0; i < 10; i++)
        {
            await Task.Delay(500);
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) };
                using var resp = await client.GetAsync(new Uri(OllamaBase, "/api/tags"));
                if (resp.IsSuccessStatusCode) break;
            }
            catch { }
        }

        await RefreshStatusAsync();
        await Task.Run(TranslatorConverter.PerformCheck);
    }

    [RelayCommand]
    public async Task PullModelAsync()
    {
        var model = NewModelName.Trim();
        // Repeats the CanPull name checks, so a blank or cloud name is ignored even if the command
        // is invoked directly.
        if (string.IsNullOrWhiteSpace(model) || TranslationService.IsCloudModel(model)) return;

        IsPulling = true;
        CanPull = false;
        PullProgress = 0;
        PullStatusText = _loc["engines.ollama.connecting"];

        try
        {
            // A one-hour timeout allows long pulls of large models. ResponseHeadersRead lets
            // progress lines be read as they arrive instead of after the whole body is buffered.
            using var client = new HttpClient { Timeout = TimeSpan.FromHours(1) };
            var payload = new { name = model, stream = true };
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(OllamaBase, "/api/pull"))
            {
                Content = JsonContent.Create(payload)
            };

            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            using var stream = await response.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream);
            string? line;

            // Each non-empty line is a JSON progress object. Malformed lines are skipped without
            // stopping the pull.
            while ((line = await reader.ReadLineAsync()) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    var status = root.TryGetProperty("status", out var stEl) ? stEl.GetString() : "";
                    var total = root.TryGetProperty("total", out var totEl) && totEl.TryGetInt64(out var t) ? t : 0L;
                    var completed = root.TryGetProperty("completed", out var comEl) && comEl.TryGetInt64(out var c) ? c : 0L;

                    // A percentage is shown only when both counts are positive, clamped to 0–100;
                    // for example 250 completed of 1000 total gives 25 and text like "downloading
                    // (25%)". Otherwise the status text is shown alone, and a line with neither
                    // leaves the display unchanged.
                    if (total > 0 && completed > 0)
                    {
                        var pct = (double)completed / total * 100.0;
                        PullProgress = Math.Min(100, Math.Max(0, pct));
                        PullStatusText = $"{status} ({PullProgress:0}%)";
                    }
                    else if (!string.IsNullOrWhiteSpace(status))
                    {
                        PullStatusText = status;
                    }
                }
                catch { }
            }

            // Reaching the end of the stream counts as success. HTTP error statuses were already
            // thrown by EnsureSuccessStatusCode.
            PullProgress = 100;
            PullStatusText = _loc["engines.ollama.complete"];
            // Clearing the name triggers OnNewModelNameChanged, which disables pulling.
            NewModelName = "";
            await Task.Delay(500);
            // The reload must finish before the lookup, since the new model appears only in the
            // fresh list.
            await CheckServerAndLoadModelsAsync();

            // Ollama lists a name pulled without a tag under ":latest".
            var pulledName = model.Contains(':') ? model : model + ":latest";
            // A match is activated through UseModelAsync, which also saves it as the preferred
            // model.
            var pulledItem = Models.FirstOrDefault(m => string.Equals(m.Name, pulledName, StringComparison.OrdinalIgnoreCase));
            if (pulledItem is not null)
                await UseModelAsync(pulledItem);
        }
        catch (Exception ex)
        {
            PullStatusText = _loc["engines.ollama.error"] + " " + ex.Message;
        }
        finally
        {
            IsPulling = false;
            // Recomputes CanPull now that IsPulling is false. After a failure, NewModelName still
            // holds the name, so the pull can be retried.
            OnNewModelNameChanged(NewModelName);
        }
    }
}
