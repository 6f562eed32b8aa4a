/*
 * What SliceLabelLayout is asked and what it answers: each slice's name, caption, icon and the way
 * it wants them shown, and the label it gets -- the kind, the laid-out text and where the icon sits.
 */
using Avalonia;
using Pelritor.Core.Presets;

namespace Pelritor.App.Controls;

internal enum SliceLabelKind { Empty, Text, Icon, IconAndText }

/// <summary>Where an icon goes beside its name: over it, before it on the line, or either.</summary>
internal enum IconPlacement { Either, Above, Before }

/// <summary>One slice as the layout sees it. <paramref name="Direction"/> Ring lets the ring choose.</summary>
internal sealed record SliceLabelInput(
    string Name, string? Caption, bool NeedsCaption, string? IconKey, LabelShow Show, LabelDirection Direction, SliceShape Shape);

internal sealed record SliceLabel(SliceLabelKind Kind, LabelText? Text, string? IconKey, Point IconCenter, double IconSize, SafeZone Zone)
{
    public static SliceLabel Empty { get; } = new(SliceLabelKind.Empty, null, null, default, 0, default);

    /// <summary>The size the ring's names were drawn at, and the icons' scale that goes with it.</summary>
    public double NameSize { get; init; }
    public double Scale { get; init; } = 1;

    public bool NameWhole => Text is { Whole: true };

    /// <summary>The radius around an icon's centre that must stay inside the slice.</summary>
    public static double IconReach(double size) => size / 2;
}

/// <summary>
/// A laid-out block of text: its lines (and caption), measured, placed with its box's centre at
/// <paramref name="Anchor"/> and turned by <paramref name="Rotation"/>, or bent onto the arc when it has
/// <paramref name="CurvedWidths"/>. The ink stays <paramref name="InkTop"/> below the box's top and
/// <paramref name="InkBottom"/> above its bottom.
/// </summary>
internal sealed record LabelText(
    IReadOnlyList<string> Lines, IReadOnlyList<double> LineHeights, double Size,
    string? Caption, double CaptionSize, double CaptionHeight,
    double Width, double Height, Point Anchor, double Rotation, bool Whole,
    IReadOnlyList<double>? CurvedWidths, double InkTop, double InkBottom, IReadOnlyList<double>? RowWidths)
{
    public bool Curved => CurvedWidths is not null;

    public LabelBox InkBox => InkBoxAt(Anchor, Width, Height, Rotation, InkTop, InkBottom);

    /// <summary>"Down" the text's own lines, at this turn.</summary>
    private static Vector Down(double rotation) => new(-Math.Sin(rotation), Math.Cos(rotation));

    public static LabelBox InkBoxAt(Point anchor, double width, double height, double rotation, double inkTop, double inkBottom) =>
        new(anchor + Down(rotation) * ((inkTop - inkBottom) / 2), width, height - inkTop - inkBottom, rotation);

    /// <summary>The box centre that puts the ink's centre at <paramref name="ink"/>.</summary>
    public static Point AnchorFor(Point ink, double rotation, double inkTop, double inkBottom) =>
        ink - Down(rotation) * ((inkTop - inkBottom) / 2);

    /// <summary>Whether every row, as wide as its own ink, stays inside the zone with the block's ink centred at <paramref name="ink"/>.</summary>
    public static bool StackInside(SafeZone zone, Point ink, double rotation, IReadOnlyList<double> rows, IReadOnlyList<double> heights, double inkTop, double inkBottom)
    {
        var down = Down(rotation);
        var top = -(heights.Sum() - inkTop - inkBottom) / 2 - inkTop;
        for (var i = 0; i < rows.Count; i++)
        {
            double from = top + (i == 0 ? inkTop : 0), to = top + heights[i] - (i == rows.Count - 1 ? inkBottom : 0);
            if (!zone.Contains(new LabelBox(ink + down * ((from + to) / 2), rows[i], Math.Max(0, to - from), rotation)))
                return false;
            top += heights[i];
        }
        return true;
    }
}
