using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Pelritor.App.Views;

// A compact, non-modal card offering to update an engine. It sits in the
// bottom-right corner of the primary screen's working area, raised by
// BottomOffset.
public partial class EngineUpdateNoticeWindow : Window
{
    private const int ScreenMargin = 12;
    private readonly Action _update;

    public EngineUpdateNoticeWindow()
    {
        InitializeComponent();
    }

    public EngineUpdateNoticeWindow(string caption, Action update) : this()
    {
        _update = update;
        CaptionText.Text = caption;
        Services.Motion.Track(this);

        // The window fits its content, which varies with the caption; keep it
        // pinned to the bottom-right as that size changes.
        SizeChanged += (_, _) => PlaceBottomRight();
    }

    // Extra distance, in screen pixels, kept above the bottom of the working area.
    public int BottomOffset { get; set; }

    private void OnUpdate(object? sender, RoutedEventArgs e)
    {
        _update?.Invoke();
        Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void PlaceBottomRight()
    {
        var screen = Screens.Primary;
        if (screen is null) return;

        var work = screen.WorkingArea;
        int w = (int)Math.Ceiling(Bounds.Width * screen.Scaling);
        int h = (int)Math.Ceiling(Bounds.Height * screen.Scaling);
        Position = new PixelPoint(
            work.Right - w - ScreenMargin,
            work.Bottom - h - ScreenMargin - BottomOffset);
    }
}
