using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.Core.Gallery;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;

namespace Pelritor.App.Tests;

public class GalleryTests
{
    /// <summary>Answers every request with the file of the gallery stand-in's site at that path.</summary>
    private sealed class SiteHandler : HttpMessageHandler
    {
        private static readonly string Site = Path.Combine(TestApp.Stubs(), "gallery-server", "site");

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request path, minus its leading slash, maps to a file under the site folder; a
            // missing file answers 404.
            var file = Path.Combine(Site, request.RequestUri!.AbsolutePath.TrimStart('/'));
            return Task.FromResult(File.Exists(file)
                ? new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(file)) }
                : new HttpResponseMessage(System.Net.HttpStatusCode.NotFound));
        }
    }

    private static async Task<PresetGalleryDetailViewModel> Open(PresetGalleryViewModel gallery, string id, ILocalizer loc)
    {
        gallery.Selected = gallery.Cards.Single(c => c.Entry.Id == id);
        var detail = gallery.Detail!;
        // Details load in the background. This polls every 10 ms, up to 500 times (about 5
        // seconds), while the note still shows the loading text, and returns the detail either
        // way.
        for (var i = 0; i < 500 && detail.SummaryNote == loc["gallery.loading_details"]; i++)
            await Task.Delay(10);
        return detail;
    }

    [AvaloniaFact]
    public async Task The_gallery_filters_installs_a_listed_preset_and_refuses_a_changed_one()
    {
        var data = Path.Combine(Path.GetTempPath(), "pelritor-gallery-" + Guid.NewGuid().ToString("N"));
        var services = AppHost.Build(data);
        var store = services.GetRequiredService<UserDataStore>();
        var loc = services.GetRequiredService<ILocalizer>();
        var installed = new List<GalleryInstallResult>();
        using var gallery = new PresetGalleryViewModel(new PresetGalleryClient(new HttpClient(new SiteHandler())), store, loc,
            new Version(1, 0, 0), _ => Task.CompletedTask, installed.Add);

        await gallery.LoadAsync();
        Assert.Equal(3, gallery.Cards.Count);
        gallery.Search = "jpeg";
        Assert.Equal("web-jpeg", Assert.Single(gallery.Cards).Entry.Id);
        gallery.Search = "";

        // car-audio's details do not match its listing, so the note shows the mismatch text and
        // Install cannot run.
        var changed = await Open(gallery, "car-audio", loc);
        Assert.Equal(loc["gallery.mismatch"], changed.SummaryNote);
        Assert.False(changed.InstallCommand.CanExecute(null));

        var pair = await Open(gallery, "picture-pair", loc);
        await pair.InstallCommand.ExecuteAsync(null);
        Assert.Single(installed);
        // A fresh UserDataStore over the same folder reads the saved presets, which shows the
        // install was written to disk.
        Assert.Equal(["Small WebP", "Lossless PNG"],
            new UserDataStore(data, NullLogger<UserDataStore>.Instance).Presets.Select(p => p.Name));
    }
}
