/*
 * Fills the control with the background brush, then paints two radial accent glows over it. Each
 * glow is a gradient from the accent colour at a clamped opacity to fully transparent. All three
 * styled properties trigger a repaint, and the glow brushes are rebuilt from Accent and Intensity
 * on every Render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Pelritor.Setup.Controls;

/// <summary>
/// The window's background: the page colour with a soft glow of the accent in two corners;
/// <see cref="Intensity"/> is how strong the glow is.
/// </summary>
public sealed class SoftBackdrop : Control
{
    public static readonly StyledProperty<IBrush?> BackgroundProperty =
        AvaloniaProperty.Register<SoftBackdrop, IBrush?>(nameof(Background));

    public static readonly StyledProperty<Color> AccentProperty =
        AvaloniaProperty.Register<SoftBackdrop, Color>(nameof(Accent), Color.Parse("#7F77DD"));

    public static readonly StyledProperty<double> IntensityProperty =
        AvaloniaProperty.Register<SoftBackdrop, double>(nameof(Intensity), 0.3);

    static SoftBackdrop()
    {
        AffectsRender<SoftBackdrop>(BackgroundProperty, AccentProperty, IntensityProperty);
    }

    public IBrush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public Color Accent
    {
        get => GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public double Intensity
    {
        get => GetValue(IntensityProperty);
        set => SetValue(IntensityProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        // The rectangle is built from the size alone so it starts at the local origin, since
        // Bounds also carries the control's position in its parent.
        var bounds = new Rect(Bounds.Size);
        if (Background is { } background)
            context.FillRectangle(background, bounds);
        // One glow at the top left, a weaker one at the bottom right.
        Glow(context, bounds, new RelativePoint(0.1, 0, RelativeUnit.Relative), Intensity);
        // The opacity comes from the strength. With the default Intensity of 0.3, the top-left
        // centre gets alpha 76 (255 × 0.3, truncated) and the bottom-right centre gets 45 (255 ×
        // 0.18). Intensities above 1 are clamped to full opacity.
        Glow(context, bounds, new RelativePoint(0.95, 1, RelativeUnit.Relative), Intensity * 0.6);
    }

    private void Glow(DrawingContext context, Rect bounds, RelativePoint center, double strength)
    {
        // The centre and radii are relative to the bounds, so each glow fades out at 0.7 of the
        // control's width and height from its centre. Only Accent's RGB channels are used; its own
        // alpha is ignored.
        var brush = new RadialGradientBrush
        {
            Center = center,
            GradientOrigin = center,
            RadiusX = new RelativeScalar(0.7, RelativeUnit.Relative),
            RadiusY = new RelativeScalar(0.7, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromArgb((byte)(255 * Math.Clamp(strength, 0, 1)), Accent.R, Accent.G, Accent.B), 0),
                new GradientStop(Color.FromArgb(0, Accent.R, Accent.G, Accent.B), 1),
            },
        };
        // The brush covers the whole control; past the radius, only the transparent last stop
        // shows.
        context.FillRectangle(brush, bounds);
    }
}
