using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>A width and height to fit into.</summary>
public sealed class CustomImageSize
{
    public const int MinSide = 16;
    public const int MaxSide = 16384;

    /// <summary>A side too large to clamp, for the free shapes.</summary>
    public const int FreeSide = 16384;
    public const int MinDpi = 1;
    public const int MaxDpi = 9600;

    /// <summary>Unit the dimensions are given in.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<SizeUnit>))]
    public SizeUnit Unit { get; set; } = SizeUnit.Pixels;

    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public bool LockAspect { get; set; }
    public bool ShrinkOnly { get; set; }

    /// <summary>Pixel resolution for a physical unit, used alongside the sizes.</summary>
    public int Dpi { get; set; } = 300;

    [JsonIgnore]
    public int ClampedWidth => Math.Clamp(Width, MinSide, MaxSide);
    [JsonIgnore]
    public int ClampedHeight => Math.Clamp(Height, MinSide, MaxSide);

    /// <summary>How far an image this size is scaled to fit the frame; capped at 1 when shrink-only.</summary>
    /// <param name="width">The image's pixel width.</param>
    /// <param name="height">The image's pixel height.</param>
    public double FitScale(double width, double height)
    {
        var scale = Math.Min(ClampedWidth / width, ClampedHeight / height);
        return ShrinkOnly ? Math.Min(1, scale) : scale;
    }

    /// <summary>Pixels in the given length of a unit at a resolution.</summary>
    /// <param name="value">The length in the unit.</param>
    /// <param name="unit">The unit: pixels, centimetres, millimetres, or inches.</param>
    /// <param name="dpi">Pixels per inch.</param>
    public static int ToPixels(double value, SizeUnit unit, int dpi) =>
        (int)Math.Round(unit == SizeUnit.Pixels ? value : value / PerInch(unit) * dpi, MidpointRounding.AwayFromZero);

    /// <summary>How many of the unit make one inch.</summary>
    /// <param name="unit">The unit.</param>
    public static double PerInch(SizeUnit unit) => unit switch
    {
        SizeUnit.Centimetres => 25.4 / 10,
        SizeUnit.Millimetres => 25.4,
        SizeUnit.Inches => 1,
        _ => 0,
    };

    /// <summary>The pixel count back in the unit at a resolution, for filling the fields in.</summary>
    /// <param name="pixels">The pixel count.</param>
    /// <param name="unit">The unit.</param>
    /// <param name="dpi">Pixels per inch.</param>
    public static double FromPixels(int pixels, SizeUnit unit, int dpi)
    {
        if (unit == SizeUnit.Pixels)
        {
            return pixels;
        }

        return Math.Round(pixels * PerInch(unit) / dpi, unit == SizeUnit.Millimetres ? 1 : 2);
    }
}
