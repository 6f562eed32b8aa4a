/*
 * Merges several input files into one output file; CanCombineInto gates which target formats
 * CombineAsync is asked to write.
 */
using Pelritor.Core.Presets;

namespace Pelritor.Core.Conversion;

// Many inputs in, one output.
public interface IFileCombiner
{
    bool CanCombineInto(string format);
    Task CombineAsync(IReadOnlyList<string> inputPaths, string outputPath, string format,
        Preset preset, string workDirectory, IProgress<double>? progress, CancellationToken cancellationToken);
}
