/*
 * Avalonia window that loads its markup, passes itself to Motion.Track and UiZoom.Track, and
 * closes when Escape reaches it unhandled.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Pelritor.App.Services;

namespace Pelritor.App.Views;

public partial class GalleryExportWindow : Window
{
    public GalleryExportWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        UiZoom.Track(this, false);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !e.Handled)
        {
            Close();
            // Escape is consumed here and skips base handling, while other keys fall through to
            // it.
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }
}
