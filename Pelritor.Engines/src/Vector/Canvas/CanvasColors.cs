using System.Globalization;

namespace Pelritor.Engines.Vector.Canvas;

/// <summary>
/// Colours for note canvases.
/// </summary>
internal static class CanvasColors
{
    /// <summary>
    /// The presets, in the order the digits select them: 1..6.
    /// </summary>
    private static readonly (byte R, byte G, byte B)[] Presets =
    {
        (0xE9, 0x31, 0x47), // red
        (0xEC, 0x75, 0x00), // orange
        (0xE0, 0xAC, 0x00), // yellow
        (0x08, 0xB9, 0x4E), // green
        (0x00, 0xBF, 0xBC), // turquoise
        (0x78, 0x52, 0xEE), // violet
    };

    public const string Background = "#FFFFFF";
    public const string Text = "#222222";
    public const string Muted = "#5C5C5C";
    public const string Faint = "#ABABAB";
    public const string Accent = "#7852EE";
    public const string Border = "#D6D6D6";
    public const string Line = "#A6A6A6";
    public const string CodeBackground = "#F5F5F5";
    public const string Highlight = "#FFF3A3";

    /// <summary>
    /// A colour from <c>#RRGGBB</c>, <c>#RGB</c> or one of the presets <c>1</c>..<c>6</c>.
    /// </summary>
    public static (byte R, byte G, byte B)? Parse(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return null;
        color = color.Trim();
        if (color.Length == 1 && color[0] is >= '1' and <= '6')
            return Presets[color[0] - '1'];
        if (color[0] != '#') return null;
        string hex = color[1..];
        if (hex.Length == 3)
            hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length == 8)
            hex = hex[..6]; // #RRGGBBAA: the alpha is dropped
        return hex.Length == 6 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb)
            ? ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)
            : null;
    }

    /// <summary>Formats a colour as <c>#RRGGBB</c>.</summary>
    public static string Hex((byte R, byte G, byte B) color) =>
        $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>The colour mixed with white: its fill on the white board.</summary>
    public static string Tint((byte R, byte G, byte B) color, double amount)
    {
        byte Mix(byte value, double a) => (byte)Math.Round(255 + (value - 255) * a);
        return Hex((Mix(color.R, amount), Mix(color.G, amount), Mix(color.B, amount)));
    }

    /// <summary>The colour with less light; keeps lines readable on the board.</summary>
    public static string Darker((byte R, byte G, byte B) color, double amount = 0.25)
    {
        byte Dim(byte value, double a) => (byte)Math.Round(value * (1 - a));
        return Hex((Dim(color.R, amount), Dim(color.G, amount), Dim(color.B, amount)));
    }
}
