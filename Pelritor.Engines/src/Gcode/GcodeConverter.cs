namespace Pelritor.Engines.Gcode;

using System.Text;

using Pelritor.Engines.Magick;

using Pelritor.Core.Presets;
using Pelritor.Core.Formats;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;

using ImageMagick;
using SkiaSharp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>G-code into a picture of the cut it describes. CNC and printer alike, one <c>G1</c> segment a line, a <c>G2</c>/<c>G3</c> a drawn arc.
/// Nothing executes the program: a post processor is free to spell a move any way it likes, and what you want to look at is where the cutter goes.</summary>
/// <remarks>With the thumbnail view and a raster target, the picture the slicer stored in the program is shown instead, when there is one that reads.</remarks>
public sealed class GcodeConverter(ILogger? logger = null) : IConverter, IImageTransformer
{
    private readonly ILogger _logger = logger ?? NullLogger.Instance;

    public string Id => "gcode";
    public string DisplayName => "G-code (built-in)";
    public int MaxParallelism => Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
    public bool Transforms(string from, string to) => ImageEncoder.Writable.Contains(to);

    public IReadOnlyList<ConversionEdge> Edges { get; } =
    [
        new("gcode", "svg", 10), new("gcode", "pdf", 10),
        .. ImageEncoder.Writable.Select(target => ImageEncoder.Edge("gcode", target))
    ];

    public EngineStatus GetStatus() => EngineStatus.Available(null, EngineVersions.BuiltIn);

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<string>>(() =>
        {
            GcodeView view = step.Preset.Gcode.View;
            // the stored thumbnail, shown as it is since it's a picture a printer wrote for the display, stands for the GcodeView.Thumbnail preset, so anything else
            // goes to the lines: a vector target needs a cut, and a print that carries none is still a print.
            if (view == GcodeView.Thumbnail && ImageEncoder.Writable.Contains(step.To))
            {
                IReadOnlyList<string>? tile = Thumbnail(step, cancellationToken);
                if (tile != null) return tile;
                step.Notice?.Invoke("notice.gcode_no_thumbnail");
            }

            progress?.Report(0.05);
            GcodeToolpath.Toolpath toolpath = GcodeToolpath.Read(step.InputPath, cancellationToken);
            _logger.LogInformation("{File}: {Kind} toolpath, {Lines} line(s), {Points} point(s), {Layers} layer(s)",
                step.InputPath, toolpath.IsPrinter ? "3D printer" : "CNC", toolpath.Lines.Count, toolpath.Lines.Sum(l => l.Points.Count), toolpath.Layers);
            progress?.Report(0.5);
            GcodeDrawing.Scene scene = GcodeDrawing.Build(toolpath, view);
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(0.7);
            IReadOnlyList<string> outputs = step.To switch
            {
                "svg" => WriteSvg(step, scene),
                "pdf" => WritePdf(step, scene),
                _ => WritePicture(step, scene)
            };
            progress?.Report(1);
            return outputs;
        }, cancellationToken);

    private static IReadOnlyList<string> WriteSvg(ConversionStep step, GcodeDrawing.Scene scene)
    {
        if (step.Output.Allocate("svg") is not { } output) return [];
        using (StreamWriter writer = new(output, false, new UTF8Encoding(false)))
            GcodeDrawing.WriteSvg(scene, writer);
        return [output];
    }

    /// <summary>A one-page PDF with the drawing on it.</summary>
    private static IReadOnlyList<string> WritePdf(ConversionStep step, GcodeDrawing.Scene scene)
    {
        if (step.Output.Allocate("pdf") is not { } output) return [];
        GcodeDrawing.WritePdf(scene, output, FormatRegistry.NameWithoutExtension(step.InputPath), step.Preset.Document.PdfA);
        return [output];
    }

    /// <summary>The same picture through Skia to a raster target, at the resolution the image preset asks for against a 72 DPI page.</summary>
    private static IReadOnlyList<string> WritePicture(ConversionStep step, GcodeDrawing.Scene scene)
    {
        SKRect bounds = new(0, 0, scene.Width * (72f / 25.4f), scene.Height * (72f / 25.4f));
        using SKPictureRecorder recorder = new();
        SKCanvas recording = recorder.BeginRecording(bounds);
        recording.Scale(72f / 25.4f);
        GcodeDrawing.Draw(scene, recording);
        using SKPicture picture = recorder.EndRecording();

        float scale = Pelritor.Engines.Vector.SvgRenderer.RasterScale(bounds, step.Preset.Image, step.Preset.Pdf);
        using MagickImage image = Pelritor.Engines.Vector.SvgRenderer.Rasterize(picture, bounds, scale);
        return Pelritor.Engines.Vector.SvgRenderer.WritePicture(image, step);
    }

    /// <summary>The thumbnail a program carries, read straight through ImageMagick. <see langword="null"/> when it carries none, or one it can't read: the caller then
    /// falls back to drawing the lines.</summary>
    private IReadOnlyList<string>? Thumbnail(ConversionStep step, CancellationToken ct)
    {
        GcodeThumbnail.Image? tile;
        using (FileStream stream = GcodeToolpath.Open(step.InputPath)) tile = GcodeThumbnail.Largest(stream, ct);
        if (tile == null) return null;

        MagickImage image;
        try
        {
            MagickReadSettings settings = new() { Format = ImageEncoder.ToMagickFormat(tile.Format) };
            // the header says how big it is before a pixel is decoded, and a thumbnail is a handful of kilobytes: one past this is a file pretending to be one, not
            // a picture of the model, so it is drawn from its lines instead, like one that doesn't read at all.
            MagickImageInfo info = new(tile.Data, settings);
            if (info.Width is > 4096 or 0 || info.Height is > 4096 or 0)
            {
                _logger.LogWarning("{File}: the {Format} thumbnail is {Width}×{Height}, past {Max} pixels", step.InputPath, tile.Format, info.Width, info.Height, 4096);
                return null;
            }
            image = new MagickImage(tile.Data, settings);
        }
        catch (MagickException ex)
        {
            _logger.LogWarning("{File}: the {Format} thumbnail doesn't read: {Message}", step.InputPath, tile.Format, ex.Message);
            return null;
        }

        using (image)
        {
            _logger.LogInformation("{File}: the slicer's {Width}×{Height} {Format} thumbnail", step.InputPath, image.Width, image.Height, tile.Format);
            ImageEncoder.ApplyOptions(image, step.Preset.Image, step.To);
            return ImageEncoder.Write([image], step.To, step.Output, step.Preset.Image, null, false);
        }
    }
}
