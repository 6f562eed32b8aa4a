/*
 * Holds the sizing constants, fonts and measurement caches the label planner shares, with the
 * helpers that centre a label across its slice: Room probes how far a block can slide one way,
 * Balanced moves it halfway between the two rooms, and OnMiddle tests whether a placed label
 * already sits centred. Offsets, Sideways and Positions fix the order in which spots in a slice
 * are tried, the middle first.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Pelritor.Core.Presets;

namespace Pelritor.App.Controls;

/// The whole answer to "what does this slice show": the icon, how big its name is and whether the caption gets a line of its own.
/// Everything here is about whether it *fits*: every size, direction and line count is weighed for the whole ring at once, and the
/// plan that keeps the most labels whole wins.
internal sealed partial class SliceLabelLayout
{
    /// <summary>
    /// Base name size before scaling; NameSizeFor never returns less than MinNameSize.
    /// </summary>
    internal const double NameSize = 13;
    internal const double MinNameSize = 10;
    internal const double MinStepNameSize = 10;
    internal const double SizeStep = 0.5;
    /// <summary>
    /// Captions are 80% of the name size, and icons beside text never shrink below that share
    /// either.
    /// </summary>
    internal const double CaptionShare = 0.8;
    internal const int MaxLines = 3;
    internal const double MinKeptShare = 0.6;
    internal const double IconWithText = 20;
    /// <summary>
    /// Lone icons are tried from 28 down to 16 in steps of 2, each times label scale and scale.
    /// </summary>
    internal const double IconAloneMax = 28;
    internal const double IconAloneMin = 16;
    internal const double IconStep = 2;
    internal const double IconGap = 3;
    internal const double DefaultRadius = 150;

    /// <summary>
    /// NaN never equals itself, so bent text is found only with double.IsNaN, and any test against
    /// 0 treats it as turned.
    /// </summary>
    internal const double CurvedTurn = double.NaN;

    private readonly LabelFonts _fonts;
    /// <summary>
    /// Keyed by text, face and size; holds box size, ink overshoots and centred ink width, and like
    /// the advances cache is emptied at MaxCachedSizes entries.
    /// </summary>
    private readonly Dictionary<(string Element, Typeface Face, double Size), (Size Size, double Overshoot, double Undershoot, double Width)> _sizes = [];

    private readonly Dictionary<(string Element, double Size), double> _advances = [];
    private const int MaxCachedSizes = 2048;

    internal LabelFonts Fonts => _fonts;

    internal static bool OnMiddle(SliceLabel label)
    {
        // Curved, turned or unmeasured text counts as on the middle, as does a pair whose icon is
        // not centred over the text within half a unit or sits below the text's top.
        if (label.Text is not { } text || text.Curved || text.Rotation != 0 || text.RowWidths is null)
            return true;

        LabelBox ink = text.InkBox;
        double inkTop = ink.Center.Y - ink.Height / 2, inkBottom = ink.Center.Y + ink.Height / 2;
        bool icon = label.Kind == SliceLabelKind.IconAndText;
        if (icon && (Math.Abs(label.IconCenter.X - ink.Center.X) > 0.5 || label.IconCenter.Y > inkTop))
            return true;

        if (icon)
        {
            inkTop = Math.Min(inkTop, label.IconCenter.Y - label.IconSize / 2);
            inkBottom = Math.Max(inkBottom, label.IconCenter.Y + label.IconSize / 2);
        }

        // The vertical centre of ink and icon must lie within half a unit of the slice's middle
        // point.
        SafeZone zone = label.Zone;
        if (Math.Abs((inkTop + inkBottom) / 2 - zone.At((zone.Inner + zone.Outer) / 2).Y) >= 0.5)
            return false;

        zone = label.Zone;
        double[] heights = text.Caption is null ? [.. text.LineHeights] : [.. text.LineHeights, text.CaptionHeight];
        bool Fits(double dx)
        {
            if (!LabelText.StackInside(zone, new Point(ink.Center.X + dx, ink.Center.Y), 0, text.RowWidths, heights, text.InkTop, text.InkBottom))
                return false;

            return !icon || IconFits(zone, new Point(label.IconCenter.X + dx, label.IconCenter.Y), label.IconSize);
        }

        // The room to left and right must also differ by at most one unit.
        return Math.Abs(Room(Fits, -1) - Room(Fits, 1)) <= 1;
    }

    private static bool IconFits(SafeZone zone, Point icon, double size) =>
        zone.Contains(icon, SliceLabel.IconReach(size)) && zone.Contains(new LabelBox(icon, size, size, 0));

    private static double Room(Func<double, bool> fits, int direction)
    {
        // Doubles the probe while it fits, up to 200, then halves back down to 0.25: if shifts up
        // to 13 fit, it passes 1, 3, 7, fails 15, then takes 11 and 13 and rejects 14, 13.5 and
        // 13.25.
        double d = 0, step = 1;
        for (; d + step <= 200 && fits(direction * (d + step)); d += step, step *= 2)
        {
        }

        step /= 2;
        for (; step >= 0.25; step /= 2)
            if (d + step <= 200 && fits(direction * (d + step)))
                d += step;

        return d;
    }

    private static Point Balanced(Point at, Func<double, bool> fits)
    {
        // Half the difference of the two rooms: 13 to the right and 3 to the left moves it 5
        // right, leaving 8 each side; a drift under 0.25 or one that no longer fits is ignored.
        double drift = (Room(fits, 1) - Room(fits, -1)) / 2;
        return Math.Abs(drift) >= 0.25 && fits(drift) ? new Point(at.X + drift, at.Y) : at;
    }

    /// <summary>
    /// Radial offsets in fractions of the depth, middle first, then alternating outward.
    /// </summary>
    private static double[] Offsets { get; } = [0, .1, -.1, .2, -.2, .3, -.3, .4, -.4];

    /// <summary>
    /// Angular offsets in fractions of the half span, alternating sides.
    /// </summary>
    private static double[] Sideways { get; } = [.15, -.15, .3, -.3, .45, -.45];

    /// <summary>
    /// Same show and same name ignoring case, hashed consistently with that.
    /// </summary>
    private static IEqualityComparer<(string Name, LabelShow Show)> NameComparer { get; } = EqualityComparer<(string Name, LabelShow Show)>.Create(
        (a, b) => a.Show == b.Show && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
        k => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(k.Name), k.Show));

    /// The widest a text line reads comfortably: the chord across the middle of the zone, kept between 30 and 120.
    internal static double ComfortableWidth(SafeZone zone) =>
        Math.Clamp((2 * zone.HalfSpan) * (zone.Inner + zone.Outer) / 2 - 10, 30, 120);

    private static IEnumerable<Point> Positions(SafeZone zone)
    {
        // Nine spots down the middle line, then nine at each of six sideways angles: 63 in all.
        foreach (double off in Offsets)
            yield return zone.At((zone.Inner + zone.Outer) / 2 + off * zone.Depth);

        // Then across the breadth, to either side of the slice's middle.
        foreach (double across in Sideways)
            foreach (double off in Offsets)
                yield return DonutGeometry.PointAt(zone.Center, (zone.Inner + zone.Outer) / 2 + off * zone.Depth, zone.Mid + across * zone.HalfSpan);
    }

    internal SliceLabelLayout(LabelFonts fonts)
    {
        _fonts = fonts;
    }
}
