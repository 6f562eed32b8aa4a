/*
 * Tests the converter with Id "magick", taken from the registry of all engines created for an
 * environment rooted in the test's temporary folder. Each test writes a small picture, changes the
 * neutral options from Options(), converts it through Convert, and checks format, size or
 * individual pixels with Magick.NET. Outputs are written beside the inputs with "-out" added to
 * the name, and Dispose deletes the folder.
 */
using ImageMagick;
using Microsoft.Extensions.Logging.Abstractions;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Tests;

public sealed class ImageTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelritor-image-").FullName;
    private readonly IConverter _magick;

    public ImageTests()
    {
        var converters = EngineRegistry.CreateAll(new EngineEnvironment(_folder), NullLoggerFactory.Instance);
        // Assert.Single with a predicate fails if no converter, or more than one, has the Id
        // "magick".
        _magick = Assert.Single(converters, converter => converter.Id == "magick");
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData("jpg", MagickFormat.Jpeg)]
    [InlineData("webp", MagickFormat.WebP)]
    public async Task PngBecomesTheTarget(string target, MagickFormat format)
    {
        var png = Picture("picture.png", 80, 40, MagickColors.SteelBlue);

        var output = await Convert(png, "png", target, Options());

        var info = new MagickImageInfo(output);
        Assert.Equal(format, info.Format);
        // The size is unchanged because Options() sets the resize mode to None.
        Assert.Equal((80u, 40u), (info.Width, info.Height));
    }

    [Fact]
    public async Task PresetResizesAndTurns()
    {
        var png = Picture("wide.png", 80, 40, MagickColors.SteelBlue);
        var options = Options();
        options.Resize = ResizeMode.Percent;
        options.ResizePercent = 50;
        options.Rotation = ImageRotation.Rotate90;

        var info = new MagickImageInfo(await Convert(png, "png", "png", options));

        // Half of 80×40 is 40×20, and the quarter turn swaps the sides to 20×40.
        Assert.Equal((20u, 40u), (info.Width, info.Height));
    }

    [Fact]
    public async Task IconIsReadAtItsLargestSize()
    {
        var ico = Path.Combine(_folder, "icon.ico");
        using (var sizes = new MagickImageCollection())
        {
            sizes.Add(new MagickImage(MagickColors.Orange, 16, 16));
            sizes.Add(new MagickImage(MagickColors.Orange, 48, 48));
            // The icon holds a 16×16 and a 48×48 frame; the output must come from the larger one.
            sizes.Write(ico, MagickFormat.Ico);
        }

        var info = new MagickImageInfo(await Convert(ico, "ico", "png", Options()));

        Assert.Equal((48u, 48u), (info.Width, info.Height));
    }

    [Fact]
    public async Task AnnotationIsDrawnOnThePicture()
    {
        var png = Picture("plain.png", 200, 100, MagickColors.White);
        var options = Options();
        options.Annotations =
        [
            new Annotation
            {
                Kind = AnnotationKind.Box,
                Color = "#0000FF",
                Width = AnnotationWidth.Thick,
                Points = [new AnnotationPoint { X = 0.25, Y = 0.25 }, new AnnotationPoint { X = 0.75, Y = 0.75 }],
            },
            new Annotation { Kind = AnnotationKind.Text, Text = "Hi", Points = [new AnnotationPoint { X = 0.05, Y = 0.05 }] },
        ];

        using var result = new MagickImage(await Convert(png, "png", "png", options));
        using var pixels = result.GetPixels();

        // Pixel (50,50) lies on the box's left edge at x 50, so it must be mostly blue.
        var edge = pixels.GetPixel(50, 50).ToColor()!;
        Assert.True(edge.B > 200 && edge.R < 80, $"The box's edge is {edge}.");
        // Pixel (100,50) is the box's centre; the box is only outlined, so it stays white.
        Assert.Equal(MagickColors.White, pixels.GetPixel(100, 50).ToColor());
        // Pixel (14,9) lies just past the text anchor at (10,5) and must be covered by a glyph.
        Assert.NotEqual(MagickColors.White, pixels.GetPixel(14, 9).ToColor());
    }

    [Fact]
    public async Task BackdropFramesThePicture()
    {
        var png = Picture("framed.png", 100, 50, MagickColors.Red);
        var options = Options();
        options.Backdrop = new BackdropOptions { Kind = BackdropKind.Color, Color = "#00FF00", Padding = 12, Shadow = 30 };

        using var result = new MagickImage(await Convert(png, "png", "png", options));
        using var pixels = result.GetPixels();

        // Padding of 12 on every side gives 100+24 by 50+24; the shadow does not change the size.
        Assert.Equal((124u, 74u), (result.Width, result.Height));
        // #00FF00 is the colour Magick.NET names Lime, and a pixel near the corner must show the
        // backdrop.
        Assert.Equal(MagickColors.Lime, pixels.GetPixel(1, 1).ToColor());
        // (62,37) is 12 pixels of padding plus half of 100×50, so it lies inside the red picture.
        Assert.Equal(MagickColors.Red, pixels.GetPixel(62, 37).ToColor());
    }

    /// <summary>
    /// Resizing is off, so a picture keeps its size unless a test sets another mode.
    /// </summary>
    private static ImageOptions Options() => new() { MaxSizeMb = 0, MinShortEdge = null, Resize = ResizeMode.None };

    private string Picture(string name, uint width, uint height, MagickColor colour)
    {
        var path = Path.Combine(_folder, name);
        using var image = new MagickImage(colour, width, height);
        image.Write(path, MagickFormat.Png);
        return path;
    }

    private async Task<string> Convert(string input, string from, string to, ImageOptions options)
    {
        // The preset's target format is the same as the step's "to", and the input's folder
        // doubles as the work folder.
        var step = new ConversionStep(input, from, to, new Preset { TargetFormat = to, Image = options },
            new FolderOutput(_folder, Path.GetFileNameWithoutExtension(input) + "-out"), _folder);
        var outputs = await _magick.ConvertAsync(step, new Progress<double>(), CancellationToken.None);
        return Assert.Single(outputs);
    }
}
