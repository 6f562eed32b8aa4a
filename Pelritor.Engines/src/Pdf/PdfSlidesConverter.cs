using System.Drawing;
using PDFtoImage;
using PDFtoImage.Exceptions;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;
using SkiaSharp;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// "PDF slides": one slide per PDF page, the page rendered to a picture with PDFium
/// (PDFtoImage). Each page is rendered at a DPI chosen from its own size, and its slide
/// takes the orientation of the rendered picture.
/// </summary>
public sealed class PdfSlidesConverter : IConverter
{
    internal const int MinDpi = 150;
    internal const int MaxDpi = 600;
    internal const double MaxPagePixels = 2.5e7;

    public string Id => "pdf-slides";
    public string DisplayName => "PDF slides (built-in)";

    /// <summary>One PDF conversion at a time.</summary>
    public int MaxParallelism => 1;

    public EngineStatus GetStatus() => EngineStatus.Available(
        "PDF → PPTX",
        $"{EngineVersions.BuiltIn} · {EngineVersions.Library(nameof(PDFtoImage), typeof(PDFtoImage.Conversion))}");

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<string>>(() =>
        {
            IList<SizeF> sizes;

            var input = File.ReadAllBytes(step.InputPath);

            int count;

            try
            {
                count = Conversion.GetPageCount(input);
                sizes = Conversion.GetPageSizes(input);
            }
            catch (PdfPasswordProtectedException)
                { throw PdfDocumentReader.PasswordProtected(); }

            var pages = PageRange.Parse(step.Preset.Pdf.PageRange, count);

            if (pages.Count == 0)
                throw new InvalidOperationException("The PDF has no pages.");

            var output = step.Output.Allocate("pptx");

            // Null = skipped.
            if (output is null)
                return [];

            var notes = PageTexts(step.InputPath, pages, cancellationToken);

            progress?.Report(0.1);

            var dpi = Math.Clamp(step.Preset.Pdf.RenderDpi, MinDpi, MaxDpi);

            var quality = Math.Clamp(step.Preset.Image.Quality, 1, 100);

            PictureDeckWriter? deck = null;

            try
            {
                var rendered = 0;

                // PDFtoImage renders one DPI per call, so pages go in runs of equal DPI.
                foreach (var (runDpi, run) in Runs(pages, page => PageDpi(sizes[page].Width, sizes[page].Height, dpi)))
                {
                    RenderOptions options = new RenderOptions(Dpi: runDpi, WithAnnotations: true, WithFormFill: true, BackgroundColor: SKColors.White);

                    var index = 0;

                    foreach (var bitmap in Conversion.ToImages(input, run, options: options))
                    {
                        using (bitmap)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            var page = run[index++];

                            var (width, height) = Shown(sizes[page], bitmap);

                            if (deck is null)
                            {
                                var (slideWidth, slideHeight) = PictureDeckWriter.SlideSize(width, height);

                                deck = new PictureDeckWriter(output, slideWidth, slideHeight);
                            }

                            using var encoding = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);

                            deck.AddSlide(
                                encoding.AsSpan(), width, height, $"Page {page + 1}", notes is null ? null : notes[rendered]);
                        }

                        rendered++;

                        progress?.Report(0.1 + (0.85 * rendered / pages.Count));
                    }
                }

                // Only when PDFium rendered nothing at all.
                (deck ?? throw new InvalidOperationException("PDFium rendered no page of the PDF.")).Save();
            }
            finally
                { deck?.Dispose(); }

            progress?.Report(1);

            return [output];
        }, cancellationToken);

    /// <summary>The DPI to render a <paramref name="width"/>×<paramref name="height"/> point page at: <paramref name="dpi"/>, lowered where needed so the page stays within <see cref="MaxPagePixels"/>.</summary>
    internal static int PageDpi(double width, double height, int dpi)
    {
        var pixels = (width / 72) * dpi * ((height / 72) * dpi);

        return pixels <= MaxPagePixels || pixels <= 0 ? dpi : Math.Max(1, (int)Math.Floor(dpi * Math.Sqrt(MaxPagePixels / pixels)));
    }

    /// <summary>Splits <paramref name="pages"/> into maximal runs of consecutive pages giving the same <paramref name="dpiOf"/> (<c>PDFtoImage</c> renders one DPI per call).</summary>
    private static List<(int Dpi, List<int> Pages)> Runs(IReadOnlyList<int> pages, Func<int, int> dpiOf)
    {
        List<(int Dpi, List<int> Pages)> runs = [];

        foreach (var page in pages)
        {
            var runDpi = dpiOf(page);

            if (runs.Count == 0 || runs[^1].Dpi != runDpi)
                runs.Add((runDpi, []));

            runs[^1].Pages.Add(page);
        }

        return runs;
    }

    /// <summary>The page's <paramref name="size"/> in points, swapped when its orientation differs from that of the rendered <paramref name="bitmap"/>.</summary>
    private static (double Width, double Height) Shown(SizeF size, SKBitmap bitmap)
    {
        var width = size.Width;

        var height = size.Height;

        var swapped = width > height;

        var portrait = bitmap.Width > bitmap.Height;

        return width == height || bitmap.Width == bitmap.Height || swapped == portrait ? (width, height) : (height, width);
    }

    /// <summary>The text of each page for the speaker notes; <see langword="null"/> when it can't be read (speaker notes are best-effort).</summary>
    private static IReadOnlyList<string>? PageTexts(string path, IReadOnlyList<int> pages, CancellationToken cancellationToken)
    {
        try
        {
            return PdfDocumentReader.PageTexts(path, pages, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
            { return null; }
    }

    public IReadOnlyList<ConversionEdge> Edges { get; } = [new("pdf", "pptx", 10)];
}
