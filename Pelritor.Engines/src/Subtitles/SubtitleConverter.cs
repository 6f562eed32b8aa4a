/*
 * Converts a subtitle file in process between every format the reader parses and every format the
 * writer emits. The input bytes are parsed into a document, serialized in the target format, and
 * written to a path that the step's output allocates.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Subtitles;

/// <summary>The pure-.NET subtitle converter.</summary>
public sealed class SubtitleConverter : IConverter
{
    public string Id => "subtitle";
    public string DisplayName => "Subtitles (built-in)";
    public int MaxParallelism => 0;

    /// <summary>
    /// Every reader format is paired with every writer format, each edge carrying 10.
    /// </summary>
    public IReadOnlyList<ConversionEdge> Edges { get; } =
    [
        .. SubtitleReader.Formats
            .SelectMany(source => SubtitleWriter.Formats, (source, target) => new ConversionEdge(source, target, 10)),
    ];

    public EngineStatus GetStatus() => EngineStatus.Available(
        "SRT, ASS, WebVTT, SAMI, LRC, KRC, TTML, MicroDVD, SCC", EngineVersions.BuiltIn);

    public Task<IReadOnlyList<string>> ConvertAsync(
        ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<string>>(() =>
        {
            var document = SubtitleReader.Read(step.From, File.ReadAllBytes(step.InputPath));
            // Apart from the Task.Run token, cancellation is checked only here, between parsing
            // and writing.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(0.5);

            var bytes = SubtitleWriter.Write(document, step.To);
            var output = step.Output.Allocate(
                FormatRegistry.Get(step.To).PrimaryExtension);
            // A null allocation ends the step with no outputs, even though the conversion has
            // already run.
            if (output is null) return [];

            File.WriteAllBytes(output, bytes);
            progress?.Report(1.0);
            return [output];
        }, cancellationToken);
}
