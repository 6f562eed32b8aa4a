using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Pdf;
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PDFtoImage;
using SkiaSharp;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;

namespace Pelritor.Engines.Ocr;

/// <summary>
/// Tesseract OCR. Adds a text layer to images and PDFs so the text is searchable and
/// selectable without altering the picture. In PDFs, the pages that already have text are kept
/// as they are while scanned pages are recognized.
/// </summary>
public sealed class TesseractConverter : IConverter
{
    /// <summary>Time limit for one Tesseract run.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    internal const int Dpi = 300;

    /// <summary>Picture formats that Tesseract reads directly.</summary>
    internal static readonly IReadOnlyList<string> ImageSources =
        ["png", "jpg", "tiff", "bmp", "webp", "gif"];

    /// <summary>Environment variables for the Tesseract processes.</summary>
    private static readonly Dictionary<string, string> Environment = new()
    {
        // One OpenMP thread per process; PDF pages run in parallel instead.
        ["OMP_THREAD_LIMIT"] = "1",
        ["TESSDATA_PREFIX"] = ""
    };

    /// <summary>The number of pages of a PDF recognized in parallel, at most 4.</summary>
    internal static int Runs => Math.Clamp(System.Environment.ProcessorCount, 1, 4);

    /// <summary>Share of a page's area that letters must cover for the page to count as having text.</summary>
    internal const double StampCoverage = 0.01;

    /// <summary>
    /// Pictures whose shorter side is below <see cref="SmallSide"/> pixels are enlarged for Tesseract,
    /// by at most <see cref="EnlargeBy"/> and to at most <see cref="MaxEnlargedPixels"/> pixels.
    /// </summary>
    internal const int SmallSide = 1000;
    internal const double EnlargeBy = 2;
    internal const double MaxEnlargedPixels = 2.5e7;

    /// <summary>Enlargements smaller than this are not worth it; the picture is used as it is.</summary>
    internal const double LeastEnlargement = 1.25;

    /// <summary>The lowest resolution assumed for an enlarged picture when sizing its page.</summary>
    private const double LeastCredibleDpi = 70;

    /// <summary>The font Tesseract needs to write PDFs.</summary>
    private const string PdfFontName = "pdf.ttf";

    private string? _executable;

    public TesseractConverter()
    {
        List<ConversionEdge> edges = [];

        edges.AddRange(ImageSources.Select(f => new ConversionEdge(f, "pdf", 10) { Ocr = true }));

        // In PDFs, text is added to pages that don't already have it.
        edges.Add(new ConversionEdge("pdf", "pdf", 10) { Ocr = true });

        Edges = edges;
    }

    public string Id => "tesseract";
    public string DisplayName => "Tesseract OCR";

    public int MaxParallelism => 1;
    public IReadOnlyList<ConversionEdge> Edges { get; }

    public EngineStatus GetStatus()
    {
        _executable = Locate();

        return _executable is null
            ? EngineStatus.Unavailable("engine.reason.not_installed", null)
            : EngineStatus.Available(_executable,
                EngineEnvironment.UsesFileesCopy("tesseract")
                    ? EngineVersions.Component("tesseract")
                    // A system executable reports its own version.
                    : null);
    }

    /// <summary>
    /// Finds Tesseract: the application's own copy first, then a bundled one, then one installed on the system.
    /// </summary>
    internal static string? Locate() =>
        EngineEnvironment.OwnProgram("tesseract", "tesseract.exe")
        ?? EngineEnvironment.BundledProgram("tesseract", "tesseract.exe")
        ?? EngineEnvironment.SystemProgram("tesseract", "tesseract.exe");

