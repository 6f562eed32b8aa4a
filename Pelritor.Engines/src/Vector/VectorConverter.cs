/*
 * Carries out the vector conversions: SVG to DXF, to PDF or to a raster picture; HP-GL plots,
 * Gerber layers and JSON canvases to SVG; and raster images traced into SVG. ConvertAsync runs
 * each step on the thread pool and picks a writer from the (From, To) pair. Each writer asks
 * step.Output for a path, writes the file and returns that path. When no path is given, it returns
 * an empty list.
 */
using System.Text;
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Magick;
using Pelritor.Engines.Vector.Canvas;
using Pelritor.Engines.Vector.Gerber;
using Pelritor.Engines.Vector.Tracing;

namespace Pelritor.Engines.Vector;

/// <summary>Vector drawings: an SVG as CAD geometry (DXF), as a picture or as a PDF page, HP-GL plots, Gerber layers
/// and JSON canvases drawn as SVG, and pictures traced into SVG shapes.</summary>
public sealed class VectorConverter : IConverter
{
    public string Id => "vector";
    public string DisplayName => "Vector drawings (built-in)";
    /// <summary>
    /// Half the processor count, kept between 1 and 4. For example, 16 processors give 8, clamped
    /// to 4, and 2 processors give 1.
    /// </summary>
    public int MaxParallelism => Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    /// <summary>
    /// Direct conversions cost 10 and tracing costs 30, so a route through a direct edge is
    /// cheaper. The SVG-to-image edges come from ImageEncoder.Edge.
    /// </summary>
    public IReadOnlyList<ConversionEdge> Edges { get; } =
    [
        new("svg", "dxf", 10), new("svg", "pdf", 10), new("plt", "svg", 10), new("gerber", "svg", 10), new("canvas", "svg", 10),
        // Tracing guesses shapes from pixels, so a route takes it only where nothing better reaches SVG.
        .. ImageEncoder.Sources.Except(["emf", "wmf"]).Select(source => new ConversionEdge(source, "svg", 30)),
        .. ImageEncoder.Writable.Select(target => ImageEncoder.Edge("svg", target)),
    ];

    public EngineStatus GetStatus() => EngineStatus.Available(null, EngineVersions.BuiltIn);

    /// <summary>
    /// The token passed to Task.Run only cancels a step that has not started yet. Once a step runs,
    /// only the writers that receive the token can stop early.
    /// </summary>
    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<string>>(() =>
        {
            progress?.Report(0.05);
            // Arms are tried in order. The specific SVG targets must come before ("svg", _), and
            // every named source must come before the (_, "svg") tracing fallback.
            IReadOnlyList<string> outputs = (step.From, step.To) switch
            {
                ("svg", "dxf") => WriteDxf(step, cancellationToken),
                ("svg", "pdf") => WritePdf(step),
                ("svg", _) => WritePicture(step),
                ("plt", "svg") => WriteSvg(step, HpglPlot.ToSvg(File.ReadAllBytes(step.InputPath))),
                ("gerber", "svg") => WriteSvg(step, GerberSvg.ToSvg(ReadGerber(step.InputPath), Path.GetFileName(step.InputPath), ct: cancellationToken)),
                ("canvas", "svg") => WriteSvg(step, CanvasRenderer.Render(step.InputPath, cancellationToken)),
                (_, "svg") => RasterTracing.Run(step, progress, cancellationToken),
                _ => throw new NotSupportedException($"{step.From} → {step.To} is not a vector conversion."),
            };
            progress?.Report(1);
            return outputs;
        }, cancellationToken);

    private static IReadOnlyList<string> WriteDxf(ConversionStep step, CancellationToken ct)
    {
        // A null allocation means no output is wanted, so the SVG is never loaded.
        if (step.Output.Allocate("dxf") is not { } output) return [];
        using var drawing = SvgRenderer.Load(step.InputPath);
        SvgDxfWriter.Write(drawing, output, ct, step.Preset.Cad.Version);
        return [output];
    }

    /// <summary>The drawing at the resolution the image preset asks for against a 72 DPI page, its text from the glyph outlines.</summary>
    private static IReadOnlyList<string> WritePicture(ConversionStep step)
    {
        using var drawing = SvgRenderer.Load(step.InputPath);
        using var image = SvgRenderer.Rasterize(drawing, SvgRenderer.RasterScale(drawing.Bounds, step.Preset.Image, step.Preset.Pdf));
        return SvgRenderer.WritePicture(image, step);
    }

    /// <summary>A one-page PDF of the drawing, a point for each of its units.</summary>
    private static IReadOnlyList<string> WritePdf(ConversionStep step)
    {
        if (step.Output.Allocate("pdf") is not { } output) return [];
        using var drawing = SvgRenderer.Load(step.InputPath);
        // The page is exactly the drawing's bounds. The translation moves the bounds' top-left
        // corner to the page origin, so content at a negative offset is not cut off.
        SvgRenderer.WritePdf(drawing.Bounds.Width, drawing.Bounds.Height, canvas =>
        {
            canvas.Translate(-drawing.Bounds.Left, -drawing.Bounds.Top);
            using var text = new OutlinedTextPlayback(drawing.Model);
            text.Draw(drawing.Picture, canvas);
        }, output, FormatRegistry.NameWithoutExtension(step.InputPath), step.Preset.Document.PdfA);
        return [output];
    }

    private static byte[] ReadGerber(string path)
    {
        // The size is checked before anything is read, so an oversized file is never loaded into
        // memory. The limit in the message is rounded down to whole megabytes.
        if (new FileInfo(path).Length > GerberReader.MaxFileBytes)
            throw new InvalidDataException($"The Gerber file is larger than {GerberReader.MaxFileBytes / (1024 * 1024)} MB.");
        return File.ReadAllBytes(path);
    }

    private static IReadOnlyList<string> WriteSvg(ConversionStep step, string svg)
    {
        if (step.Output.Allocate("svg") is not { } output) return [];
        // The SVG text is written as UTF-8 without a byte-order mark.
        File.WriteAllText(output, svg, new UTF8Encoding(false));
        return [output];
    }
}
