/*
 * Builds two toolbars on the toolbar page: one open to any files with a JPEG preset, and one
 * limited to PNG with a WebP preset. It then checks which presets the donut offers for given
 * paths.
 */
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.App.ViewModels.Pages;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.App.Tests;

public class ToolbarTests
{
    [Fact]
    public void The_donut_offers_the_presets_of_the_toolbar_whose_extensions_match_the_files()
    {
        var data = Path.Combine(Path.GetTempPath(), "pelritor-toolbars-" + Guid.NewGuid().ToString("N"));
        var services = AppHost.Build(data);
        var store = services.GetRequiredService<UserDataStore>();
        var jpeg = new Preset { Name = "JPEG", TargetFormat = "jpg" };
        var webp = new Preset { Name = "WebP", TargetFormat = "webp" };
        store.Presets.AddRange([jpeg, webp]);
        var page = new ToolbarPageViewModel(store, services.GetRequiredService<ILocalizer>());

        // The first toolbar takes mixed files; the second only PNGs.
        page.AddProfileCommand.Execute(null);
        page.AddToFaceCommand.Execute(page.Palette.Single(c => c.PresetId == jpeg.Id));
        page.AddProfileCommand.Execute(null);
        // The extension is entered in upper case, yet it matches the lower-case a.png below.
        page.Extensions!.Set(["PNG"], true);
        page.AddToFaceCommand.Execute(page.Palette.Single(c => c.PresetId == webp.Id));

        var donut = services.GetRequiredService<RadialViewModel>();
        string[] Offered(params string[] paths)
        {
            donut.Load(paths);
            return [.. donut.Items.Select(i => i.Id)];
        }
        // A lone PNG gets the PNG-only toolbar. A PDF, or a PNG mixed with a JPG, falls to the
        // first toolbar, so the limited toolbar applies only when every file fits it.
        Assert.Equal([webp.Id], Offered("/in/a.png"));
        Assert.Equal([jpeg.Id], Offered("/in/b.pdf"));
        Assert.Equal([jpeg.Id], Offered("/in/a.png", "/in/c.jpg"));
    }
}