    /// <summary>
    /// Recognizes the input into a searchable PDF. Tesseract works in a scratch folder
    /// with its own copy of the language data.
    /// </summary>
    public async Task<IReadOnlyList<string>> ConvertAsync(
        ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var tesseract = _executable ?? Locate() ?? throw new InvalidOperationException(
            "Tesseract is not installed.");

        var languages = OcrLanguages.Parse(step.Preset.Pdf.OcrLanguage);

        // The data file of each requested language.
        var data = await LanguageDataAsync(
            languages, OcrLanguages.EnsureAsync, cancellationToken);

        // A scratch folder for this conversion, with the language data Tesseract reads.
        var scratch = Path.Combine(step.WorkDirectory, "ocr-" + Guid.NewGuid().ToString("N")[..8]);
        var tessdata = Path.Combine(scratch, "tessdata");
        Directory.CreateDirectory(tessdata);
        foreach (var file in data)
        {
            File.Copy(file, Path.Combine(tessdata, Path.GetFileName(file)));
        }

        CopyPdfFont(tessdata, PdfFontFolders(tesseract,
            System.Environment.GetEnvironmentVariable("TESSDATA_PREFIX")));

        var ocr = new Run(tesseract, scratch, OcrLanguages.Join(languages.Select(l => l.Code)));
        progress?.Report(0.05);

        var output = step.Output.Allocate("pdf");
        if (output is null)
        {
            return [];
        }

        if (step.From == "pdf")
        {
            await RecognizePdfAsync(step, scratch, output, Runs, recognize: (picture, page, token) =>
                ocr.ToPdfAsync(picture, page, Dpi, token), progress, cancellationToken);
        }
        else
        {
            var picture = "picture" + Path.GetExtension(step.InputPath).ToLowerInvariant();
            File.Copy(step.InputPath, Path.Combine(scratch, picture));

            var enlarged = Enlarge(scratch, picture, step.From);
            if (enlarged is not null)
            {
                await ocr.ToPdfAsync(enlarged.Name, "page", enlarged.Declared ? null : Dpi, cancellationToken, textOnly: true);
                PutTextOnPicture(Path.Combine(scratch, "page.pdf"), enlarged.Original,
                    enlarged.Width, enlarged.Height, output);
            }
            else
            {
                await ocr.ToPdfAsync(picture, "page", HasResolution(step.InputPath) ? null : Dpi,
                    cancellationToken);
                File.Move(Path.Combine(scratch, "page.pdf"), output, overwrite: true);
            }
        }

        progress?.Report(1);
        return [output];
    }

