using System.Globalization;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Magick;
using ImageMagick;

namespace Pelritor.Engines.Vector.Tracing;

/// <summary>Traces a raster image into an SVG, choosing and running the tracing settings.</summary>
internal static class RasterTracing
{
    /// <summary>
    /// Pictures with more pixels than this are scaled down before tracing, which keeps the
    /// tracer's memory bounded. The SVG is still written at the source's size.
    /// </summary>
    public const int MaxPixels = 6000000;

    /// <summary>The longest side traced; longer pictures are scaled down.</summary>
    public const int MaxSide = 4096;

    public static IReadOnlyList<string> Run(ConversionStep step, IProgress<double>? progress, CancellationToken ct)
    {
        byte[] rgba;
        int width, height, targetWidth, targetHeight;
        using (var images = ImageReader.Read(step.InputPath, step.From, step.Preset, ct))
        {
            if (images.Count == 0) throw new InvalidDataException("The image has no pictures to trace.");
            var image = ImageEncoder.SelectFrames(images, step.From, "png")[0];

            // The trace works over the pixels the picture looks like, not those its first frame
            // happens to store — a photo's portrait orientation rides in an EXIF tag, and a trace
            // that ignored it would come out on its side.
            image.AutoOrient();
            width = (int)image.Width;
            height = (int)image.Height;
            (targetWidth, targetHeight) = TracedSize(width, height);
            if (targetWidth != width || targetHeight != height)
            {
                // IgnoreAspectRatio: the picture takes the size TracedSize rounded both edges to.
                image.Resize(new MagickGeometry((uint)targetWidth, (uint)targetHeight) { IgnoreAspectRatio = true });
                targetWidth = (int)image.Width;
                targetHeight = (int)image.Height;
            }

            // Other colour spaces are converted to sRGB before the pixels are read as RGBA.
            if (image.ColorSpace is not (ColorSpace.sRGB or ColorSpace.Gray))
                image.ColorSpace = ColorSpace.sRGB;

            using var pixels = image.GetPixels();
            rgba = pixels.ToByteArray(PixelMapping.RGBA) ?? throw new InvalidDataException("The image's pixels could not be read.");
        }
        ct.ThrowIfCancellationRequested();
        progress?.Report(0.1);

        var settings = TraceSettings.From(step.Preset.Trace, Math.Max(targetWidth, targetHeight));
        var result = ImageTracer.Trace(rgba, targetWidth, targetHeight, settings,
            progress is null ? null : new Progress<double>(p => progress.Report(0.1 + 0.85 * p)), ct);

        string? output = step.Output.Allocate("svg");
        if (output is null) return [];
        string? comment = targetWidth == width && targetHeight == height
            ? null
            : string.Create(CultureInfo.InvariantCulture, $"Traced by Pelritor from a {width} x {height} px image reduced to {targetWidth} x {targetHeight} px.");

        using (var stream = File.Create(output))
            ImageTracer.WriteSvg(result, stream, width, height, comment);
        return [output];
    }

    /// <summary>The picture's size for tracing, within the limits above; unchanged when little enough.</summary>
    internal static (int Width, int Height) TracedSize(int width, int height)
    {
        double scale = Math.Min(1,
            Math.Min(MaxSide / (double)Math.Max(width, height), Math.Sqrt(MaxPixels / ((double)width * height))));
        return scale >= 1
            ? (width, height)
            : (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }
}

/// <summary>The parameters the tracer works from, all derived from one detail setting.</summary>
internal sealed record TraceSettings
{
    public Core.Presets.TracingMode Mode { get; init; }

    /// <summary>How many colours a colour trace starts from.</summary>
    public int Colors { get; init; } = 16;

    /// <summary>Outlines enclosing less than this area, in pixels, are dropped.</summary>
    public double SpeckleArea { get; init; } = 6;

    /// <summary>Colour regions smaller than this, in pixels, are merged into their surroundings before tracing.</summary>
    public int MinRegion { get; init; } = 16;

    /// <summary>
    /// Whether the bands of blended colour along colour boundaries are merged away before the
    /// masks are made; off at the highest detail.
    /// </summary>
    public bool MergeEdgeBands { get; init; } = true;

    /// <summary>The tolerance for fitting curves to an outline.</summary>
    public double CurveTolerance { get; init; } = 0.7;

    /// <summary>Deflections above this many degrees are kept as polyline corners.</summary>
    public double CornerAngle { get; init; } = 55;

    /// <summary>Consecutive pixels a direction must persist for before a step counts as a corner.</summary>
    public int CornerRun { get; init; } = 3;

    /// <summary>Passes of smoothing over the outline before curves are fitted.</summary>
    public int SmoothingPasses { get; init; } = 2;

    public static TraceSettings From(Core.Presets.TracingOptions options, int longEdge)
    {
        double detail = Math.Clamp(options.Detail, 0, 100) / 100.0;

        // Quadratic, so low detail settings simplify much more strongly than high ones.
        double lost = (1 - detail) * (1 - detail);

        // The area thresholds grow with the picture, from 1x at 1000 px up to 4x at 4000 px.
        double scale = Math.Clamp(longEdge / 1000.0, 1, 4);

        return new TraceSettings
        {
            Mode = options.Mode,
            Colors = Math.Clamp(options.Colors, 2, 64),
            SpeckleArea = Math.Round(24 * lost * scale),
            MinRegion = (int)Math.Round(1 + 64 * lost * scale),
            MergeEdgeBands = detail < .9,
            CurveTolerance = 0.25 + (0.9 * (1 - detail)),
            CornerAngle = 70 - (30 * detail),
            CornerRun = detail > .8 ? 2 : 3,
            SmoothingPasses = detail < 0.34 ? 3 : detail < 0.67 ? 2 : detail < 0.9 ? 1 : 0,
        };
    }
}
