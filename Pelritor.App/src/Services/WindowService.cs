/*
 * The program's windows: the main window (created once, shown again from the tray or a second
 * launch), small message and confirmation dialogs over any window, the What's new deck and the
 * phone connect window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Pelritor.App.Controls;
using Pelritor.App.Services.Connect;
using Pelritor.App.ViewModels;
using Pelritor.App.Views;
using Pelritor.Core.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace Pelritor.App.Services;

public sealed class WindowService
{
    private readonly ILocalizer _loc;
    private MainWindow? _main;
    private PelritorConnectWindow? _connect;

    public WindowService(ILocalizer loc) => _loc = loc;

    /// <summary>Raised each time the main window is shown.</summary>
    public event EventHandler? MainShown;

    /// <summary>The main window, once it exists.</summary>
    public MainWindow? Main => _main;

    /// <summary>Creates the main window the first time, then shows and activates it.</summary>
    public MainWindow ShowMain()
    {
        if (_main is null)
        {
            _main = new MainWindow();
            _main.Closed += (_, _) => _main = null;
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = _main;
        }

        if (_main.WindowState == WindowState.Minimized)
            _main.WindowState = WindowState.Normal;
        _main.Show();
        _main.Activate();
        MainShown?.Invoke(this, EventArgs.Empty);
        return _main;
    }

    /// <summary>Where a radial menu opens for files that came without a pointer: the main window's
    /// centre when it is shown, otherwise the primary screen's.</summary>
    public PixelPoint PointerOrCentre()
    {
        if (_main is { IsVisible: true } main)
            return main.PointToScreen(new Point(main.Bounds.Width / 2, main.Bounds.Height / 2));
        var top = _main ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault();
        if (top?.Screens.Primary is { } screen)
            return screen.WorkingArea.Center;
        return new PixelPoint(400, 300);
    }

    /// <summary>Shows a message with an OK button over <paramref name="owner"/>.</summary>
    public async Task MessageAsync(Window? owner, string message)
        => await AskAsync(owner, message, _loc["common.ok"], null, false);

    /// <summary>Asks a yes/no question over <paramref name="owner"/>; true when confirmed.</summary>
    public Task<bool> ConfirmAsync(Window? owner, string message, bool isDestructive = false)
        => AskAsync(owner, message, _loc["common.ok"], _loc["common.cancel"], isDestructive);

    /// <summary>Shows the What's new deck.</summary>
    public void ShowWhatsNew(SlideDeck deck)
    {
        var window = new WhatsNewWindow(deck, _loc);
        if (_main is { IsVisible: true })
            window.Show(_main);
        else
            window.Show();
    }

    /// <summary>Starts a phone connect session (a running one goes on) and shows its window.
    /// Closing the window leaves the session running; its End session button ends it.</summary>
    public async Task ShowConnectAsync()
    {
        if (_connect is not null)
        {
            _connect.Activate();
            return;
        }
        try
        {
            await AppHost.Get<PelritorConnectService>().StartSessionAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Net.Sockets.SocketException)
        {
            await MessageAsync(_main, ex.Message);
            return;
        }
        var model = ActivatorUtilities.CreateInstance<PelritorConnectViewModel>(AppHost.Services);
        _connect = new PelritorConnectWindow { DataContext = model };
        _connect.Closed += (_, _) =>
        {
            model.Dispose();
            _connect = null;
        };
        _connect.Show();
    }

    private async Task<bool> AskAsync(Window? owner, string message, string acceptText, string? cancelText, bool destructive)
    {
        var accepted = false;
        var accept = new Button { Content = acceptText, IsDefault = true, Classes = { destructive ? "danger" : "accent" } };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        Button? cancel = null;
        if (cancelText is not null)
        {
            cancel = new Button { Content = cancelText, IsCancel = true };
            buttons.Children.Add(cancel);
        }
        buttons.Children.Add(accept);

        var window = new Window
        {
            Title = "Pelritor",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 18,
                Children = { new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, buttons },
            },
        };
        Motion.Track(window);
        UiZoom.Track(window, true);
        accept.Click += (_, _) => { accepted = true; window.Close(); };
        if (cancel is not null)
            cancel.Click += (_, _) => window.Close();
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };

        if (owner is { IsVisible: true })
            await window.ShowDialog(owner);
        else
        {
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }
        return accepted;
    }
}
