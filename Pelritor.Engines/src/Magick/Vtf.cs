namespace Pelritor.Engines.Magick;

using ImageMagick;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

/// <summary>
/// Decodes Valve Texture Format (VTF) files - the textures Source-engine games ship.
/// Magick.NET has no VTF coder, so Pelritor decodes the texture itself.
/// </summary>
internal static partial class Vtf
{
    // The VTF pixel formats (from the Valve texture spec).
    internal enum Format
    {
        Rgba8888,
        Abgr8888,
        Rgb888,
        Bgr888,
        Rgb565,
        I8,
        Ia88,
        P8,
        A8,
        Rgb888Bluescreen,
        Bgr888Bluescreen,
        Argb8888,
        Bgra8888,
        Dxt1,
        Dxt3,
        Dxt5,
        Bgrx8888,
        Bgr565,
        Bgrx5551,
        Bgra4444,
        Dxt1OneBitAlpha,
        Bgra5551,
        Uv88,
        Uvwq8888,
        Rgba16161616F,
        Rgba16161616,
        Uvlx8888
    }

    const uint NoFormat = 0xFFFFFFFF;    // no image format (an empty mipmap)
    const uint EnvironmentMap = 0x4000;  // the texture is a cubemap
    const uint HighResResource = 0x30;   // the resource holding the image data
    const byte NoDataFlag = 0x02;        // a resource's "no data chunk" flag bit
    internal const int MaxSide = 16384;
    internal const long MaxPixels = 268_435_456;

    internal static bool FitsBudget(int width, int height, int frames) =>
        (long)width * height * frames <= MaxPixels;

    /// <summary>
    /// Reads a VTF file into a collection - one image per frame; an animated
    /// texture also gets its frame delays, so it plays when converted to an
    /// image that animates.
    /// </summary>
    public static MagickImageCollection Read(string path)
    {
        var data = File.ReadAllBytes(path);
        var info = ReadInfo(data);

        var collection = new MagickImageCollection();

        try
        {
            foreach (var pixels in DecodeFrames(data, info))
            {
                var image = new MagickImage();

                image.ReadPixels(pixels, new PixelReadSettings(
                    (uint)info.Width,
                    (uint)info.Height,
                    StorageType.Char,
                    PixelMapping.RGBA));

                // VTF animations carry no per-frame delays; show the usual 10 fps (centiseconds)
                if (info.Frames > 1)
                {
                    image.AnimationDelay = 10;
                }

                collection.Add(image);
            }
        }
        catch
        {
            collection.Dispose();

            throw;
        }

        return collection;
    }

    /// <summary>
    /// Reads the header and checks the image data is all there.
    /// </summary>
    internal static Info ReadInfo(ReadOnlySpan<byte> data)
    {
        if (data.Length < 64 || !data[..4].SequenceEqual("VTF\0"u8))
        {
            throw new InvalidDataException("This is not a Valve texture (VTF) file.");
        }

        var major = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        var minor = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);

        if (major != 7 || minor is < 0 or > 5)
        {
            throw new InvalidDataException($"VTF version {major}.{minor} is not supported (7.0 to 7.5 are).");
        }

        var flags = BinaryPrimitives.ReadUInt32LittleEndian(data[12..]);
        var width = BinaryPrimitives.ReadUInt16LittleEndian(data[16..]);
        var height = BinaryPrimitives.ReadUInt16LittleEndian(data[18..]);
        var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(data[20..]);
        int frames = BinaryPrimitives.ReadUInt16LittleEndian(data[24..]);
        var firstFrame = BinaryPrimitives.ReadUInt16LittleEndian(data[26..]);
        var format = BinaryPrimitives.ReadUInt32LittleEndian(data[52..]);
        int mipmaps = data[56];
        var lowResFormat = BinaryPrimitives.ReadUInt32LittleEndian(data[57..]);
        var lowResWidth = data[61];
        var lowResHeight = data[62];
        var depth = minor < 2 || data.Length < 65
            ? 1
            : BinaryPrimitives.ReadUInt16LittleEndian(data[63..]);

        if (width == 0 || height == 0)
        {
            throw new InvalidDataException("The VTF file has no pixels.");
        }

        if (width > MaxSide || height > MaxSide)
        {
            throw new InvalidDataException($"The texture is too large to read ({width} × {height}; Pelritor reads up to {MaxSide} px a side).");
        }

        if (format > (uint)Format.Uvlx8888)
        {
            throw new InvalidDataException($"The VTF file uses an unknown image format ({format}).");
        }

