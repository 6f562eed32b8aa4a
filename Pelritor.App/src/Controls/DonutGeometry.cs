/*
 * The ring's geometry, shared by the donut and the rings drawn like it: angles run clockwise from
 * the top, slice i of n sits around MidAngle(i, n), and Wedge outlines one slice with a gap to its
 * neighbours and rounded corners.
 */
using Avalonia;

namespace Pelritor.App.Controls;

internal static class DonutGeometry
{
    /// <summary>The point <paramref name="radius"/> out from the centre at this angle (0 at the top, clockwise).</summary>
    internal static Point PointAt(Point center, double radius, double angle) =>
        new(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));

    /// <summary>The angle of a point around the centre, 0 at the top, clockwise, in 0..2π.</summary>
    internal static double AngleOf(Point center, Point p) =>
        (Math.Atan2(p.X - center.X, center.Y - p.Y) + 2 * Math.PI) % (2 * Math.PI);

    internal static double Span(int count) => 2 * Math.PI / Math.Max(1, count);

    internal static double MidAngle(int index, int count) => (index + 0.5) * Span(count);

    /// <summary>The slice of <paramref name="count"/> under <paramref name="p"/>; -1 in the hole or outside the ring.</summary>
    internal static int SliceAt(Point center, double inner, double outer, int count, Point p)
    {
        var distance = Math.Sqrt(Math.Pow(p.X - center.X, 2) + Math.Pow(p.Y - center.Y, 2));
        if (count == 0 || distance < inner || distance > outer) return -1;
        return Math.Min((int)(AngleOf(center, p) / Span(count)), count - 1);
    }

    /// <summary>One slice's outline: its sides kept <paramref name="gap"/>/2 off the slice's border lines and its corners rounded.</summary>
    internal static WedgeOutline Wedge(Point center, double inner, double outer, double mid, double span, double gap, double corner)
    {
        var c = Math.Max(0, Math.Min(corner, (outer - inner) / 2));
        var (a0, a1) = (mid - span / 2, mid + span / 2);
        // The turn that keeps a point at this radius half a gap off the border line.
        double Off(double r) => r <= 0 ? 0 : Math.Asin(Math.Min(1, gap / 2 / r));
        Point Side(double angle, int sign, double r) => PointAt(center, r, angle + sign * Off(r));
        double outer0 = a0 + Off(outer) + c / outer, outer1 = a1 - Off(outer) - c / outer;
        double inner0 = inner > 0 ? a0 + Off(inner) + c / inner : mid, inner1 = inner > 0 ? a1 - Off(inner) - c / inner : mid;
        var start = Side(a0, 1, inner + c);
        return new WedgeOutline(start,
        [
            new(Side(a0, 1, outer - c)),
            new(PointAt(center, outer, outer0), c),
            new(PointAt(center, outer, outer1), outer, outer1 - outer0 > Math.PI),
            new(Side(a1, -1, outer - c), c),
            new(Side(a1, -1, inner + c)),
            new(PointAt(center, inner, inner1), c),
            new(PointAt(center, inner, inner0), inner, inner1 - inner0 > Math.PI, Clockwise: false),
            new(start, c),
        ], c);
    }
}
