/*
 * Immutable timeline segment with times, state, volume, speed and mute, deriving a kept flag and a
 * playback length.
 */
using System;

namespace Pelritor.Core.Presets;

/// <summary>
/// One segment of a clip timeline.
/// </summary>
public sealed record ClipPiece(
    double Start,
    double End,
    ClipPieceState State = ClipPieceState.Kept,
    double Volume = 1.0,
    double Speed = 1.0,
    bool Muted = false)
{
    public double Start { get; init; } = Start;
    public double End { get; init; } = End;
    public ClipPieceState State { get; init; } = State;
    public double Volume { get; init; } = Volume;
    public double Speed { get; init; } = Speed;
    public bool Muted { get; init; } = Muted;

    public bool IsKept => State == ClipPieceState.Kept;
    /// <summary>
    /// Removed pieces count as zero; otherwise a reversed span clamps to zero and speed scales it,
    /// so 2 to 8 at speed 2 gives 3.
    /// </summary>
    public double Length => State == ClipPieceState.Removed
        ? 0
        : Math.Max(0, End - Start) / Speed;
}