        if (format == (uint)Format.P8)
        {
            throw new InvalidDataException("The VTF file uses the palette format P8, which Pelritor can't read.");
        }

        frames = Math.Max(1, frames);
        mipmaps = Math.Max(1, mipmaps);

        if (mipmaps > MaxMipmaps(width, height))
        {
            throw new InvalidDataException($"The VTF file claims {mipmaps} mipmaps; a {width} × {height} texture has at most {MaxMipmaps(width, height)}.");
        }

        depth = Math.Max(1, depth);
        var faces = (flags & EnvironmentMap) == 0 ? 1 : minor < 5 && firstFrame != 0xFFFF ? 7 : 6;

        if (!FitsBudget(width, height, frames))
        {
            throw new InvalidDataException($"The texture is too large to read ({width} × {height}, {frames} frames).");
        }

        long imageData;

        if (minor >= 3)
        {
            // The image is one of the resource entries after the header.
            var resourceCount = (uint)(data.Length >= 72 ? BinaryPrimitives.ReadUInt32LittleEndian(data[68..]) : 0);
            imageData = -1;

            for (var i = 0; i < (long)resourceCount && 80 + ((i + 1) * 8) <= data.Length; i++)
            {
                var entry = data.Slice(80 + (i * 8), 8);

                if ((entry[0] | (entry[1] << 8) | (entry[2] << 16)) == HighResResource
                    && (entry[3] & NoDataFlag) == 0)
                {
                    imageData = BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
                }
            }

            if (imageData < 0)
            {
                throw new InvalidDataException("The VTF file has no image data.");
            }
        }
        else
        {
            // Version 7.0-7.2 keep the thumbnail first, then the image.
            var lowResSize = lowResFormat == NoFormat || lowResFormat > (uint)Format.Uvlx8888 || lowResWidth == 0 || lowResHeight == 0
                ? 0
                : DataSize((Format)lowResFormat, lowResWidth, lowResHeight);

            imageData = headerSize + lowResSize;
        }

        var total = TotalDataSize((Format)format, width, height, mipmaps, frames, faces, depth);

        // A VTF file ends at its last mipmap - a file that stops short is cut off.
        if (imageData + total > data.Length)
        {
            throw new InvalidDataException("The VTF file is cut off: it holds less image data than its header claims.");
        }

