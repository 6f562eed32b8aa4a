using System.Text;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Hwp.Hwpx;
using Pelritor.Engines.Hwp.Hwpx.Docx;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Hwp;

/// <summary>
/// HWP and HWPX routes. Documents the model reads (DOCX, HTML, MHTML, Markdown, text) become HWPX, and HWPX becomes
/// DOCX, HTML, Markdown or text, through the document model; so does a PDF's text to the formats OCR offers. HWP/HWPX pages become PDF through the <c>rhwp</c>
/// renderer (HWPX prepared by <see cref="RhwpInput"/>); HWP, and HWPX where <c>unhwp</c> is installed, become Markdown
/// or text through <c>unhwp</c>, an HWPX's line breaks kept by <see cref="UnhwpLineBreaks"/>.
/// </summary>
public sealed class HwpxConverter : IConverter
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
    private static readonly string[] Readable = ["docx", "html", "mhtml", "md", "txt"];
    private static readonly string[] Writable = ["docx", "html", "md", "txt"];

    public string Id => "hwpx";
    public string DisplayName => "HWP / HWPX";
    public int MaxParallelism => 2;

    public IReadOnlyList<ConversionEdge> Edges { get; } =
    [
        .. Readable.Select(from => new ConversionEdge(from, "hwpx", 20)),
        .. Writable.Select(to => new ConversionEdge("hwpx", to, 20)),
        // A picture's PDF holds text only when OCR read it, and that route starts at the PDF.
        .. PdfOptions.OcrTargets.Except(["pdf"]).Select(to => new ConversionEdge("pdf", to, 20) { NotForImageSources = true }),
        new ConversionEdge("hwp", "pdf", 15),
        new ConversionEdge("hwpx", "pdf", 15),
        new ConversionEdge("hwp", "md", 15),
        new ConversionEdge("hwp", "txt", 15),
    ];

    /// <summary>The model routes are built in; the renderer and the text extractor are looked up when a route needs them.</summary>
    public EngineStatus GetStatus() => EngineStatus.Available("HWPX", EngineVersions.BuiltIn);

    internal static string? Rhwp() => EngineEnvironment.OwnProgram("rhwp", "rhwp.exe")
        ?? EngineEnvironment.BundledProgram("rhwp", "rhwp.exe") ?? EngineEnvironment.SystemProgram("rhwp", "rhwp.exe");

    internal static string? Unhwp() => EngineEnvironment.OwnProgram("unhwp", "unhwp.exe")
        ?? EngineEnvironment.BundledProgram("unhwp", "unhwp.exe") ?? EngineEnvironment.SystemProgram("unhwp", "unhwp.exe");

    public async Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var output = step.Output.Allocate(step.To);
        if (output is null) return [];
        Directory.CreateDirectory(step.WorkDirectory);
        if (step.To == "pdf")
            await RenderAsync(step, output, cancellationToken);
        else if (step.From == "hwp" || step.From == "hwpx" && step.To is "md" or "txt" && Unhwp() is not null)
            await ExtractAsync(step.InputPath, step.To, output, step.WorkDirectory, cancellationToken);
        else
        {
            var document = await DocumentReaders.ReadAsync(step.InputPath, step.From, step.WorkDirectory, cancellationToken);
            progress?.Report(0.6);
            Write(document, step.To, output, step.WorkDirectory);
        }
        progress?.Report(1);
        return [output];
    }

    /// <summary>Writes a document in one of the formats the model writes.</summary>
    internal static void Write(HDocument document, string format, string output, string work)
    {
        switch (format)
        {
            case "hwpx":
                HwpxWriter.Write(document, output);
                break;
            case "docx":
                DocxWriter.Write(document, output);
                break;
            case "txt":
                File.WriteAllText(output, PlainTextWriter.Write(document), new UTF8Encoding(true));
                break;
            case "md":
                File.WriteAllText(output, MarkdownWriter.Write(document, _ => null), new UTF8Encoding(false));
                break;
            case "html":
                string? Source(string path) => Ebooks.EbookFiles.CommonImage(path, work) is ({ } file, { } mime)
                    ? "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(file)) : null;
                var chapter = XhtmlWriter.Write(document, new XhtmlOptions { ImageSource = Source }).Single();
                File.WriteAllText(output, XhtmlWriter.Page(document.Title ?? "", chapter.Body, "ko"), new UTF8Encoding(false));
                break;
            default:
                throw new NotSupportedException("Writing format " + format + " is not supported.");
        }
    }

    /// <summary>Pages through rhwp: an HWPX is first prepared for it (fonts, shapes), an HWP goes as it is.</summary>
    private static async Task RenderAsync(ConversionStep step, string output, CancellationToken cancellationToken)
    {
        var rhwp = Rhwp() ?? throw new ConversionRefusedException("error.hwp_needs_engine", "rhwp");
        var input = step.From == "hwpx" ? RhwpInput.Prepare(step.InputPath, step.WorkDirectory) ?? step.InputPath : step.InputPath;
        List<string> arguments = ["export-pdf", input, "-o", output, .. RhwpInput.PdfOptions()];
        var result = await ProcessRunner.RunAsync(rhwp, arguments, Timeout, cancellationToken, step.WorkDirectory);
        if (result.TimedOut || result.ExitCode != 0 || !File.Exists(output))
            throw new InvalidOperationException("rhwp could not render the document: " + result.StandardError.Trim());
    }

    /// <summary>Text or Markdown through unhwp; an HWPX's line breaks are marked first so they survive.</summary>
    internal static async Task ExtractAsync(string input, string format, string output, string work, CancellationToken cancellationToken)
    {
        var unhwp = Unhwp() ?? throw new ConversionRefusedException("error.hwp_needs_engine", "unhwp");
        var marked = input.EndsWith(".hwpx", StringComparison.OrdinalIgnoreCase) ? UnhwpLineBreaks.Mark(input, work) : null;
        var extracted = Path.Combine(work, "unhwp-" + Guid.NewGuid().ToString("N")[..8] + (format == "md" ? ".md" : ".txt"));
        var result = await ProcessRunner.RunAsync(unhwp,
            [marked?.HwpxPath ?? input, "--format", format == "md" ? "markdown" : "text", "--output", extracted], Timeout, cancellationToken, work);
        if (result.TimedOut || result.ExitCode != 0 || !File.Exists(extracted))
            throw new InvalidOperationException("unhwp could not read the document: " + result.StandardError.Trim());
        var text = await File.ReadAllTextAsync(extracted, cancellationToken);
        if (marked is { Mark: var mark })
            text = format == "md" ? UnhwpLineBreaks.Markdown(text, mark, html: false) : UnhwpLineBreaks.Text(text, mark);
        await File.WriteAllTextAsync(output, text, new UTF8Encoding(format == "txt"), cancellationToken);
    }
}
