/*
 * Advertises a direct edge between every pair of sfnt formats and from FON to each of them, then
 * runs each step on a worker thread. An sfnt step loads the whole input into memory, saves it in
 * the target format and writes one file. A FON step reads every strike, builds and saves an
 * outline font for each, and only then allocates and writes the output files. Progress rises from
 * 0 to 1 in fixed blocks, and the cancellation token is checked between stages.
 */
using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Fonts;

/// <summary>
/// The built-in font engine. TTF, OTF, WOFF, WOFF2 and EOT all run through the same in-memory sfnt
/// model, so every directed pair is a single-step direct edge. FON is read as bitmap strikes, each
/// strike is turned into an outline font and saved through the normal font writers.
/// </summary>
public sealed class FontConverter : IConverter
{
    public string Id => "font";
    public string DisplayName => "Fonts (built-in)";

    /// <summary>
    /// Unbounded: an edge is one step, so no per-call budget is applied.
    /// </summary>
    public int MaxParallelism => 0;

    public IReadOnlyList<ConversionEdge> Edges { get; }

    public EngineStatus GetStatus() => EngineStatus.Available(
        "TTF, OTF, WOFF, WOFF2, EOT; FON (Windows bitmap fonts) read",
        EngineVersions.BuiltIn);

    public FontConverter()
    {
        // Every (source, destination) pair except identity
        var targets = FontFile.Formats;
        List<ConversionEdge> edges =
        [
            .. from source in targets from target in targets where source != target select new ConversionEdge(source, target, 10)
        ];
        // FON to every font format.
        edges.AddRange(targets.Select(target => new ConversionEdge(FonReader.Format, target, 10)));
        Edges = new ReadOnlyListView<ConversionEdge>(edges);
    }

    /// <summary>
    /// Maps a sub-operation's 0 to 1 progress onto a block of the parent's range.
    /// </summary>
    private sealed class SubProgress(IProgress<double> parent, double start, double length) : IProgress<double>
    {
        /// <summary>
        /// With start 0.2 and length 0.6, a sub-report of 0.5 reaches the parent as 0.5; values are
        /// not clamped.
        /// </summary>
        public void Report(double value) => parent.Report(start + length * value);
    }

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double> progress, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<string>>(() =>
        {
            // FON takes its own path because one input can yield several output files.
            if (step.From == FonReader.Format) return ConvertFon(step, progress, cancellationToken);
            var inputData = File.ReadAllBytes(step.InputPath);
            SfntFont font = FontFile.Load(inputData, cancellationToken);
            progress?.Report(0.2);
            // Saving is where the compression work is for the compressed targets, so it gets the rest of the range
            var outputData = FontFile.Save(font, step.To, cancellationToken, progress is null ? null : new SubProgress(progress, 0.2, 0.6));
            progress?.Report(0.9);
            var target = step.Output.Allocate(step.To);
            // When no output path is allocated, the converted bytes are dropped and an empty list
            // is returned.
            if (target is null) return Array.Empty<string>();
            File.WriteAllBytes(target, outputData);
            progress?.Report(1);
            return new SingleItemList<string>(target);
        }, cancellationToken);

    /// <summary>
    /// Reads every strike of a FON file and writes one output font per strike. With more than one
    /// strike, each file name gets a suffix of the pixel height and style, plus a running number when
    /// several strikes share the same height, weight and italic flag.
    /// </summary>
    private static IReadOnlyList<string> ConvertFon(ConversionStep step, IProgress<double> progress, CancellationToken cancellationToken)
    {
        var resources = FonReader.Read(File.ReadAllBytes(step.InputPath), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(0.1);
        // Running count of strikes sharing the same pixel height, weight and italic flag.
        var advance = new int[resources.Count];
        var collectionCount = new Dictionary<(int size, int weight, bool italic), int>();
        for (var i = 0; i < resources.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var r = resources[i];
            var key = (r.PixelHeight, r.Weight, r.Italic);
            // Two 12px regular strikes get 1 and 2, and a 16px strike gets 1. All counts are set
            // before any outline is built.
            advance[i] = collectionCount[key] = collectionCount.GetValueOrDefault(key) + 1;
        }
        var strikes = new byte[resources.Count][];
        for (var i = 0; i < resources.Count; i++)
        {
            var font = FonOutlineBuilder.Build(resources[i], cancellationToken, resources.Count, advance[i]);
            strikes[i] = FontFile.Save(font, step.To, cancellationToken);
            // With four strikes, strike 0 reports 0.85 and strike 2 reports 0.875.
            progress?.Report(i == 0 ? 0.85 : 0.85 + 0.05 * i / resources.Count);
            cancellationToken.ThrowIfCancellationRequested();
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Files are written only after every strike has been saved, so cancelling during the build
        // leaves no outputs behind.
        List<string> created = [];
        for (var i = 0; i < resources.Count; i++)
        {
            var r = resources[i];
            var italic = r.Italic;
            // For example, weight 700 italic gives "-BoldItalic", and weight 600 italic gives
            // "-Weight600Italic".
            var style = r.Weight switch
            {
                400 when !italic => "",
                400 => "-Italic",
                700 when !italic => "-Bold",
                700 => "-BoldItalic",
                _ => italic ? $"-Weight{r.Weight}Italic" : $"-Weight{r.Weight}"
            };
            // A 12px italic strike at weight 400 that is second of its kind gets "-12px-Italic-2".
            // The first of its kind gets no number, and a single-strike file gets no suffix.
            var suffix = resources.Count == 1 ? null : $"-{r.PixelHeight}px{style}{(advance[i] > 1 ? $"-{advance[i]}" : "")}";
            var file = step.Output.Allocate(step.To, suffix);
            // A strike with no allocated path is skipped, so the result lists only the files
            // actually written.
            if (file is null) continue;
            File.WriteAllBytes(file, strikes[i]);
            created.Add(file);
        }
        progress?.Report(1);
        return created;
    }
}
