using ImageMagick;
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Services;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Core.Watching;

namespace Pelritor.App.Tests;

public class WatchFolderTests
{
    [Fact]
    public async Task A_png_dropped_in_a_watched_folder_is_converted_and_its_output_left_alone()
    {
        var root = Path.Combine(Path.GetTempPath(), "pelritor-watch-" + Guid.NewGuid().ToString("N"));
        var folder = Directory.CreateDirectory(Path.Combine(root, "in")).FullName;
        var services = AppHost.Build(Path.Combine(root, "data"));
        var store = services.GetRequiredService<UserDataStore>();
        var preset = new Preset { Name = "JPEG", TargetFormat = "jpg" };
        store.Presets.Add(preset);
        // The results go into the watched folder itself, where the watcher hears of them too.
        var rule = new WatchRule { Folder = folder, PresetId = preset.Id, OutputFolder = folder, Originals = AfterConversion.Move };
        store.Settings.WatchRules.Add(rule);
        var watcher = services.GetRequiredService<WatchFolderService>();
        var runs = 0;
        watcher.ResultsChanged += _ => Interlocked.Increment(ref runs);

        using (var image = new MagickImage(MagickColors.Teal, 32, 24))
            image.Write(Path.Combine(folder, "a.png"), MagickFormat.Png);
        var output = Path.Combine(folder, "a.jpg");
        for (var waited = 0; Volatile.Read(ref runs) == 0 && waited < 300; waited++)
            await Task.Delay(100);
        // Time enough for the watcher to take up its own output, were it to.
        await Task.Delay(TimeSpan.FromSeconds(4));

        Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(output).Format);
        Assert.True(File.Exists(Path.Combine(rule.OriginalsFolder, "a.png")));
        Assert.Equal(1, Volatile.Read(ref runs));
        Assert.Equal(1, watcher.ResultsOf(rule).Converted);
        Assert.False(File.Exists(Path.Combine(folder, "a (2).jpg")));
    }
}
