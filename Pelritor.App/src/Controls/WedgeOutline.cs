/*
 * Describes a wedge outline as a start point followed by straight or arc steps.
 */
using Avalonia;

namespace Pelritor.App.Controls;

public readonly record struct OutlineStep(
    Point To,
    double ArcRadius = 0,
    bool IsLargeArc = false,
    bool Clockwise = true)
{
    /// <summary>
    /// A zero or negative radius makes the step a straight line.
    /// </summary>
    public bool IsArc => ArcRadius > 0;
}

public sealed record WedgeOutline(Point Start, IReadOnlyList<OutlineStep> Steps, double CornerRadius);
