/*
 * Runs the watch-folder service end to end in temporary folders. Start builds the app's services
 * over a fresh data folder, adds a JPEG preset and a rule for a new input folder, and hands back
 * the watcher. Each test then drops files into that folder and polls with Until until the watcher
 * reports results. The first test checks that output written back into the watched folder is
 * converted only once. The second checks that a bad file stays listed as a failure until a manual
 * retry converts it.
 */
using ImageMagick;
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Services;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Core.Watching;

namespace Pelritor.App.Tests;

public class WatchFolderTests
{
    // A watcher over a new folder with a rule that makes JPEGs; the rule is adjusted before it starts.
    private static (WatchFolderService Watcher, WatchRule Rule, string Folder) Start(Action<WatchRule> adjust)
    {
        var root = Path.Combine(Path.GetTempPath(), "pelritor-watch-" + Guid.NewGuid().ToString("N"));
        var folder = Directory.CreateDirectory(Path.Combine(root, "in")).FullName;
        var services = AppHost.Build(Path.Combine(root, "data"));
        var store = services.GetRequiredService<UserDataStore>();
        var preset = new Preset { Name = "JPEG", TargetFormat = "jpg" };
        store.Presets.Add(preset);
        var rule = new WatchRule { Folder = folder, PresetId = preset.Id };
        adjust(rule);
        store.Settings.WatchRules.Add(rule);
        return (services.GetRequiredService<WatchFolderService>(), rule, folder);
    }

    private static void Png(string path)
    {
        using var image = new MagickImage(MagickColors.Teal, 32, 24);
        image.Write(path, MagickFormat.Png);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 100 ms for at most 300 rounds, about 30 seconds, and returns quietly on
        // timeout, so the asserts that follow report what is wrong.
        for (var waited = 0; !done() && waited < 300; waited++)
            await Task.Delay(100);
    }

    [Fact]
    public async Task A_png_dropped_in_a_watched_folder_is_converted_and_its_output_left_alone()
    {
        // The results go into the watched folder itself, where the watcher hears of them too.
        var (watcher, rule, folder) = Start(r => { r.OutputFolder = r.Folder; r.Originals = AfterConversion.Move; });
        var runs = 0;
        // Interlocked and Volatile are used because the event handler may run on a thread other
        // than the test's.
        watcher.ResultsChanged += _ => Interlocked.Increment(ref runs);

        Png(Path.Combine(folder, "a.png"));
        await Until(() => Volatile.Read(ref runs) > 0);
        // Time enough for the watcher to take up its own output, were it to.
        await Task.Delay(TimeSpan.FromSeconds(4));

        Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(Path.Combine(folder, "a.jpg")).Format);
        Assert.True(File.Exists(Path.Combine(rule.OriginalsFolder, "a.png")));
        Assert.Equal(1, Volatile.Read(ref runs));
        Assert.Equal(1, watcher.ResultsOf(rule).Converted);
        // No a (2).jpg means the watcher did not convert its own output again into a renamed copy.
        Assert.False(File.Exists(Path.Combine(folder, "a (2).jpg")));
    }

    [Fact]
    public async Task A_broken_file_is_kept_as_a_failure_and_converted_on_retry_once_mended()
    {
        var (watcher, rule, folder) = Start(_ => { });
        var broken = Path.Combine(folder, "b.png");

        // Text under a .png name, so converting it fails and the rule records a failure.
        File.WriteAllText(broken, "not a picture");
        await Until(() => !watcher.ResultsOf(rule).IsEmpty);
        var failure = Assert.Single(watcher.ResultsOf(rule).Failures);
        // Only Retry is left to convert it.
        rule.Enabled = false;
        watcher.Apply();
        // Mends the file in place, at the path the recorded failure still names.
        Png(broken);
        await watcher.RetryAsync(rule);

        Assert.Equal(broken, failure.Failure.Source);
        Assert.Equal((1, 0), (watcher.ResultsOf(rule).Converted, watcher.ResultsOf(rule).Failures.Count));
        Assert.True(File.Exists(Path.Combine(rule.ResolvedOutputFolder, "b.jpg")));
        // This rule does not set Originals to Move, unlike the first test, and the source is still
        // in place after the retry.
        Assert.True(File.Exists(broken));
    }
}
