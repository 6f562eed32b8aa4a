/*
 * Mirrors a PelritorConnectService session into bindable state for a connect window: connection
 * status, pairing PIN and QR, chat messages, paired devices, and a folder-browsable list of shared
 * files. The constructor subscribes to the service's events and seeds every property from the
 * service's current state, and Dispose removes exactly those subscriptions, so it must be called
 * when the window goes away or the service keeps calling into a discarded view model. Service
 * events feed small update methods, while relay commands send text, navigate folders, delete,
 * preview or save files, and end the session. RefreshFiles is the central rebuild: it filters the
 * service's flat file list by CurrentPath and groups it into one level of folders and files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services.Connect;
using Pelritor.Core.Localization;
using Pelritor.Core.Platform;

namespace Pelritor.App.ViewModels;

public sealed partial class PelritorConnectViewModel : ObservableObject, IDisposable
{
    private readonly PelritorConnectService _connect;
    private readonly IPlatformServices _platform;
    private readonly ILocalizer _loc;
    /// <summary>
    /// Optional injected clipboard, replaceable later through SetClipboard; when null, GetClipboard
    /// falls back to the main window's clipboard.
    /// </summary>
    private IClipboard? _clipboard;

    public void SetClipboard(IClipboard? clipboard) => _clipboard = clipboard;

    public IPlatformServices Platform => _platform;
    public ILocalizer Localizer => _loc;
    public PelritorConnectService ConnectService => _connect;

    public Bitmap? QrBitmap => _connect.QrBitmap;
    public string? MobileUrl => _connect.MobileUrl;
    public string? ManualUrl => _connect.ManualUrl;

    /// <summary>
    /// Computed, with a new brush built on every read, so handlers that change IsMobileConnected
    /// raise its change notification by hand. One color shows a connected device, the other a wait.
    /// </summary>
    public IBrush StatusColorBrush => IsMobileConnected
        ? new SolidColorBrush(Color.Parse("#22C55E"))
        : new SolidColorBrush(Color.Parse("#EAB308"));

    /// <summary>
    /// Raised when the service ends the session or the user ends it; the owner of this view model
    /// is expected to close the window.
    /// </summary>
    public event Action? RequestClose;

    // ── Observable properties ────────────────────────────────

    [ObservableProperty] private string _inputText = "";
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private bool _isMobileConnected;
    [ObservableProperty] private bool _isQrOverlayVisible;
    [ObservableProperty] private string _connectedDeviceTitle = "";
    /// <summary>
    /// Placeholder only; the constructor's RefreshFiles call overwrites it with real usage.
    /// </summary>
    [ObservableProperty] private string _storageUsageText = "0 B / 2 GB";
    [ObservableProperty] private string _itemCountText = "0 items";
    /// <summary>
    /// Folder path relative to the storage root, using '/' separators and empty at the root;
    /// RefreshFiles turns it into the prefix that filters the list.
    /// </summary>
    [ObservableProperty] private string _currentPath = "";
    [ObservableProperty] private bool _isInSubfolder;

    [ObservableProperty] private string _pinCodeText = "";
    [ObservableProperty] private string _pinRefreshHintText = "";
    [ObservableProperty] private string _wifiLabelText = "";
    [ObservableProperty] private string _firewallHintText = "";

    public ObservableCollection<ConnectMessageItemViewModel> Messages { get; } = new();
    public ObservableCollection<ConnectFileItemViewModel> Files { get; } = new();
    public ObservableCollection<PairedDevice> PairedDevices { get; } = new();

    public PelritorConnectViewModel(
        PelritorConnectService connect,
        IPlatformServices platform,
        ILocalizer loc,
        IClipboard? clipboard = null)
    {
        _connect = connect;
        _platform = platform;
        _loc = loc;
        _clipboard = clipboard;

        _connect.MobileConnected += OnMobileConnected;
        _connect.MobileDisconnected += OnMobileDisconnected;
        _connect.MessageReceived += OnMessageReceived;
        _connect.FilesChanged += OnFilesChanged;
        _connect.SessionEnded += OnSessionEnded;
        _connect.PinRefreshed += UpdatePinDisplay;
        _connect.PinTicked += OnPinTicked;
        _connect.PairedDevicesChanged += UpdatePairedDevices;
        // Gives the service a lookup into this localizer so it can build its own user-facing
        // strings.
        _connect.SetStringLocalizer(k => _loc[k]);

        // Seeding from the service means a window opened mid-session shows the existing
        // connection, PIN, devices and messages.
        IsMobileConnected = _connect.IsMobileConnected;
        UpdateDeviceTitle(_connect.ConnectedDeviceName);
        UpdatePinDisplay();
        UpdatePairedDevices();
        WifiLabelText = _loc.Format("connect.wifi_label", GetNetworkLabel());
        FirewallHintText = OperatingSystem.IsWindows()
            ? _loc["connect.firewall_hint"]
            : _loc["connect.firewall_hint_generic"];

        // Replays the service's stored history so earlier messages appear before any new
        // MessageReceived event.
        foreach (var msg in _connect.MessageHistory)
        {
            Messages.Add(new ConnectMessageItemViewModel(msg, CopyToClipboard, _connect.ConnectedDeviceName, _loc));
        }

        RefreshFiles();
    }

    // ── Timer ──

    private void OnPinTicked() => PinRefreshHintText = _loc.Format("connect.pin_refresh_hint", _connect.PinSecondsRemaining);

    private void UpdatePinDisplay()
    {
        var raw = _connect.CurrentPin;
        // A six-character PIN is split into two groups for readability, e.g. "123456" becomes "123
        // 456"; any other length is shown unchanged.
        PinCodeText = raw.Length == 6 ? $"{raw[..3]} {raw[3..]}" : raw;
        PinRefreshHintText = _loc.Format("connect.pin_refresh_hint", _connect.PinSecondsRemaining);
    }

    private void UpdatePairedDevices()
    {
        // Full rebuild from the service's list rather than a diff, so removals and additions are
        // handled the same way.
        PairedDevices.Clear();
        foreach (var device in _connect.PairedDevices)
            PairedDevices.Add(device);
    }

    private void UpdateDeviceTitle(string? deviceName)
    {
        // Reads IsMobileConnected, so callers must update that property first. A null name falls
        // back to the localized phone label.
        ConnectedDeviceTitle = IsMobileConnected
            ? _loc.Format("connect.connected_badge", deviceName ?? _loc["connect.sender_phone"])
            : _loc["connect.waiting_device"];
    }

    private void OnMobileConnected(string deviceName)
    {
        // Set before UpdateDeviceTitle, which picks the connected badge only when this flag is
        // true.
        IsMobileConnected = true;
        IsQrOverlayVisible = false;
        UpdateDeviceTitle(deviceName);
        UpdatePairedDevices();
        OnPropertyChanged(nameof(StatusColorBrush));
    }

    private void OnMobileDisconnected()
    {
        // Reads the state back from the service instead of assuming false, so the title and color
        // follow whatever the service reports after the disconnect.
        IsMobileConnected = _connect.IsMobileConnected;
        UpdateDeviceTitle(_connect.ConnectedDeviceName);
        UpdatePairedDevices();
        OnPropertyChanged(nameof(StatusColorBrush));
    }

    private void OnMessageReceived(ConnectMessage msg)
    {
        Messages.Add(new ConnectMessageItemViewModel(msg, CopyToClipboard, _connect.ConnectedDeviceName, _loc));
    }

    private void OnFilesChanged()
    {
        RefreshFiles();
    }

    private void OnSessionEnded(string reason)
    {
        // The reason string is not used; any session end simply asks the window to close.
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private void Send()
    {
        // Whitespace-only input is ignored and left in the box; otherwise the trimmed text is sent
        // and the box is cleared.
        var text = InputText.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;

        _connect.SendTextMessage(text);
        InputText = "";
    }

    [RelayCommand]
    private async Task PasteClipboardAsync()
    {
        try
        {
            // Pasted text is appended on a new line when the box already holds text. Clipboard
            // failures are swallowed so the command never faults.
            string? text = null;
            var clipboard = GetClipboard();
            if (clipboard != null)
                text = await clipboard.TryGetTextAsync();
            if (!string.IsNullOrEmpty(text))
                InputText = string.IsNullOrEmpty(InputText) ? text : InputText + "\n" + text;
        }
        catch { }
    }

    private void CopyToClipboard(string text)
    {
        try
        {
            var clipboard = GetClipboard();
            // The returned task is not awaited, so the catch only sees exceptions thrown before
            // the task is returned.
            clipboard?.SetTextAsync(text);
        }
        catch { }
    }

    private IClipboard? GetClipboard()
    {
        if (_clipboard is not null) return _clipboard;
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        return lifetime?.MainWindow?.Clipboard;
    }

    [RelayCommand]
    private void RefreshFiles()
    {
        Files.Clear();
        var all = _connect.FolderManager.GetFiles();

        // Normalizes the prefix to end in one '/', e.g. "docs" and "docs/" both give "docs/"; the
        // root gives an empty prefix.
        var pathPrefix = string.IsNullOrEmpty(CurrentPath) ? "" : CurrentPath.TrimEnd('/') + "/";

        // Case-insensitive keys merge "Img" and "img" into one folder entry.
        var folders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var rootFiles = new List<SharedFileMetadata>();

        foreach (var item in all)
        {
            var itemPath = item.RelativePath;

            // Items outside the current folder are skipped, and the prefix is stripped from the
            // rest, e.g. "docs/img/a.png" under "docs/" becomes "img/a.png".
            if (!string.IsNullOrEmpty(pathPrefix))
            {
                if (!itemPath.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                itemPath = itemPath[pathPrefix.Length..];
            }

            // A remaining slash means the item lives deeper, so it counts toward its first-level
            // folder ("img/a.png" adds 1 to "img"). The count includes every nested descendant,
            // not only direct children.
            var slashIndex = itemPath.IndexOf('/');
            if (slashIndex >= 0)
            {
                var folderName = itemPath[..slashIndex];
                folders[folderName] = folders.GetValueOrDefault(folderName) + 1;
            }
            else
            {
                rootFiles.Add(item);
            }
        }

        // Folders are listed first, ordered by name, then files ordered by Name.
        foreach (var (folderName, count) in folders.OrderBy(k => k.Key))
        {
            // Rebuilds the folder's full relative path, e.g. "docs/" plus "img" gives "docs/img".
            var fullPath = string.IsNullOrEmpty(pathPrefix) ? folderName : pathPrefix + folderName;
            Files.Add(new ConnectFileItemViewModel(folderName, fullPath, count, OpenSubfolder, DeleteItem, _loc));
        }

        foreach (var item in rootFiles.OrderBy(f => f.Name))
        {
            Files.Add(new ConnectFileItemViewModel(item, OpenSubfolder, DeleteItem, PreviewFile, SaveAsFile, _loc));
        }

        var usage = _connect.FolderManager.GetUsage();
        StorageUsageText = $"{ConnectFileItemViewModel.FormatSize(usage.Used)} / {ConnectFileItemViewModel.FormatSize(usage.Limit)}";
        // Counts the entries at this level, folders and files together.
        ItemCountText = _loc.Format("connect.items_count", Files.Count);
    }

    private void OpenSubfolder(ConnectFileItemViewModel item)
    {
        if (!item.IsFolder) return;
        CurrentPath = item.RelativePath;
        IsInSubfolder = true;
        RefreshFiles();
    }

    [RelayCommand]
    private void NavigateRoot()
    {
        CurrentPath = "";
        IsInSubfolder = false;
        RefreshFiles();
    }

    [RelayCommand]
    private void NavigateUp()
    {
        if (string.IsNullOrEmpty(CurrentPath)) return;

        // Drops the last segment, e.g. "docs/img" becomes "docs". With no slash (or only a leading
        // one) the view returns to the root.
        var lastSlash = CurrentPath.LastIndexOf('/');
        if (lastSlash > 0)
        {
            CurrentPath = CurrentPath[..lastSlash];
            IsInSubfolder = true;
        }
        else
        {
            CurrentPath = "";
            IsInSubfolder = false;
        }
        RefreshFiles();
    }

    private void DeleteItem(ConnectFileItemViewModel item)
    {
        if (item.IsFolder)
            _connect.FolderManager.DeleteFolder(item.RelativePath);
        else
            _connect.FolderManager.DeleteFile(item.Id);
        // Rebuilds the local list first, then broadcasts a files-changed message so connected
        // clients can reload. The broadcast task is not awaited.
        RefreshFiles();
        _connect.BroadcastAsync("{\"type\":\"files-changed\"}");
    }

    private void PreviewFile(ConnectFileItemViewModel item)
    {
        var filePath = _connect.FolderManager.GetFullPath(item.Id);
        // Only files the safety check approves are launched with the shell; the others, and any
        // launch that throws, are revealed in the file manager instead.
        if (FileExecutionSafety.IsSafeToOpenDirectly(filePath))
        {
            try
            {
                // Disposing the returned Process releases only the handle; the launched program
                // keeps running.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true })?.Dispose();
            }
            catch
            {
                _platform.RevealInFileManager(filePath);
            }
        }
        else
        {
            _platform.RevealInFileManager(filePath);
        }
    }

    /// <summary>
    /// Save-as is delegated to a handler supplied by the view; until SetSaveAsHandler is called,
    /// the save action does nothing.
    /// </summary>
    public Action<ConnectFileItemViewModel>? SaveAsHandler { get; private set; }
    public void SetSaveAsHandler(Action<ConnectFileItemViewModel> handler) => SaveAsHandler = handler;

    private void SaveAsFile(ConnectFileItemViewModel item) => SaveAsHandler?.Invoke(item);

    // ── Commands ─────────────────────────────────────────────

    [RelayCommand]
    private void OpenFolder()
    {
        _platform.RevealInFileManager(_connect.FolderManager.StorageDirectory);
    }

    [RelayCommand]
    private void ToggleQrOverlay()
    {
        // Each opening generates a new pairing secret. QrBitmap and MobileUrl pass straight
        // through to the service without notifications of their own, so their changes are raised
        // here.
        IsQrOverlayVisible = !IsQrOverlayVisible;
        if (IsQrOverlayVisible)
        {
            _connect.GenerateNewPairingSecret();
            OnPropertyChanged(nameof(QrBitmap));
            OnPropertyChanged(nameof(MobileUrl));
        }
    }

    [RelayCommand]
    private void CloseQrOverlay() => IsQrOverlayVisible = false;

    [RelayCommand]
    private async Task DisconnectDeviceAsync(string deviceId)
    {
        await _connect.DisconnectDeviceAsync(deviceId);
    }

    [RelayCommand]
    private async Task CopyMobileUrlAsync()
    {
        if (!string.IsNullOrEmpty(MobileUrl))
        {
            var clipboard = GetClipboard();
            if (clipboard != null)
                await clipboard.SetTextAsync(MobileUrl);
        }
    }

    [RelayCommand]
    private async Task EndSessionAsync()
    {
        // The session is stopped before the window is asked to close.
        await _connect.StopSessionAsync();
        RequestClose?.Invoke();
    }

    private string GetNetworkLabel()
    {
        // Returns the name of the first interface that is up and not loopback, whatever its type;
        // with none, the localized caption is used.
        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (iface.OperationalStatus == OperationalStatus.Up
                && iface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            {
                return iface.Name;
            }
        }
        return _loc["connect.caption"];
    }

    public void Dispose()
    {
        // Mirrors the constructor's subscriptions one for one, so the service stops calling into
        // this instance.
        _connect.MobileConnected -= OnMobileConnected;
        _connect.MobileDisconnected -= OnMobileDisconnected;
        _connect.MessageReceived -= OnMessageReceived;
        _connect.FilesChanged -= OnFilesChanged;
        _connect.SessionEnded -= OnSessionEnded;
        _connect.PinRefreshed -= UpdatePinDisplay;
        _connect.PinTicked -= OnPinTicked;
        _connect.PairedDevicesChanged -= UpdatePairedDevices;
    }
}
