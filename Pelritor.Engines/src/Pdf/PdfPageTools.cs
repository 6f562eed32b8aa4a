/*
 * Renders PDF pages to PNG previews and rewrites PDFs by reordering, merging, rotating and
 * cropping their pages. PdfPreviewSource reads a file once and caches its page sizes, so each
 * later render can pick a DPI without parsing the file again. PdfPageTools edits through
 * PdfSharpConverter. Save either edits a copy of the single source file or imports each listed
 * page into a new document. CropAll and RotateAll both go through ModifyCopy, which copies the
 * input to the output path, opens that output, applies a change and saves over it.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using PDFtoImage;
using Pelritor.Core.Platform;

namespace Pelritor.Engines.Pdf;

public sealed record PdfPagePreview(byte[] Png, int Width, int Height);

/// <summary>
/// Holds the whole file in memory together with each page's size in points, and renders pages only
/// when asked.
/// </summary>
public sealed class PdfPreviewSource
{
    private readonly byte[] _pdf;
    private readonly IReadOnlyList<(double Width, double Height)> _sizes;

    private PdfPreviewSource(string path, byte[] pdf, IReadOnlyList<(double Width, double Height)> sizes)
    {
        Path = path;
        _pdf = pdf;
        _sizes = sizes;
    }

    public string Path { get; }
    public int PageCount => _sizes.Count;

    /// <summary>
    /// A password-protected file is reported through PdfDocumentReader.PasswordProtected, so
    /// callers handle one exception type whichever library detects it.
    /// </summary>
    public static PdfPreviewSource Open(string path)
    {
        byte[] pdf = File.ReadAllBytes(path);
        try
        {
            IReadOnlyList<(double Width, double Height)> sizes = Conversion
                .GetPageSizes(pdf)
                .Select(size => ((double)size.Width, (double)size.Height))
                .ToList();
            return new PdfPreviewSource(path, pdf, sizes);
        }
        catch (PDFtoImage.Exceptions.PdfPasswordProtectedException)
        {
            throw PdfDocumentReader.PasswordProtected();
        }
    }

    public PdfPagePreview Preview(int pageIndex = 0, int maxDimension = 2560)
    {
        if (pageIndex < 0 || pageIndex >= _sizes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        }

        (double width, double height) = _sizes[pageIndex];
        double largest = Math.Max(width, height);
        // Pixels equal points times dpi over 72. For an 842-point A4 page and the default 2560,
        // 2560*72/842 floors to 218, which is clamped to 150, giving about 1754 pixels. Because of
        // the clamp, the result can fall short of maxDimension or go beyond it, and a page with no
        // positive size falls back to 96.
        int dpi = largest <= 0 ? 96 : Math.Clamp((int)Math.Floor(maxDimension * 72 / largest), 36, 150);
        var options = new RenderOptions(
            Dpi: dpi,
            WithAnnotations: true,
            WithFormFill: true,
            Rotation: PdfRotation.Rotate0,
            AntiAliasing: PdfAntiAliasing.All,
            BackgroundColor: SKColors.White);
        // One page index is requested, so Single throws if the renderer does not yield exactly one
        // bitmap. The returned size comes from the bitmap, not from the page's size in points.
        try
        {
            using SKBitmap bitmap = Conversion.ToImages(_pdf, [pageIndex], options: options).Single();
            using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return new PdfPagePreview(data.ToArray(), bitmap.Width, bitmap.Height);
        }
        catch (PDFtoImage.Exceptions.PdfPasswordProtectedException)
        {
            throw PdfDocumentReader.PasswordProtected();
        }
    }
}

/// <summary>
/// Rotation is in degrees and is added to the page's existing rotation, not set in its place.
/// </summary>
public sealed record PdfPageReference(string Path, int PageIndex, int Rotation = 0);

public static class PdfPageTools
{
    public static int PageCount(string path)
    {
        using PdfDocument document = PdfSharpConverter.Open(path, PdfDocumentOpenMode.Import);
        return document.PageCount;
    }

    /// <summary>
    /// Writes the pages in list order, and the same page may be listed more than once. An empty
    /// list is rejected before any file is touched.
    /// </summary>
    public static void Save(
        IReadOnlyList<PdfPageReference> pages,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        if (pages.Count == 0)
        {
            throw new InvalidOperationException("A PDF must contain at least one page.");
        }

        // The fast path needs every page from one file with indexes 0, 1, 2 and so on in order. It
        // also needs that file to have exactly that many pages. For example, references 0 and 1
        // into a three-page file fall through to the import path, which drops the third page.
        string originalPath = pages[0].Path;
        if (pages.All(page => FileSystemPaths.Comparer.Equals(page.Path, originalPath))
            && pages.Select(page => page.PageIndex).SequenceEqual(Enumerable.Range(0, pages.Count)))
        {
            bool samePageCount;
            using (PdfDocument original = PdfSharpConverter.Open(originalPath, PdfDocumentOpenMode.Import))
            {
                samePageCount = original.PageCount == pages.Count;
            }

            if (samePageCount)
            {
                // Only rotations change here, so everything else in the copied file stays as it
                // was.
                ModifyCopy(originalPath, outputPath, document =>
                {
                    for (var index = 0; index < pages.Count; index++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (pages[index].Rotation != 0)
                        {
                            document.Pages[index].Rotate =
                                NormaliseRotation(document.Pages[index].Rotate + pages[index].Rotation);
                        }
                    }
                });
                return;
            }
        }

        // Each distinct path is opened once, using the file-system comparer. The finally block
        // disposes every opened source, even on cancellation or an invalid page.
        var sources = new Dictionary<string, PdfDocument>(FileSystemPaths.Comparer);
        try
        {
            using var output = new PdfDocument();
            foreach (PdfPageReference reference in pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!sources.TryGetValue(reference.Path, out PdfDocument? source))
                {
                    source = PdfSharpConverter.Open(reference.Path, PdfDocumentOpenMode.Import);
                    sources.Add(reference.Path, source);
                }

                // The index is checked against the file as it is now, and the message shows the
                // page 1-based.
                if (reference.PageIndex < 0 || reference.PageIndex >= source.PageCount)
                {
                    throw new InvalidDataException(
                        $"Page {reference.PageIndex + 1} no longer exists in {Path.GetFileName(reference.Path)}.");
                }

                // AddPage imports the page from the source document and returns the new page, and
                // that new page is the one whose Rotate is adjusted.
                PdfPage page = output.AddPage(source.Pages[reference.PageIndex]);
                if (reference.Rotation != 0)
                {
                    page.Rotate = NormaliseRotation(page.Rotate + reference.Rotation);
                }
            }

            // Nothing is written to outputPath on this path until every page has been added.
            output.Save(outputPath);
        }
        finally
        {
            foreach (PdfDocument source in sources.Values)
            {
                source.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads the whole file on every call. Repeated renders of one file can keep a PdfPreviewSource
    /// instead.
    /// </summary>
    public static PdfPagePreview Preview(string path, int pageIndex = 0, int maxDimension = 2560) =>
        PdfPreviewSource.Open(path).Preview(pageIndex, maxDimension);

    /// <summary>
    /// The rectangle is given as fractions of the page as displayed, after rotation, measured from
    /// the top left. It is applied to each page relative to that page's current effective crop box,
    /// so cropping again narrows the previous crop.
    /// </summary>
    public static void CropAll(
        string inputPath,
        string outputPath,
        double x,
        double y,
        double width,
        double height,
        CancellationToken cancellationToken = default)
    {
        (x, y, width, height) = Clamp(x, y, width, height);
        ModifyCopy(inputPath, outputPath, document =>
        {
            foreach (PdfPage page in document.Pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PdfRectangle box = page.EffectiveCropBoxReadOnly;
                (double left, double top, double right, double bottom) =
                    MapFromDisplayed(page.Rotate, x, y, width, height);

                // Displayed coordinates are top-down; PDF boxes are bottom-up.
                page.CropBox = new PdfRectangle(
                    new XPoint(box.X1 + left * box.Width, box.Y1 + top * box.Height),
                    new XPoint(box.X1 + right * box.Width, box.Y1 + bottom * box.Height));
            }
        });
    }

    internal static void RotateAll(
        string inputPath,
        string outputPath,
        int degrees,
        CancellationToken cancellationToken = default)
    {
        ModifyCopy(inputPath, outputPath, document =>
        {
            foreach (PdfPage page in document.Pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                page.Rotate = NormaliseRotation(page.Rotate + degrees);
            }
        });
    }

    /// <summary>
    /// When both paths resolve to the same full path, the copy is skipped and the file is edited
    /// and saved in place.
    /// </summary>
    private static void ModifyCopy(string inputPath, string outputPath, Action<PdfDocument> change)
    {
        if (!FileSystemPaths.Comparer.Equals(Path.GetFullPath(inputPath), Path.GetFullPath(outputPath)))
        {
            PdfSharpConverter.CopyWritable(inputPath, outputPath);
        }

        using PdfDocument document = PdfSharpConverter.OpenForChanges(outputPath);
        change(document);
        document.Save(outputPath);
    }

    /// <summary>
    /// Maps any whole number of degrees into 0 to 359, including negatives. For example, -90 gives
    /// 270 and 450 gives 90.
    /// </summary>
    private static int NormaliseRotation(int rotation) => ((rotation % 360) + 360) % 360;

    /// <summary>
    /// Keeps the rectangle inside the unit square, with a minimum size of 0.0001. For example, x
    /// 0.8 with width 0.5 becomes width 0.2.
    /// </summary>
    private static (double X, double Y, double Width, double Height) Clamp(
        double x,
        double y,
        double width,
        double height)
    {
        x = Math.Clamp(x, 0, 1);
        y = Math.Clamp(y, 0, 1);
        width = Math.Clamp(width, 0.0001, 1 - x);
        height = Math.Clamp(height, 0.0001, 1 - y);
        return (x, y, width, height);
    }

    /// <summary>
    /// Turns a top-down rectangle on the displayed page into fractions of the unrotated page
    /// measured bottom-up. With no rotation, y 0.1 and height 0.2 give 0.7 and 0.9 of the box
    /// height. Any angle that is not 90, 180 or 270 after normalising is treated as 0.
    /// </summary>
    private static (double Left, double Top, double Right, double Bottom) MapFromDisplayed(
        int rotation,
        double x,
        double y,
        double width,
        double height)
    {
        double left = x;
        double right = x + width;
        double top = y;
        double bottom = y + height;
        return ((rotation % 360 + 360) % 360) switch
        {
            90 => (top, left, bottom, right),
            180 => (1 - right, top, 1 - left, bottom),
            270 => (1 - bottom, 1 - right, 1 - top, 1 - left),
            _ => (left, 1 - bottom, right, 1 - top)
        };
    }
}
