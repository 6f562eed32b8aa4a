using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Office;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Pelritor.Engines.Text;

/// <summary>
/// Renders an HTML document to PDF with WeasyPrint.
/// </summary>
public sealed partial class WeasyPrintConverter : IConverter
{
    internal const int PdfCost = 1;

    // With --verbose, WeasyPrint announces the step it is on. The pipeline has seven steps.
    [GeneratedRegex(@"Step (\d) - ")]
    private static partial Regex StepLine();

    internal static readonly TimeSpan StallTimeout = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(30);

    public IReadOnlyList<ConversionEdge> Edges { get; } =
    [
        new("html", "pdf", PdfCost) { Sources = Sources }
    ];

    internal static readonly string[] Sources = ["html", "md", "eml", "msg", "mhtml"];

    public string Id => "weasyprint";
    public string DisplayName => "WeasyPrint";
    public int MaxParallelism => 2;

    public EngineStatus GetStatus()
    {
        _executable = Locate();
        return _executable is not null
            ? EngineStatus.Available(_executable,
                EngineEnvironment.UsesFileesCopy("weasyprint") ? EngineVersions.Component("weasyprint") : null)
            : EngineStatus.Unavailable(
                OperatingSystem.IsWindows() ? "engine.reason.not_installed" : "engine.reason.unsupported_platform");
    }

    private string? _executable;

    public async Task<IReadOnlyList<string>> ConvertAsync(
        ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var executable = _executable ?? Locate()
            ?? throw new InvalidOperationException("WeasyPrint is not installed.");

        var work = Directory.CreateDirectory(Path.Combine(
            step.WorkDirectory, "weasyprint-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        var page = PreparePage(step.InputPath, work, step.OriginalSourcePath);
        var temp = Path.Combine(work, "output.pdf");

        // PYTHONIOENCODING=utf-8 keeps the --verbose output from failing on a non-UTF-8
        // console; PYTHONUNBUFFERED=1 flushes each line as it is produced so progress can
        // be read off the pipe.
        var environment = new Dictionary<string, string>
        {
            ["PYTHONIOENCODING"] = "utf-8",
            ["PYTHONUNBUFFERED"] = "1"
        };

        progress?.Report(0.02);
        var result = await ProcessRunner.RunAsync(executable,
            Arguments(page, temp, await RestrictsProtocols(executable, cancellationToken)), MaxDuration, cancellationToken,
            work, environment, line => ReportProgress(line, progress), StallTimeout);

        // A zero exit can leave no file behind.
        if (result.ExitCode != 0 || !File.Exists(temp))
        {
            throw new InvalidOperationException(
                $"WeasyPrint failed (exit {result.ExitCode}). " +
                LastLines(result.StandardError.Trim().Length > 0 ? result.StandardError : result.StandardOutput));
        }

        var output = step.Output.Allocate("pdf");
        if (output is null) return [];
        File.Move(temp, output, true);
        progress?.Report(1);
        return [output];
    }

    /// <summary>
    /// Writes the page WeasyPrint renders: a copy of the input with its linked pictures
    /// stripped, leaving the input itself untouched.
    /// </summary>
    internal static string PreparePage(string input, string work, string? originalSource)
    {
        var page = Path.Combine(work, "page.html");
        var content = File.ReadAllBytes(input);

        var pictures = LinkedContent.PagePictures(input, originalSource, svg: true);
        File.WriteAllBytes(page, LinkedContent.StripHtml(content, pictures) ?? content);

        return page;
    }

    /// <summary>
    /// Whether this WeasyPrint can be told to fetch nothing but <c>data:</c> URIs; older releases, such
    /// as the ones Linux distributions ship, lack the option and rely on the page holding no outside
    /// address, which <see cref="PreparePage"/> sees to.
    /// </summary>
    private static async Task<bool> RestrictsProtocols(string executable, CancellationToken cancellationToken)
    {
        if (ProtocolOption.TryGetValue(executable, out var known)) return known;
        var help = await ProcessRunner.RunAsync(executable, ["--help"], TimeSpan.FromMinutes(1), cancellationToken);
        return ProtocolOption[executable] = help.StandardOutput.Contains("--allowed-protocols", StringComparison.Ordinal);
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> ProtocolOption = new();

    internal static string[] Arguments(string page, string pdf, bool restrictProtocols = true) =>
    [
        .. restrictProtocols ? new[] { "--allowed-protocols", "data" } : [],
        // Presentational HTML attributes (align, valign, width, height, color) are
        // honoured as styles.
        "--presentational-hints",
        // Lines begin "Step n - ...". This is how a conversion's progress becomes
        // visible before it finishes.
        "--verbose",
        page, pdf
    ];

    private static void ReportProgress(string line, IProgress<double>? progress)
    {
        if (progress is null) return;
        var match = StepLine().Match(line);
        if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None,
            CultureInfo.InvariantCulture, out var step))
        {
            progress.Report(Math.Clamp(step, 1, 7) / 7.0 * 0.95);
        }
    }

    private static string LastLines(string output) =>
        string.Join(" ", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(3));

    /// <summary>The engine's own program, or else the bundled one, or else the system's.</summary>
    internal static string? Locate() =>
        EngineEnvironment.OwnProgram("weasyprint", "weasyprint.exe")
            ?? EngineEnvironment.BundledProgram("weasyprint", "weasyprint.exe")
            ?? EngineEnvironment.SystemProgram("weasyprint", "weasyprint.exe");
}
