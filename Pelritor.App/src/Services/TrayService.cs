/*
 * The icon in the notification area: a click shows the main window, its menu shows the window,
 * opens phone connect or quits. Closing the main window can send Pelritor here (Settings.CloseAction.Tray).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Pelritor.Core.Localization;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services;

public sealed class TrayService : IDisposable
{
    private static readonly Uri IconSource = new("avares://Pelritor/Assets/Icons/pelritor.png");
    private readonly ILocalizer _loc;
    private readonly WindowService _windows;
    private readonly TrayIcon? _icon;
    private readonly NativeMenuItem _show = new();
    private readonly NativeMenuItem _connect = new();
    private readonly NativeMenuItem _quit = new();

    public TrayService(ILocalizer loc, WindowService windows, ILogger<TrayService> log)
    {
        _loc = loc;
        _windows = windows;
        try
        {
            using var stream = AssetLoader.Open(IconSource);
            _show.Click += (_, _) => _windows.ShowMain();
            _connect.Click += async (_, _) => await _windows.ShowConnectAsync();
            _quit.Click += (_, _) => App.Quit();
            _icon = new TrayIcon
            {
                Icon = new WindowIcon(new Bitmap(stream)),
                ToolTipText = "Pelritor",
                Menu = new NativeMenu { Items = { _show, _connect, new NativeMenuItemSeparator(), _quit } },
            };
            _icon.Clicked += (_, _) => _windows.ShowMain();
            ShowTexts();
            _loc.LanguageChanged += OnLanguageChanged;
            if (Application.Current is { } app)
                TrayIcon.SetIcons(app, [_icon]);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A desktop without a notification area: the program runs without the icon.
            log.LogWarning(ex, "The tray icon could not be created");
            _icon = null;
        }
    }

    /// <summary>Whether the icon is there to bring the window back.</summary>
    public bool IsAvailable => _icon is not null;

    private void OnLanguageChanged(object? sender, EventArgs e) => ShowTexts();

    private void ShowTexts()
    {
        _show.Header = _loc["tray.show"];
        _connect.Header = _loc["tray.connect"];
        _quit.Header = _loc["tray.quit"];
    }

    public void Dispose()
    {
        _loc.LanguageChanged -= OnLanguageChanged;
        if (_icon is not null)
        {
            _icon.IsVisible = false;
            _icon.Dispose();
        }
    }
}
