namespace Pelritor.Core.Gallery;

/// <summary>
/// Reads the format, dimensions and animation flag straight off an image's
/// header - without decoding a single pixel, and without loading a full
/// image codec just to ask two numbers.
///
/// <para>Every format in scope keeps its dimensions in the very first few
/// bytes, in a shape that doesn't move between versions:</para>
/// <list type="bullet">
/// <item><description>PNG - the first chunk is IHDR, always, per spec.</description></item>
/// <item><description>JPEG - a handful of optional segments come first, but each
/// is length-prefixed, so walking past them is deliberate rather than guesswork.</description></item>
/// <item><description>WebP - extended files put a VP8X chunk first with the
/// dimensions inline; plain lossy/lossless files put them right after the
/// frame sync.</description></item>
/// </list>
///
/// <para>Never throws on truncation or a wrong length field: returns null
/// instead.</para>
/// </summary>
public readonly record struct GalleryImageInfo(string Format, int Width, int Height, bool Animated);

public static class GalleryImageHeader
{
    private static readonly byte[] PngSig = [137, 80, 78, 71, 13, 10, 26, 10];

    public static GalleryImageInfo? Read(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 24 && data[..8].SequenceEqual(PngSig)) return Png(data);
        if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) return Jpeg(data);
        if (data.Length >= 30 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8)) return WebP(data);
        return null;
    }

    /// <summary>
    /// IHDR is mandatory right after the 8-byte signature; acTL (animation
    /// control, required by spec to precede the first IDAT) isn't guaranteed
    /// to be there at all, so say animated only when it actually is.
    /// </summary>
    private static GalleryImageInfo? Png(ReadOnlySpan<byte> data)
    {
        if (!data[12..16].SequenceEqual("IHDR"u8)) return null;
        var w = ReadU32BE(data, 16);
        var h = ReadU32BE(data, 20);
        // A corrupt IHDR claiming zero or more than 2^31-1 pixels isn't worth
        // propagating.
        if (w == 0 || w > int.MaxValue || h == 0 || h > int.MaxValue) return null;

        bool animated = false;
        int p = 8;
        while (p + 8 <= data.Length)
        {
            var len = ReadU32BE(data, p);
            var type = data.Slice(p + 4, 4);
            if (type.SequenceEqual("acTL"u8))
            {
                animated = true;
                break;
            }

            // IDAT (or a length near 2^31-1, or one running past the end)
            // means nothing useful left before the first frame - stop here
            // rather than trust a bad length field to walk off into the
            // middle of compressed pixel data.
            if (type.SequenceEqual("IDAT"u8) || len > 0x7FFFFFF3 || p + 12L + len > data.Length) break;
            p += 12 + (int)len;
        }

        return new("png", (int)w, (int)h, animated);
    }

    /// <summary>
    /// JPEG has no fixed offset for the dimensions - optional segments
    /// (EXIF/ICC/etc.) all sit between SOI and the frame header, each with its
    /// own length. Stops at SOS/EOI rather than trying to interpret the
    /// compressed data after that point as another marker.
    /// </summary>
    private static GalleryImageInfo? Jpeg(ReadOnlySpan<byte> data)
    {
        int p = 2;
        while (p + 4 <= data.Length)
        {
            if (data[p] != 0xFF) return null;
            byte marker = data[p + 1];
            if (marker == 0xFF) { p++; continue; } // fill bytes

            // Standalone markers carry no length field of their own:
            // RSTn (0xD0-0xD7), SOI (0xD8), and 0x01 (TEM).
            if (marker is >= 0xD0 and <= 0xD7 or 0xD8 or 0x01)
            {
                p += 2;
                continue;
            }

            var len = ReadU16BE(data, p + 2);
            if (len < 2) return null;

            // Frame headers - SOF0 and the progressive/extended variants,
            // minus the three 0xC4/C8/CC imposters that aren't frame
            // headers despite sitting in the same range.
            bool sof = marker is >= 0xC0 and <= 0xCF
                       && marker is not 0xC4 and not 0xC8 and not 0xCC;
            if (sof)
            {
                if (p + 9 > data.Length) return null;
                var h = ReadU16BE(data, p + 5);
                var w = ReadU16BE(data, p + 7);
                return h == 0 || w == 0 ? null : new GalleryImageInfo("jpeg", w, (int)h, false);
            }

            if (marker is 0xD9 or 0xDA) return null; // EOI / SOS
            p += 2 + len;
        }

        return null;
    }

    /// <summary>
    /// VP8X (extended) carries width/height inline as 24-bit fields with a -1
    /// bias; VP8 (lossy) and VP8L (lossless) each have their own header shape
    /// right after the RIFF wrapper. ANIM/ANMF chunks flag animation. A VP8 or
    /// VP8L frame header only fills in dimensions when none were found yet; a
    /// VP8X chunk always sets them.
    /// </summary>
    private static GalleryImageInfo? WebP(ReadOnlySpan<byte> data)
    {
        int? width = null, height = null;
        bool animated = false;

        int p = 12;
        while (p + 8 <= data.Length)
        {
            var fourCC = data.Slice(p, 4);
            var size = ReadU32LE(data, p + 4);
            int body = p + 8;
            if (size > 0x7FFFFFF6u) return null;

            // Clamp to what's actually in the file rather than trusting the
            // declared size alone - a body that runs off the end is corrupt
            // either way, but this keeps the reads below from going out of
            // bounds to get that answer.
            int take = (int)Math.Min(size, (uint)(data.Length - body));
            var chunk = data.Slice(body, take);

            if (fourCC.SequenceEqual("VP8X"u8) && chunk.Length >= 10)
            {
                animated |= (chunk[0] & 0x02) != 0;
                width = 1 + (chunk[4] | chunk[5] << 8 | chunk[6] << 16);
                height = 1 + (chunk[7] | chunk[8] << 8 | chunk[9] << 16);
            }
            else if (fourCC.SequenceEqual("ANIM"u8) || fourCC.SequenceEqual("ANMF"u8))
            {
                animated = true;
            }
            else if (fourCC.SequenceEqual("VP8 "u8) && width is null && chunk.Length >= 10)
            {
                if (chunk[3] != 0x9D || chunk[4] != 0x01 || chunk[5] != 0x2A) return null;
                width = ReadU16LE(chunk, 6) & 0x3FFF;
                height = ReadU16LE(chunk, 8) & 0x3FFF;
            }
            else if (fourCC.SequenceEqual("VP8L"u8) && width is null && chunk.Length >= 5)
            {
                if (chunk[0] != 0x2F) return null;
                var bits = ReadU32LE(chunk, 1);
                width = 1 + ((int)bits & 0x3FFF);
                height = 1 + ((int)(bits >>> 14) & 0x3FFF);
            }

            long next = body + (long)size + (size & 1); // chunks are even-aligned
            if (next > data.Length) break;
            p = (int)next;
        }

        return width is > 0 && height is > 0 ? new GalleryImageInfo("webp", width.Value, height.Value, animated) : null;
    }

    private static uint ReadU32BE(ReadOnlySpan<byte> data, int i) =>
        (uint)(data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3]);

    private static uint ReadU32LE(ReadOnlySpan<byte> data, int i) =>
        (uint)(data[i] | data[i + 1] << 8 | data[i + 2] << 16 | data[i + 3] << 24);

    private static ushort ReadU16BE(ReadOnlySpan<byte> data, int i) => (ushort)(data[i] << 8 | data[i + 1]);
    private static ushort ReadU16LE(ReadOnlySpan<byte> data, int i) => (ushort)(data[i] | data[i + 1] << 8);
}
