using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Pelritor.App.Services;
using Pelritor.Core.Localization;

namespace Pelritor.App.Views;

public partial class SponsorWindow : Window
{
    public SponsorWindow() { InitializeComponent(); Motion.Track(this); UiZoom.Track(this, false); }

    public static SponsorWindow Create(ILocalizer loc)
    {
        var window = new SponsorWindow();
        // Builds one item per sponsor link for the localizer's language, taking the note from the
        // key "sponsor.note." plus the link id; a missing or non-geometry icon resource becomes
        // null, and the color string is parsed into a solid brush.
        window.Ways.ItemsSource = SponsorLinks.For(loc.Language).Select(l => new SponsorWay(
            l.Name, loc["sponsor.note." + l.Id], l.Url,
            window.TryFindResource(l.Icon, out var g) ? g as Avalonia.Media.Geometry : null,
            new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(l.Color)))).ToList();
        return window;
    }

    private async void OnChoose(object? sender, RoutedEventArgs e)
    {
        // The clicked control's Tag carries the URL, and clicks without a string Tag do nothing.
        if (sender is Control c && c.Tag is string url)
        {
            // The window closes only after the launch call has been awaited.
            await Launcher.LaunchUriAsync(new Uri(url));
            Close();
        }
    }
}
