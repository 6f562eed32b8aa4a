using System.Collections.Generic;

namespace Pelritor.Platform.Windows;

/// <summary>
/// Immutable bounding rectangle of one backdrop window-region measurement.
/// </summary>
public readonly record struct BackdropRegionBounds(int Left, int Top, int Right, int Bottom);

/// <summary>
/// One sample point of a region map: where it was, whether the intended region should cover it, and
/// whether the OS-reported region actually did.
/// </summary>
public sealed record BackdropRegionSample(string Name, int X, int Y, bool Expected, bool Actual);

/// <summary>
/// The outcome of measuring one backdrop layer's window region after it was applied, with
/// <see cref="MatchesExpected"/> telling whether the reported region matched the intended one.
/// </summary>
public sealed record BackdropRegionDiagnostics(
    int RegionType,
    BackdropRegionBounds Bounds,
    bool MatchesExpected,
    bool Shown,
    int Width,
    int Height,
    int NativeError,
    IReadOnlyList<BackdropRegionSample> Samples);
