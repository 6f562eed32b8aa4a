using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace Pelritor.App.Controls;

/// <summary>
/// The annulus slice as geometry, separated from the thing that draws it so it can be asked
/// questions the way its neighbour DonutGeometry is asked them.
/// </summary>
internal readonly record struct SliceShape(
    Point Center, double Inner, double Outer, double Mid, double Span, double Gap,
    double ChevronIn = 0, double ChevronReach = 0);

/// <summary>
/// A box, not its four corners.
/// </summary>
internal readonly record struct LabelBox(Point Center, double Width, double Height, double Rotation)
{
    internal Point[] Corners()
    {
        var cos = Math.Cos(Rotation);
        var sin = Math.Sin(Rotation);
        var halfW = Width / 2;
        var halfH = Height / 2;
        var cx = Center.X;
        var cy = Center.Y;
        return
        [
            new(cx - halfW * cos + halfH * sin, cy - halfW * sin - halfH * cos),
            new(cx + halfW * cos + halfH * sin, cy + halfW * sin - halfH * cos),
            new(cx + halfW * cos - halfH * sin, cy + halfW * sin + halfH * cos),
            new(cx - halfW * cos - halfH * sin, cy - halfW * sin + halfH * cos),
        ];
    }
}

/// <summary>
/// <paramref name="KeepOut"/> carves a second hole around a marker, so a label, a hover and a
/// hit test all see the area the user actually has.
/// </summary>
internal readonly record struct SafeZone(
    Point Center,
    double Inner,
    double Outer,
    double Mid,
    double HalfSpan,
    double Side,
    Point KeepOut = default,
    double KeepOutRadius = 0)
{
    /// <summary>
    /// The share of the annulus depth given up at each border.
    /// </summary>
    internal const double MarginShare = 0.025;
    internal const double MinMargin = 2;

    /// <summary>
    /// The bands a placement is judged against, narrowed by a margin so nothing paints past
    /// the border.
    /// </summary>
    internal static SafeZone Of(SliceShape shape, double scale)
    {
        var margin = Math.Max(MinMargin * scale, MarginShare * (shape.Outer - shape.Inner));
        var keepOut = shape.ChevronReach > 0
            ? DonutGeometry.PointAt(shape.Center, shape.Outer - shape.ChevronIn, shape.Mid)
            : default;
        return new(shape.Center, shape.Inner + margin, shape.Outer - margin, shape.Mid,
                   shape.Span / 2, margin + shape.Gap / 2, keepOut,
                   shape.ChevronReach > 0 ? shape.ChevronReach + margin : 0);
    }

    internal double Depth => Outer - Inner;

    internal Point At(double radius) => DonutGeometry.PointAt(Center, radius, Mid);

    internal bool Contains(Point p) => Contains(p, 0);

    internal double OuterOnMiddle => KeepOutRadius > 0
        ? Math.Min(Outer, Math.Sqrt(Math.Pow(KeepOut.X - Center.X, 2) + Math.Pow(KeepOut.Y - Center.Y, 2)) - KeepOutRadius)
        : Outer;

    /// <summary>
    /// Checks the keep-out first, then the ring, then the distance to the nearer of the two
    /// slice sides.
    /// </summary>
    internal bool Contains(Point p, double radius)
    {
        // The keep-out first.
        if (KeepOutRadius > 0 && Math.Sqrt(Math.Pow(p.X - KeepOut.X, 2) + Math.Pow(p.Y - KeepOut.Y, 2)) < KeepOutRadius + radius - 1e-9)
        {
            return false;
        }
        var dx = p.X - Center.X;
        var dy = p.Y - Center.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        if (distance - radius < Inner - 1e-9 || distance + radius > Outer + 1e-9)
        {
            return false;
        }
        if (HalfSpan >= Math.PI)
        {
            return true;
        }

        // The angle alone is not enough : the distance to the side must also clear the gap.
        var off = Math.Abs(Turn(Math.Atan2(dx, -dy) - Mid));
        return off < HalfSpan && distance * Math.Sin(Math.Min(HalfSpan - off, Math.PI / 2)) >= Side + radius - 1e-9;
    }

    internal bool Contains(LabelBox box)
    {
        var corners = box.Corners();
        if (!corners.All(Contains))
        {
            return false;
        }

        // The keep-out next. Every corner can sit outside it while the middle of an edge is
        // inside.
        if (KeepOutRadius > 0 && DistanceToBox(KeepOut, box) < KeepOutRadius - 1e-9)
        {
            return false;
        }

        // The corners are not enough : an edge can dip below Inner between two corners that clear it.
        for (var i = 0; i < corners.Length; i++)
        {
            if (DistanceTo(corners[i], corners[(i + 1) % corners.Length]) < Inner - 1e-9)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The distance from a point to an oriented box -- zero when inside.</summary>
    private static double DistanceToBox(Point p, LabelBox box)
    {
        var cos = Math.Cos(box.Rotation);
        var sin = Math.Sin(box.Rotation);
        var dx = p.X - box.Center.X;
        var dy = p.Y - box.Center.Y;
        var u = dx * cos + dy * sin;
        var v = -dx * sin + dy * cos;
        var du = Math.Max(0, Math.Abs(u) - box.Width / 2);
        var dv = Math.Max(0, Math.Abs(v) - box.Height / 2);
        return Math.Sqrt(du * du + dv * dv);
    }

    private double DistanceTo(Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length2 = dx * dx + dy * dy;
        var t = length2 == 0 ? 0 : Math.Clamp(((Center.X - a.X) * dx + (Center.Y - a.Y) * dy) / length2, 0, 1);
        var x = a.X + t * dx - Center.X;
        var y = a.Y + t * dy - Center.Y;
        return Math.Sqrt(x * x + y * y);
    }

    private static double Turn(double a)
    {
        a %= Math.PI * 2;
        return a > Math.PI ? a - Math.PI * 2 : a < -Math.PI ? a + Math.PI * 2 : a;
    }
}

/// <summary>
/// The faces of the labels, built once.
/// </summary>
internal sealed record LabelFonts(Typeface Bold, Typeface Regular, FlowDirection Direction);
