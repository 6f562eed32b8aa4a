using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.Core.Localization;

namespace Pelritor.App.Views;

/// <summary>
/// A non-activating notification window anchored to the bottom-right of its screen's working area.
/// It lists the conversion service's toast jobs and tells the service which cards are visible.
/// </summary>
public partial class ToastWindow : Window {
  // Gap from the working area edges, in device-independent units.
  const int ScreenMargin = 12;

  double _scaling = 1;

  // The usable desktop region for the stack, in device pixels; null before first placement.
  PixelRect? _area;
  ConversionService? _service;
  bool _closed;

  // The cards in display order, kept stable while the queue changes.
  readonly ObservableCollection<JobViewModel> _orderedJobs = new();
  // The jobs currently reported to the service as visible.
  readonly HashSet<JobViewModel> _presented = new();

  public ToastWindow() {
    InitializeComponent();
    Jobs.ItemsSource = _orderedJobs;
    Motion.Track(this);
    SizeChanged += (_, _) => AnchorBottomRight();
    Opened += (_, _) => PlaceBottomRight();
    ScalingChanged += (_, _) => PlaceBottomRight();
    Screens.Changed += OnScreensChanged;
    LayoutUpdated += OnLayoutUpdated;
  }

  void OnScreensChanged (object? sender, EventArgs e) => PlaceBottomRight();

  async void OnCopyNotification (object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
    if (sender is not Button button || button.DataContext is not JobViewModel job || Clipboard is null)
      return;
    object? previousContent = button.Content;
    button.IsEnabled = false;
    try {
      await Clipboard.SetTextAsync(job.NotificationText);
      string copied = AppHost.Get<ILocalizer>()["toast.copied"];
      button.Content = new TextBlock { Text = copied };
      AutomationProperties.SetName(button, copied);
      await Task.Delay(1500);
    } catch (Exception ex) when (ex is not OutOfMemoryException) {
      Trace.TraceWarning($"Copying a notification failed: {ex.Message}");
    } finally {
      button.Content = previousContent;
      AutomationProperties.SetName(button, AppHost.Get<ILocalizer>()["toast.copy"]);
      button.IsEnabled = true;
    }
  }

  async void OnRequestFormat (object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
    if (((Control?)sender)?.DataContext is JobViewModel { CanRequestFormat: true } job)
      await Launcher.LaunchUriAsync(FormatRequest.Url(job.UnknownExtensions));
  }

  async void OnGetFonts (object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
    if (((Control?)sender)?.DataContext is not JobViewModel { CanGetFonts: true } job)
      return;
    if (job.MissingFonts.Select(FontSources.Url).FirstOrDefault(uri => uri is not null) is { } uri)
      await Launcher.LaunchUriAsync(uri);
  }

  protected override void OnDataContextChanged (EventArgs e) {
    base.OnDataContextChanged(e);
    if (_service is not null) {
      foreach (JobViewModel job in _presented)
        _service.SetToastVisible(job, false);
      _service.ToastJobs.CollectionChanged -= OnJobsChanged;
    }
    _presented.Clear();
    _orderedJobs.Clear();
    _service = DataContext as ConversionService;
    if (_service is not null)
      _service.ToastJobs.CollectionChanged += OnJobsChanged;
    Dispatcher.UIThread.Post(UpdateVisibility);
  }

  protected override void OnClosed (EventArgs e) {
    _closed = true;
    Screens.Changed -= OnScreensChanged;
    if (_service is not null) {
      foreach (JobViewModel job in _presented)
        _service.SetToastVisible(job, false);
      _service.ToastJobs.CollectionChanged -= OnJobsChanged;
    }
    base.OnClosed(e);
  }

  protected override void OnPropertyChanged (AvaloniaPropertyChangedEventArgs change) {
    base.OnPropertyChanged(change);
    if (change.Property == IsVisibleProperty && !IsVisible) {
      // Release the presented jobs once the window is hidden.
      if (_service is { } service) {
        foreach (JobViewModel job in _presented)
          service.SetToastVisible(job, false);
        _presented.Clear();
      }
    }
  }

