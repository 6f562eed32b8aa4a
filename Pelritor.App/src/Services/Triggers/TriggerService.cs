/*
 * Listens for the global trigger gestures of the settings and opens the donut for the files they
 * are meant for. The input comes from the global hook (SharpHook, through QueuedGlobalHook), or on
 * GNOME Wayland, where no program sees global input, from the Pelritor GNOME Shell extension over
 * its socket. A GestureDetector turns the input into gestures; a gesture fired over an excluded
 * program, or a desktop-only one away from the desktop, does nothing. The files are the ones on
 * the clipboard (a file manager puts the files it copies there) when the trigger shares it: no
 * file manager's selection can be read here.
 */
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;
using SharpHook;
using SharpHook.Data;

namespace Pelritor.App.Services.Triggers;

public sealed partial class TriggerService : ObservableObject
{
    private readonly UserDataStore _store;
    private readonly RadialController _radial;
    private readonly WindowService _windows;
    private readonly ILocalizer _loc;
    private readonly ILogger<TriggerService> _log;
    private readonly GestureDetector _detector;
    private QueuedGlobalHook? _hook;
    private GnomePointerBridge? _bridge;
    private GnomePointerInput? _gnome;
    private TriggerMouseButton _held;
    // What the GNOME extension last said is under the pointer; the hook can't tell.
    private string? _process;
    private bool _overDesktop;

    public TriggerService(UserDataStore store, RadialController radial, WindowService windows, ILocalizer loc, ILogger<TriggerService> log)
    {
        _store = store;
        _radial = radial;
        _windows = windows;
        _loc = loc;
        _log = log;
        _detector = new GestureDetector((gesture, x, y) => Dispatcher.UIThread.Post(() => _ = FiredAsync(gesture, x, y)));
        Reload();
    }

    /// <summary>On GNOME Wayland the extension reports the pointer instead of a hook.</summary>
    public static bool UsesGnomeBridge => OperatingSystem.IsLinux()
        && string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase)
        && (Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "").Contains("GNOME", StringComparison.OrdinalIgnoreCase);

    /// <summary>Why triggers don't work right now, or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRetryHook))]
    [NotifyCanExecuteChangedFor(nameof(RetryHookCommand))]
    private string? _hookWarning;

    /// <summary>Whether the hook waits for the system's accessibility permission (macOS asks for
    /// it before a program may see input); a hook that stopped there needs it.</summary>
    public bool NeedsAccessibilityPermission => OperatingSystem.IsMacOS() && CanRetryHook;

    /// <summary>The hook stopped and may be started again; the GNOME link retries by itself.</summary>
    public bool CanRetryHook => HookWarning is not null && _bridge is null;

    /// <summary>Takes up the triggers as the settings hold them now; starts listening once there is one.</summary>
    public void Reload()
    {
        _detector.SetGestures(_store.Settings.Triggers);
        if (_hook is null && _bridge is null && _store.Settings.Triggers.Any(t => t.IsEnabled))
            Listen();
    }

    private void Listen()
    {
        if (UsesGnomeBridge && GnomePointerBridge.SocketPath is { } path)
        {
            _gnome = new GnomePointerInput(_detector);
            _bridge = new GnomePointerBridge(path, OnPointer, OnBridgeStatus);
            return;
        }
        StartHook();
    }

    [RelayCommand(CanExecute = nameof(CanRetryHook))]
    private void RetryHook() => StartHook();

    private void StartHook()
    {
        HookWarning = null;
        var hook = new QueuedGlobalHook();
        hook.HookEvent += OnHookEvent;
        _hook = hook;
        hook.RunAsync().ContinueWith(t =>
        {
            _log.LogWarning(t.Exception, "The global input hook could not run");
            Dispatcher.UIThread.Post(() => Stopped(hook));
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private void Stopped(QueuedGlobalHook hook)
    {
        if (_hook != hook)
            return;
        hook.Dispose();
        _hook = null;
        HookWarning = _loc["triggers.hook_stopped"];
        OnPropertyChanged(nameof(NeedsAccessibilityPermission));
    }

    private void OnHookEvent(object? sender, HookEventArgs e)
    {
        var data = e.Data;
        var modifiers = ModifiersOf(data.Mask);
        switch (data.Type)
        {
            case EventType.MousePressed:
                _held = ButtonOf(data.Mouse.Button);
                _detector.MouseDown(_held, data.Mouse.X, data.Mouse.Y, modifiers);
                break;
            case EventType.MouseReleased:
                _held = TriggerMouseButton.None;
                _detector.MouseUp(ButtonOf(data.Mouse.Button), data.Mouse.X, data.Mouse.Y);
                break;
            case EventType.MouseMoved or EventType.MouseDragged:
                _detector.MouseMove(data.Mouse.X, data.Mouse.Y, modifiers, _held);
                break;
            case EventType.KeyPressed when data.Keyboard.KeyCode != KeyCode.VcUndefined:
                _detector.KeyDown(data.Keyboard.KeyCode.ToString()[2..], modifiers);
                break;
            case EventType.HookDisabled:
                Dispatcher.UIThread.Post(() => Stopped((QueuedGlobalHook)sender!));
                break;
        }
    }

    // libuiohook numbers the right button 2 and the middle one 3.
    private static TriggerMouseButton ButtonOf(ushort button) => button switch
    {
        1 => TriggerMouseButton.Left,
        2 => TriggerMouseButton.Right,
        3 => TriggerMouseButton.Middle,
        4 => TriggerMouseButton.Back,
        5 => TriggerMouseButton.Forward,
        _ => TriggerMouseButton.None,
    };

    private static ModifierKeys ModifiersOf(ushort mask) =>
        ((mask & (1 | 16)) != 0 ? ModifierKeys.Shift : 0)
        | ((mask & (2 | 32)) != 0 ? ModifierKeys.Control : 0)
        | ((mask & (4 | 64)) != 0 ? ModifierKeys.Meta : 0)
        | ((mask & (8 | 128)) != 0 ? ModifierKeys.Alt : 0);

    private void OnPointer(GnomePointerState state)
    {
        (_process, _overDesktop) = (state.Process, state.Desktop);
        _gnome!.Apply(state);
    }

    private void OnBridgeStatus(GnomeBridgeStatus status)
    {
        if (status != GnomeBridgeStatus.Connected)
            _gnome?.Reset(0, 0);
        Dispatcher.UIThread.Post(() => HookWarning = status switch
        {
            GnomeBridgeStatus.Disconnected => _loc["triggers.gnome_disconnected"],
            GnomeBridgeStatus.VersionMismatch => _loc["triggers.gnome_version"],
            _ => null,
        });
    }

    private async Task FiredAsync(TriggerGesture gesture, int x, int y)
    {
        if (gesture.Scope == TriggerScope.Desktop && !_overDesktop)
            return;
        if (_process is { } process && _store.Settings.TriggerExcludedApps.Contains(process, StringComparer.OrdinalIgnoreCase))
            return;
        var files = gesture.ShareClipboard ? await ClipboardFilesAsync() : [];
        _log.LogInformation("Trigger {Gesture} at {X},{Y}: {Count} files", GestureText.Describe(gesture), x, y, files.Count);
        _radial.ShowForFiles(x, y, files, fromTrigger: true);
    }

    private async Task<IReadOnlyList<string>> ClipboardFilesAsync()
    {
        var clipboard = _windows.Main?.Clipboard;
        var items = clipboard is null ? null : await clipboard.TryGetFilesAsync();
        return items?.Select(i => i.TryGetLocalPath()).OfType<string>().ToList() ?? [];
    }
}
