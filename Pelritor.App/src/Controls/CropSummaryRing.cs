/*
 * Draws a ring that sums up done, skipped and failed counts. For 24 items or fewer, each item gets
 * its own equal wedge; above that, each nonzero group gets one wedge sized by its count. Wedge
 * colours come from the brush properties, and a hub disc in the centre shows Done over the total.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using System;
using System.Linq;

namespace Pelritor.App.Controls;

/// <summary>A drawn summary ring: the slot wedges, a hub, done/total in the middle.</summary>
public sealed class CropSummaryRing : Control
{
    public static readonly StyledProperty<int> DoneProperty = AvaloniaProperty.Register<CropSummaryRing, int>(nameof(Done));
    public static readonly StyledProperty<int> SkippedProperty = AvaloniaProperty.Register<CropSummaryRing, int>(nameof(Skipped));
    public static readonly StyledProperty<int> FailedProperty = AvaloniaProperty.Register<CropSummaryRing, int>(nameof(Failed));
    public static readonly StyledProperty<IBrush> AccentBrushProperty = AvaloniaProperty.Register<CropSummaryRing, IBrush>(nameof(AccentBrush), Brushes.MediumPurple);
    public static readonly StyledProperty<IBrush> MutedBrushProperty = AvaloniaProperty.Register<CropSummaryRing, IBrush>(nameof(MutedBrush), Brushes.Gray);
    public static readonly StyledProperty<IBrush> DangerBrushProperty = AvaloniaProperty.Register<CropSummaryRing, IBrush>(nameof(DangerBrush), Brushes.IndianRed);
    public static readonly StyledProperty<IBrush> HubBrushProperty = AvaloniaProperty.Register<CropSummaryRing, IBrush>(nameof(HubBrush), Brushes.White);
    public static readonly StyledProperty<IBrush> ForegroundProperty = TextElement.ForegroundProperty.AddOwner<CropSummaryRing>();

    public int Done { get => GetValue(DoneProperty); set => SetValue(DoneProperty, value); }
    public int Skipped { get => GetValue(SkippedProperty); set => SetValue(SkippedProperty, value); }
    public int Failed { get => GetValue(FailedProperty); set => SetValue(FailedProperty, value); }
    public IBrush AccentBrush { get => GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }
    public IBrush MutedBrush { get => GetValue(MutedBrushProperty); set => SetValue(MutedBrushProperty, value); }
    public IBrush DangerBrush { get => GetValue(DangerBrushProperty); set => SetValue(DangerBrushProperty, value); }
    public IBrush HubBrush { get => GetValue(HubBrushProperty); set => SetValue(HubBrushProperty, value); }
    public IBrush Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    static CropSummaryRing()
    {
        // Registering every property here makes any count or brush change redraw the ring.
        AffectsRender<CropSummaryRing>(DoneProperty, SkippedProperty, FailedProperty, AccentBrushProperty, MutedBrushProperty, DangerBrushProperty, HubBrushProperty, ForegroundProperty);
    }

    private const int MaxSlices = 24;

    public override void Render(DrawingContext context)
    {
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // The radius is half the shorter side, less one pixel.
        var outer = Math.Min(Bounds.Width, Bounds.Height) / 2 - 1;
        // The band between the inner and outer radius is what the wedges fill.
        var inner = outer * 0.62;
        var total = Done + Skipped + Failed;
        // Nothing is drawn with no counts or a radius of 4 or less.
        if (total <= 0 || outer <= 4)
        {
            return;
        }

        // Groups with a zero count are dropped, so the remaining ones keep the order done,
        // skipped, failed.
        var parts = new[] { (Done, AccentBrush), (Skipped, MutedBrush), (Failed, DangerBrush) }.Where(g => g.Item1 > 0).ToList();
        // Example: Done 3, Skipped 1 gives four wedges of weight 1. Done 30, Failed 5 exceeds 24,
        // so it gives two wedges of weights 30 and 5.
        var slots = total <= MaxSlices ? parts.SelectMany(g => Enumerable.Repeat((1.0, g.Item2), g.Item1)).ToList() : parts.Select(g => ((double)g.Item1, g.Item2)).ToList();
        var sweep = slots.Sum(s => s.Item1);
        // A single slot is drawn as a closed stroked circle at the band's middle radius, so the
        // ring shows no gap.
        if (slots.Count == 1)
        {
            context.DrawEllipse(null, new Pen(slots[0].Item2, outer - inner), center, (outer + inner) / 2, (outer + inner) / 2);
        }
        else
        {
            const double gap = 3;
            double start = 0;
            foreach (var (value, brush) in slots)
            {
                // Each wedge's angle is its share of the summed weights; with weights 30 and 5,
                // the first spans 30/35 of 2π.
                var spanRad = 2 * Math.PI * value / sweep;
                // The wedge is placed by its mid-angle rather than its start.
                var geometry = AspectDial.WedgeGeometry(center, inner, outer, start + spanRad / 2, spanRad, gap, gap);
                context.DrawGeometry(brush, null, geometry);
                start += spanRad;
            }
        }

        context.DrawEllipse(HubBrush, null, center, inner - 5, inner - 5);
        var face = new Typeface(GetValue(TextElement.FontFamilyProperty), weight: FontWeight.SemiBold);
        // The font scales with the hub but never goes below 12. The total counts skipped and
        // failed items too.
        var label = new FormattedText($"{Done}/{total}", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, Math.Max(12, inner * 0.42), Foreground);
        context.DrawText(label, new Point(center.X - label.Width / 2, center.Y - label.Height / 2));
    }
}
