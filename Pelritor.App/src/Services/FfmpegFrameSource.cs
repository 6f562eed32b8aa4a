/*
 * Implements IVideoFrameSource by passing each call unchanged to the static media engine helpers.
 * Probing and frame extraction go to VideoFrames, while loudness, sound length, silence finding
 * and playback go to ClipPreview. The class holds no fields of its own.
 */
using Pelritor.Core.Presets;

namespace Pelritor.App.Services;

public sealed class FfmpegFrameSource : IVideoFrameSource
{
    public Task<Engines.Media.VideoSummary?> ProbeAsync(string path, CancellationToken cancellationToken)
        => Engines.Media.VideoFrames.ProbeAsync(path, cancellationToken);
    public Task<bool> WriteFrameAsync(string path, double seconds, string output, int maxHeight, CancellationToken cancellationToken)
        => Engines.Media.VideoFrames.WriteFrameAsync(path, seconds, output, maxHeight, cancellationToken);

    public Task<float[]> ReadLoudnessAsync(string path, double start, double end, int count, string? workFolder, CancellationToken cancellationToken)
        => Engines.Media.ClipPreview.ReadLoudnessAsync(path, start, end, count, workFolder, cancellationToken);
    public Task<double> ReadSoundLengthAsync(string path, CancellationToken cancellationToken)
        => Engines.Media.ClipPreview.ReadSoundLengthAsync(path, cancellationToken);
    public Task<IReadOnlyList<ClipRange>> FindSilencesAsync(string path, double start, double end, CancellationToken cancellationToken)
        => Engines.Media.ClipPreview.FindSilencesAsync(path, start, end, cancellationToken);
    /// <summary>
    /// onFrame is handed straight through, and this class adds no thread marshalling. It runs on
    /// whatever thread the engine invokes it from.
    /// </summary>
    public Task PlayAsync(string path, ClipEdit clip, int height, Action<byte[], int, int, double> onFrame, CancellationToken cancellationToken)
        => Engines.Media.ClipPreview.PlayAsync(path, clip, height, onFrame, cancellationToken);
}
