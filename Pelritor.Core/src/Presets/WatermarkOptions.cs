/*
 * Holds watermark settings with defaults, a shallow copy, and a check that throws on the first bad
 * value. Validate skips every check while Enabled is false, so disabled options always pass.
 * Static template texts and a set of format names sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

public sealed class WatermarkOptions
{
    public bool Enabled { get; set; }
    public string Text { get; set; } = "Borrador";
    public string LogoPath { get; set; } = "";
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 36;
    public bool UseRelativeSize { get; set; } = true;
    public double RelativeSizePercent { get; set; } = 35;
    public double Opacity { get; set; } = .18;
    public double Rotation { get; set; } = -30;
    public bool Tile { get; set; }
    public WatermarkPosition Position { get; set; } = WatermarkPosition.Center;
    public double MarginPercent { get; set; } = 5;
    public string Color { get; set; } = "#374151";
    /// <summary>
    /// A memberwise copy is enough because every property is a value type, an enum or a string.
    /// </summary>
    public WatermarkOptions Clone() => (WatermarkOptions)MemberwiseClone();
    public void Validate()
    {
        if (!Enabled) return;
        // Text alone, a logo path alone, or both will do; blank text and a blank path fail.
        if (string.IsNullOrWhiteSpace(Text) && string.IsNullOrWhiteSpace(LogoPath)) throw new ArgumentException("Watermark needs text, a raster logo, or both.");
        if ((Text?.Length ?? 0) > 1000) throw new ArgumentException("Watermark text cannot exceed 1000 characters.");
        Range(FontSize, 4, 512, nameof(FontSize)); Range(RelativeSizePercent, 1, 100, nameof(RelativeSizePercent)); Range(Opacity, .01, 1, nameof(Opacity));
        Range(Rotation, -180, 180, nameof(Rotation)); Range(MarginPercent, 0, 45, nameof(MarginPercent));
        if (!Enum.IsDefined(Position)) throw new ArgumentException("Unknown watermark position.");
        // Needs exactly '#' plus six hex digits in either case: "#374151" passes, "#fff" fails.
        if (Color is null || Color.Length != 7 || Color[0] != '#' || !Color.Skip(1).All(Uri.IsHexDigit)) throw new ArgumentException("Watermark color must be #RRGGBB.");
    }
    /// <summary>
    /// NaN and infinities are rejected first, because every comparison with NaN is false and would
    /// slip past the bounds; the bounds themselves are inclusive.
    /// </summary>
    private static void Range(double value, double min, double max, string name) { if (!double.IsFinite(value) || value<min||value>max) throw new ArgumentOutOfRangeException(name, $"Watermark {name} must be between {min} and {max}."); }
    public static IReadOnlyList<string> Templates { get; } = Array.AsReadOnly(["Borrador", "Confidencial", "Revisado", "Aprobado", "Mgr. Brisatix Pelvino Norletra"]);
    /// <summary>
    /// Lookups ignore case, so "PDF" matches "pdf".
    /// </summary>
    public static IReadOnlySet<string> SupportedFormats { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "pdf", "png", "jpg", "webp", "bmp", "tiff" };
}
