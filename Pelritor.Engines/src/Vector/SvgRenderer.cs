using ImageMagick;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Magick;
using SkiaSharp;
using Svg.Skia;

namespace Pelritor.Engines.Vector;

/// <summary>
/// Loads SVG drawings through Svg.Skia and turns drawings and pictures into rasters. Text is drawn
/// from its glyph outlines (<see cref="OutlinedTextPlayback"/>).
/// </summary>
internal static class SvgRenderer
{
    /// <summary>The longest raster edge drawn, whatever the resolution asks for.</summary>
    public const int MaxRasterEdge = 16384;

    /// <summary>A loaded SVG: its recorded picture, the model that draws it, and its bounds in CSS pixels.</summary>
    internal sealed class Drawing(SKSvg svg) : IDisposable
    {
        public ShimSkiaSharp.SKPicture Picture { get; } = svg.Model ?? throw new InvalidDataException("The SVG file has no drawing.");
        public SkiaModel Model { get; } = svg.SkiaModel;
        public SKRect Bounds { get; } = svg.Picture?.CullRect ?? SKRect.Empty;

        public void Dispose() => svg.Dispose();
    }

    public static Drawing Load(string path)
    {
        var data = File.ReadAllBytes(path);
        // Stray ampersands would stop the XML parser; they are escaped first.
        using var stream = new MemoryStream(SvgXmlRepair.FixAmpersands(data) ?? data);
        var svg = new SKSvg();
        if (svg.Load(stream) is null)
        {
            svg.Dispose();
            throw new InvalidDataException("The SVG file could not be read.");
        }
        return new Drawing(svg);
    }

    /// <summary>The scale from drawing units (72 per inch) to the pixels the image preset asks for.</summary>
    public static float RasterScale(SKRect bounds, ImageOptions image, PdfOptions pdf)
    {
        var scale = (image.Dpi is > 0 and var dpi ? dpi : pdf.RenderDpi) / 72f;
        var edge = Math.Max(bounds.Width, bounds.Height);
        return edge > 0 ? Math.Min(scale, MaxRasterEdge / edge) : scale;
    }

    public static MagickImage Rasterize(Drawing drawing, float scale) =>
        Rasterize(drawing.Bounds, scale, canvas =>
        {
            using var text = new OutlinedTextPlayback(drawing.Model);
            text.Draw(drawing.Picture, canvas);
        });

    public static MagickImage Rasterize(SKPicture picture, SKRect bounds, float scale) =>
        Rasterize(bounds, scale, canvas => canvas.DrawPicture(picture));

    /// <summary>A raster drawn at <see cref="RasterScale"/> written to the step's picture target.</summary>
    public static IReadOnlyList<string> WritePicture(MagickImage image, ConversionStep step)
    {
        ImageOptions options = step.Preset.Image.Clone();
        options.Resize = ResizeMode.Original;
        // the picture is already this size: the floor it exists to lift has to be gone before the settings are applied, or the encoder scales it straight back up.
        options.MinShortEdge = null;
        ImageEncoder.ApplyOptions(image, options, step.To);
        return ImageEncoder.Write([image], step.To, step.Output, options, null, false);
    }

    /// <summary>A one-page PDF of <paramref name="width"/> by <paramref name="height"/> points, drawn by <paramref name="draw"/>.</summary>
    public static void WritePdf(float width, float height, Action<SKCanvas> draw, string output, string title, bool pdfA)
    {
        var metadata = SKDocumentPdfMetadata.Default;
        metadata.Title = title;
        metadata.Creator = "Pelritor";
        metadata.Producer = "Pelritor (Skia PDF)";
        metadata.Creation = metadata.Modified = DateTime.Now;
        metadata.PdfA = pdfA;

        using (var stream = File.Create(output))
        using (var document = SKDocument.CreatePdf(stream, metadata))
        {
            draw(document.BeginPage(width, height));
            document.EndPage();
            document.Close();
        }

        if (new FileInfo(output).Length == 0)
        {
            throw new InvalidOperationException("Skia could not write the PDF.");
        }
    }

    private static MagickImage Rasterize(SKRect bounds, float scale, Action<SKCanvas> draw)
    {
        var width = Math.Clamp((int)Math.Ceiling(bounds.Width * scale), 1, MaxRasterEdge);
        var height = Math.Clamp((int)Math.Ceiling(bounds.Height * scale), 1, MaxRasterEdge);
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(scale);
            canvas.Translate(-bounds.Left, -bounds.Top);
            draw(canvas);
        }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return new MagickImage(png.ToArray());
    }
}
