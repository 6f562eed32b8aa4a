using ImageMagick;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Pdf;

namespace Pelritor.Engines.Ocr;

/// <summary>
/// Apple Vision text recognition (macOS), for PDFs and pictures.
///
/// Vision needs no model and no language download: it ships with the operating
/// system. Languages it cannot read fall back to Tesseract.
/// </summary>
public sealed class VisionConverter : IConverter
{
    private readonly ITextRecognizer? _recognizer;
    private readonly IConverter _tesseract;

    public VisionConverter() : this(
        OperatingSystem.IsMacOS() ? new AppleVision() : null,
        new TesseractConverter())
    {
    }

    internal VisionConverter(ITextRecognizer? recognizer, IConverter tesseract)
    {
        Edges = [.. TesseractConverter.ImageSources
            .Select(f => new ConversionEdge(f, "pdf", 10) { Ocr = true }),
            new ConversionEdge("pdf", "pdf", 10) { Ocr = true }];
        _recognizer = recognizer;
        _tesseract = tesseract;
    }

    /// <summary>
    /// How many PDF pages are recognised at once: at most two.
    /// </summary>
    internal static int Runs => Math.Clamp(Environment.ProcessorCount, 1, 2);

    public string Id => "vision";
    public string DisplayName => "Apple Vision";

    public int MaxParallelism => 1;

    public IReadOnlyList<ConversionEdge> Edges { get; }

    public EngineStatus GetStatus()
    {
        if (_recognizer is null)
            return EngineStatus.Unavailable("engine.reason.unsupported_platform");
        if (!_recognizer.IsAvailable)
            return EngineStatus.Unavailable("engine.reason.not_installed", "Vision.framework");

        return EngineStatus.Available(string.Join(", ", _recognizer.Languages),
            $"macOS {Environment.OSVersion.Version}");
    }

    public bool Reads(string code) =>
        _recognizer is { IsAvailable: true } r && VisionLanguages.For(code, r.Languages) is not null;

    public async Task<IReadOnlyList<string>> ConvertAsync(
        ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (_recognizer is not { IsAvailable: true } recognizer)
        {
            // Off macOS (or without Vision) Tesseract reads the pages, as it does for a language Vision lacks.
            if (_tesseract.GetStatus().IsAvailable)
                return await _tesseract.ConvertAsync(step, progress, cancellationToken);
            throw new PlatformNotSupportedException("Apple Vision text recognition runs on macOS only.");
        }

        var languages = OcrLanguages.Parse(step.Preset.Pdf.OcrLanguage);
        var vision = VisionLanguages.For([.. languages.Select(l => l.Code)], recognizer.Languages);

        if (vision is null)
        {
            // A language Vision cannot read. Decide it before the page is read, not page by page:
            // a PDF must not arrive with both kinds of text layer.
            if (_tesseract.GetStatus().IsAvailable)
                return await _tesseract.ConvertAsync(step, progress, cancellationToken);

            var unsupported = languages.Where(l => VisionLanguages.For(l.Code, recognizer.Languages) is null);
            throw new ConversionRefusedException("error.ocr_needs_tesseract",
                string.Join(", ", unsupported.Select(l => l.NativeName)));
        }

        var scratch = Path.Combine(step.WorkDirectory, "vision-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(scratch);
        progress?.Report(0.05);

        var output = step.Output.Allocate("pdf");
        if (output is null) return [];

        if (step.From == "pdf")
        {
            await TesseractConverter.RecognizePdfAsync(step, scratch, output, Runs,
                (picture, page, pageToken) => Task.Run(() =>
                {
                    var path = Path.Combine(scratch, picture);
                    var (width, height) = PixelSize(path);
                    using var writer = new OcrPdfWriter();
                    writer.AddPage(path, Points(width, 300), Points(height, 300),
                        Recognize(recognizer, path, vision, pageToken));
                    writer.Save(Path.Combine(scratch, page + ".pdf"));
                }, pageToken), progress, cancellationToken);
        }
        else
        {
            await Task.Run(() =>
            {
                using var writer = new OcrPdfWriter();
                foreach (var picture in Pictures(step.InputPath, step.From, scratch))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    writer.AddPage(picture.Path, Points(picture.Width, picture.Dpi),
                        Points(picture.Height, picture.Dpi),
                        Recognize(recognizer, picture.Path, vision, cancellationToken));
                }
                writer.Save(output);
            }, cancellationToken);
        }

        progress?.Report(1.0);
        return [output];
    }

    /// <summary>
    /// Recognises a picture in <paramref name="languages"/>, in Vision's order.
    /// Where Vision refuses them, it tries fewer, dropping the last each time, down to the first alone.
    /// </summary>
    internal static IReadOnlyList<OcrLine> Recognize(ITextRecognizer recognizer,
        string picture, IReadOnlyList<string> languages, CancellationToken cancellationToken)
    {
        for (var count = languages.Count; count > 1; count--)
        {
            try
            {
                return recognizer.Recognize(picture,
                    VisionLanguages.InVisionOrder(languages.Take(count)), cancellationToken);
            }
            catch (InvalidOperationException) when (!cancellationToken.IsCancellationRequested) { }
        }

        return recognizer.Recognize(picture, [languages[0]], cancellationToken);
    }

    /// <summary>
    /// The pictures to recognise, in order, each at its full resolution.
    /// A TIFF gives all its pages; other formats their first frame.
    /// </summary>
    internal static IEnumerable<Picture> Pictures(string path, string format, string scratch)
    {
        // A JPG that needs no rotation is read as it is.
        if (format == "jpg")
        {
            using (var raster = new MagickImage())
            {
                raster.Ping(path);
                if (raster.Orientation <= Orientation.TopLeft)
                {
                    yield return new Picture(path, raster.Width, raster.Height, Dpi(raster));
                    yield break;
                }
                // An EXIF rotation is applied below.
            }
        }

        using var frames = new MagickImageCollection();
        frames.Read(path, new MagickReadSettings { FrameIndex = format == "tiff" ? null : 0u });
        var index = 0;
        foreach (var frame in frames)
        {
            var dpi = Dpi(frame);
            frame.AutoOrient();
            var picture = Path.Combine(scratch, $"picture-{index++}.png");
            PdfPictures.WritePng(frame, picture);
            yield return new Picture(picture, frame.Width, frame.Height, dpi);
        }
    }

    /// <summary>
    /// The resolution a picture is captioned with, so its text lands where it reads.
    /// 300 where it says nothing.
    /// </summary>
    internal static double Dpi(IMagickImage image)
    {
        var density = image.Density;
        if (density.X <= 1)
            return 300;
        return density.Units == DensityUnit.PixelsPerCentimeter ? density.X * 2.54 : density.X;
    }

    private static double Points(uint pixels, double dpi) => pixels * 72 / dpi;

    private static (uint Width, uint Height) PixelSize(string path)
    {
        using var image = new MagickImage();
        image.Ping(path);
        return (image.Width, image.Height);
    }

    internal sealed record Picture(string Path, uint Width, uint Height, double Dpi);
}
