using ImageMagick;

namespace Pelritor.Engines.Media;

/// <summary>
/// A clip's FFmpeg inputs and filter chain, whether it has audio and video, and its length.
/// </summary>
internal sealed record ClipGraph(IReadOnlyList<string> Inputs, string Filter, bool HasAudio, double Length, bool HasVideo = true);
