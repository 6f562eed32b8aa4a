/*
 * Converts office documents by running LibreOffice once per step on a prepared copy of the input,
 * inside a fresh work folder that also holds a private profile and an empty output folder.
 * GetStatus stores the located program in _executable, and ConvertAsync reuses it, calling Locate
 * itself when GetStatus has not found one. If the exit code shows a missing DLL and runtime files
 * could be copied beside the program, the same command runs a second time. The single file
 * LibreOffice writes is then cleaned for PDF targets and moved to the path the step allocates.
 */
using System.Text.Json;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Pdf;

namespace Pelritor.Engines.Office;

/// <summary>
/// Office documents, spreadsheets and presentations through LibreOffice, headless, in a profile of
/// its own: macros off, links not updated, and the input a copy with its outside references removed.
/// </summary>
public sealed class LibreOfficeConverter : IConverter
{
    /// <summary>
    /// Every run gets both limits, including the retry after runtime files are copied, so one
    /// conversion can take up to twice MaxDuration in total.
    /// </summary>
    internal static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(20);
    internal static readonly TimeSpan StallTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// These lists supply the sources for Edges, choose the PDF export filter in Arguments, and
    /// decide whether blank pages are removed (Sheets only).
    /// </summary>
    internal static readonly string[] Documents = ["docx", "docm", "dotx", "dotm", "doc", "odt", "ott", "rtf", "wps", "abw", "fodt", "html", "txt"];
    internal static readonly string[] Sheets = ["xlsx", "xlsm", "xltx", "xls", "ods", "ots", "csv", "tsv", "et", "fods"];
    internal static readonly string[] Slides = ["pptx", "pptm", "potx", "potm", "ppsx", "ppt", "odp", "otp", "dps", "fodp"];

    /// <summary>The filter LibreOffice writes each target with.</summary>
    private static readonly Dictionary<string, string> Filters = new()
    {
        ["pdf"] = "pdf",
        ["docx"] = "docx:MS Word 2007 XML",
        ["odt"] = "odt",
        ["rtf"] = "rtf",
        ["txt"] = "txt:Text (encoded):UTF8",
        ["xlsx"] = "xlsx:Calc MS Excel 2007 XML",
        ["ods"] = "ods",
        ["csv"] = "csv:Text - txt - csv (StarCalc):44,34,76",
        ["pptx"] = "pptx:Impress MS PowerPoint 2007 XML",
        ["odp"] = "odp",
    };

    public string Id => "libreoffice";
    public string DisplayName => "LibreOffice";

    /// <summary>One profile is used by one LibreOffice at a time.</summary>
    public int MaxParallelism => 1;

    /// <summary>
    /// Each source gets an edge to every target of its own family except itself, all with 20 as the
    /// third argument; "docx" gives pdf, odt, rtf and txt, so 4 edges.
    /// </summary>
    public IReadOnlyList<ConversionEdge> Edges { get; } =
    [
        .. Documents.SelectMany(from => new[] { "pdf", "docx", "odt", "rtf", "txt" }.Where(to => to != from)
            .Select(to => new ConversionEdge(from, to, 20))),
        .. Sheets.SelectMany(from => new[] { "pdf", "xlsx", "ods", "csv" }.Where(to => to != from)
            .Select(to => new ConversionEdge(from, to, 20))),
        .. Slides.SelectMany(from => new[] { "pdf", "pptx", "odp" }.Where(to => to != from)
            .Select(to => new ConversionEdge(from, to, 20))),
    ];

    /// <summary>
    /// Null until GetStatus has found LibreOffice; it stays null if GetStatus found nothing.
    /// </summary>
    private string? _executable;

    public EngineStatus GetStatus()
    {
        // Locate runs again on every status check, so an installation made after start-up is
        // picked up.
        _executable = Locate();
        return _executable is null
            ? EngineStatus.Unavailable("engine.reason.not_installed")
            : EngineStatus.Available(_executable, EngineEnvironment.UsesFileesCopy("libreoffice")
                ? EngineVersions.Component("libreoffice") : null);
    }

    /// <summary>The engine's own copy, else the bundled one, else the system's.</summary>
    internal static string? Locate() =>
        EngineEnvironment.OwnProgram("libreoffice", "soffice.exe")
            ?? EngineEnvironment.BundledProgram("libreoffice", "soffice.exe")
            ?? EngineEnvironment.SystemProgram("soffice", "soffice.exe");

    public async Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var executable = _executable ?? Locate() ?? throw new InvalidOperationException("LibreOffice is not installed.");
        // The folder name is "lo-" plus the first 8 hex digits of a new GUID, so steps sharing one
        // WorkDirectory do not meet in the same profile or output folder.
        var work = Directory.CreateDirectory(Path.Combine(step.WorkDirectory, "lo-" + Guid.NewGuid().ToString("N")[..8])).FullName;

