using Pelritor.Core.Presets;

namespace Pelritor.Core.Conversion;

/// <summary>Optional product feature applied after a converter has produced its staged output.</summary>
public interface IOutputPostProcessor
{
    Task ProcessAsync(string stagedPath, string targetFormat, WatermarkOptions options, CancellationToken cancellationToken);
}