  void OnJobsChanged (object? sender, NotifyCollectionChangedEventArgs e) {
    Dispatcher.UIThread.Post(UpdateVisibility);
  }

  void UpdateVisibility () {
    if (_closed || _service is not { } service)
      return;
    // Drop the cards whose jobs have left the queue.
    foreach (JobViewModel job in _orderedJobs.Where(job => !service.ToastJobs.Contains(job)).ToList())
      _orderedJobs.Remove(job);
    // ToastJobs is walked in reverse so new cards are appended oldest first.
    foreach (JobViewModel job in service.ToastJobs.Reverse()) {
      if (!_orderedJobs.Contains(job))
        _orderedJobs.Add(job);
    }
    if (service.ToastJobs.Count > 0 && !IsVisible) {
      Show();
      PlaceBottomRight();
    } else if (service.ToastJobs.Count == 0 && IsVisible) {
      Hide();
      OnLayoutUpdated(this, EventArgs.Empty);
    }
  }

  void OnLayoutUpdated (object? sender, EventArgs e) {
    if (_closed || _service is not { } service || Jobs.ItemsPanelRoot is not ToastStackPanel stack)
      return;
    // The stack's height budget excludes the list's own margins.
    double available = Math.Max(1, MaxHeight - Jobs.Margin.Top - Jobs.Margin.Bottom);
    if (stack.AvailableHeight != available) {
      stack.AvailableHeight = available;
      return;
    }
    int queued = stack.PendingCount;
    QueueCount.Text = queued == 0 ? "" : AppHost.Get<ILocalizer>().Format("toast.more", queued);
    QueueFooter.IsVisible = queued > 0;
    HashSet<JobViewModel> visible = IsVisible
      ? _orderedJobs.Take(stack.VisibleCount).ToHashSet()
      : new HashSet<JobViewModel>();
    foreach (JobViewModel job in _presented.Except(visible).ToList()) {
      service.SetToastVisible(job, false);
      _presented.Remove(job);
    }
    foreach (JobViewModel job in visible.Except(_presented).ToList()) {
      service.SetToastVisible(job, true);
      _presented.Add(job);
    }
  }

  /// <summary>
  /// Moves the window to the bottom-right of its screen's working area.
  /// </summary>
  void PlaceBottomRight () {
    // Anchor on the screen the window is on, falling back to the primary screen.
    Screen? screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
    if (screen is null)
      return;
    FitTo(screen.WorkingArea, screen.Scaling);
  }

  /// <summary>
  /// Sizes the stack to fit a known work area and device-pixel scaling: caps the height at
  /// the work area less the margins and shrinks the width down to whatever fits.
  /// </summary>
  internal void FitTo (PixelRect area, double scaling) {
    if (scaling <= 0 || !double.IsFinite(scaling))
      return;
    _area = area;
    _scaling = scaling;
    MaxHeight = Math.Max(1, area.Height / scaling - ScreenMargin * 2);
    // The stack's height budget excludes the list's own margins.
    if (Jobs.ItemsPanelRoot is ToastStackPanel stack)
      stack.AvailableHeight = Math.Max(1, MaxHeight - Jobs.Margin.Top - Jobs.Margin.Bottom);
    Width = Math.Min(360, Math.Max(1, area.Width / scaling - ScreenMargin * 2));
    AnchorBottomRight();
  }

  void AnchorBottomRight () {
    if (_area is not PixelRect area)
      return;
    int margin = (int)Math.Round(ScreenMargin * _scaling);
    int width = (int)Math.Ceiling(Width * _scaling);
    int height = (int)Math.Ceiling(Math.Min(Bounds.Height, MaxHeight) * _scaling);
    Position = new PixelPoint(
      Math.Max(area.X, area.Right - width - margin),
      Math.Max(area.Y, area.Bottom - height - margin));
  }
}
