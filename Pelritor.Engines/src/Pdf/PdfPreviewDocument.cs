/*
 * Renders the pages of an in-memory PDF to PNG images whose long edge is capped at a given pixel
 * limit. Open reads the bytes and page sizes once. RenderPage draws a single page, and
 * RenderThumbnails draws every page at one shared DPI. Both pass the result through Downscale so
 * the long edge never exceeds the limit. Page numbers here start at 1.
 */
using PDFtoImage;
using SkiaSharp;

namespace Pelritor.Engines.Pdf;

public sealed record RenderedPdfPage(int PageNumber, int Width, int Height, byte[] Png);

public sealed class PdfPreviewDocument
{
    private readonly byte[] _bytes;
    private readonly (double Width, double Height)[] _sizes;

    private PdfPreviewDocument(byte[] bytes, (double Width, double Height)[] sizes)
    {
        _bytes = bytes;
        _sizes = sizes;
    }

    public int PageCount => _sizes.Length;

    public static PdfPreviewDocument Open(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        (double Width, double Height)[] sizes = Conversion
            .GetPageSizes(bytes)
            .Select(size => ((double)size.Width, (double)size.Height))
            .ToArray();
        return new PdfPreviewDocument(bytes, sizes);
    }

    public RenderedPdfPage RenderPage(int pageNumber, int maxLongEdge, CancellationToken cancellationToken = default)
    {
        if (pageNumber < 1 || pageNumber > PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageNumber));
        }

        cancellationToken.ThrowIfCancellationRequested();
        (double width, double height) = _sizes[pageNumber - 1];
        // Rounding up makes the render meet or pass the target, and Downscale then trims it. For
        // example, an 842-point page with a limit of 1600 gives 136.8, which rounds up to 137 and
        // renders about 1602 pixels, later scaled to 1600. The clamp to 24 to 180 can leave small
        // targets short, and those are not enlarged.
        int dpi = (int)Math.Ceiling(
            Math.Clamp(maxLongEdge * 72d / Math.Max(width, height), 24, 180));
        using var rendered = Conversion.ToImage(_bytes, pageNumber - 1, options: new RenderOptions(
            Dpi: dpi,
            WithAnnotations: true,
            WithFormFill: true,
            Rotation: PdfRotation.Rotate0,
            AntiAliasing: PdfAntiAliasing.All,
            BackgroundColor: SKColors.White));
        // A second check follows the render, so a cancellation that arrives during rendering skips
        // the scaling and encoding.
        cancellationToken.ThrowIfCancellationRequested();
        using SKBitmap scaled = Downscale(rendered, maxLongEdge);
        using SKData data = scaled.Encode(SKEncodedImageFormat.Png, 88);
        return new RenderedPdfPage(pageNumber, scaled.Width, scaled.Height, data.ToArray());
    }

    public IReadOnlyList<RenderedPdfPage> RenderThumbnails(
        int maxLongEdge,
        CancellationToken cancellationToken = default)
    {
        if (PageCount == 0)
        {
            return Array.Empty<RenderedPdfPage>();
        }

        // One DPI for all pages is taken from the largest page, so smaller pages come out below
        // the limit rather than being enlarged.
        double largestPoints = _sizes.Max(size => Math.Max(size.Width, size.Height));
        int dpi = (int)Math.Ceiling(
            Math.Clamp(maxLongEdge * 72d / largestPoints, 24, 180));
        var pages = new List<RenderedPdfPage>(PageCount);
        var number = 1;
        var options = new RenderOptions(
            Dpi: dpi,
            WithAnnotations: true,
            WithFormFill: true,
            Rotation: PdfRotation.Rotate0,
            AntiAliasing: PdfAntiAliasing.All,
            BackgroundColor: SKColors.White);

        // Each rendered bitmap is disposed right after it is encoded. number counts from 1 in the
        // order the renderer yields the pages.
        foreach (SKBitmap rendered in Conversion.ToImages(_bytes, Enumerable.Range(0, PageCount), options: options))
        {
            using (rendered)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using SKBitmap scaled = Downscale(rendered, maxLongEdge);
                using SKData data = scaled.Encode(SKEncodedImageFormat.Png, 82);
                pages.Add(new RenderedPdfPage(number++, scaled.Width, scaled.Height, data.ToArray()));
            }
        }
        return pages;
    }

    /// <summary>
    /// Always returns a new bitmap that the caller owns, copying the source when it is already
    /// small enough. For example, 1200x1700 with a limit of 1600 gives a factor of about 0.941 and
    /// a result of 1129x1600.
    /// </summary>
    private static SKBitmap Downscale(SKBitmap source, int maxLongEdge)
    {
        int longEdge = Math.Max(source.Width, source.Height);
        if (longEdge <= maxLongEdge)
        {
            return source.Copy();
        }

        double factor = maxLongEdge / (double)longEdge;
        int width = Math.Max(1, (int)Math.Round(source.Width * factor));
        int height = Math.Max(1, (int)Math.Round(source.Height * factor));
        return source.Resize(new SKImageInfo(width, height), SKSamplingOptions.Default)
            ?? throw new InvalidOperationException("The PDF preview could not be resized.");
    }
}
