using Pelritor.Core.Presets;

namespace Pelritor.Core.Conversion;

// Combining several images into one.
public interface IImageJoiner
{
    bool CanRead(string format);
    bool CanWrite(string format);

    // inputs: (original display name, current path) pairs. format targets the
    // output file.
    Task JoinAsync(IReadOnlyList<(string DisplayName, string Path)> inputs,
        string outputPath, string format, ImageOptions options, IProgress<double>? progress,
        CancellationToken cancellationToken);
}