        return new Info(major, minor, width, height, flags, frames, (Format)format, mipmaps, faces, depth, imageData);
    }

    /// <summary>
    /// How many bytes a single face of a texture with this format and size needs.
    /// </summary>
    internal static long DataSize(Format format, int width, int height) => format switch
    {
        Format.Dxt1 or Format.Dxt3 or Format.Dxt5 or Format.Dxt1OneBitAlpha
            => Blocks(width) * Blocks(height) * (format is Format.Dxt1 or Format.Dxt1OneBitAlpha ? 8L : 16),
        _ => (long)width * height * BytesPerPixel(format)
    };

    static long Blocks(int side) => Math.Max(1, (side + 3) / 4);

    /// <summary>
    /// The most mipmaps a texture with these dimensions can have - down to 1x1. VTF defines nothing above that.
    /// </summary>
    internal static int MaxMipmaps(int width, int height) =>
        1 + BitOperations.Log2((uint)Math.Max(1, Math.Max(width, height)));

    // Mipmap sizes halve (rounding down), never below 1x1.
    static long TotalDataSize(Format format, int width, int height, int mipmaps, int frames, int faces, int depth)
    {
        long total = 0;

        for (var mip = 0; mip < mipmaps; mip++)
        {
            total += DataSize(format, Math.Max(1, width >> mip), Math.Max(1, height >> mip))
                * frames * faces * Math.Max(1, depth >> mip);
        }

        return total;
    }

    static int BytesPerPixel(Format format) => format switch
    {
        Format.I8 or Format.P8 or Format.A8 => 1,
        Format.Rgb565 or Format.Ia88 or Format.Bgr565 or Format.Bgrx5551
            or Format.Bgra4444 or Format.Bgra5551 or Format.Uv88 => 2,
        Format.Rgb888 or Format.Bgr888 or Format.Rgb888Bluescreen or Format.Bgr888Bluescreen => 3,
        Format.Rgba16161616F or Format.Rgba16161616 => 8,
        _ => 4
    };

    /// <summary>
    /// Decodes every frame of a texture to an RGBA buffer (width × height × 4 bytes, left-to-right rows).
    /// </summary>
    internal static List<byte[]> DecodeFrames(byte[] data, Info info)
    {
        // The biggest mip comes last: skip past the smaller mips, their sizes known in closed form.
        var offset = info.DataOffset;

        for (var mip = info.Mipmaps - 1; mip >= 1; mip--)
        {
            var mipSize = DataSize(info.Format, Math.Max(1, info.Width >> mip), Math.Max(1, info.Height >> mip));

            offset += mipSize * info.Frames * info.Faces * Math.Max(1, info.Depth >> mip);
        }

        var mip0 = DataSize(info.Format, info.Width, info.Height);
        var frames = new List<byte[]>(info.Frames);

        for (var frame = 0; frame < info.Frames; frame++)
        {
            var frameOffset = offset + (mip0 * info.Faces * info.Depth * frame);

            if (frameOffset < 0 || frameOffset + mip0 > data.Length)
            {
                throw new InvalidDataException("The VTF file is cut off: its image data is missing.");
            }

            frames.Add(Decode(data.AsSpan((int)frameOffset, (int)mip0), info.Format, info.Width, info.Height));
        }

        return frames;
    }

    /// <summary>
    /// Decodes a mip-0 image (or a DXT texture padded to 4x4 pixel blocks) to RGBA.
    /// </summary>
    internal static byte[] Decode(ReadOnlySpan<byte> source, Format format, int width, int height)
    {
        if (width is < 1 or > MaxSide || height is < 1 or > MaxSide)
        {
            throw new InvalidDataException($"The texture is too large to read ({width} × {height}).");
        }

        if (source.Length < DataSize(format, width, height))
        {
            throw new InvalidDataException("The VTF file is cut off: its image data is missing.");
        }

        var pixels = new byte[(long)width * height * 4];

        if (format is Format.Dxt1 or Format.Dxt3 or Format.Dxt5 or Format.Dxt1OneBitAlpha)
        {
            DecodeBlocks(source, format, width, height, pixels);

            return pixels;
        }

        var bytesPerPixel = BytesPerPixel(format);

        for (var i = 0; i < width * height; i++)
        {
            var p = source.Slice(i * bytesPerPixel, bytesPerPixel);
            var argb = bytesPerPixel == 2 ? BinaryPrimitives.ReadUInt16LittleEndian(p) : 0;

            // Every format, read as r,g,b,a bytes.
            byte r, g, b, a = 0xFF;

            switch (format)
            {
                case Format.Rgba8888 or Format.Uvwq8888 or Format.Uvlx8888:
                    r = p[0]; g = p[1]; b = p[2]; a = p[3];
                    break;
                case Format.Abgr8888:
                    a = p[0]; b = p[1]; g = p[2]; r = p[3];
                    break;
                case Format.Argb8888:
                    a = p[0]; r = p[1]; g = p[2]; b = p[3];
                    break;
                case Format.Bgra8888:
                    b = p[0]; g = p[1]; r = p[2]; a = p[3];
                    break;
                case Format.Bgrx8888:
                    b = p[0]; g = p[1]; r = p[2];
                    break;
                case Format.Rgb888 or Format.Rgb888Bluescreen:
                    r = p[0]; g = p[1]; b = p[2];
                    break;
                case Format.Bgr888 or Format.Bgr888Bluescreen:
                    b = p[0]; g = p[1]; r = p[2];
                    break;
                case Format.I8:
                    r = g = b = p[0];
                    break;
                case Format.Ia88:
                    r = g = b = p[0]; a = p[1];
                    break;
                case Format.A8:
                    r = g = b = 0; a = p[0];
                    break;
                case Format.Uv88:
                    // A normal map's two channels go to red and green; blue carries no colour.
                    r = p[0]; g = p[1]; b = 0;
                    break;
                case Format.Rgb565:
                    r = Expand5(argb); g = Expand6(argb >> 5); b = Expand5(argb >> 11);
                    break;
                case Format.Bgr565:
                    b = Expand5(argb); g = Expand6(argb >> 5); r = Expand5(argb >> 11);
                    break;
                case Format.Bgrx5551:
                    b = Expand5(argb); g = Expand5(argb >> 5); r = Expand5(argb >> 10);
                    break;
                case Format.Bgra5551:
                    b = Expand5(argb); g = Expand5(argb >> 5); r = Expand5(argb >> 10);
                    a = (argb & 0x8000) != 0 ? (byte)0xFF : (byte)0;
                    break;
                case Format.Bgra4444:
                    b = Nibble(argb); g = Nibble(argb >> 4); r = Nibble(argb >> 8);
                    a = Nibble(argb >> 12);
                    break;
                case Format.Rgba16161616:
                    r = Word(p); g = Word(p[2..]); b = Word(p[4..]); a = Word(p[6..]);
                    break;
                case Format.Rgba16161616F:
                    r = Half(p); g = Half(p[2..]); b = Half(p[4..]); a = Half(p[6..]);
                    break;
                default:
                    throw new InvalidDataException($"The VTF image format {format} can't be read.");
            }

            // The bluescreen formats mark transparent texels with pure blue.
            if (format is Format.Rgb888Bluescreen or Format.Bgr888Bluescreen
                && r == 0 && g == 0 && b == 255)
            {
                r = g = b = a = 0;
            }

            pixels[i * 4] = r;
            pixels[(i * 4) + 1] = g;
            pixels[(i * 4) + 2] = b;
            pixels[(i * 4) + 3] = a;
        }

        return pixels;
    }

    // 5/6-bit colour channels stretch out to 8 bits by copying their top bits low.
    static byte Expand5(int value) => (byte)(((value & 0x1F) << 3) | ((value & 0x1F) >> 2));

    static byte Expand6(int value) => (byte)(((value & 0x3F) << 2) | ((value & 0x3F) >> 4));

    // 4-bit channels: each value paired with itself (0 stays 0, 0xF goes to 0xFF).
    static byte Nibble(int value) => (byte)((value & 0xF) * 17);

    // 16-bit integer channels (0..65535) map to 0..255.
    static byte Word(ReadOnlySpan<byte> p) => (byte)(BinaryPrimitives.ReadUInt16LittleEndian(p) / 257);

    // Half-float channels (0..1) map to 0..255; infinities clamp to the nearest end and NaNs become 0.
    static byte Half(ReadOnlySpan<byte> p)
    {
        var value = (float)BinaryPrimitives.ReadHalfLittleEndian(p);

        return float.IsNaN(value) ? (byte)0 : (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
    }

    /// <summary>
    /// A DXT1/3/5 block's colour table: two 5:6:5 endpoints, expanded to 8 bits per
    /// channel, plus 2 more colours - two interpolated thirds in four-colour mode, or
    /// the midpoint and transparent black in three-colour mode.
    /// </summary>
    static void Palette(ReadOnlySpan<byte> block, Span<byte> colours, bool threeColourMode)
    {
        var c0 = BinaryPrimitives.ReadUInt16LittleEndian(block);
        var c1 = BinaryPrimitives.ReadUInt16LittleEndian(block[2..]);
        var fourColour = c0 > c1 || !threeColourMode;

        SetColour(colours, 0, Expand5(c0 >> 11), Expand6(c0 >> 5), Expand5(c0), 0xFF);
        SetColour(colours, 1, Expand5(c1 >> 11), Expand6(c1 >> 5), Expand5(c1), 0xFF);

        for (var channel = 0; channel < 3; channel++)
        {
            var a = colours[channel];
            var b = colours[4 + channel];

            colours[8 + channel] = (byte)(fourColour ? (2 * a + b + 1) / 3 : (a + b) / 2);
            colours[12 + channel] = (byte)(fourColour ? (a + (2 * b) + 1) / 3 : 0);
        }

        colours[11] = 0xFF;
        colours[15] = fourColour ? (byte)0xFF : (byte)0;
    }

    static void SetColour(Span<byte> colours, int index, byte r, byte g, byte b, byte a)
    {
        colours[index * 4] = r;
        colours[(index * 4) + 1] = g;
        colours[(index * 4) + 2] = b;
        colours[(index * 4) + 3] = a;
    }

    /// <summary>
    /// A DXT5 block's alpha table: its two endpoint alphas plus 6 interpolated alphas
    /// in eight-alpha mode, or 4 interpolated alphas plus 0 and 255 in six-alpha mode.
    /// </summary>
    static void AlphaPalette(byte a0, byte a1, Span<byte> alphas)
    {
        alphas[0] = a0;
        alphas[1] = a1;

        if (a0 > a1)
        {
            for (var i = 1; i < 7; i++)
            {
                alphas[i + 1] = (byte)(((7 - i) * a0 + (i * a1) + 3) / 7);
            }
        }
        else
        {
            for (var i = 1; i < 5; i++)
            {
                alphas[i + 1] = (byte)(((5 - i) * a0 + (i * a1) + 2) / 5);
            }

            alphas[6] = 0;
            alphas[7] = 255;
        }
    }

    /// <summary>
    /// The header fields the decoder needs.
    /// </summary>
    internal sealed record Info(
        int Major,
        int Minor,
        int Width,
        int Height,
        uint Flags,
        int Frames,
        Format Format,
        int Mipmaps,
        int Faces,
        int Depth,
        long DataOffset);
}
