/*
 * Draws an 88 by 88 checkmark animation driven by one progress value from 0 to 1. The frame loop's
 * callback turns elapsed time over 1.1 seconds into that value, requests a redraw, and returns
 * false once it reaches 1. Render derives three overlapping phases from progress: sparks from 0.15
 * to 0.75, the circle growing until 0.4, and the check stroke from 0.3 to 0.75.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering;

namespace Pelritor.Setup.Controls;

/// <summary>
/// A checkmark in a filled circle that bursts in: small sparks fly out on a ring, the circle
/// grows in, and then the check is drawn at its center. Without motion it is drawn finished.
/// </summary>
public sealed class CheckBurst : Control
{
    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<CheckBurst, IBrush?>(nameof(Fill));

    public static readonly StyledProperty<IBrush?> MarkProperty =
        AvaloniaProperty.Register<CheckBurst, IBrush?>(nameof(Mark));

    private static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(1100);

    private readonly FrameLoop _loop;
    private double _progress;

    public CheckBurst()
    {
        // Without motion the circle and its check stand there finished.
        _progress = SetupMotion.Enabled ? 0 : 1;
        _loop = new FrameLoop(this, elapsed =>
        {
            // TimeSpan division gives a double, so 550 ms becomes 0.5; the clamp holds frames past
            // 1.1 seconds at 1.
            _progress = Math.Min(1, elapsed / Duration);
            InvalidateVisual();
            return _progress < 1;
        });
    }

    static CheckBurst()
    {
        AffectsRender<CheckBurst>(FillProperty, MarkProperty);
    }

    public IBrush? Fill => GetValue(FillProperty);
    public IBrush? Mark => GetValue(MarkProperty);

    protected override Size MeasureOverride(Size availableSize) => new(88, 88);

    public override void Render(DrawingContext context)
    {
        // Motion is checked again here, so a control built while motion was on still draws
        // finished if it is later turned off.
        var p = SetupMotion.Enabled ? _progress : 1;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);
        var inner = Math.Min(Bounds.Width, Bounds.Height) * 0.30;

        const int count = 10;
        // This maps 0.15..0.75 onto 0..1; for example, p = 0.45 gives 0.5.
        var spark = Math.Clamp((p - 0.15) / 0.6, 0, 1);
        // The sparks need the fill's color to fade their alpha, so they are skipped unless Fill is
        // a solid color brush.
        if (spark > 0 && spark < 1 && Fill is ISolidColorBrush accent)
        {
            var flying = new SolidColorBrush(accent.Color, 1 - spark);
            for (var i = 0; i < count; i++)
            {
                // Ten sparks spaced 36 degrees apart, turned by 0.3 radians.
                var angle = i * Math.PI / 5 + 0.3;
                var distance = inner * (1.05 + 0.75 * DonutLogo.EaseOut(spark));
                // Even sparks are larger, and all shrink to half size as they fly.
                var radius = (i % 2 == 0 ? 3.4 : 2.4) * (1 - 0.5 * spark);
                context.DrawEllipse(flying, null,
                    center + new Vector(Math.Cos(angle), Math.Sin(angle)) * distance, radius, radius);
            }
        }

        // The circle reaches full scale at p = 0.4; for example, p = 0.2 feeds 0.5 to BackOut.
        var back = DonutLogo.BackOut(Math.Clamp(p / 0.4, 0, 1));
        if (back > 0)
        {
            context.DrawEllipse(Fill, null, center, inner * back, inner * back);
        }

        var check = Math.Clamp((p - 0.3) / 0.45, 0, 1);
        if (check <= 0)
        {
            return;
        }
        // The check's stroke is 16% of the circle's radius.
        var a = center + new Vector(-inner * 0.42, inner * 0.02);
        var b = center + new Vector(-inner * 0.12, inner * 0.32);
        var c = center + new Vector(inner * 0.45, -inner * 0.30);
        var first = Distance(a, b);
        var second = Distance(b, c);
        var drawn = (first + second) * DonutLogo.EaseOut(check);
        var pen = new Pen(Mark, inner * 0.16, null, PenLineCap.Round, PenLineJoin.Round, 10);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(a, false);
            // The eased length is first spent on leg a to b, then on leg b to c.
            if (drawn <= first)
            {
                ctx.LineTo(a + (b - a) * (drawn / first));
            }
            else
            {
                ctx.LineTo(b);
                ctx.LineTo(b + (c - b) * ((drawn - first) / second));
            }
            ctx.EndFigure(false);
        }
        context.DrawGeometry(null, pen, geometry);
    }

    private static double Distance(Point a, Point b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
}
