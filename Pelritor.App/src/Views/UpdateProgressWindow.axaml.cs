/*
 * Shows an update's progress in a window that mirrors an UpdateService. The two-argument
 * constructor fills the texts, subscribes to the service's PropertyChanged and unsubscribes when
 * the window closes. Each relevant change is redrawn on the UI thread by UpdateState, which sets
 * the controls for the current step. Reaching Idle closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Pelritor.App.Services;
using Pelritor.Core.Localization;

namespace Pelritor.App.Views;

public partial class UpdateProgressWindow : Window
{
    private readonly UpdateService? _updates;
    private readonly ILocalizer? _loc;

    /// <summary>
    /// With only this constructor both fields stay null, so UpdateState returns without touching
    /// any control.
    /// </summary>
    public UpdateProgressWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        UiZoom.Track(this, false);
    }

    public UpdateProgressWindow(UpdateService updates, ILocalizer loc) : this()
    {
        _updates = updates;
        _loc = loc;
        Title = loc["app.name"];
        TitleText.Text = loc["about.updates"];
        VersionText.Text = updates.LatestVersion is { } v ? loc.Format("general.update_available", v) : "";
        updates.PropertyChanged += OnUpdatesChanged;
        // Removing the handler on close stops the service's event from keeping this window alive
        // and from redrawing a closed window.
        Closed += (_, _) => updates.PropertyChanged -= OnUpdatesChanged;
        UpdateState();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnUpdatesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes this filter rejects cause no redraw.
        if (!UpdateTexts.Affects(e.PropertyName)) return;
        // The event may be raised off the UI thread, and controls may only be changed on it, so
        // other threads post the redraw.
        if (Dispatcher.UIThread.CheckAccess()) UpdateState();
        else Dispatcher.UIThread.Post(UpdateState);
    }

    private void UpdateState()
    {
        if (_updates == null || _loc == null) return;

        // A null version leaves the earlier text in place rather than clearing it.
        if (_updates.LatestVersion is { } latest)
            VersionText.Text = _loc.Format("general.update_available", latest);

        switch (_updates.Step)
        {
            case UpdateStep.Downloading:
                ProgressBar.IsVisible = true;
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = _updates.DownloadPercent;
                PercentText.Text = $"{_updates.DownloadPercent}%";
                string downloading = _loc["update.downloading"];
                // Keeps the text up to and including the first '…', so "A… B" shows as "A…".
                // Without a '…' the whole string is used.
                int idx = downloading.IndexOf('…');
                StatusText.Text = idx >= 0 ? downloading[..(idx + 1)] : downloading;
                break;
            case UpdateStep.Installing:
                ProgressBar.IsVisible = true;
                // Installing reports no percentage, so the bar animates instead of showing a
                // value.
                ProgressBar.IsIndeterminate = true;
                PercentText.Text = "";
                StatusText.Text = _loc["update.installing"];
                break;
            case UpdateStep.Cancelled:
                ProgressBar.IsVisible = false;
                PercentText.Text = "";
                StatusText.Text = _loc["update.cancelled"];
                break;
            case UpdateStep.Failed:
                ProgressBar.IsVisible = false;
                PercentText.Text = "";
                StatusText.Text = _loc["update.failed"];
                break;
            case UpdateStep.Idle:
                ProgressBar.IsVisible = false;
                PercentText.Text = "";
                StatusText.Text = "";
                // Closing raises Closed, which also detaches the handler.
                Close();
                break;
            default:
                break;
        }
    }
}
