using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Pelritor.App.Services;

namespace Pelritor.App.Views;

/// Small non-activating window that sits in the bottom-right corner of the
/// primary screen and offers to restart without administrator rights; shows
/// a failure text when the restart does not succeed.
public partial class ElevationNoticeWindow : Window
{
    private const int ScreenMargin = 12;
    private readonly ElevationService? _elevation;

    public ElevationNoticeWindow()
        : this(null)
    {
    }

    public ElevationNoticeWindow(ElevationService? elevation)
    {
        _elevation = elevation;
        InitializeComponent();
        Motion.Track(this);
        SizeChanged += (_, _) => PlaceBottomRight();
    }

    private void OnRestart(object? sender, RoutedEventArgs e)
    {
        if (_elevation is null) return;
        if (_elevation.RestartWithoutAdministratorRights())
        {
            Close();
            return;
        }

        FailedText.IsVisible = true;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void PlaceBottomRight()
    {
        var screen = Screens.Primary;
        if (screen is null) return;
        var work = screen.WorkingArea;
        var scale = screen.Scaling;
        var width = (int)Math.Ceiling(Bounds.Width * scale);
        var height = (int)Math.Ceiling(Bounds.Height * scale);
        Position = new PixelPoint(work.Right - width - ScreenMargin,
            work.Bottom - height - ScreenMargin);
    }
}
