using Avalonia;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Pelritor.App.Controls;

public readonly record struct CropQuad(Point TopLeft, Point TopRight, Point BottomRight, Point BottomLeft)
{
    public static CropQuad Full => new(new Point(0, 0), new Point(1, 0), new Point(1, 1), new Point(0, 1));

    public Point this[int corner] => corner switch
    {
        0 => TopLeft,
        1 => TopRight,
        2 => BottomRight,
        3 => BottomLeft,
        _ => throw new ArgumentOutOfRangeException(nameof(corner))
    };

    public CropQuad With(int corner, Point p) => corner switch
    {
        0 => this with { TopLeft = p },
        1 => this with { TopRight = p },
        2 => this with { BottomRight = p },
        3 => this with { BottomLeft = p },
        _ => throw new ArgumentOutOfRangeException(nameof(corner))
    };
}

public static class CropMath
{
    public const double TurnEpsilon = 1e-6;

    /// <summary>Every corner inside the unit square and every turn, scaled to pixels, strictly convex.</summary>
    public static bool IsValidQuad(CropQuad q, int width, int height)
    {
        const double k = CropMath.TurnEpsilon;
        for (var i = 0; i < 4; i++)
        {
            var o = q[i];
            if (!(o.X >= 0 && o.X <= 1 && o.Y >= 0 && o.Y <= 1)) return false;
            var next = q[(i + 1) % 4];
            var second = q[(i + 2) % 4];
            var cross = (next.X - o.X) * width * ((second.Y - next.Y) * height) - (next.Y - o.Y) * height * ((second.X - next.X) * width);
            if (!(cross > k)) return false;
        }
        return true;
    }

