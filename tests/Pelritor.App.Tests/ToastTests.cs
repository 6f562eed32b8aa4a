/*
 * Converts one valid PNG and one that is only text to JPEG through a toast job card. It then
 * checks that the card offers a retry and names the failing file in its error. Retrying must leave
 * the toast list with a single job covering just the bad path.
 */
using Avalonia.Headless.XUnit;
using ImageMagick;
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;

// AppHost is one static set of services: tests that build it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelritor.App.Tests;

public class ToastTests
{
    [AvaloniaFact]
    public async Task A_bad_file_shows_its_error_on_the_card_and_retry_runs_only_it()
    {
        var root = Path.Combine(Path.GetTempPath(), "pelritor-toast-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var services = AppHost.Build(Path.Combine(root, "data"));
        var service = services.GetRequiredService<ConversionService>();
        var good = Path.Combine(root, "good.png");
        using (var image = new MagickImage(MagickColors.Teal, 16, 16))
            image.Write(good, MagickFormat.Png);
        var bad = Path.Combine(root, "bad.png");
        File.WriteAllText(bad, "not a picture");
        var preset = new Preset { Name = "JPEG", TargetFormat = "jpg" };

        var card = new JobViewModel(service, services.GetRequiredService<ILocalizer>(), preset, [good, bad]);
        // The card is added to ToastJobs before the run, so the list the retry works on can be
        // inspected afterwards.
        service.ToastJobs.Add(card);
        card.Finish(await service.RunAsync(preset, card.Paths));

        Assert.True(card.HasRetry);
        Assert.Contains("bad.png", card.ErrorMessage);
        card.RetryJob.Execute(null);
        Assert.Equal([bad], Assert.Single(service.ToastJobs).Paths);
    }
}
