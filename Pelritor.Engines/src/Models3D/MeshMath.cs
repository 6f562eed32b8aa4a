using System.Numerics;

namespace Pelritor.Engines.Models3D;

internal static class MeshMath
{
    /// <summary>
    /// Rotates a Z-up model into Y-up: the up axis changes, nothing else — no
    /// handedness flip, no model put on the ground, no scaling, so triangle
    /// winding is kept.
    /// </summary>
    public static readonly Matrix4x4 ZUpToYUp = new(
        1, 0, 0, 0,
        0, 0, -1, 0,
        0, 1, 0, 0,
        0, 0, 0, 1);

    /// <summary>X stays, Y becomes Z going up and Z becomes -Y.</summary>
    public static Vector3 ToZUp(Vector3 v) => new(v.X, -v.Z, v.Y);

    /// <summary>X stays, Z becomes Y going up and Y becomes -Z.</summary>
    public static Vector3 ToYUp(Vector3 v) => new(v.X, v.Z, -v.Y);

    public static float SrgbToLinear(float c) =>
        c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);

    public static float LinearToSrgb(float c) =>
        c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;

    public static Vector4 SrgbToLinear(Vector4 c) =>
        new(SrgbToLinear(c.X), SrgbToLinear(c.Y), SrgbToLinear(c.Z), c.W);

    public static Vector4 LinearToSrgb(Vector4 c) =>
        new(LinearToSrgb(c.X), LinearToSrgb(c.Y), LinearToSrgb(c.Z), c.W);

    public static byte ToByte(float value) => (byte)Math.Clamp((int)MathF.Round(value * 255f), 0, 255);

    /// <summary>A colour as `#RRGGBB` when opaque and `#RRGGBBAA` otherwise, sRGB.</summary>
    public static string ToHex(Vector4 srgb)
    {
        string hex = $"#{ToByte(srgb.X):X2}{ToByte(srgb.Y):X2}{ToByte(srgb.Z):X2}";
        return ToByte(srgb.W) is 255 ? hex : hex + ToByte(srgb.W).ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static Vector4? ParseHex(string? text)
    {
        if (text is null || !text.StartsWith('#')) return null;
        string hex = text[1..];
        if (hex.Length is 3) hex = string.Concat(hex.Select(c => $"{c}{c}"));
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint rgba)) return null;
        if (hex.Length is 6) rgba = rgba << 8 | 0xFF;
        return new Vector4((rgba >> 24) / 255f, (rgba >> 16 & 255) / 255f, (rgba >> 8 & 255) / 255f, (rgba & 255) / 255f);
    }
}
