using System.Buffers.Binary;
using Pelritor.Core.Presets;
using ImageMagick;

namespace Pelritor.Engines.Magick;

/// <summary>
/// The hotspot tag a cursor image carries: where on the picture the click lands, and the size
/// of the frame it sits in.
/// </summary>
internal static class CursorFile
{
    /// <summary>
    /// Marks the .ico or .cur at <paramref name="path"/> as a cursor and writes
    /// <paramref name="hotspot"/> into each of its images, moved the way <paramref name="options"/>
    /// moves the picture. <see langword="null"/> writes a hotspot of (0, 0).
    /// </summary>
    public static void Write(
        string path,
        (int X, int Y, uint Width, uint Height)? hotspot = null,
        ImageOptions? options = null)
    {
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length < 22 || BinaryPrimitives.ReadUInt16LittleEndian(bytes) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(2)) is not (1 or 2))
        {
            return;
        }

        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(2), 2);
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4));
        for (int i = 0; i < count && 6 + i * 16 + 16 <= bytes.Length; i++)
        {
            Span<byte> entry = bytes.AsSpan(6 + i * 16);
            var (x, y) = hotspot is { } tag
                ? Moved(tag, options ?? new ImageOptions(), Side(entry[0]), Side(entry[1]))
                : (0, 0);
            BinaryPrimitives.WriteUInt16LittleEndian(entry.Slice(4), (ushort)x);
            BinaryPrimitives.WriteUInt16LittleEndian(entry.Slice(6), (ushort)y);
        }

        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// The hotspot of <paramref name="path"/>'s biggest cursor image and that image's size, or
    /// <see langword="null"/> when the file is not a cursor.
    /// </summary>
    public static (int X, int Y, uint Width, uint Height)? Hotspot(string path)
    {
        using FileStream stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[6];
        if (stream.ReadAtLeast(header, 6, throwOnEndOfStream: false) < 6
            || BinaryPrimitives.ReadUInt16LittleEndian(header) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(header[2..]) != 2)
        {
            return null;
        }

        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(header[4..]);
        byte[] entries = new byte[count * 16];
        if (count == 0 || stream.ReadAtLeast(entries, entries.Length, throwOnEndOfStream: false) < entries.Length)
        {
            return null;
        }

        int largest = Enumerable.Range(0, count).MaxBy(i =>
        {
            return (long)Side(entries[i * 16]) * Side(entries[i * 16 + 1]);
        });
        Span<byte> entry = entries.AsSpan(largest * 16);
        return (
            BinaryPrimitives.ReadUInt16LittleEndian(entry[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(entry[6..]),
            Side(entry[0]),
            Side(entry[1]));
    }

    /// <summary>
    /// Whether <paramref name="options"/> keeps the picture's pixel grid whole, so the tag still
    /// names the right pixel. Cropping or backdropping moves both, which this cannot follow.
    /// </summary>
    public static bool HotspotFollows(ImageOptions options)
    {
        return !options.TrimTransparent && !options.AddsBackdrop;
    }

    private static uint Side(byte stored) => stored == 0 ? 256u : stored;

    /// <summary>
    /// Where <paramref name="hotspot"/> lands on the <paramref name="width"/>-by-
    /// <paramref name="height"/> picture <paramref name="options"/> will turn it into: the same
    /// rotation, flip and resize, point for point.
    /// </summary>
    internal static (int X, int Y) Moved(
        (int X, int Y, uint Width, uint Height) hotspot, ImageOptions options, uint width, uint height)
    {
        var (a, b, sourceWidth, sourceHeight) =
            (hotspot.X, hotspot.Y, (int)hotspot.Width, (int)hotspot.Height);
        (a, b, sourceWidth, sourceHeight) = options.Rotation switch
        {
            // A pixel rides to where it's seen from, so the rotation runs the same way round.
            ImageRotation.Rotate90 => (sourceHeight - 1 - b, a, sourceHeight, sourceWidth),
            ImageRotation.Rotate180 => (sourceWidth - 1 - a, sourceHeight - 1 - b, sourceWidth, sourceHeight),
            ImageRotation.Rotate270 => (b, sourceWidth - 1 - a, sourceHeight, sourceWidth),
            _ => (a, b, sourceWidth, sourceHeight),
        };
        if (options.Flip == ImageFlip.Horizontal)
        {
            a = sourceWidth - 1 - a;
        }
        else if (options.Flip == ImageFlip.Vertical)
        {
            b = sourceHeight - 1 - b;
        }

        int newX = (int)Math.Floor((a + 0.5) * width / sourceWidth);
        int newY = (int)Math.Floor((b + 0.5) * height / sourceHeight);
        return (Math.Clamp(newX, 0, (int)width - 1), Math.Clamp(newY, 0, (int)height - 1));
    }
}
