/*
 * Three separate image helpers. PsdLayerRecords walks a PSD or PSB stream past its header, colour
 * data and image resources to the layer records, and keeps for each record the stream position of
 * its flags byte and its name. RawTone re-encodes the colour channels of ImageMagick images
 * through a 256-entry table built once from the BT.709 and sRGB curves. TiffWriter interleaves
 * float sample planes into strips and compresses each with Deflate or its own LZW encoder. It
 * writes the tag directory last and then patches the directory's offset into the header.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using ImageMagick;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Reads the layer records of a Photoshop file: where each record's flags lie
/// and the layer's name.
/// </summary>
internal static class PsdLayerRecords
{
    /// <summary>The keys whose value grows beyond 32 bits in PSB files, per the specification.</summary>
    private static readonly HashSet<string> LongKeysInPsb =
    [
        "LMsk", "Lr16", "Lr32", "Layr", "Mt16", "Mt32", "Mtrn", "Alph", "FMsk", "lnk2", "FEid", "FXid", "PxSD",
    ];

    /// <summary>
    /// Code page 10000, used below for the short layer names, is available only after the
    /// code-pages provider is registered, so the static constructor registers it before first use.
    /// </summary>
    static PsdLayerRecords()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The file's layer records in order, or nothing where the header cannot
    /// be read.
    /// </summary>
    public static List<Record> Read(Stream file, bool psb)
    {
        // Truncated data, out-of-range arguments and checked overflows, such as Math.Abs of a
        // layer count of -32768, turn into a null result. Other I/O errors propagate.
        try
        {
            return ReadRecords(file, psb);
        }
        catch (Exception error) when (error is EndOfStreamException or ArgumentException or OverflowException)
        {
            // A caught failure returns null, the same answer as a stream that is not a PSD.
            return null!;
        }
    }

    private static List<Record> ReadRecords(Stream file, bool psb)
    {
        // leaveOpen keeps the caller's stream usable afterwards. Positions are set on the stream
        // itself, and ReadBytes reads from wherever the stream stands.
        var reader = new BinaryReader(file, Encoding.ASCII, leaveOpen: true);
        // Bytes turns a short read into EndOfStreamException, so truncation ends in the null
        // result. Every multi-byte value here is big-endian.
        byte[] Bytes(int count)
        {
            var bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new EndOfStreamException();
            }

            return bytes;
        }

        uint UInt32() => BinaryPrimitives.ReadUInt32BigEndian(Bytes(sizeof(uint)));
        // Skipping past the end is allowed, and the next read then comes up short.
        void Skip(long length) => file.Position += length;

        file.Position = 0;
        if (!Bytes(4).AsSpan().SequenceEqual("8BPS"u8))
        {
            return null!;
        }

        // The header is 26 bytes; colour mode data and image resources follow, each behind its length.
        file.Position = 26;
        Skip(UInt32());
        Skip(UInt32());

        // PSB declares the layer section over eight bytes, with the layers behind a further eight.
        Skip(psb ? 16 : 8);

        // A negative count only says that the first alpha channel holds the merged transparency.
        var declared = (int)Math.Abs(BinaryPrimitives.ReadInt16BigEndian(Bytes(2)));
        // The count has already been made non-negative by Math.Abs, so it can serve as the list
        // capacity.
        var records = new List<Record>(declared);
        for (var i = 0; i < declared; i++)
        {
            // The rectangle is four 32-bit values: top, left, bottom, right.
            Skip(16); // rectangle

            // Channels come as id plus length; PSB lengths are eight bytes wide.
            Skip((uint)BinaryPrimitives.ReadUInt16BigEndian(Bytes(2)) * (psb ? 10 : 6));
            // Each record's blend mode starts with "8BIM". Anything else means the walk has lost
            // its place, and the whole read returns null rather than a partial list.
            if (!Bytes(4).AsSpan().SequenceEqual("8BIM"u8))
            {
                return null!;
            }

            // Skips the blend key (4 bytes), opacity and clipping (one byte each). The recorded
            // position is the flags byte, which is followed by one filler byte.
            Skip(6);
            var flags = file.Position;
            Skip(2);

            uint length = UInt32();
            // next is where the following record begins. Every path through the loop below ends by
            // seeking there, so blocks left unread don't shift the walk.
            var next = file.Position + length;
            if (next > file.Length)
            {
                return null!;
            }

            Skip(UInt32()); // mask data
            Skip(UInt32()); // blending ranges

            var shorterThanRecord = Bytes(1)[0];
            // The short name is a length byte followed by that many bytes in code page 10000. It
            // is padded so length byte plus text fill a multiple of 4: a 5-byte name takes 6 bytes
            // and gets 2 padding bytes, while a 3-byte name gets none.
            var name = Encoding.GetEncoding(10000).GetString(Bytes(shorterThanRecord));

            // The name is padded so that the additional information after it lands four-aligned.
            Skip((4 - (1 + shorterThanRecord) % 4) % 4);

            // A block needs at least 12 bytes for its signature, its key and a four-byte length.
            while (file.Position + 12 <= next)
            {
                var signature = Encoding.ASCII.GetString(Bytes(4));
                if (signature is not ("8BIM" or "8B64"))
                {
                    // A foreign signature ends the scan of this record, and the name found so far
                    // stands.
                    break;
                }

                var key = Encoding.ASCII.GetString(Bytes(4));
                // In PSB the listed keys carry 8-byte lengths. A block whose size would not fit
                // before the record's end stops the scan.
                var size = (long)(psb && LongKeysInPsb.Contains(key) ? BinaryPrimitives.ReadUInt64BigEndian(Bytes(8)) : UInt32());
                if (size < 0 || file.Position + size > next)
                {
                    break;
                }

                // The proper name has no length limit and comes in as a length and UTF-16.
                if (key == "luni" && size >= 4)
                {
                    // units counts UTF-16 code units, so they must fit in the block minus its own
                    // four bytes. The Unicode name replaces the short one, trailing NULs are
                    // trimmed, and the scan stops.
                    var units = UInt32();
                    if (units > (size - 4) / 2)
                    {
                        break;
                    }

                    name = Encoding.BigEndianUnicode.GetString(Bytes(checked((int)units) * 2)).TrimEnd('\0');
                    break;
                }

                Skip(size);
            }

            // Realigns on the next record however far the block scan got.
            file.Position = next;
            records.Add(new Record(flags, name));
        }

        return records;
    }

    /// <summary>
    /// FlagsOffset is an absolute stream position pointing at that layer's flags byte.
    /// </summary>
    internal sealed record Record(long FlagsOffset, string Name);
}

/// <summary>
/// Re-encodes 8-bit pixels from the BT.709 transfer function to sRGB, one
/// value at a time through a lookup table.
/// </summary>
internal static class RawTone
{
    /// <summary>
    /// Built on first use. Lazy's default mode runs BuildTable once, even across threads.
    /// </summary>
    private static readonly Lazy<byte[]> Table = new(BuildTable);

    /// <summary>A copy of the lookup table.</summary>
    internal static byte[] Bt709ToSrgbTable() => (byte[])Table.Value.Clone();

    /// <summary>
    /// Each 8-bit code is decoded with the BT.709 curve, which is linear below 0.081 and a 1/0.45
    /// power above, then re-encoded with the sRGB curve. For example, 128 gives v = 0.502, linear
    /// 0.261, encoded 0.548, so 140; 0 and 255 map to themselves.
    /// </summary>
    private static byte[] BuildTable()
    {
        var table = new byte[256];
        for (var i = 0; i < table.Length; i++)
        {
            var v = i / 255.0;
            var linear = v < 0.081 ? v / 4.5 : Math.Pow((v + 0.099) / 1.099, 1 / 0.45);
            var back = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
            // The clamp keeps the cast to byte within 0 to 255.
            table[i] = (byte)Math.Clamp((int)Math.Round(back * 255), 0, 255);
        }

        return table;
    }

    public static void ToSrgb(MagickImageCollection images)
    {
        foreach (var image in images)
        {
            ToSrgb(image);
        }
    }

    private static void ToSrgb(IMagickImage<byte> image)
    {
        var table = Table.Value;
        byte[]? pixels;
        // The pixel collection is disposed before ImportPixels writes to the image.
        using (var collection = image.GetPixels())
        {
            // The RGBA mapping yields four bytes per pixel, with alpha at every fourth index.
            pixels = collection.ToByteArray(PixelMapping.RGBA);
        }

        if (pixels is null)
        {
            return;
        }

        for (var i = 0; i < pixels.Length; i++)
        {
            // Alpha is not a tone value, so indices 3, 7, 11 and so on are left as they are.
            if (i % 4 == 3)
            {
                continue;
            }

            pixels[i] = table[pixels[i]];
        }

        // Writes the remapped bytes back as 8-bit RGBA over the whole image.
        image.ImportPixels(pixels, new PixelImportSettings(image.Width, image.Height, StorageType.Char, PixelMapping.RGBA));
    }
}

/// <summary>
/// Helpers for writing little-endian TIFF files, with Deflate and LZW compression.
/// </summary>
internal static class TiffWriter
{
    /// <summary>
    /// Target uncompressed size of one strip, 256 KiB, from which rows per strip are derived.
    /// </summary>
    private const int StripBytes = 1 << 18;

    /// <summary>
    /// TIFF field types for 16-bit values, 32-bit values and unsigned rationals.
    /// </summary>
    private const ushort Short = 3, Long = 4, Rational = 5;

    /// <summary>
    /// NaN and infinities become 0 before rounding or storing.
    /// </summary>
    private static double Finite(float value) => float.IsFinite(value) ? value : 0f;

    /// <summary>
    /// Writes planes of samples (one for grey, three for RGB, a fourth for alpha) as a chunky TIFF in strips,
    /// each LZW or Deflate compressed, with the resolution in dots per inch.
    /// </summary>
    public static void Write(string path, float[][] planes, int width, int height, TiffSampleKind kind,
        TiffCompression compression, int dpi, CancellationToken cancellationToken)
    {
        // Each plane holds width × height samples in row-major order. Samples are interleaved
        // pixel by pixel in plane order.
        var samples = planes.Length;
        var bytesPerSample = kind switch { TiffSampleKind.UInt8 => 1, TiffSampleKind.UInt16 => 2, _ => 4 };
        var rowBytes = (long)width * samples * bytesPerSample;
        // For example, 1000 pixels wide in 8-bit RGB is 3000 bytes a row, and 262144 / 3000 gives
        // 87 rows per strip. A row over 256 KiB still gets one row. height must be at least 1,
        // because Math.Clamp throws when its minimum exceeds its maximum.
        var rowsPerStrip = (int)Math.Clamp(StripBytes / Math.Max(1, rowBytes), 1, height);
        // A single LZW encoder serves every strip of this file, and its table restarts on each
        // Encode call.
        var lzw = compression == TiffCompression.Lzw ? new LzwEncoder() : null;
        var offsets = new List<uint>();
        var counts = new List<uint>();

        using var file = File.Create(path);
        // Little-endian header with magic 42. The last four bytes are the directory offset, left
        // zero here and filled in once the directory is written.
        file.Write([(byte)'I', (byte)'I', 42, 0, 0, 0, 0, 0]);
        var strip = new byte[rowsPerStrip * rowBytes];
        for (var top = 0; top < height; top += rowsPerStrip)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rows = Math.Min(rowsPerStrip, height - top);
            var data = strip.AsSpan(0, (int)(rows * rowBytes));
            var at = 0;
            // i is the pixel index within the whole image, covering the rows of this strip.
            for (var i = top * (long)width; i < (top + rows) * (long)width; i++)
            {
                foreach (var plane in planes)
                {
                    var value = plane[i];
                    switch (kind)
                    {
                        case TiffSampleKind.UInt8:
                            data[at] = (byte)Math.Clamp(Math.Round(Finite(value)), 0, 255);
                            break;
                        case TiffSampleKind.UInt16:
                            BinaryPrimitives.WriteUInt16LittleEndian(data[at..], (ushort)Math.Clamp(Math.Round(Finite(value)), 0, 65535));
                            break;
                        default:
                            BinaryPrimitives.WriteSingleLittleEndian(data[at..], (float)Finite(value));
                            break;
                    }

                    at += bytesPerSample;
                }
            }

            // Each strip is compressed on its own, and its offset and compressed length are
            // recorded for the strip tags.
            var packed = lzw is not null ? lzw.Encode(data) : Deflate(data);
            offsets.Add(Offset(file.Position));
            counts.Add((uint)packed.Length);
            file.Write(packed);
            // Strips, and the directory after them, start on even offsets.
            if ((file.Position & 1) != 0)
            {
                file.WriteByte(0);
            }
        }

        var sampleBits = Enumerable.Repeat((ushort)(bytesPerSample * 8), samples).ToArray();
        // The tags are width and height; bits per sample; compression (5 for LZW, 8 for Deflate);
        // photometric (2 for RGB, 1 for min-is-black); strip offsets; samples per pixel; rows per
        // strip; strip byte counts; X and Y resolution as dpi/1; planar 1 (chunky); and resolution
        // unit 2 (inch).
        var entries = new List<(ushort Tag, ushort Type, uint Count, byte[] Value)>
        {
            (256, Long, 1, UInt32s((uint)width)),
            (257, Long, 1, UInt32s((uint)height)),
            (258, Short, (uint)samples, UInt16s(sampleBits)),
            (259, Short, 1, UInt16s(lzw is not null ? (ushort)5 : (ushort)8)),
            (262, Short, 1, UInt16s(samples >= 3 ? (ushort)2 : (ushort)1)),
            (273, Long, (uint)offsets.Count, UInt32s([.. offsets])),
            (277, Short, 1, UInt16s((ushort)samples)),
            (278, Long, 1, UInt32s((uint)rowsPerStrip)),
            (279, Long, (uint)counts.Count, UInt32s([.. counts])),
            (282, Rational, 1, UInt32s((uint)Math.Max(1, dpi), 1)),
            (283, Rational, 1, UInt32s((uint)Math.Max(1, dpi), 1)),
            (284, Short, 1, UInt16s(1)),
            (296, Short, 1, UInt16s(2)),
        };
        // With two or four planes the last is alpha, declared in ExtraSamples as unassociated (2).
        if (samples is 2 or 4)
        {
            entries.Add((338, Short, 1, UInt16s(2)));
        }

        // SampleFormat is 3 for IEEE floats or 1 for unsigned integers, one value per sample.
        entries.Add((339, Short, (uint)samples, UInt16s(Enumerable.Repeat(kind == TiffSampleKind.Float32 ? (ushort)3 : (ushort)1, samples).ToArray())));
        // TIFF requires directory entries in ascending tag order.
        entries.Sort((a, b) => a.Tag.CompareTo(b.Tag));

        // Values longer than four bytes go after the directory, which points at them.
        var directory = file.Position;
        // extra is where the longer values begin: after the 2-byte count, 12 bytes per entry and
        // the 4-byte next-directory link. With 14 entries that is directory + 174.
        var extra = directory + 2 + (entries.Count * 12) + 4;
        var outside = new MemoryStream();
        var table = new MemoryStream();
        table.Write(UInt16s((ushort)entries.Count));
        foreach (var (tag, type, count, value) in entries)
        {
            table.Write(UInt16s(tag, type));
            table.Write(UInt32s(count));
            // Values of four bytes or less sit in the entry itself, left-aligned and zero-padded.
            // Longer values, such as three 16-bit BitsPerSample values (6 bytes) or several strip
            // offsets, get an offset into outside and are padded to an even length.
            if (value.Length <= 4)
            {
                table.Write(value);
                table.Write(new byte[4 - value.Length]);
            }
            else
            {
                table.Write(UInt32s(Offset(extra + outside.Length)));
                outside.Write(value);
                if ((outside.Length & 1) != 0)
                {
                    outside.WriteByte(0);
                }
            }
        }

        // A zero next-directory link makes this the only image in the file.
        table.Write(UInt32s(0));
        table.WriteTo(file);
        outside.WriteTo(file);
        // Fills the header's placeholder now that the directory's position is known.
        file.Position = 4;
        file.Write(UInt32s(Offset(directory)));
    }


    /// <summary>
    /// ZLibStream produces the zlib-wrapped data that compression code 8 expects. The inner using
    /// flushes it before ToArray.
    /// </summary>
    private static byte[] Deflate(ReadOnlySpan<byte> data)
    {
        using var buffer = new MemoryStream();
        using (var stream = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
        {
            stream.Write(data);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Classic TIFF offsets are 32-bit, so positions beyond uint.MaxValue are refused.
    /// </summary>
    private static uint Offset(long position) => position <= uint.MaxValue
        ? (uint)position
        : throw new InvalidOperationException("The picture is too large for a TIFF file (over 4 GB).");

    private static byte[] UInt16s(params ushort[] values)
    {
        var data = new byte[values.Length * 2];
        for (var i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(i * 2), values[i]);
        }

        return data;
    }

    private static byte[] UInt32s(params uint[] values)
    {
        var data = new byte[values.Length * 4];
        for (var i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(i * 4), values[i]);
        }

        return data;
    }

    /// <summary>
    /// TIFF's LZW in MSB order with early code switching.
    /// </summary>
    private sealed class LzwEncoder
    {
        /// <summary>
        /// 256 and 257 are the clear and end codes, and new phrases start at 258. The table is
        /// cleared when next reaches 4094, so codes stay within 12 bits.
        /// </summary>
        private const int Clear = 256, End = 257, First = 258, Full = 4094;

        /// <summary>Indexed by a 12-bit phrase code and the 8-bit byte that follows it.</summary>
        private readonly short[] _codes = new short[1 << 20];
        /// <summary>
        /// A slot counts only if its stamp equals the current generation, so raising _generation
        /// empties the table without touching its million entries. The first Encode raises it to 1,
        /// so the zeroed stamps never match.
        /// </summary>
        private readonly int[] _stamps = new int[1 << 20];
        private int _generation;

        public byte[] Encode(ReadOnlySpan<byte> data)
        {
            // The capacity is only a starting guess.
            var output = new MemoryStream(data.Length / 2 + 16);
            var buffer = 0UL;
            var buffered = 0;
            // Put appends a code's bits most-significant first and writes out each full byte. Bits
            // above the pending ones are never written, so their loss from the 64-bit buffer does
            // no harm.
            void Put(int code, int width)
            {
                buffer = (buffer << width) | (uint)code;
                buffered += width;
                while (buffered >= 8)
                {
                    output.WriteByte((byte)(buffer >> (buffered -= 8)));
                }
            }

            var width = 9;
            var next = First;
            _generation++;
            Put(Clear, width);
            if (data.Length > 0)
            {
                int phrase = data[0];
                // Greedy longest match: phrase is the code for the longest prefix seen so far.
                // Extending it by data[i] either finds an existing code, or writes phrase and
                // registers the extension.
                for (var i = 1; i < data.Length; i++)
                {
                    var key = (phrase << 8) | data[i];
                    if (_stamps[key] == _generation)
                    {
                        phrase = _codes[key];
                        continue;
                    }

                    Put(phrase, width);
                    _stamps[key] = _generation;
                    _codes[key] = (short)next++;
                    phrase = data[i];

                    // Width grows once next exceeds the largest value the current width holds.
                    // When next becomes 512, later codes take 10 bits.
                    if (next == Full)
                    {
                        Put(Clear, width); _generation++; next = First; width = 9;
                    }
                    else if (next > (1 << width) - 1)
                    {
                        width++;
                    }
                }

                // The last phrase is written, and next is advanced as if one more entry were
                // added, so End is written at the width that count implies.
                Put(phrase, width);
                next++;
                if (next == Full)
                {
                    Put(Clear, width); width = 9;
                }
                else if (next > (1 << width) - 1)
                {
                    width++;
                }
            }

            Put(End, width);
            if (buffered > 0)
            {
                // The last partial byte is padded with zero bits on the right.
                output.WriteByte((byte)(buffer << (8 - buffered)));
            }

            return output.ToArray();
        }
    }
}
