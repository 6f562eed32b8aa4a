/*
 * Runs ExifTool as a converter that writes a preset's metadata edits into a new file of the same
 * format. GetStatus locates the executable and caches it in a field that ConvertAsync reuses.
 * ConvertAsync locates it again if no path is cached. It insists on non-empty edits, allocates an
 * output, then maps refused or oversized metadata to a refused conversion.
 */
using System.Linq;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Metadata;

/// <summary>
/// Registers ExifTool's targets with no preset option — the preset carries
/// the metadata edits, and each writable format converts to itself.
/// </summary>
public sealed class ExifToolConverter : IConverter
{
    public string Id => "exiftool";
    public string DisplayName => "ExifTool";
    public int MaxParallelism => 2;

    /// <summary>
    /// Each writable format gets a single edge from itself to itself, flagged as a metadata edge.
    /// </summary>
    public IReadOnlyList<ConversionEdge> Edges { get; } =
        [.. ExifTool.WritableFormats.Select(f =>
            new ConversionEdge(f, f, 10) { Metadata = true })];

    private string? _executable;

    public EngineStatus GetStatus()
    {
        _executable = ExifTool.Locate();
        // A missing executable is reported before the Perl check runs, and a version is attached
        // only when UsesFileesCopy holds for exiftool.
        return _executable is null ? EngineStatus.Unavailable("engine.reason.not_installed")
            : ExifTool.NeedsPerl(_executable) ? EngineStatus.Unavailable("engine.reason.needs_perl")
            : EngineStatus.Available(_executable, EngineEnvironment.UsesFileesCopy("exiftool")
                ? EngineVersions.Component("exiftool") : null);
    }

    public async Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var exe = _executable ?? ExifTool.Locate()
            ?? throw new InvalidOperationException("ExifTool is not installed.");
        var edits = step.Preset.Metadata
            ?? throw new InvalidOperationException("No metadata changes to write.");
        if (edits.IsEmpty)
            throw new InvalidOperationException("No metadata changes to write.");

        var extension = Path.GetExtension(step.InputPath).TrimStart('.');
        // The output keeps the input's own extension, falling back to the
        // requested one when the input has none.
        var output = step.Output.Allocate(extension.Length > 0 ? extension : step.To);
        // A null allocation ends the step with no outputs rather than an error.
        if (output is null) return [];

        try
        {
            await ExifTool.WriteAsync(exe, step.InputPath, output, edits, cancellationToken, progress);
        }
        catch (IOException ex) when (ex is MetadataRefusedException or MetadataTooLargeException)
        {
            // Only these two IOException subtypes become refused conversions; any other IO failure
            // propagates unchanged.
            throw new ConversionRefusedException("error.metadata_refused", ex.Message);
        }

        progress?.Report(1);
        return [output];
    }
}
