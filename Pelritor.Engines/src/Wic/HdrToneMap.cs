using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelritor.Engines.Wic;

/// <summary>
/// Shoulder curve used when turning HDR pixels into SDR.
/// </summary>
/// <remarks>
/// <para>
/// A display reaches white at a fixed luminance, so the SDR encodings written here
/// cannot carry more than white. Rather than dividing by the peak, the frame is sized
/// against a <i>reference white</i> -- the brightest value that is still allowed to
/// read as white, taken from a percentile of the luminance. A few very bright pixels
/// then cannot push the rest of the image down into the bottom of the range.
/// </para>
/// <para>
/// What sits above that reference is packed into the headroom between white and
/// <c>peak / white</c>. The curve is Reinhard's
/// t·(1 + t/r²)/(1 + t), hooked onto the identity at the knee so everything below
/// it comes out as the clipping decode does. A pixel brighter than the reference
/// lands in the headroom rather than on white, so clipped highlights keep texture.
/// </para>
/// </remarks>
internal sealed class HdrToneMap
{
    /// <summary>
    /// Fraction of the sorted luminances below the reference; the remaining 1 % may
    /// sit above it.
    /// </summary>
    public const double WhitePercentile = 0.99;

    /// <summary>
    /// Upper limit of the reference, two stops above SDR white.
    /// </summary>
    /// <remarks>
    /// A frame brighter than the limit keeps its headroom between the limit and
    /// <c>peak / white</c>, so the shoulder still flattens it.
    /// </remarks>
    public const float MaxWhite = 4f;

    /// <summary>Threshold of the shoulder curve, as a fraction of its reference.</summary>
    public const float Knee = 0.8f;

    private const int MaxSamples = 65536;

    private readonly float _white;
    private readonly float _range;

    public HdrToneMap(float white, float peak)
    {
        _white = white;
        _range = Math.Max(1f, (peak / white - Knee) / (1f - Knee));
    }

    /// <summary>
    /// Scene luminance that reads as white: the 99th percentile, limited to 1..<see cref="MaxWhite"/>.
    /// </summary>
    /// <remarks>
    /// Anything below 1 is already within SDR range and leaves the image alone;
    /// anything above <see cref="MaxWhite"/> clips there. A frame from which no
    /// luminance could be read keeps 1.
    /// </remarks>
    public static float ReferenceWhite(IReadOnlyList<float> luminances)
    {
        if (luminances.Count == 0)
            return 1f;
        var sorted = luminances.ToArray();
        Array.Sort(sorted);
        var value = sorted[(int)Math.Round(WhitePercentile * (sorted.Length - 1))];
        return float.IsNaN(value) ? 1f : Math.Clamp(value, 1f, MaxWhite);
    }

    /// <summary>Row stride that keeps the downscaled image at most <see cref="MaxSamples"/> pixels.</summary>
    public static long SampleStep(long pixels) => Math.Max(1L, (pixels + MaxSamples - 1) / MaxSamples);

    /// <summary>Rec. 709 luma of a linear pixel.</summary>
    public static float Luminance(float r, float g, float b)
        => 0.2126f * Positive(r) + 0.7152f * Positive(g) + 0.0722f * Positive(b);

    /// <summary>A pixel's largest channel.</summary>
    public static float MaxChannel(float r, float g, float b)
        => Math.Max(Positive(r), Math.Max(Positive(g), Positive(b)));

    /// <summary>The shoulder curve for a value relative to white; <see cref="Map"/> applies it per pixel.</summary>
    public float Curve(float relative)
    {
        if (relative <= Knee)
            return relative;
        var t = (relative - Knee) / (1f - Knee);
        var rolled = t * (1f + t / (_range * _range)) / (1f + t);
        return Math.Min(1f, Knee + (1f - Knee) * rolled);
    }

    /// <summary>
    /// Writes the 8-bit pixel for linear light that is red, green and blue
    /// relative to scene white (1 = white). Scaled together so a colour keeps its hue.
    /// </summary>
    public void Map(float r, float g, float b, float a, Span<byte> rgba)
    {
        r = Positive(r) / _white;
        g = Positive(g) / _white;
        b = Positive(b) / _white;
        var peak = Math.Max(r, Math.Max(g, b));
        var scale = peak > Knee ? Curve(peak) / peak : 1f;
        rgba[0] = Encode(r * scale);
        rgba[1] = Encode(g * scale);
        rgba[2] = Encode(b * scale);
        rgba[3] = (byte)Math.Round(Math.Clamp(float.IsNaN(a) ? 1f : a, 0f, 1f) * 255f);
    }

    /// <summary>sRGB opto-electronic transfer, rounded to the nearest of 256 levels.</summary>
    public static byte Encode(float linear)
        => EncodeTable[(int)(Math.Clamp(linear, 0f, 1f) * (EncodeTable.Length - 1) + 0.5f)];

    /// <remarks>
    /// One 16-bit lookup rather than the transfer function per pixel.
    /// </remarks>
    private static readonly byte[] EncodeTable = Enumerable.Range(0, 1 << 16)
        .Select(i => { var l = i / 65535.0; return (byte)Math.Round((l <= 0.0031308 ? 12.92 * l : 1.055 * Math.Pow(l, 1 / 2.4) - 0.055) * 255.0); })
        .ToArray();

    private static float Positive(float value)
        => value > 0f ? Math.Min(value, 65504f) : 0f;
}
