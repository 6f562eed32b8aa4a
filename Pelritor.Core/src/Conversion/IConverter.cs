using Pelritor.Core.Presets;

namespace Pelritor.Core.Conversion;

/// <summary>
/// A conversion backend (or backend variant) and the edges it declares.
/// </summary>
public interface IConverter
{
    /// <summary>Stable machine id, e.g. "magick", "ffmpeg", "libreoffice".</summary>
    string Id { get; }
    string DisplayName { get; }

    /// <summary>Formats this backend can convert between.</summary>
    IReadOnlyList<ConversionEdge> Edges { get; }

    /// <summary>How many invocations of this backend may run concurrently.</summary>
    int MaxParallelism { get; }

    EngineStatus GetStatus();

    /// <summary>
    /// Runs one conversion step. <paramref name="progress"/> receives the
    /// step's progress.
    /// </summary>
    Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double> progress,
        CancellationToken cancellationToken);
}
