using Avalonia.Headless.XUnit;
using ImageMagick;
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.Core.Presets;

namespace Pelritor.App.Tests;

/// <summary>The document and media tool windows, through the view models and services they run.</summary>
public class ToolWindowTests
{
    private static (IServiceProvider Services, string Files) Start()
    {
        var root = Path.Combine(Path.GetTempPath(), "pelritor-tools-" + Guid.NewGuid().ToString("N"));
        var files = Directory.CreateDirectory(Path.Combine(root, "files")).FullName;
        return (AppHost.Build(Path.Combine(root, "data")), files);
    }

    private static string Picture(string folder, string name, MagickColor colour)
    {
        var path = Path.Combine(folder, name + ".png");
        using var image = new MagickImage(colour, 20, 10);
        image.Write(path, MagickFormat.Png);
        return path;
    }

    [AvaloniaFact]
    public async Task A_merge_joins_the_pictures_in_the_order_chosen()
    {
        var (services, files) = Start();
        string[] paths = [Picture(files, "a", MagickColors.Red), Picture(files, "b", MagickColors.Lime), Picture(files, "c", MagickColors.Blue)];
        var preset = new Preset { Name = "Join", TargetFormat = "png", Image = { JoinIntoOne = true } };
        using var order = new MergeOrderViewModel(paths, preset.Image);
        order.MoveFile(2, 0);
        order.ApplyTo(preset.Image);

        var job = await services.GetRequiredService<ConversionService>().RunAsync(preset, order.OrderedFiles);

        using var joined = new MagickImage(Assert.Single(job.Outputs));
        using var pixels = joined.GetPixels();
        Assert.Equal([MagickColors.Blue.ToHexString(), MagickColors.Red.ToHexString(), MagickColors.Lime.ToHexString()],
            new[] { 5, 25, 45 }.Select(x => pixels.GetPixel(x, 5).ToColor()!.ToHexString()));
    }
}
