using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelritor.Engines.Media;

/// <summary>Crop geometry in pixels: the cropped size and its top-left offset.</summary>
internal readonly record struct CropBox(int Width, int Height, int X, int Y);

/// <summary>A container muxer with optional video and audio codec names for ffmpeg.</summary>
internal sealed record MediaTarget(string Muxer, string? VideoCodec, string? AudioCodec);

/// <summary>One ffmpeg invocation (a single pass or one half of a two-pass encode) and its share of the total encode work.</summary>
internal sealed record FfmpegPass(IReadOnlyList<string> Arguments, double Weight);

/// <summary>What we know about a video stream from probing its container header. Width/height are
/// the coded frame size; <see cref="SampleAspect"/> is the pixel aspect ratio; <see cref="Rotation"/> is the display
/// rotation in degrees.</summary>
internal sealed record VideoStreamInfo(
    int Width,
    int Height,
    double SampleAspect,
    int Rotation,
    double FrameRate,
    string? Codec = null,
    string? PixelFormat = null,
    VideoColor? Color = null,
    string? HeaderHash = null)
{
    // Suffixes match anywhere in the name so endian-tagged formats ("gbrp12le", "yuv444p12le") are caught,
    // while 8-bit 4:4:4 ("yuv444p") is not.
    private static readonly string[] HighBitDepthSuffixes = ["p10", "p12", "p14", "p16"];

    // Prefixes catch the semi-planar and packed high-depth families ("p010le", "y210le", "v210", ...).
    private static readonly string[] HighBitDepthPrefixes = ["p010", "p012", "p016", "p210", "p216", "p410", "p416", "y210", "y212", "v210"];

    // Pixel formats that carry an alpha plane.
    private static readonly string[] AlphaPrefixes = ["yuva", "rgba", "bgra", "argb", "abgr", "gbrap", "ya8", "ya16", "ayuv", "vuya"];

    /// <summary>True when the pixel format carries more than 8 bits per component.</summary>
    public bool IsHighBitDepth => PixelFormat is { } format &&
                                  (HighBitDepthSuffixes.Any(s => format.Contains(s, StringComparison.Ordinal)) ||
                                   HighBitDepthPrefixes.Any(p => format.StartsWith(p, StringComparison.Ordinal)));

    /// <summary>True when the pixel format carries an alpha plane (<c>yuva420p</c>, <c>rgba</c>, ...).</summary>
    public bool HasAlpha => PixelFormat is { } format &&
                            AlphaPrefixes.Any(p => format.StartsWith(p, StringComparison.Ordinal));

    /// <summary>True for an HDR transfer function (<c>smpte2084</c> PQ or <c>arib-std-b67</c> HLG).</summary>
    public bool IsHdr => Color?.Transfer is "smpte2084" or "arib-std-b67";

    /// <summary>True when the display rotation swaps the reported width and height.</summary>
    public bool IsRotated => Math.Abs(Rotation % 180) == 90;

    /// <summary>The displayed height once rotation is applied (width and height swap at 90°/270°).</summary>
    public int DisplayHeight => IsRotated ? Width : Height;

    /// <summary>The displayed width/height (aspect) ratio: width * SAR / height, folded by a 90°/270° rotation. 16:9 when unknown.</summary>
    public double DisplayAspect
    {
        get
        {
            if (Width <= 0 || Height <= 0)
                return 16.0 / 9.0;
            double aspect = (double)Width * SampleAspect / Height;
            return IsRotated ? 1.0 / aspect : aspect;
        }
    }
}

/// <summary>Colour tagging of a video stream. Every member may be <c>null</c> (the header does not say).</summary>
internal sealed record VideoColor(string? Primaries, string? Transfer, string? Matrix, string? Range);

/// <summary>An embedded subtitle track the probe found, with the container's language tag.</summary>
internal sealed record SubtitleStreamInfo(int Index, string? Codec, string? Language);
