using Pelritor.Core.Presets;
using Pelritor.Engines.Media;

namespace Pelritor.App.Services;

/// <summary>What the clip window reads from a video: its summary, single frames, its loudness and silences, and the clip played.</summary>
public interface IVideoFrameSource
{
    Task<VideoSummary?> ProbeAsync(string path, CancellationToken cancellationToken);
    Task<bool> WriteFrameAsync(string path, double seconds, string output, int maxHeight, CancellationToken cancellationToken);
    Task<float[]> ReadLoudnessAsync(string path, double start, double end, int count, string? workFolder, CancellationToken cancellationToken);
    Task<double> ReadSoundLengthAsync(string path, CancellationToken cancellationToken);
    Task<IReadOnlyList<ClipRange>> FindSilencesAsync(string path, double start, double end, CancellationToken cancellationToken);
    Task PlayAsync(string path, ClipEdit clip, int height, Action<byte[], int, int, double> onFrame, CancellationToken cancellationToken);
}
