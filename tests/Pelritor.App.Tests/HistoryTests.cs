/*
 * Checks the home page's history cards for jobs that ConversionService has run. Undoing a job
 * deletes its output but not its source, and the undo is saved. A failed file shows its reason in
 * words.
 */
using Avalonia.Headless.XUnit;
using ImageMagick;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Pelritor.App.Services;
using Pelritor.App.ViewModels.Pages;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.App.Tests;

public class HistoryTests
{
    [AvaloniaFact]
    public async Task Undo_from_the_history_deletes_the_jobs_output_and_is_kept()
    {
        var root = Path.Combine(Path.GetTempPath(), "pelritor-history-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var services = AppHost.Build(Path.Combine(root, "data"));
        var source = Path.Combine(root, "a.png");
        using (var image = new MagickImage(MagickColors.Teal, 16, 16))
            image.Write(source, MagickFormat.Png);
        var job = await services.GetRequiredService<ConversionService>().RunAsync(new Preset { Name = "JPEG", TargetFormat = "jpg" }, [source]);
        var output = Assert.Single(job.Outputs);

        // The page is created after the job has run, so its Results hold that job's card.
        var page = ActivatorUtilities.CreateInstance<HomePageViewModel>(services);
        var card = Assert.IsType<HistoryItemViewModel>(Assert.Single(page.Results));
        Assert.True(card.CanUndo);
        // Undo removes only the output; the source and the history entry stay.
        card.UndoCommand.Execute(null);

        Assert.False(File.Exists(output));
        Assert.True(File.Exists(source));
        Assert.False(card.CanUndo);
        // Reopening the store from disk shows the entry was saved with Undone set.
        Assert.True(Assert.Single(new UserDataStore(Path.Combine(root, "data"), NullLogger<UserDataStore>.Instance).History).Undone);
    }

    [AvaloniaFact]
    public async Task A_refused_file_shows_its_reason_in_words_in_the_history()
    {
        var (services, files) = TestApp.StartServices();
        var source = Path.Combine(files, "ride.fit");
        // Plain text under a .fit name makes the GPX conversion fail; the card lists the file name
        // with its reason in words.
        File.WriteAllText(source, "not a ride");
        await services.GetRequiredService<ConversionService>().RunAsync(new Preset { Name = "GPX", TargetFormat = "gpx" }, [source]);

        var page = ActivatorUtilities.CreateInstance<HomePageViewModel>(services);
        var card = Assert.IsType<HistoryItemViewModel>(Assert.Single(page.Results));
        Assert.Equal(new("ride.fit", "This file is not a FIT file"), Assert.Single(card.Failures));
    }
}
