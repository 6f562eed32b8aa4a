/*
 * Turns a DICOM file into a collection of 8-bit RGB images, one per frame. TryRead reads the file
 * meta group with one Reader to learn the transfer syntax, then reads the data set with a second
 * Reader set to that syntax, keeping only the elements listed in Wanted up to and including the
 * pixel data. Decode checks the pixel description, picks a mapping to the range 0 to 255, and
 * converts each frame. Unsupported syntaxes or pixel layouts give null, while malformed data
 * throws InvalidDataException.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using ImageMagick;

namespace Pelritor.Engines.Magick;

// Reads uncompressed DICOM images: the file meta group gives the transfer syntax, the data set is read up to the pixel data, and every frame becomes one image. Compressed transfer syntaxes and pixel formats the decoder does not handle yield null.
internal static class Dicom
{
    // Walks a data set element by element. The file meta group is always explicit little endian; the rest follows the transfer syntax, and sequences of undefined length are skipped item by item.
    private sealed class Reader(byte[] data, int position, bool explicitVr, bool bigEndian)
    {
        /// <summary>
        /// Position only moves forward. TryRead reads it after the meta group to know where the
        /// data set starts.
        /// </summary>
        public int Position { get; private set; } = position;

        public ushort PeekGroup() => U16(Position);

        public Element Next()
        {
            if (Position + 8 > data.Length) throw Damaged();
            // The group comes first and the element number second, so group 0x0028 and element
            // 0x0010 give the tag 0x00280010.
            uint tag = ((uint)U16(Position) << 16) | U16(Position + 2);
            uint length;
            // Item and delimiter tags in group 0xFFFE carry no VR even in explicit syntax, so they
            // always use the 8-byte header with a 4-byte length.
            if (explicitVr && tag >> 16 != 0xFFFE)
            {
                string vr = Encoding.ASCII.GetString(data, Position + 4, 2);
                // For these VRs, two reserved bytes follow the VR and the length takes 32 bits,
                // giving a 12-byte header. Any other VR has a 16-bit length and an 8-byte header.
                if (LongVrs.Contains(vr))
                {
                    if (Position + 12 > data.Length) throw Damaged();
                    length = U32(Position + 8);
                    Position += 12;
                }
                else
                {
                    length = U16(Position + 6);
                    Position += 8;
                }
            }
            else
            {
                length = U32(Position + 4);
                Position += 8;
            }
            // An undefined-length element returns an empty value and leaves Position at its
            // content. The caller must then skip that content with SkipSequence, or stop reading,
            // before calling Next again.
            if (length == UndefinedLength) return new Element(tag, [], true);
            // The comparison is done in uint, so a length near 0xFFFFFFFE is rejected instead of
            // wrapping into a negative int.
            if (length > (uint)(data.Length - Position)) throw Damaged();
            byte[] value = data.AsSpan(Position, (int)length).ToArray();
            Position += (int)length;
            return new Element(tag, value, false);
        }

        public void SkipSequence()
        {
            while (true)
            {
                (uint tag, uint length) = Header();
                // The sequence delimiter ends the sequence. Any tag other than an item start means
                // the structure is broken.
                if (tag == 0xFFFEE0DD) return;
                if (tag != 0xFFFEE000) throw Damaged();
                if (length != UndefinedLength)
                {
                    Skip(length);
                    continue;
                }
                // An item of undefined length is walked element by element until the item
                // delimiter. Nested undefined elements recurse, and U16 throws at the end of the
                // data, so a missing delimiter cannot loop forever.
                while (U16(Position) != 0xFFFE || U16(Position + 2) != 0xE00D)
                {
                    if (Next().Undefined) SkipSequence();
                }
                // Consumes the item delimiter's own 8-byte header.
                Header();
            }
        }

        private (uint Tag, uint Length) Header()
        {
            if (Position + 8 > data.Length) throw Damaged();
            var header = ((uint)U16(Position) << 16 | U16(Position + 2), U32(Position + 4));
            Position += 8;
            return header;
        }

        private void Skip(uint length)
        {
            if (length > (uint)(data.Length - Position)) throw Damaged();
            Position += (int)length;
        }

        private ushort U16(int at)
        {
            // Reading past the end throws the same damaged-file error as the explicit length
            // checks.
            if (at + 2 <= data.Length) return bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at)) : BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
            throw Damaged();
        }

        private uint U32(int at)
        {
            if (at + 4 <= data.Length) return bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at)) : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
            throw Damaged();
        }

        private static InvalidDataException Damaged() => new("The DICOM file is damaged.");
    }

    /// <summary>
    /// When Undefined is true, Value is empty and the element's content still follows in the
    /// stream.
    /// </summary>
    private readonly record struct Element(uint Tag, byte[] Value, bool Undefined);

    // The 128-byte preamble with the DICM prefix is optional. The group 2 elements name the transfer syntax; without one, the VR is taken to be explicit when the first element carries two upper-case letters where it would stand.
    public static MagickImageCollection? TryRead(string path)
    {
        byte[] file = File.ReadAllBytes(path);
        // With a preamble, 128 bytes are followed by "DICM" and the data starts at offset 132.
        // Otherwise reading starts at offset 0.
        int position = file.Length >= 132 && file.AsSpan(128, 4).SequenceEqual("DICM"u8) ? 132 : 0;
        string? syntax = null;
        // The meta group is read as explicit little endian whatever the data set uses.
        Reader reader = new(file, position, true, false);
        // The loop stops at the first element outside group 2, which is where the data set begins.
        while (reader.Position + 4 <= file.Length && reader.PeekGroup() == 2)
        {
            Element element = reader.Next();
            // Text strips the NUL or space padding, so a padded UID still matches the constants.
            // If the tag appears twice, the last value is kept.
            if (element.Tag == 0x00020010u) syntax = Text(element.Value);
        }
        byte[] stream = file;
        int start = reader.Position;
        bool explicitVr;
        bool bigEndian = false;
        switch (syntax)
        {
            case null:
                // In explicit syntax, bytes 4 and 5 hold a VR such as "US". In implicit syntax
                // they are the low bytes of the length, which are rarely two capital letters.
                explicitVr = start + 6 <= file.Length && char.IsAsciiLetterUpper((char)file[start + 4]) && char.IsAsciiLetterUpper((char)file[start + 5]);
                break;
            case ImplicitLittleEndian:
                explicitVr = false;
                break;
            case ExplicitLittleEndian:
                explicitVr = true;
                break;
            case ExplicitBigEndian:
                explicitVr = true;
                bigEndian = true;
                break;
            case DeflatedExplicitLittleEndian:
                using (MemoryStream inflated = new())
                {
                    // Everything after the meta group is a raw deflate stream. The inflated bytes
                    // replace the file and reading restarts at offset 0.
                    using (DeflateStream deflate = new(new MemoryStream(file, start, file.Length - start), CompressionMode.Decompress)) deflate.CopyTo(inflated);
                    stream = inflated.ToArray();
                }
                start = 0;
                explicitVr = true;
                break;
            default:
                // Compressed transfer syntaxes (JPEG, RLE and the like) are not read here.
                return null;
        }
        Dictionary<uint, byte[]> values = [];
        Reader setLeft = new(stream, start, explicitVr, bigEndian);
        // Fewer than 8 remaining bytes cannot hold a header, so trailing bytes are ignored.
        while (setLeft.Position + 8 <= stream.Length)
        {
            Element element = setLeft.Next();
            if (element.Undefined)
            {
                // Pixel data of undefined length is encapsulated, that is compressed; any other such element is a sequence to skip.
                if (element.Tag == PixelDataTag) return null;
                setLeft.SkipSequence();
                continue;
            }
            // A repeated wanted tag overwrites the earlier value.
            if (Wanted.Contains(element.Tag)) values[element.Tag] = element.Value;
            // Elements after the pixel data are never read.
            if (element.Tag == PixelDataTag) break;
        }
        // Missing pixel data throws instead of returning null, unlike an unsupported format.
        if (!values.TryGetValue(PixelDataTag, out byte[]? pixels)) throw new InvalidDataException("The DICOM file has no image.");
        // bigEndian is passed on so that both the binary values and the 16-bit samples are read in
        // the data set's byte order.
        return Decode(values, pixels, bigEndian);
    }

    private static MagickImageCollection? Decode(Dictionary<uint, byte[]> values, byte[] pixels, bool bigEndian)
    {
        // Only one-sample MONOCHROME1/2 and three-sample RGB or YBR_FULL images with 8 or 16 bits allocated and at most 16 stored are decoded; anything else yields null.
        int samples = GetUInt16OrDefault(2621442u, 1);
        string photometry = values.TryGetValue(2621444u, out byte[]? photometryValue) ? Text(photometryValue) : "MONOCHROME2";
        int planarConfiguration = GetUInt16OrDefault(2621446u, 0);
        // The frame count is a decimal string, so "3" parses to 3.0 and is truncated to 3.
        int frames = (int)(GetDoubleOrNull(2621448u) ?? 1);
        int rows = GetUInt16OrDefault(2621456u, 0);
        int columns = GetUInt16OrDefault(2621457u, 0);
        int allocated = GetUInt16OrDefault(2621696u, 8);
        int stored = GetUInt16OrDefault(2621697u, allocated);
        int high = GetUInt16OrDefault(2621698u, stored - 1);
        bool signed = GetUInt16OrDefault(2621699u, 0) == 1;
        double slope = GetDoubleOrNull(2625619u) ?? 1;
        double intercept = GetDoubleOrNull(2625618u) ?? 0;
        double? foldCenter = GetDoubleOrNull(2625616u);
        double? foldWidth = GetDoubleOrNull(2625617u);

        bool grayscale = samples == 1 && photometry is "MONOCHROME1" or "MONOCHROME2";
        bool color = samples == 3 && photometry is "RGB" or "YBR_FULL";
        // For example, 16 allocated, 12 stored and high bit 11 passes the check, while 32
        // allocated returns null.
        if (!grayscale && !color || allocated is not (8 or 16) || stored < 1 || stored > 16 || stored > allocated || high >= allocated) return null;
        if (rows == 0 || columns == 0 || frames < 1) throw new InvalidDataException("The DICOM image has no size.");
        int pixelsPerFrame = rows * columns;
        // For example, 512×512 pixels with 1 sample at 16 bits gives 524288 bytes per frame. Extra
        // bytes after the last frame are accepted.
        long frameLength = (long)pixelsPerFrame * samples * allocated / 8;
        if (pixels.Length < frameLength * frames) throw new InvalidDataException("The DICOM file is damaged (its image data is incomplete).");
        // With high bit 15 and 12 stored, shift is 4 and mask is 0xFFF. With high bit 11, shift is
        // 0.
        int shift = high - stored + 1;
        int mask = (1 << stored) - 1;

        int GetPixelValue(int frame, int index)
        {
            // index counts samples, not pixels, so interleaved colour passes i*3+c. The byte
            // offset is index×allocated/8.
            long at = frame * frameLength + (long)index * allocated / 8;
            int raw = allocated == 8 ? pixels[at] : bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(pixels.AsSpan((int)at)) : BinaryPrimitives.ReadUInt16LittleEndian(pixels.AsSpan((int)at));
            raw = raw >> shift & mask;
            // This sign-extends from the stored width. With 12 stored bits, raw 0xFFF has bit 11
            // set and becomes 4095−4096 = −1.
            return signed && (raw & 1 << stored - 1) != 0 ? raw - (1 << stored) : raw;
        }

        int GetUInt16OrDefault(uint tag, int fallback)
        {
            // A value shorter than two bytes counts as missing.
            if (!values.TryGetValue(tag, out byte[]? bytes) || bytes.Length < 2) return fallback;
            return bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(bytes) : BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        }

        double? GetDoubleOrNull(uint tag)
        {
            // Multi-valued strings are split on backslashes and only the first value is used, so
            // "40\400" gives 40. Text that does not parse gives null.
            if (!values.TryGetValue(tag, out byte[]? bytes) || !double.TryParse(Text(bytes).Split('\\')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return null;
            return number;
        }

        // Grayscale goes through the VOI window when the file gives one, applied to the rescaled values.
        // Without a window, the rescaled values of all frames are stretched over the full range.
        // Colour samples pass through unchanged.
        Func<double, double> fold;
        if (grayscale && foldWidth is >= 1 && foldCenter is not null)
        {
            double WindowCenter = foldCenter.Value, WindowWidth = foldWidth.Value;
            // With center 40 and width 400, values at or below −160 map to 0 and values above 239
            // map to 255. In between the mapping is linear, so 39.5 gives 127.5. With width 1 the
            // two bounds meet, and every value becomes 0 or 255 without reaching the division.
            double ApplyWindow(double x) => x <= WindowCenter - 0.5 - (WindowWidth - 1) / 2 ? 0 : x > WindowCenter - 0.5 + (WindowWidth - 1) / 2 ? 255 : ((x - (WindowCenter - 0.5)) / (WindowWidth - 1) + 0.5) * 255;
            fold = ApplyWindow;
        }
        else if (grayscale)
        {
            // One minimum and maximum taken over every frame gives all frames the same scale.
            double low = double.MaxValue, max = double.MinValue;
            for (int f = 0; f < frames; f++)
            {
                for (int i = 0; i < pixelsPerFrame; i++)
                {
                    double modal = GetPixelValue(f, i) * slope + intercept;
                    low = Math.Min(low, modal);
                    max = Math.Max(max, modal);
                }
            }
            double span = max - low;
            // With low −1000 and max 3000, a value of 1000 maps to 127.5. A flat image (span 0)
            // comes out all black.
            fold = (double x) => span <= 0 ? 0 : (x - low) / span * 255;
        }
        else
        {
            fold = (double x) => x;
        }

        MagickImageCollection collection = [];
        try
        {
            for (int f = 0; f < frames; f++)
            {
                // The frame is always built as 3 bytes per pixel. Grayscale writes the same byte
                // to all three.
                byte[] sRGB = new byte[pixelsPerFrame * 3];
                for (int i = 0; i < pixelsPerFrame; i++)
                {
                    if (grayscale)
                    {
                        // Clamping follows the fold because the window already saturates, but the
                        // identity fold used for colour does not.
                        double value = Math.Clamp(fold(GetPixelValue(f, i) * slope + intercept), 0, 255);
                        // MONOCHROME1 is inverted, so a folded 0 becomes white (255).
                        byte gray = (byte)Math.Round(photometry == "MONOCHROME1" ? 255 - value : value);
                        sRGB[i * 3] = sRGB[i * 3 + 1] = sRGB[i * 3 + 2] = gray;
                        continue;
                    }
                    int red, green, blue;
                    // With planar configuration 1, the frame holds all red samples, then all
                    // green, then all blue. Otherwise the three samples of each pixel sit
                    // together.
                    if (planarConfiguration == 1)
                    {
                        red = GetPixelValue(f, i);
                        green = GetPixelValue(f, pixelsPerFrame + i);
                        blue = GetPixelValue(f, 2 * pixelsPerFrame + i);
                    }
                    else
                    {
                        red = GetPixelValue(f, i * 3);
                        green = GetPixelValue(f, i * 3 + 1);
                        blue = GetPixelValue(f, i * 3 + 2);
                    }
                    // Samples stored in more than eight bits keep their top eight.
                    int reduce = Math.Max(0, stored - 8);
                    // With 12 stored bits, reduce is 4 and 4095 becomes 255.
                    red >>= reduce;
                    green >>= reduce;
                    blue >>= reduce;
                    if (photometry == "YBR_FULL")
                    {
                        // For YBR_FULL, red, green and blue hold Y, Cb and Cr. Results can fall
                        // outside 0 to 255 and are clamped below.
                        int r = (int)Math.Round(red + 1.402 * (blue - 128));
                        int g = (int)Math.Round(red - 0.344136 * (green - 128) - 0.714136 * (blue - 128));
                        int b = (int)Math.Round(red + 1.772 * (green - 128));
                        red = r;
                        green = g;
                        blue = b;
                    }
                    sRGB[i * 3] = (byte)Math.Clamp(red, 0, 255);
                    sRGB[i * 3 + 1] = (byte)Math.Clamp(green, 0, 255);
                    sRGB[i * 3 + 2] = (byte)Math.Clamp(blue, 0, 255);
                }
                MagickImage image = new();
                // StorageType.Char means one byte per channel, and columns give the width.
                image.ReadPixels(sRGB, new PixelReadSettings((uint)columns, (uint)rows, StorageType.Char, PixelMapping.RGB));
                if (grayscale) image.ColorType = ColorType.Grayscale;
                collection.Add(image);
            }
            return collection;
        }
        catch
        {
            // Any failure disposes the images already added before rethrowing. On success, the
            // caller owns the collection and its images.
            collection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Trailing NULs and spaces are padding in string values and are removed.
    /// </summary>
    private static string Text(byte[] value) => Encoding.ASCII.GetString(value).TrimEnd('\0', ' ');

    /// <summary>
    /// VRs whose explicit-syntax header has reserved bytes and a 32-bit length.
    /// </summary>
    private static readonly HashSet<string> LongVrs =
        [
            "OB", "OD", "OF", "OL", "OV", "OW",
            "SQ", "SV", "UC", "UN", "UR", "UT", "UV",
        ];

    // The elements Decode reads; all others are skipped.
    private static readonly HashSet<uint> Wanted =
        [
            2621442u, 2621444u, 2621446u, 2621448u, 2621456u, 2621457u, 2621696u, 2621697u, 2621698u, 2621699u,
            2625616u, 2625617u, 2625618u, 2625619u, PixelDataTag,
        ];

    /// <summary>
    /// This length marks sequences, items and encapsulated pixel data whose end is given by a
    /// delimiter.
    /// </summary>
    private const uint UndefinedLength = 0xFFFFFFFF;
    private const string ImplicitLittleEndian = "1.2.840.10008.1.2";
    private const string ExplicitLittleEndian = "1.2.840.10008.1.2.1";
    private const string DeflatedExplicitLittleEndian = "1.2.840.10008.1.2.1.99";
    private const string ExplicitBigEndian = "1.2.840.10008.1.2.2";
    private const uint PixelDataTag = 0x7FE00010;
}