    /// <summary>
    /// Gets the data file of each language. A failed download refuses the conversion.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> LanguageDataAsync(
        IReadOnlyList<OcrLanguage> languages, Func<string, CancellationToken, Task<string>> ensure,
        CancellationToken cancellationToken)
    {
        List<string> data = [];
        foreach (var language in languages)
        {
            try
            {
                data.Add(await ensure(language.Code, cancellationToken));
            }
            catch (HttpRequestException exception)
            {
                throw new ConversionRefusedException("error.ocr_language_download",
                    $"{language.NativeName}: {exception.Message}");
            }
        }

        return data;
    }

    /// <summary>
    /// Copies the PDF font into the scratch language folder when one is found; a failed copy is ignored.
    /// </summary>
    internal static void CopyPdfFont(string tessdata, IEnumerable<string> folders)
    {
        var source = FindPdfFont(folders);
        if (source is null)
        {
            return;
        }

        try
        {
            File.Copy(source, Path.Combine(tessdata, PdfFontName), overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The first PDF font in the given folders that can be opened for reading, or null.
    /// </summary>
    internal static string? FindPdfFont(IEnumerable<string> folders)
    {
        foreach (var folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                continue;
            }

            try
            {
                var candidate = Path.Combine(folder, PdfFontName);
                if (!File.Exists(candidate))
                {
                    continue;
                }

                using var read = File.OpenRead(candidate);
                return candidate;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
            }
        }

        return null;
    }

    /// <summary>The folders that may hold the PDF font, each once, for <see cref="CopyPdfFont"/>.</summary>
    internal static IEnumerable<string> PdfFontFolders(string executable, string? prefix)
    {
        HashSet<string> seen = new(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        foreach (var candidate in Candidates(prefix))
        {
            string full;
            try
            {
                full = Path.GetFullPath(candidate);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }

            if (!seen.Add(full))
            {
                continue;
            }

            yield return full;
        }

        IEnumerable<string> Candidates(string? prefix)
        {
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                yield return prefix;
                yield return Path.Combine(prefix, "tessdata");
            }

            var home = Path.GetDirectoryName(executable);
            if (home is { Length: > 0 })
            {
                yield return home;
                yield return Path.Combine(home, "tessdata");
                yield return Path.Combine(home, "..", "share", "tessdata");
                yield return Path.Combine(home, "..", "share", "tesseract-ocr", "tessdata");
            }

            // Usual install locations on Linux and macOS.
            yield return "/usr/share/tesseract-ocr/4.00/tessdata";
            yield return "/usr/share/tesseract-ocr/5/tessdata";
            yield return "/usr/share/tesseract-ocr/tessdata";
            yield return "/usr/share/tessdata";
            yield return "/usr/local/share/tessdata";
            yield return "/usr/local/share/tesseract-ocr/tessdata";
            yield return "/opt/homebrew/share/tessdata";
            yield return "/opt/local/share/tessdata";
        }
    }

    /// <summary>
    /// Recognizes the scanned pages of a PDF, several at a time, and assembles the result:
    /// pages with text are copied from the source, scanned pages come from Tesseract's output.
    /// A failed run stops new pages from starting; the pages already started are awaited.
    /// </summary>
    internal static async Task RecognizePdfAsync(
        ConversionStep step, string scratch, string output, int parallel,
        Func<string, string, CancellationToken, Task> recognize,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var bytes = await File.ReadAllBytesAsync(step.InputPath, cancellationToken);
        var hasText = PagesWithText(step.InputPath);
        var pages = PageRange.Parse(step.Preset.Pdf.PageRange, hasText.Count);

        // Pages that already have text are kept unchanged: Tesseract would add a second text layer.
        List<int> scans = [.. pages.Where(p => !hasText[p])];

        // Nothing to recognize in the whole file: it is kept as it is.
        if (scans.Count == 0 && pages.Count == hasText.Count)
        {
            step.Notice?.Invoke("notice.ocr_has_text");
            File.Copy(step.InputPath, output, overwrite: true);
            return;
        }

        // A page is rendered only when a run is free, so few pictures wait on disk.
        const int dpi = Dpi;
        SKColor white = SKColors.White;
        var render = new PDFtoImage.RenderOptions(dpi, null, null, true, true, false,
            PdfRotation.Rotate0, PdfAntiAliasing.All, white, null, false, false, false);

        using var free = new SemaphoreSlim(parallel);
        List<Task> runs = [];
        var done = 0;
        try
        {
            foreach (var page in scans)
            {
                await free.WaitAsync(cancellationToken);
                if (runs.Any(r => r.IsFaulted))
                {
                    // A failed run: no new pages are started.
                    free.Release();
                    break;
                }

                var picture = Path.Combine(scratch, $"p{page}.png");
                try
                {
                    using var bitmap = PDFtoImage.Conversion.ToImage(bytes, page, options: render);
                    await using (var output2 = File.Create(picture))
                    {
                        bitmap.Encode(output2, SKEncodedImageFormat.Png, 100);
                    }
                }
                catch
                {
                    free.Release();
                    throw;
                }

                runs.Add(Task.Run(async () =>
                {
                    try
                    {
                        await recognize($"p{page}.png", $"p{page}", cancellationToken);

                        // The rendered picture is no longer needed.
                        File.Delete(picture);
                        progress?.Report(0.05 + (0.9 * Interlocked.Increment(ref done) / scans.Count));
                    }
                    finally
                    {
                        free.Release();
                    }
                }, cancellationToken));
            }
        }
        finally
        {
            // The started runs finish before leaving, also on failure or cancellation.
            await Task.WhenAll(runs).ContinueWith(_ => { }, TaskScheduler.Default);
        }

        // Rethrows a failure of the runs.
        await Task.WhenAll(runs);

        using var source = PdfSharpConverter.Open(step.InputPath, PdfDocumentOpenMode.Import, CancellationToken.None);
        using var document = new PdfDocument();
        if (!step.Preset.Pdf.RemoveMetadata)
        {
             document.Info.Title = source.Info.Title;
             document.Info.Author = source.Info.Author;
             document.Info.Subject = source.Info.Subject;
             document.Info.Keywords = source.Info.Keywords;
        }

        List<PdfDocument> temporaries = [];
        try
        {
            foreach (var page in pages)
            {
                if (hasText[page])
                {
                    document.AddPage(source.Pages[page]);
                }
                else
                {
                    var temporary = PdfReader.Open(Path.Combine(scratch, $"p{page}.pdf"),
                        PdfDocumentOpenMode.Import);
                    temporaries.Add(temporary);
                    document.AddPage(temporary.Pages[0]);
                }
            }

            document.Save(output);
        }
        finally
        {
            temporaries.ForEach(d => d.Dispose());
        }
    }

    /// <summary>
    /// For each page of the PDF, whether it already has text.
    /// </summary>
    internal static List<bool> PagesWithText(string path)
    {
        try
        {
            using var document = PdfPigDocument.Open(path, new UglyToad.PdfPig.ParsingOptions
            {
                UseLenientParsing = true,
                SkipMissingFonts = true
            });
            return [.. document.GetPages().Select(HasText)];
        }
        catch (UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException)
        {
            throw PdfDocumentReader.PasswordProtected();
        }
    }

    private static bool HasText(UglyToad.PdfPig.Content.Page page)
    {
        List<UglyToad.PdfPig.Content.Letter> letters = [.. page.Letters.Where(l => !string.IsNullOrWhiteSpace(l.Value))];
        if (letters.Count == 0)
        {
            return false;
        }

        // Invisible text: the page already has an OCR layer.
        if (letters.Any(l => l.RenderingMode is UglyToad.PdfPig.Core.TextRenderingMode.Neither
            or UglyToad.PdfPig.Core.TextRenderingMode.NeitherClip))
        {
            return true;
        }

        // Letters covering at least StampCoverage of the page are real text; less may be
        // a stamp or a label on a scan.
        var area = page.Width * page.Height;
        if (area <= 0 || letters.Sum(l => l.BoundingBox.Area) >= StampCoverage * area)
        {
            return true;
        }

        // A few letters count as text unless a picture covers at least half the page.
        return !page.GetImages().Any(image => image.BoundingBox.Area >= area / 2);
    }

    private static bool HasResolution(string path)
    {
        try
        {
            // A density of 1 or less means no resolution is stored; Tesseract then gets the default.
            return new MagickImageInfo(path).Density is { X: > 1 };
        }
        catch (MagickException)
        {
            return false;
        }
    }

    /// <summary>The factor by which a small picture is enlarged for Tesseract, or 1 to use it as it is.</summary>
    internal static double EnlargeFactor(uint width, uint height, double? dpi)
    {
        // Large enough, or declared at full resolution: nothing to enlarge.
        if (width == 0 || height == 0 || Math.Min(width, height) >= SmallSide
            || dpi is >= Dpi)
        {
            return 1;
        }

        var factor = Math.Min(EnlargeBy, Math.Sqrt(MaxEnlargedPixels / ((double)width * height)));
        return factor < LeastEnlargement ? 1 : factor;
    }

    /// <summary>
    /// Enlarges a small picture for Tesseract and keeps the original to put under the text layer.
    /// Null when the picture is used as it is.
    /// </summary>
    private static Enlarged? Enlarge(string scratch, string picture, string format)
    {
        var path = Path.Combine(scratch, picture);
        try
        {
            // A TIFF with several pages goes to Tesseract as it is.
            if (format == "tiff" && MagickImageInfo.ReadCollection(path).Skip(1).Any())
            {
                return null;
            }

            using var read = new MagickImage();
            read.Ping(path);
            var dpi = read.Density.X > 1 ? VisionConverter.Dpi(read) : (double?)null;

            var factor = EnlargeFactor(read.Width, read.Height, dpi);
            if (factor == 1)
            {
                return null;
            }

            var assumed = Math.Max(dpi ?? Dpi, LeastCredibleDpi);
            var width = read.Width * 72 / assumed;
            var height = read.Height * 72 / assumed;

            // Only the first frame is read.
            read.Read(path, new MagickReadSettings { FrameIndex = 0 });

            // The page shows the original picture: JPEG and PNG through PdfPictures.Readable,
            // other formats written as PNG.
            var original = format is "jpg" or "png"
                ? PdfPictures.Readable(path, scratch)
                : Path.Combine(scratch, "original.png");
            if (format is not ("jpg" or "png"))
            {
                PdfPictures.WritePng(read, original);
            }

            // Transparency is flattened onto white before enlarging.
            read.BackgroundColor = MagickColors.White;
            read.Alpha(AlphaAction.Remove);
            read.FilterType = FilterType.Catrom;
            read.Resize((uint)Math.Round(read.Width * factor), (uint)Math.Round(read.Height * factor));

            var name = "enlarged.png";
            read.Write(Path.Combine(scratch, name), MagickFormat.Png8);

            return new Enlarged(name, dpi is not null, original, width, height);
        }
        catch (MagickException)
        {
            return null;
        }
    }

    /// <summary>
    /// Puts a text-only OCR layer over the original picture, on a page of the given size in points.
    /// </summary>
    internal static void PutTextOnPicture(string textPdf, string picture,
        double width, double height, string output)
    {
        using var document = new PdfDocument();
        var page = document.AddPage();
        page.Width = XUnit.FromPoint(width);
        page.Height = XUnit.FromPoint(height);

        using (var graphics = XGraphics.FromPdfPage(page))
        using (var image = XImage.FromFile(picture))
        using (var text = XPdfForm.FromFile(textPdf))
        {
            graphics.DrawImage(image, 0, 0, width, height);
            graphics.DrawImage(text, 0, 0, width, height);
        }

        document.Save(output);
    }

    private sealed record Enlarged(string Name, bool Declared, string Original, double Width, double Height);

    private sealed record Run(string Executable, string Folder, string Languages)
    {
        public async Task ToPdfAsync(string input, string outputBase, int? dpi, CancellationToken cancellationToken, bool textOnly = false)
        {
            List<string> arguments = [input, outputBase, "--tessdata-dir", "tessdata", "-l", Languages,
                // Writes outputBase.pdf.
                "-c", "tessedit_create_pdf=1"];

            // Only the text layer; the picture is put under it separately.
            if (textOnly)
            {
                arguments.AddRange(["-c", "textonly_pdf=1"]);
            }
            if (dpi is { } value)
            {
                arguments.AddRange(["--dpi", value.ToString(CultureInfo.InvariantCulture)]);
            }

            var result = await ProcessRunner.RunAsync(Executable,
                arguments, Timeout, cancellationToken, Folder, Environment);

            // If Tesseract fails, its exit code may still equal zero, and for this reason, check
            // outputBase.pdf existence.
            if (result.ExitCode != 0 || !File.Exists(Path.Combine(Folder, outputBase + ".pdf")))
            {
                throw new InvalidOperationException(
                    $"Tesseract failed (exit {result.ExitCode}). {result.StandardError.Trim()}");
            }
        }
    }
}
