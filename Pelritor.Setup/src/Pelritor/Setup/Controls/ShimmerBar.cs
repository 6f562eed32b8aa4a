/*
 * Draws a progress bar from its styled properties, with a moving highlight driven by a FrameLoop.
 * The FrameLoop callback only moves _shimmer and asks for a repaint. Render reads _shimmer
 * together with Value, Track and Fill. Changes to the three properties repaint through
 * AffectsRender, while the sweep repaints through InvalidateVisual. When motion is off the loop
 * never starts, so _shimmer stays -1 and only the track and fill are drawn.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Pelritor.Setup.Controls;

/// <summary>
/// The progress bar: a rounded track filled to <see cref="Value"/> percent, with a light band
/// that sweeps along the filled part while motion is on.
/// </summary>
public sealed class ShimmerBar : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<ShimmerBar, double>(nameof(Value));

    public static readonly StyledProperty<IBrush?> TrackProperty =
        AvaloniaProperty.Register<ShimmerBar, IBrush?>(nameof(Track));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<ShimmerBar, IBrush?>(nameof(Fill));

    private static readonly TimeSpan Sweep = TimeSpan.FromMilliseconds(1600);

    /// <summary>
    /// -1 means no band has been placed yet. Once the loop runs, it holds the band's centre as a
    /// fraction of the filled width, from 0 up to but not including 1.
    /// </summary>
    private double _shimmer = -1;

    static ShimmerBar()
    {
        AffectsRender<ShimmerBar>(ValueProperty, TrackProperty, FillProperty);
    }

    public ShimmerBar()
    {
        // The band keeps sweeping while the bar is on screen.
        _ = new FrameLoop(this, elapsed =>
        {
            // TimeSpan division gives the number of sweeps so far, and the remainder keeps only
            // the place within the current sweep. For example, 2400 ms is 1.5 sweeps, which puts
            // the band at 0.5, the middle.
            _shimmer = elapsed / Sweep % 1;
            InvalidateVisual();
            // Returning true keeps the loop asking for frames until the control leaves the visual
            // tree.
            return true;
        });
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public IBrush? Track
    {
        get => GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    /// <summary>
    /// The height is always 8. The width takes all the room offered, or 200 when the parent offers
    /// unlimited width.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 200 : availableSize.Width, 8);

    public override void Render(DrawingContext context)
    {
        var height = Bounds.Height;
        var radius = height / 2;
        var track = new Rect(0, 0, Bounds.Width, height);
        if (Track is { } trackBrush)
            context.DrawRectangle(trackBrush, null, track, radius, radius);
        // Value is a percent clamped to 0–100. On a 400-wide bar, 25 fills 100, and 150 fills all
        // 400.
        var width = Bounds.Width * Math.Clamp(Value, 0, 100) / 100;
        if (width <= 0)
            return;
        // The fill is kept at least as wide as it is tall so the rounded ends still meet as a
        // circle. For example, Value 1 on a 400-wide bar gives 4, which is drawn as 8.
        var filled = new Rect(0, 0, Math.Max(width, height), height);
        if (Fill is { } fillBrush)
            context.DrawRectangle(fillBrush, null, filled, radius, radius);
        if (_shimmer < 0)
            return;
        // A band of white a fifth of the filled width, fading in and out at its edges.
        var at = _shimmer;
        // The relative gradient points span the filled rectangle, so the band travels only over
        // the filled part and scales with it. At 0.05 the first stop is clamped to 0.
        var band = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0, 255, 255, 255), Math.Max(0, at - 0.1)),
                new GradientStop(Color.FromArgb(90, 255, 255, 255), at),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), Math.Min(1, at + 0.1)),
            },
        };
        context.DrawRectangle(band, null, filled, radius, radius);
    }
}
