/*
 * Lays out a radial crop menu as a Panel that sizes itself to a square of side 2×OuterRadius+10.
 * RingSegment children are passed through their own Place and Show as wedges around the centre,
 * and every other child is fitted into the square inside the inner circle. WedgeGeometry turns the
 * outline from DonutGeometry.Wedge into a closed, filled StreamGeometry. AspectGlyph reuses that
 * geometry to paint a small ring with one wedge per entry of CropMath.AspectModes, highlighting
 * SelectedIndex. Because segments receive their selection and ratio state only during arrange,
 * every dial property is registered to re-run arrange.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Pelritor.Core;

namespace Pelritor.App.Controls;

// What the radial crop menu draws: `RingSegment` wedges placed around a center,
// with any other children arranged inside the inner circle.
public sealed class AspectDial : Panel
{
    /// <summary>
    /// Defaults to 132, which gives a Side of 274.
    /// </summary>
    public static readonly StyledProperty<double> OuterRadiusProperty =
        AvaloniaProperty.Register<AspectDial, double>(nameof(OuterRadius), 132d);

    /// <summary>
    /// Defaults to 52; with Gap 4 the centre content gets a 96 by 96 square.
    /// </summary>
    public static readonly StyledProperty<double> InnerRadiusProperty =
        AvaloniaProperty.Register<AspectDial, double>(nameof(InnerRadius), 52d);

    public static readonly StyledProperty<CornerRadius> CornerRadiusProperty =
        AvaloniaProperty.Register<AspectDial, CornerRadius>(nameof(CornerRadius), new CornerRadius(16));

    public static readonly StyledProperty<string?> SelectedModeProperty =
        AvaloniaProperty.Register<AspectDial, string?>(nameof(SelectedMode));

    public static readonly StyledProperty<bool> IsPortraitProperty =
        AvaloniaProperty.Register<AspectDial, bool>(nameof(IsPortrait));

    public static readonly StyledProperty<double> OriginalRatioProperty =
        AvaloniaProperty.Register<AspectDial, double>(nameof(OriginalRatio));

    public static readonly StyledProperty<double> CustomRatioProperty =
        AvaloniaProperty.Register<AspectDial, double>(nameof(CustomRatio));

    static AspectDial()
    {
        // All seven properties feed ArrangeOverride, where segments get their geometry and Show
        // state. Only OuterRadius changes Side and therefore the desired size, so only it also
        // affects measure.
        Layoutable.AffectsArrange<AspectDial>(
            OuterRadiusProperty, InnerRadiusProperty, CornerRadiusProperty,
            SelectedModeProperty, IsPortraitProperty, OriginalRatioProperty, CustomRatioProperty);
        Layoutable.AffectsMeasure<AspectDial>(OuterRadiusProperty);
    }

    public double OuterRadius { get => GetValue(OuterRadiusProperty); set => SetValue(OuterRadiusProperty, value); }
    public double InnerRadius { get => GetValue(InnerRadiusProperty); set => SetValue(InnerRadiusProperty, value); }
    public CornerRadius CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public string? SelectedMode { get => GetValue(SelectedModeProperty); set => SetValue(SelectedModeProperty, value); }
    public bool IsPortrait { get => GetValue(IsPortraitProperty); set => SetValue(IsPortraitProperty, value); }
    public double OriginalRatio { get => GetValue(OriginalRatioProperty); set => SetValue(OriginalRatioProperty, value); }
    public double CustomRatio { get => GetValue(CustomRatioProperty); set => SetValue(CustomRatioProperty, value); }

    /// <summary>
    /// Order follows Children, and that order decides each wedge's index i around the ring.
    /// </summary>
    public IEnumerable<RingSegment> Segments => Children.OfType<RingSegment>();
    public const double Gap = 4; // kept between the inner circle and the center content

    /// <summary>
    /// Arcs are emitted as circular, using the step's radius for both axes with no rotation.
    /// Straight steps become lines.
    /// </summary>
    internal static StreamGeometry WedgeGeometry(
        Point center, double inner, double outer, double mid, double span, double gap, double corner)
    {
        var outline = DonutGeometry.Wedge(center, inner, outer, mid, span, gap, corner);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure is filled, and EndFigure(true) closes it back to the start.
            context.BeginFigure(outline.Start, true);
            foreach (var step in outline.Steps)
                if (step.IsArc)
                    context.ArcTo(step.To, new Size(step.ArcRadius, step.ArcRadius), 0,
                        step.IsLargeArc, step.Clockwise ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
                else
                    context.LineTo(step.To);
            context.EndFigure(true);
        }
        return geometry;
    }

    public double Side => OuterRadius * 2 + 10; // +5 per side keeps strokes on-canvas

    protected override Size MeasureOverride(Size availableSize)
    {
        var side = Side;
        // Children are measured at the full side, and the result ignores availableSize, so the
        // dial always asks for the same square.
        foreach (Control child in Children)
            child.Measure(new Size(side, side));
        return new Size(side, side);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The list is materialised once so that each wedge's index and the total count stay
        // consistent for every Place call.
        var specs = Segments.ToList();
        // The centre comes from the final size, not Side, so extra space from the parent keeps the
        // dial centred.
        var center = new Point(finalSize.Width / 2, finalSize.Height / 2);
        for (var i = 0; i < specs.Count; i++)
        {
            // With the default CornerRadius of 16 each wedge gets a corner of 8. Values above 28
            // give 14, and negatives give 0. Only the top-left component is read.
            var spec = specs[i];
            // The corner radius is clamped and halved so a wedge stays rounded
            // without turning into a blob.
            spec.Place(
                center, i, specs.Count, InnerRadius, OuterRadius,
                Math.Clamp(CornerRadius.TopLeft, 0, 28) * .5);
            // A segment is shown as selected when its Mode string equals SelectedMode.
            spec.Show(SelectedMode == spec.Mode, IsPortrait, OriginalRatio, CustomRatio);
            // Each segment is arranged over the whole panel, so its geometry is in panel
            // coordinates around the shared centre.
            spec.Arrange(new Rect(finalSize));
        }
        // Example: InnerRadius 52 leaves (52-4)×2 = 96 for the centre square.
        var centerSize = (InnerRadius - Gap) * 2;
        foreach (var overlay in Children.OfType<Control>().Where(c => c is not RingSegment))
            overlay.Arrange(new Rect(
                center.X - centerSize / 2, center.Y - centerSize / 2, centerSize, centerSize));
        return finalSize;
    }
}

// A small ring with one wedge per crop aspect mode: the selected one is drawn in
// the accent brush, the others faded in the ring brush.
public sealed class AspectGlyph : Control
{
    /// <summary>
    /// An index outside 0 to count-1 leaves every wedge faded.
    /// </summary>
    public static readonly StyledProperty<int> SelectedIndexProperty =
        AvaloniaProperty.Register<AspectGlyph, int>(nameof(SelectedIndex), 0);

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<AspectGlyph, IBrush?>(nameof(AccentBrush), Brushes.MediumPurple);

    public static readonly StyledProperty<IBrush?> RingBrushProperty =
        AvaloniaProperty.Register<AspectGlyph, IBrush?>(nameof(RingBrush), Brushes.Gray);

    static AspectGlyph()
    {
        // A change to any of these properties triggers a redraw only, not a new layout.
        AffectsRender<AspectGlyph>(
            SelectedIndexProperty, AccentBrushProperty, RingBrushProperty);
    }

    public int SelectedIndex { get => GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
    public IBrush? AccentBrush { get => GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public IBrush? RingBrush { get => GetValue(RingBrushProperty); set => SetValue(RingBrushProperty, value); }

    public override void Render(DrawingContext context)
    {
        var count = CropMath.AspectModes.Count;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // The ring fits the smaller side of the bounds. For example, 24 by 20 bounds give an outer
        // radius of 10 and an inner radius of 4.8.
        var outer = Math.Min(Bounds.Width, Bounds.Height) / 2;
        var inner = outer * .48;
        for (var i = 0; i < count; i++)
        {
            // Gap and corner are fixed small values suited to icon size, independent of any dial
            // settings.
            var geometry = AspectDial.WedgeGeometry(
                center, inner, outer, DonutGeometry.MidAngle(i, count), DonutGeometry.Span(count),
                1.6, 1);
            if (i == SelectedIndex)
                context.DrawGeometry(AccentBrush, null, geometry);
            else
                using (context.PushOpacity(.45))
                    context.DrawGeometry(RingBrush, null, geometry);
        }
    }
}
