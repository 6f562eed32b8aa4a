using System.Buffers.Binary;
using ImageMagick;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Puts red and blue back in place for DDS images ImageMagick reads with the two swapped.
/// </summary>
/// <remarks>
/// Only uncompressed 32-bit layouts with red in the low byte are considered. For each of them,
/// with and without alpha, whether the reader swaps is measured once by reading a one-pixel red
/// file; every other layout is left alone.
/// </remarks>
public static class DdsChannelOrder
{
    private const int HeaderLength = 128;
    private const uint RgbFlag = 0x40;
    private const uint FourCcFlag = 0x4;
    private const uint AlphaPixelsFlag = 0x1;

    private static readonly Lazy<bool> AlphaReadsSwapped = new(() => ReadsSwapped(Layout.Alpha));
    private static readonly Lazy<bool> NoAlphaReadsSwapped = new(() => ReadsSwapped(Layout.NoAlpha));

    /// <summary>Exchanges red and blue, where <paramref name="path"/> is a DDS the reader swaps.</summary>
    public static void Correct(string path, IMagickImageCollection<byte> images)
    {
        bool wasSwapped = NeedsCorrection(path);
        foreach (IMagickImage<byte> image in images)
        {
            Swap(image, wasSwapped);
        }
    }

    /// <summary>Exchanges red and blue, where <paramref name="path"/> is a DDS the reader swaps.</summary>
    public static void Correct(string path, IMagickImage<byte> image)
    {
        Swap(image, NeedsCorrection(path));
    }

    /// <summary>Exchanges red and blue, where <paramref name="data"/> is a DDS the reader swaps.</summary>
    public static void Correct(ReadOnlySpan<byte> data, IMagickImage<byte> image)
    {
        Swap(image, NeedsCorrection(data));
    }

    internal static void Swap(IMagickImage<byte> image, bool readsSwapped)
    {
        if (!readsSwapped)
        {
            return;
        }

        PixelMapping input = image.HasAlpha ? PixelMapping.BGRA : PixelMapping.BGR;
        PixelMapping output = image.HasAlpha ? PixelMapping.RGBA : PixelMapping.RGB;
        byte[] pixels;
        using (IPixelCollection<byte> source = image.GetPixels())
        {
            pixels = source.ToByteArray(input);
        }
        image.ImportPixels(pixels, new PixelImportSettings(image.Width, image.Height, StorageType.Char, output));
    }

    private static bool NeedsCorrection(string path)
    {
        return NeedsCorrection(ReadLayout(path));
    }

    /// <summary>Whether <paramref name="data"/> is a DDS the reader returns channel swapped.</summary>
    internal static bool NeedsCorrection(ReadOnlySpan<byte> data)
    {
        return NeedsCorrection(LayoutOf(data));
    }

    private static bool NeedsCorrection(Layout layout)
    {
        return layout switch
        {
            Layout.Alpha => AlphaReadsSwapped.Value,
            Layout.NoAlpha => NoAlphaReadsSwapped.Value,
            _ => false,
        };
    }

    private static Layout ReadLayout(string path)
    {
        Span<byte> header = stackalloc byte[HeaderLength];
        try
        {
            using FileStream source = File.OpenRead(path);
            if (source.ReadAtLeast(header, HeaderLength, throwOnEndOfStream: false) < HeaderLength)
            {
                return Layout.Other;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Layout.Other;
        }

        return LayoutOf(header);
    }

    /// <summary>Which pixel layout <paramref name="header"/>'s file is in, if any.</summary>
    private static Layout LayoutOf(ReadOnlySpan<byte> header)
    {
        if (header.Length < HeaderLength)
        {
            return Layout.Other;
        }

        uint flags = At(header, 80);
        // Uncompressed 32-bit pixels, the only ones measured.
        if (!"DDS "u8.SequenceEqual(header[..4])
            || At(header, 4) != 124
            || At(header, 76) != 32
            || (flags & RgbFlag) == 0
            || (flags & FourCcFlag) != 0
            || At(header, 88) != 32
            // Red in the low byte, then green, blue, and alpha in the high byte.
            || At(header, 92) != 0xFF
            || At(header, 96) != 0xFF00
            || At(header, 100) != 0xFF0000
            || At(header, 104) != 0xFF000000)
        {
            return Layout.Other;
        }

        return (flags & AlphaPixelsFlag) == 0 ? Layout.NoAlpha : Layout.Alpha;
    }

    private static uint At(ReadOnlySpan<byte> header, int offset)
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(header[offset..]);
    }

    /// <summary>Whether a one-pixel file in <paramref name="layout"/> reads back red as blue.</summary>
    private static bool ReadsSwapped(Layout layout)
    {
        byte[] header = new byte[HeaderLength + 4];
        Span<byte> directory = header.AsSpan();
        "DDS "u8.CopyTo(directory);
        Put(directory, 4, 124);                             // header size
        Put(directory, 8, 0x100F);                          // caps, height, width, pitch, pixel format
        Put(directory, 12, (uint)1);                        // height
        Put(directory, 16, (uint)1);                        // width
        Put(directory, 20, 4);                              // pitch
        Put(directory, 76, 32);                             // pixel format size
        Put(directory, 80, (uint)(layout == Layout.Alpha ? RgbFlag | AlphaPixelsFlag : RgbFlag));
        Put(directory, 88, 32);                             // RGB bit count
        Put(directory, 92, 0xFF);
        Put(directory, 96, 0xFF00);
        Put(directory, 100, 0xFF0000);
        Put(directory, 104, 0xFF000000);
        Put(directory, 108, 0x1000);                        // caps: texture
        new byte[] {0xFF, 0x00, 0x00, 0xFF}.CopyTo(header, HeaderLength);

        // The pixel is opaque red; reading it back with more blue than red means a swap.
        try
        {
            using MagickImage probe = new(header, new MagickReadSettings { Format = MagickFormat.Dds });
            using IPixelCollection<byte> pixels = probe.GetPixels();
            IMagickColor<byte> pixel = pixels.GetPixel(0, 0).ToColor();
            return pixel.B > pixel.R;
        }
        catch (MagickException)
        {
            return false;
        }
    }

    private static void Put(Span<byte> header, int offset, uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(header[offset..], value);
    }

    private enum Layout
    {
        Other,
        Alpha,
        NoAlpha,
    }
}
