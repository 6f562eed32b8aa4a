using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Engines.Ebooks;
using Pelritor.Engines.Hwp.Hwpx;
using Pelritor.Engines.Hwp.Hwpx.Docx;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text;

namespace Pelritor.Engines.Translation;

/// <summary>
/// The Translator engine: translates text documents offline with a local
/// Ollama model, keeping the source layout.
///
/// Supported paths:
///  - Ebooks: epub, mobi/azw3, fb2, htmlz, txtz keep their structure and every
///    paragraph is translated; Kindle formats are written as epub;
///  - HTML: written back as an XHTML page with its images embedded;
///  - Markdown/text: md/txt are read into a simple document;
///  - Documents: docx and hwpx keep their layout, images and tables with the
///    translated text;
///  - Subtitles: srt and vtt stay in their own format.
/// </summary>
public sealed class TranslatorConverter(
    ITranslationService? translationService,
    ILogger<TranslatorConverter>? logger = null) : IConverter
{
    private readonly ITranslationService? _translationService = translationService;

    public TranslatorConverter(ILogger<TranslatorConverter>? logger = null) : this(null, logger)
    { }

    public IReadOnlyList<ConversionEdge> Edges { get; } = [
        // Documents can be written to any of the writable formats.
        .. WritableFormats.SelectMany(from => WritableFormats.Select(to => new ConversionEdge(
            from, to, from == to ? 10 : 12) { Translate = true })),
        // Kindle formats are read, but written as epub.
        .. KindleFormats.Select(from => new ConversionEdge(from, "epub", 12) { Translate = true }),
        // Subtitles stay in their own format.
        .. SubtitleFormats.Select(from => new ConversionEdge(from, from, 10) { Translate = true })
    ];

    /// <summary>One translation at a time; running several through Ollama only gets slower.</summary>
    public int MaxParallelism => 1;

    private static readonly string[] WritableFormats = ["docx", "hwpx", "epub", "kepub", "fb2", "htmlz", "txtz", "md", "txt", "html"];
    private static readonly string[] KindleFormats = ["mobi", "azw3", "azw", "prc"];
    private static readonly string[] SubtitleFormats = ["srt", "vtt"];

    // The first check blocks the caller, so it only gets a short limit.
    private static readonly TimeSpan FirstCheckLimit = TimeSpan.FromMilliseconds(250);
    /// <summary>How long a background check may run before it is abandoned. A localhost TCP
    /// handshake that has not completed in this time means there is no engine, not a fast one.</summary>
    public static readonly TimeSpan CheckLimit = TimeSpan.FromSeconds(2);

    // Shared and built for this one probe, so a check costs a connect() instead
    // of a SocketsHttpHandler (and its dozens of HttpConnections) per call.
    // Proxying a request to the machine's own Ollama is never what "is it
    // answering" means.
    private static readonly HttpClient SharedStatusClient = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(1)
    })
    {
        // A second bound, for if the connection was held and only the read is slow.
        Timeout = CheckLimit
    };
    private static volatile EngineStatus _cachedStatus = StatusFor(false);
    private static int _checkInProgress;
    // 0 until the first check has run; that first check is done synchronously.
    private static long _lastCheckedTicks;

    public string Id => "translator";
    public string DisplayName => "Translator";

    /// <summary>Raised off the thread that noticed, when a later check has a different answer.</summary>
    public static event Action? StatusChanged;

    public EngineStatus GetStatus()
    {
        if (_translationService != null)
            return EngineStatus.Available("embedded", "Test Translator");

        var lastChecked = Interlocked.Read(ref _lastCheckedTicks);
        if (lastChecked == 0)
        {
            // The answer it is going to stick with, so it has to be asked for first.
            Check(FirstCheckLimit);
            return _cachedStatus;
        }

        // stale, ask the cheap question again and hand back what we have
        if (Environment.TickCount64 - lastChecked > 3000)
            TriggerBackgroundCheck();
        return _cachedStatus;
    }

    /// <summary>
    /// Forces a synchronous check, so the first answer is a real one.
    /// </summary>
    public static void PerformCheck() => Check(CheckLimit);

    private static void Check(TimeSpan limit)
    {
        try
        {
            Interlocked.Exchange(ref _lastCheckedTicks, Environment.TickCount64);
            var isAvailable = IsOllamaAnsweringAsync(OllamaEndpoint.Base, limit, CancellationToken.None).GetAwaiter().GetResult();
            Publish(StatusFor(isAvailable));
        }
        catch
        {
            _cachedStatus = StatusFor(false);
        }
    }

    private static void TriggerBackgroundCheck()
    {
        if (Interlocked.CompareExchange(ref _checkInProgress, 1, 0) != 0) return;

        _ = Task.Run(async () =>
        {
            try
            {
                Interlocked.Exchange(ref _lastCheckedTicks, Environment.TickCount64);
                var isAvailable = await IsOllamaAnsweringAsync(OllamaEndpoint.Base, CheckLimit, CancellationToken.None);
                Publish(StatusFor(isAvailable));
            }
            catch
            {
                _cachedStatus = StatusFor(false);
            }
            finally
            {
                Interlocked.Exchange(ref _checkInProgress, 0);
            }
        });
    }

    private static void Publish(EngineStatus newStatus)
    {
        var previous = _cachedStatus;
        _cachedStatus = newStatus;

        if (previous.IsAvailable != newStatus.IsAvailable)
            StatusChanged?.Invoke();
    }

    private static EngineStatus StatusFor(bool isAvailable)
    {
        if (!isAvailable)
            return EngineStatus.Unavailable("engine.reason.download_translator", OllamaEndpoint.Address);
        return EngineStatus.Available(OllamaEndpoint.Address, @"Ollama (Local Offline)");
    }

    /// <summary>
    /// Whether Ollama is answering at the given address within the limit.
    /// </summary>
    internal static async Task<bool> IsOllamaAnsweringAsync(
        Uri baseUri, TimeSpan limit, CancellationToken cancellationToken)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(limit);

            // /api/tags, not /api/version: version is answered by the local
            // control app even when the inference backend has not finished
            // starting.
            using var response = await SharedStatusClient.GetAsync(
                new Uri(baseUri, "/api/tags"), cts.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Only the Ollama on this computer is used; a configured remote host is ignored.
        if (_translationService == null)
        {
            var ignored = OllamaEndpoint.IgnoredValue;
            if (ignored != null)
                logger?.LogWarning(@"Ignored {Variable}={Value}: Pelritor only uses an Ollama on this computer, so it uses {Address}", "OLLAMA_HOST", ignored, OllamaEndpoint.Address);
        }

        var ready = _translationService != null || await TranslationService.IsLocalOllamaAvailableAsync(cancellationToken);
        if (!ready)
            throw new ConversionRefusedException(@"error.translation_needs_engine", OllamaEndpoint.Address);

        progress?.Report(0.05);
        var work = EbookFiles.NewFolder(step.WorkDirectory, @"translate");

        var targetLang = step.Preset.Translate.TargetLanguage;
        var sourceLang = step.Preset.Translate.SourceLanguage;
        var translator = _translationService ?? new TranslationService(step.Preset.Translate, null, logger);
        if (SubtitleFormats.Contains(step.From, StringComparer.OrdinalIgnoreCase))
            return await SubtitleTranslator.TranslateAsync(step, translator, targetLang, sourceLang, progress, cancellationToken);
        progress?.Report(0.15);
        var (book, doc) = Read(step, work, cancellationToken);
        progress?.Report(0.25);

        var reporter = new Progress<double>(p => progress?.Report(0.25 + 0.65 * p));
        if (book != null)
            await DocumentTranslator.TranslateBookAsync(book, targetLang, sourceLang, translator, reporter, cancellationToken);
        else if (doc != null)
            await DocumentTranslator.TranslateDocumentAsync(doc, targetLang, sourceLang, translator, reporter, cancellationToken);
        progress?.Report(0.92);

        var extension = FormatRegistry.FindById(step.To)?.PrimaryExtension ?? step.To;
        var output = step.Output.Allocate(extension);
        if (output == null)
            return [];
        Write(book, doc, step, output, work, cancellationToken);
        progress?.Report(1);
        return [output];
    }

    // ------------------------------------------------------------- reading side

    private static (Book? Book, HDocument? Doc) Read(ConversionStep step, string work, CancellationToken cancellationToken)
    {
        var path = step.InputPath;
        var mediaDir = Path.Combine(work, "media");
        Directory.CreateDirectory(mediaDir);

        switch (step.From)
        {
            case "epub" or "kepub":
                return (EpubReader.ReadBook(path, work, cancellationToken), null);
            case "mobi" or "azw3" or "azw" or "prc":
                return (MobiReader.ReadBook(path, work, cancellationToken), null);
            case "fb2":
                return (Fb2Reader.ReadBook(path, work), null);
            case "htmlz":
                return (ZippedText.ReadHtmlzBook(path, work, cancellationToken), null);
            case "txtz":
                return (ZippedText.ReadTxtzBook(path, work), null);
            case "html":
            {
                var doc = HtmlReader.Read(path, mediaDir);
                return (new Book(doc, new BookMetadata { Title = doc.Title }), doc);
            }
            case "md":
            {
                var doc = MarkdownReader.Read(
                    DocumentReaders.DecodeText(File.ReadAllBytes(path)),
                    Path.GetDirectoryName(Path.GetFullPath(path)), null);
                return (new Book(doc, new BookMetadata { Title = doc.Title }), doc);
            }
            case "txt":
            {
                var doc = PlainText.ToDocument(DocumentReaders.DecodeText(File.ReadAllBytes(path)));
                return (new Book(doc, new BookMetadata()), doc);
            }
            case "docx":
            {
                var doc = DocxReader.Read(path, mediaDir);
                return (new Book(doc, new BookMetadata { Title = doc.Title }), doc);
            }
            case "hwpx":
            {
                var doc = HwpxReader.Read(path, mediaDir);
                return (new Book(doc, new BookMetadata { Title = doc.Title }), doc);
            }
            default:
                throw new NotSupportedException("Translation from format " + step.From + " is not supported.");
        }
    }

    // ------------------------------------------------------------- writing side

    private static void Write(Book? book, HDocument? doc, ConversionStep step, string output, string work,
        CancellationToken cancellationToken)
    {
        var document = doc ?? book?.Document ?? throw new InvalidOperationException("No document available to write.");
        var targetBook = book ?? new Book(document, new BookMetadata { Title = document.Title });

        switch (step.To)
        {
            case "epub":
                EpubWriter.Write(targetBook, output, step.InputPath, work);
                return;
            case "kepub":
            {
                var epub = Path.Combine(work, "temp.epub");
                EpubWriter.Write(targetBook, epub, step.InputPath, work);
                Kepub.FromEpub(epub, output, cancellationToken);
                return;
            }
            case "hwpx":
                HwpxWriter.Write(document, output);
                return;
            case "docx":
                DocxWriter.Write(document, output);
                return;
            case "txt":
                File.WriteAllText(output, PlainTextWriter.Write(document), new UTF8Encoding(true));
                return;
            case "html":
            {
                var images = EbookFiles.NewFolder(work, "html-images");
                string? ImageSrc(string path) => DataUri(path, images);
                var chapter = XhtmlWriter.Write(document, new XhtmlOptions { ImageSource = ImageSrc }).Single();
                File.WriteAllText(output, XhtmlWriter.Page(document.Title ?? "", chapter.Body, targetBook.DisplayLanguage()), new UTF8Encoding(false));
                return;
            }
            case "md":
                File.WriteAllText(output, MarkdownWriter.Write(document, _ => null), new UTF8Encoding(false));
                return;
            case "fb2":
                Fb2Writer.Write(targetBook, output, step.InputPath, work);
                return;
            case "htmlz":
                ZippedText.WriteHtmlz(targetBook, output, step.InputPath, work);
                return;
            case "txtz":
                ZippedText.WriteTxtz(targetBook, output, step.InputPath, work);
                return;
            default:
                throw new NotSupportedException("Writing to format " + step.To + " is not supported.");
        }
    }

    private static string? DataUri(string path, string convertFolder)
    {
        var placed = EbookFiles.CommonImage(path, convertFolder, named: true);
        if (placed is ({ } source, { } mime))
            return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(source));
        return null;
    }
}
