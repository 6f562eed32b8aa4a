using System.Numerics;

namespace Pelritor.Engines.Models3D;

/// <summary>
/// One material, reduced to what a converter can carry between formats: a base
/// colour in linear light and one optional base-colour texture.
/// </summary>
internal sealed class Material3D
{
    public string Name { get; set; } = "";

    /// <summary>Base colour as linear RGBA. Colour spaces are crossed once, on the way in or out.</summary>
    public Vector4 BaseColor { get; set; } = Vector4.One;

    /// <summary>The base-colour texture, or null.</summary>
    public Texture3D? BaseColorTexture { get; set; }

    /// <summary>Whether the material is double-sided.</summary>
    public bool DoubleSided { get; set; }
}

/// <summary>An encoded texture image — PNG, JPEG or WebP bytes — and where it came from.</summary>
internal sealed record Texture3D(byte[] Data, string Extension, string Name)
{
    /// <summary>The container format of the bytes, by signature rather than by the name the source gave them.</summary>
    public static string Sniff(ReadOnlySpan<byte> data, string fallback) =>
        data.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) ? "png"
        : data.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? "jpg"
        : data.Length > 12 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8) ? "webp"
        : data.StartsWith("BM"u8) ? "bmp"
        : data.StartsWith("GIF8"u8) ? "gif"
        : fallback.TrimStart('.').ToLowerInvariant() is "jpeg" ? "jpg" : fallback.TrimStart('.').ToLowerInvariant();
}