    /// <summary>Clamps the target into the unit square. An illegal result leaves the corner unmoved.</summary>
    public static CropQuad MoveCorner(CropQuad q, int corner, Point target, int width, int height)
    {
        Point Clamp(Point p) => new(Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1));
        var moved = q.With(corner, Clamp(target));
        if (IsValidQuad(moved, width, height)) return moved;
        return q;
    }

    public static CropQuad NudgeCorner(CropQuad q, int corner, int dx, int dy, int width, int height)
    {
        if (width <= 0 || height <= 0) return q;
        var p = q[corner];
        var next = new Point((Math.Round(p.X * width) + dx) / width, (Math.Round(p.Y * height) + dy) / height);
        return MoveCorner(q, corner, next, width, height);
    }

    /// <summary>Perspective size: max(top, bottom edges), max(left, right edges) in pixels, rounded, each ≥ 1.</summary>
    public static PixelSize PerspectiveSize(CropQuad q, int width, int height)
    {
        double Length(Point a, Point b) => Math.Sqrt(Math.Pow((a.X - b.X) * width, 2) + Math.Pow((a.Y - b.Y) * height, 2));
        var w = Math.Max(Length(q.TopLeft, q.TopRight), Length(q.BottomLeft, q.BottomRight));
        var h = Math.Max(Length(q.TopLeft, q.BottomLeft), Length(q.TopRight, q.BottomRight));
        return new PixelSize(Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h)));
    }

    /// <summary>The pixel rect wherever the quad is an axis-aligned rectangle on whole pixels, otherwise null.</summary>
    public static PixelRect? AxisAlignedRect(CropQuad q, int width, int height)
    {
        static int? Whole(double v) => Math.Abs(v - Math.Round(v)) < TurnEpsilon ? (int)Math.Round(v) : null;
        var (tx, ty) = (Whole(q.TopLeft.X * width), Whole(q.TopLeft.Y * height));
        var (bx, by) = (Whole(q.BottomRight.X * width), Whole(q.BottomRight.Y * height));
        if (tx is { } x0 && ty is { } y0 && bx is { } x1 && by is { } y1
            && Whole(q.TopRight.X * width) == x1 && Whole(q.TopRight.Y * height) == y0
            && Whole(q.BottomLeft.X * width) == x0 && Whole(q.BottomLeft.Y * height) == y1
            && x1 > x0 && y1 > y0)
        {
            return new PixelRect(x0, y0, x1 - x0, y1 - y0);
        }
        return null;
    }

    private static readonly string[] Modes = new[] { "free", "original", "1:1", "5:4", "4:3", "3:2", "16:9", "custom" };

    public static IReadOnlyList<string> AspectModes => Modes;

    public static int AspectIndex(string mode) => Array.IndexOf(Modes, mode);

    public static bool CanSwap(string mode) => mode is "5:4" or "4:3" or "3:2" or "16:9" or "custom";

    /// <summary>width : height. "original" is the unswapped original; free is 0; custom is the given value, already as a ratio.</summary>
    public static double Ratio(string mode, bool portrait, int originalWidth, int originalHeight, double custom = 0)
    {
        var ratio = mode switch
        {
            "original" => originalWidth > 0 && originalHeight > 0 ? originalWidth / (double)originalHeight : 0,
            "1:1" => 1,
            "5:4" => 1.25,
            "4:3" => 4.0 / 3,
            "3:2" => 1.5,
            "16:9" => 16.0 / 9,
            "custom" => custom,
            _ => 0.0
        };
        return portrait && CanSwap(mode) && ratio > 0 ? 1 / ratio : ratio;
    }

    /// <summary>The bar's numbers: (w : h) gcd 1; swapped for portrait so the reading matches the drawn shape.</summary>
    public static string CustomNumbers(int width, int height, bool portrait)
    {
        static int Gcd(int g, int h) => h == 0 ? g : Gcd(h, g % h);
        var d = Gcd(Math.Max(1, width), Math.Max(1, height));
        var (w, h) = (Math.Max(1, width) / d, Math.Max(1, height) / d);
        return portrait ? $"{h}:{w}" : $"{w}:{h}";
    }

    /// <summary>The option's numbers, swapped for portrait where the mode can swap.</summary>
    public static string Numbers(string mode, bool portrait) =>
        CanSwap(mode) && portrait && mode != "custom" ? Regex.Replace(mode, "(\\d+):(\\d+)", "$2:$1") : mode;

    /// <summary>The largest R with that ratio that fits the image, as a normalized rect centred on it. Non-positive ratio = full.</summary>
    public static Rect Centered(double ratio, int width, int height)
    {
        if (ratio <= 0 || width <= 0 || height <= 0) return new Rect(0, 0, 1, 1);
        var (w, h) = (Math.Min(1.0, ratio * height / width), Math.Min(1.0, width / (ratio * height)));
        return new Rect((1 - w) / 2, (1 - h) / 2, w, h);
    }

    public static PixelSize PixelSize(Rect normalized, int width, int height) =>
        new(Math.Max(1, (int)Math.Round(normalized.Width * width)), Math.Max(1, (int)Math.Round(normalized.Height * height)));

    /// <summary>One image pixel per key press, clamped to stay inside the original.</summary>
    public static Rect Nudge(Rect normalized, int dx, int dy, int width, int height)
    {
        if (width <= 0 || height <= 0) return normalized;
        var px = PixelSize(normalized, width, height);
        var x = Math.Clamp((int)Math.Round(normalized.X * width) + dx, 0, Math.Max(0, width - px.Width));
        var y = Math.Clamp((int)Math.Round(normalized.Y * height) + dy, 0, Math.Max(0, height - px.Height));
        return new Rect((double)x / width, (double)y / height, normalized.Width, normalized.Height);
    }

    public const double SnapDistance = 8;

    /// <summary>Magnetic centring: an axis snaps onto the frame centre while its offset is within SnapDistance, unless it already spans the frame. One axis at a time, so the other stays free. (position, snapped).</summary>
    public static (double Start, bool Snapped) SnapToCentre(double start, double length, double min, double max)
    {
        var mid = (min + max) / 2;
        if (length >= max - min - 0.5 || Math.Abs(start + length / 2 - mid) > SnapDistance) return (start, false);
        return (mid - length / 2, true);
    }

    public const double ChipGap = 10;

    /// <summary>The size chip under the frame (overlapping the bottom edge from inside when there is room for it plus clearance, above the top as a last resort), clamped into the drawn image.</summary>
    public static Point SizeChipOrigin(Rect frame, Size chip, Rect area)
    {
        var x = Math.Clamp(frame.Center.X - chip.Width / 2, area.Left, Math.Max(area.Left, area.Right - chip.Width));
        double y;
        if (frame.Bottom + ChipGap + chip.Height <= area.Bottom)
        {
            y = frame.Bottom + ChipGap;
        }
        else if (frame.Height >= chip.Height + 30)
        {
            y = frame.Bottom - 16 - chip.Height;
        }
        else
        {
            y = frame.Top - ChipGap - chip.Height;
        }
        return new Point(x, Math.Clamp(y, area.Top, Math.Max(area.Top, area.Bottom - chip.Height)));
    }

    public const double DialMargin = 8;
    public const double DialGap = 4;

    /// <summary>The dial's top-left inside the stage: centred on the pointer (or above the button without one), with 8 px of breathing room from every edge (clamped outward on a stage too small for the gap).</summary>
    public static Point DialOrigin(Point? pointer, Point buttonTop, Size stage, double side)
    {
        var o = pointer is { } p ? new Point(p.X - side / 2, p.Y - side / 2)
            : new Point(buttonTop.X - side / 2, buttonTop.Y - side - DialGap);
        return new Point(
            Math.Clamp(o.X, DialMargin, Math.Max(DialMargin, stage.Width - side - DialMargin)),
            Math.Clamp(o.Y, DialMargin, Math.Max(DialMargin, stage.Height - side - DialMargin)));
    }
}
