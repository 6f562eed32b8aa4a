using Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelritor.App.Views;

// A display's work area and its logical:pixel scale.
readonly record struct PreviewScreen(PixelRect Area, double Scaling);

// A chosen place for the preview, in pixels. TopLeftFor turns the anchored
// point into the top-left of the preview's square.
sealed record PreviewPlace(
    PixelPoint Point, PreviewAnchor Anchor, PixelRect? MovedWindow = null, bool Over = false)
{
    public PixelPoint TopLeftFor(int side) => Anchor switch
    {
        PreviewAnchor.Left => new PixelPoint(Point.X, Point.Y - side / 2),
        PreviewAnchor.Right => new PixelPoint(Point.X - side, Point.Y - side / 2),
        _ => new PixelPoint(Point.X - side / 2, Point.Y - side / 2),
    };

    // Inside a work area and, unless the place is over the window, clear of it.
    public bool Fits(int side, PixelRect window, IEnumerable<PreviewScreen> screens)
    {
        var box = BoxFor(side);
        return screens.Any(s => s.Area.Contains(box)) &&
               (Over || !box.Intersects(window));
    }

    public PixelRect BoxFor(int side) =>
        new(TopLeftFor(side), new PixelSize(side, side));
}

// Places the size-preview window around the donut window rather than over it,
// on a side with room, a fixed gap away. When neither side has room it may
// move the donut along the work area, and only then draws over it.
static class DonutPreviewPlacement
{
    internal const int Gap = 24;

    // The logical size the preview asks for, converted to pixels on the display
    // it is drawn on.
    internal static int Pixels(double size, PreviewScreen screen) =>
        (int)Math.Ceiling(size * screen.Scaling);

    // `dragged` places the preview where the cursor was left after a drag,
    // relative to the window. Failing that the preview goes beside the donut,
    // then centred on another display, then beside the donut moved along the
    // work area, and only then over the window.
    // `minWidth` is the narrowest width the window may be given when it is
    // moved to make room.
    // `overRight` fixes the over-the-window fallback side.
    public static PreviewPlace Place(
        PixelRect window, IReadOnlyList<PreviewScreen> screens, int main, double size,
        PixelPoint? dragged, int? minWidth, bool overRight)
    {
        if (screens.Count == 0)
            return new PreviewPlace(new PixelPoint(window.Right + Gap, window.Center.Y), PreviewAnchor.Left);

        var area = screens[Math.Clamp(main, 0, screens.Count - 1)];
        var side = Pixels(size, area);

        // A drag means the preview is wherever the cursor is left, so long as
        // it is inside a work area and off the window.
        if (dragged is { } drop)
        {
            var point = new PixelPoint(window.X + drop.X, window.Y + drop.Y);

            foreach (var screen in screens)
            {
                var candidate = new PreviewPlace(point, PreviewAnchor.Centre);

                if (screen.Area.Contains(point) &&
                    screen.Area.Contains(candidate.BoxFor(Pixels(size, screen))) &&
                    !candidate.BoxFor(Pixels(size, screen)).Intersects(window))
                {
                    return candidate;
                }
            }
        }

        // Beside the donut, where it is, when the work area is tall enough.
        if (Beside(area.Area, window, side) is { } here && side <= area.Area.Height)
            return here;

        // Centred on another display the preview fits on whole, clear of the
        // window.
        for (var i = 0; i < screens.Count; i++)
        {
            if (Equals(screens[i], area))
                continue;

            var sized = Pixels(size, screens[i]);
            var seat = new PreviewPlace(screens[i].Area.Center, PreviewAnchor.Centre);

            if (screens[i].Area.Width >= sized &&
                screens[i].Area.Height >= sized &&
                !seat.BoxFor(sized).Intersects(window))
            {
                return seat;
            }
        }

        if (Beside(area.Area, window, side) is { } reflowed)
            return reflowed;

        // No room yet: try the window at its own width or narrower, slid along
        // the work area, and look from each side again. Height stays.
        if (minWidth is { } widest)
        {
            foreach (var width in new[] { window.Width, Math.Max(widest, area.Area.Width - Gap - side) }.Distinct())
            {
                if (width > window.Width)
                    continue;

                var resizeTo = window.Width == width ? window : window.WithWidth(width);

                if (SlideFor(area.Area, resizeTo, side) is not { } slidWidth)
                    continue;

                var wide = new PixelRect(slidWidth, window.Y, width, window.Height);

                if (Beside(area.Area, wide, side) is { } fits)
                    return fits with { MovedWindow = wide };
            }
        }

        // No side has room: draw the preview over the window at a middle
        // height, against the chosen edge of the work area.
        var middle = MiddleY(area.Area, window, side);
        return overRight
            ? new PreviewPlace(new PixelPoint(area.Area.Right, middle), PreviewAnchor.Right, Over: true)
            : new PreviewPlace(new PixelPoint(area.Area.X, middle), PreviewAnchor.Left, Over: true);
    }

    // The horizontal position for the donut that leaves room for the preview
    // beside it, or none when the work area is too narrow for both.
    internal static int? SlideFor(PixelRect area, PixelRect window, int side)
    {
        // Room on the right or on the left, whichever needs the shorter move.
        var right = area.Right - Gap - side - window.Width;
        var left = area.X + side + Gap;

        if (window.Width + Gap + side > area.Width)
            return null;

        return Math.Abs(right - window.X) <= Math.Abs(left - window.X) ? right : left;
    }

    // A fixed gap from the donut, on whichever side has the width for the
    // preview, or none.
    internal static PreviewPlace? Beside(PixelRect area, PixelRect window, int side)
    {
        var middle = MiddleY(area, window, side);

        if (window.Right + Gap + side <= area.Right)
            return new PreviewPlace(new PixelPoint(window.Right + Gap, middle), PreviewAnchor.Left);

        if (window.X - Gap - side >= area.X)
            return new PreviewPlace(new PixelPoint(window.X - Gap, middle), PreviewAnchor.Right);

        return null;
    }

    // Across the donut, kept in the work area even if that puts the two a
    // little further apart than a gap.
    static int MiddleY(PixelRect area, PixelRect window, int side) =>
        Math.Clamp(window.Y + window.Height / 2, area.Y + side / 2,
            Math.Max(area.Y + side / 2, area.Bottom - side / 2));
}
