using Pelritor.Core.Conversion;
using Pelritor.Engines.Hwp;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Ofd;

/// <summary>OFD documents rebuilt as editable documents (DOCX, HWPX, HTML, Markdown, text) through <see cref="OfdReader"/>.</summary>
public sealed class OfdConverter : IConverter
{
    private static readonly string[] Targets = ["docx", "hwpx", "html", "md", "txt"];

    public string Id => "ofd";
    public string DisplayName => "OFD";
    public int MaxParallelism => 2;
    public IReadOnlyList<ConversionEdge> Edges { get; } = [.. Targets.Select(to => new ConversionEdge("ofd", to, 20))];

    public EngineStatus GetStatus() => EngineStatus.Available("OFD", EngineVersions.BuiltIn);

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<string>>(() =>
        {
            var output = step.Output.Allocate(step.To);
            if (output is null) return [];
            var media = Path.Combine(step.WorkDirectory, "ofd-media-" + Guid.NewGuid().ToString("N")[..8]);
            var document = new OfdReader(step.InputPath, media).Read();
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(0.7);
            HwpxConverter.Write(document, step.To, output, step.WorkDirectory);
            progress?.Report(1);
            return [output];
        }, cancellationToken);
}
