using System;
using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>A sound laid under a clip: it starts <see cref="Offset"/> seconds into the clip
/// and plays the sound from <see cref="From"/> up to <see cref="Length"/>.</summary>
public sealed class ClipMusic
{
    public const double DefaultVolume = 0.6;
    /// <summary>The fade over each end of the part the clip uses of it.</summary>
    public const double FadeSeconds = 1;

    public string Path { get; set; } = "";
    public double Offset { get; set; }
    public double From { get; set; }
    public double Length { get; set; }
    public double Volume { get; set; } = DefaultVolume;
    public bool Fade { get; set; } = true;

    /// <summary>The gain the renderer actually plays it at.</summary>
    [JsonIgnore]
    public double PlayVolume => double.IsFinite(Volume) && Volume >= 0 ? Math.Min(Volume, ClipPart.MaxVolume) : DefaultVolume;

    /// <summary>What it takes out of the clip's <paramref name="clipLength"/>.</summary>
    public double PlayLength(double clipLength) => Math.Max(0, Math.Min(Length - From, clipLength - Offset));

    public ClipMusic Clone() => (ClipMusic)MemberwiseClone();
}
