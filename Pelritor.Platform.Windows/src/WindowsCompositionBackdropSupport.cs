/*
 * Plain records describing backdrop geometry as double points and contours with optional holes,
 * plus a support verdict.
 */
using System.Collections.Generic;

namespace Pelritor.Platform.Windows;

public readonly record struct BackdropPoint(double X, double Y);
public sealed record BackdropContour(IReadOnlyList<BackdropPoint> Points,
    IReadOnlyList<IReadOnlyList<BackdropPoint>>? Holes = null);
public sealed record BackdropSupport(bool CanAttempt, string Reason);
