using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>One rendered part of a clip: a run of the source or a blank space, with its
/// own <see cref="Volume"/>, <see cref="Speed"/> and <see cref="Muted"/>.</summary>
public sealed class ClipPart
{
    public const double MinSpeed = 0.25;
    public const double MaxSpeed = 4;
    public const double MaxVolume = 2;

    /// <summary>The preset speeds.</summary>
    public static IReadOnlyList<double> Speeds { get; } = [MinSpeed, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, MaxSpeed];

    public double Start { get; set; }
    public double End { get; set; }
    public bool Blank { get; set; }
    /// <summary>The gain of the run against the clip's own sound, 1 being itself.</summary>
    public double Volume { get; set; } = 1;
    /// <summary>How fast the run plays, 1 being itself.</summary>
    public double Speed { get; set; } = 1;
    /// <summary>Whether the run's sound is silenced; <see cref="Volume"/> is kept for when it is not.</summary>
    public bool Muted { get; set; }

    /// <summary>The speed the renderer actually plays it at.</summary>
    [JsonIgnore]
    public double PlaySpeed => double.IsFinite(Speed) && Speed > 0 ? Math.Clamp(Speed, MinSpeed, MaxSpeed) : 1;

    /// <summary>The gain the renderer actually plays it at.</summary>
    [JsonIgnore]
    public double PlayVolume => Muted ? 0 : double.IsFinite(Volume) && Volume >= 0 ? Math.Min(Volume, MaxVolume) : 1;

    /// <summary>What it takes on the rendered timeline, the speed taken into account.</summary>
    [JsonIgnore]
    public double Length => Math.Max(0, End - Start) / PlaySpeed;

    /// <summary>Whether the run plays as the clip was: real, its volume and speed untouched.</summary>
    [JsonIgnore]
    public bool IsPlain => !Blank && !Muted && PlayVolume == 1 && PlaySpeed == 1;

    public ClipPart Clone() => (ClipPart)MemberwiseClone();
}