        // The document goes in as a copy whose outside links are gone and whose note numbers are fixed text.
        var input = LinkedContent.Strip(step.InputPath, step.From, work, step.OriginalSourcePath) ?? step.InputPath;
        // Runs after Strip, so it works on the stripped copy; if Prepare returns null, the
        // stripped copy stays the input.
        if (DocxNoteMarks.Reads(step.From) && DocxNoteMarks.Prepare(input, work) is { } numbered)
            input = numbered;
        // Fonts are only checked when a callback is set, and it is called only with a non-empty
        // list.
        if (step.MissingFonts is not null && DocumentFonts.Missing(input) is { Count: > 0 } missing)
            step.MissingFonts(missing);
        if (OfficeMacros.IsOfficeFile(input))
            step.Notice?.Invoke("notice.macros_not_run");

        var profile = Path.Combine(work, "profile");
        // The profile must exist before the process starts, because the -env:UserInstallation
        // argument points at it.
        LibreOfficeProfile.Apply(profile);
        // The output folder is new and empty, so the first file found in it afterwards is the
        // converted document.
        var outFolder = Directory.CreateDirectory(Path.Combine(work, "out")).FullName;
        progress?.Report(0.05);

        var result = await Run(executable, Arguments(input, step, profile, outFolder), work, cancellationToken);
        // The program's grandparent folder receives the copied runtime, and the run is repeated
        // only when at least one file was copied.
        if (AppLocalRuntime.IsMissingDll(result.ExitCode)
            && AppLocalRuntime.CopyLibreOfficeRuntime(Path.GetDirectoryName(Path.GetDirectoryName(executable)!)!) > 0)
        {
            result = await Run(executable, Arguments(input, step, profile, outFolder), work, cancellationToken);
        }
        AppLocalRuntime.ThrowIfMissing(executable, result.ExitCode);

        var written = Directory.EnumerateFiles(outFolder).FirstOrDefault();
        // Fails when the exit code is non-zero or nothing was written; the message carries trimmed
        // standard error, or standard output when error is blank.
        if (result.ExitCode != 0 || written is null)
        {
            throw new InvalidOperationException($"LibreOffice failed (exit {result.ExitCode}). "
                + (result.StandardError.Trim().Length > 0 ? result.StandardError.Trim() : result.StandardOutput.Trim()));
        }
        progress?.Report(0.9);

        // Calc prints a page for every stretch of formatted but empty cells; those pages go.
        if (step.To == "pdf" && Sheets.Contains(step.From))
            PdfBlankPages.Remove(written);
        // Finishing comes after blank-page removal, so it works on the trimmed PDF.
        if (step.To == "pdf" && step.Preset.Pdf.FinishesPdf)
            PdfFinishing.Finish(written, step.Preset.Pdf, cancellationToken);
        var output = step.Output.Allocate(step.To);
        // With no allocated path the step yields nothing, and the converted file stays in the work
        // folder.
        if (output is null) return [];
        File.Move(written, output, overwrite: true);
        progress?.Report(1);
        return [output];
    }

    private static Task<ProcessResult> Run(string executable, string[] arguments, string work, CancellationToken cancellationToken)
        => ProcessRunner.RunAsync(executable, arguments, MaxDuration, cancellationToken, work,
            new Dictionary<string, string>(), null, StallTimeout);

    /// <summary>The command line: headless, in its own profile, one document converted into the output folder.</summary>
    internal static string[] Arguments(string input, ConversionStep step, string profile, string outFolder)
    {
        // A target missing from Filters is passed as its own filter name.
        var filter = Filters.GetValueOrDefault(step.To, step.To);
        // A page range applies only to PDF output. An invalid range is dropped and the whole
        // document is exported. With range.Text "1-3" and an xlsx source, the filter is
        // pdf:calc_pdf_Export:{"PageRange":{"type":"string","value":"1-3"}}. Sources outside
        // Sheets and Slides use the writer filter.
        if (step.To == "pdf" && step.Preset.Pdf.PageRange.Trim().Length > 0)
        {
            var range = PageRange.Check(step.Preset.Pdf.PageRange, null);
            if (range.IsValid)
                filter = "pdf:" + (Sheets.Contains(step.From) ? "calc_pdf_Export" : Slides.Contains(step.From) ? "impress_pdf_Export" : "writer_pdf_Export")
                    + ":" + JsonSerializer.Serialize(new Dictionary<string, object>
                    {
                        ["PageRange"] = new Dictionary<string, string> { ["type"] = "string", ["value"] = range.Text },
                    });
        }
        // The profile goes in as a file URI, and profile and input are given as full paths so they
        // do not depend on the process's current folder.
        return
        [
            "-env:UserInstallation=" + new Uri(Path.GetFullPath(profile)).AbsoluteUri,
            "--headless", "--invisible", "--nologo", "--norestore", "--nodefault", "--nolockcheck",
            "--convert-to", filter,
            "--outdir", outFolder,
            Path.GetFullPath(input),
        ];
    }
}
