/*
 * Joins several media input files into one output file of the given format, guided by a preset.
 */
using Pelritor.Core.Presets;

namespace Pelritor.Core.Conversion;

// Video/media joins.
public interface IMediaJoiner
{
    Task JoinAsync(IReadOnlyList<string> inputPaths, string outputPath, string format,
        Preset preset, string workDirectory, IProgress<double>? progress,
        CancellationToken cancellationToken);
}
