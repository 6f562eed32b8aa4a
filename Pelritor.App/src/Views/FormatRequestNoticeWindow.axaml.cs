using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Pelritor.App.Services;

namespace Pelritor.App.Views;

/// <summary>
/// Bottom-right notice shown when the user tries to convert to an extension whose
/// format plugin isn't installed. Not a modal - it doesn't steal focus or block the
/// window, and closes on its own once the request page has been opened.
/// </summary>
public partial class FormatRequestNoticeWindow : Window
{
    private const int ScreenMargin = 12;

    /// Unsuffixed extensions to request, so the page can open already selected.
    public IReadOnlyList<string> Extensions { get; } = [];

    public FormatRequestNoticeWindow()
    {
        InitializeComponent();
    }

    public FormatRequestNoticeWindow(IReadOnlyList<string> extensions, string title) : this()
    {
        Extensions = extensions;
        TitleText.Text = title;
        Motion.Track(this);
        // Re-pin whenever the size changes: the notice is sized to its content, and
        // the width isn't known until it has been measured.
        SizeChanged += (_, _) => PlaceBottomRight();
    }

    private async void OnRequest(object? sender, RoutedEventArgs e)
    {
        await Launcher.LaunchUriAsync(FormatRequest.Url(Extensions));
        Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// Sits the notice in the bottom-right of the working area, inset by ScreenMargin.
    /// Must run once the window has a measured size - see the SizeChanged hook above.
    private void PlaceBottomRight()
    {
        var screen = Screens.Primary;
        if (screen == null)
            return;

        var area = screen.WorkingArea;
        var width = (int)System.Math.Ceiling(Bounds.Width * screen.Scaling);
        var height = (int)System.Math.Ceiling(Bounds.Height * screen.Scaling);
        Position = new PixelPoint(area.Right - width - ScreenMargin, area.Bottom - height - ScreenMargin);
    }
}
