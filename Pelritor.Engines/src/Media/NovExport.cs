using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Pelritor.Engines.Media;

/// <summary>
/// The container Wisenet WAVE and Nx Witness write their exports in: Matroska recordings and other
/// files, each behind its name, with an index that says where each one starts.
///
/// The current format ends in a footer: a magic, the version, then the offset of the index. The index
/// is a flag for encryption and a count, a 256-byte block when encrypted, then a 16-byte entry for each
/// stream whose first eight bytes are its offset; it runs up to the footer.
///
/// The older format starts with its index: a magic, the version and a count, then the entries, in a
/// table that always takes 4112 bytes. In both, a stream runs up to the start of the next one; the last
/// one up to the index, or to the end of the file.
///
/// A stream is a nul-terminated file name, then its contents. An encrypted export can't be read at all.
/// </summary>
internal static class NovExport
{
    /// <summary>What the current format's footer starts with.</summary>
    private const ulong FooterMagic = 0xDEA5489C3F44CA16;
    /// <summary>What a file in the older format starts with.</summary>
    private const ulong IndexMagicV1 = 0xFED8260DA9EEBC04;
    /// <summary>What a file in the older format starts with when it is encrypted.</summary>
    private const ulong CryptedIndexMagicV1 = 0xFED8260DA9EEBC03;

    private const int FooterSize = 8 + 4 + 8;
    private const int HeaderSize = 4 + 4;
    private const int EntrySize = 8 + 8;
    /// <summary>The block an encrypted index carries before its entries.</summary>
    private const int CryptoInfoSize = 256;
    /// <summary>The number of entries the older format's table holds.</summary>
    private const int MaxStreamsV1 = 256;
    private const int IndexSizeV1 = MaxStreamsV1 * EntrySize + 16;
    /// <summary>The most streams an index is trusted to list.</summary>
    internal const int MaxStreams = 1 << 16;
    /// <summary>The longest a stream's name can be, terminator included.</summary>
    private const int MaxNameBytes = 1024;

    /// <summary>
    /// What FFmpeg should read instead of the file: the largest Matroska stream, cut out of the export.
    /// An export without one has nothing to read.
    /// </summary>
    public static string InputFor(string path, Action<string>? notice = null)
    {
        NovExport.Index index;
        using (var file = File.OpenRead(path))
            index = NovExport.Read(file);

        // An encrypted export can't be read.
        if (index.Encrypted)
            throw new Pelritor.Core.Conversion.ConversionRefusedException("error.nov_password");

        // Only the largest recording is read; any others are left out.
        var recordings = index.Streams.Where(s => s.Name.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) && s.Length > 0).ToList();
        var stream = recordings.MaxBy(s => s.Length) ?? throw new Pelritor.Core.Conversion.ConversionRefusedException("error.nov_no_video");
        if (recordings.Count > 1)
            notice?.Invoke("notice.nov_recordings_left_out");

        return string.Create(CultureInfo.InvariantCulture, $"subfile,,start,{stream.Start},end,{stream.End},,:{path}");
    }

    /// <summary>Reads the export's index: behind the footer at the end of the file, or the older format's at its start.</summary>
    public static NovExport.Index Read(System.IO.Stream file)
    {
        long size = file.Length;

        if (size >= FooterSize)
        {
            Span<byte> footer = stackalloc byte[FooterSize];
            NovExport.ReadAt(file, size - FooterSize, footer);
            if (BinaryPrimitives.ReadUInt64LittleEndian(footer) == NovExport.FooterMagic)
                return NovExport.ReadVersion2(file, footer);
        }

        if (size >= 8)
        {
            Span<byte> start = stackalloc byte[8];
            NovExport.ReadAt(file, 0, start);
            ulong magic = BinaryPrimitives.ReadUInt64LittleEndian(start);
            if (magic is CryptedIndexMagicV1 or IndexMagicV1)
                return NovExport.ReadVersion1(file);
        }

        throw new InvalidDataException("This is not a Wisenet WAVE / Nx Witness export: its index is missing.");
    }

    private static Index ReadVersion2(System.IO.Stream file, ReadOnlySpan<byte> footer)
    {
        long size = file.Length;
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(footer[8..]);
        if (version is not 2)
            throw new InvalidDataException($"This export's index is version {version}, which Pelritor can't read.");

        long index = BinaryPrimitives.ReadInt64LittleEndian(footer[12..]);
        if (index < 0 || index > size - FooterSize - HeaderSize)
            throw NovExport.Damaged();

        Span<byte> index2 = stackalloc byte[8];
        NovExport.ReadAt(file, index, index2);
        bool encrypted = BinaryPrimitives.ReadUInt32LittleEndian(index2) is not 0;
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(index2[4..]);

        long head = index + HeaderSize + (encrypted ? CryptoInfoSize : 0);
        if (count > MaxStreams || head + (long)count * EntrySize != size - FooterSize)
            throw NovExport.Damaged();

        // The streams of an encrypted export are not listed.
        return new Index(encrypted, encrypted ? [] : NovExport.Streams(file, NovExport.ReadOffsets(file, head, (int)count), index));
    }

    private static Index ReadVersion1(System.IO.Stream file)
    {
        long size = file.Length;
        if (size < IndexSizeV1)
            throw NovExport.Damaged();

        Span<byte> index = stackalloc byte[16];
        NovExport.ReadAt(file, 0, index);
        bool encrypted = BinaryPrimitives.ReadUInt64LittleEndian(index) is CryptedIndexMagicV1;

        uint version = BinaryPrimitives.ReadUInt32LittleEndian(index[8..]);
        if (version is not 1)
            throw new InvalidDataException($"This export's index is version {version}, which Pelritor can't read.");

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(index[12..]);
        if (count > MaxStreamsV1)
            throw NovExport.Damaged();

        // The streams of an encrypted export are not listed.
        if (encrypted)
            return new Index(true, []);

        return new Index(false, NovExport.Streams(file, NovExport.ReadOffsets(file, 16, (int)count), size));
    }

    private static long[] ReadOffsets(System.IO.Stream file, long at, int count)
    {
        var raw = new byte[count * EntrySize];
        NovExport.ReadAt(file, at, raw);

        var offsets = new long[count];
        for (int i = 0; i < count; i++)
            offsets[i] = BinaryPrimitives.ReadInt64LittleEndian(raw.AsSpan(i * EntrySize));
        return offsets;
    }

    private static List<Stream> Streams(System.IO.Stream file, long[] offsets, long dataEnd)
    {
        var streams = new List<Stream>(offsets.Length);
        var name = new byte[MaxNameBytes];

        for (int i = 0; i < offsets.Length; i++)
        {
            long start = offsets[i];
            long end = i + 1 < offsets.Length ? offsets[i + 1] : dataEnd;
            if (start < 0 || end < start || end > dataEnd)
                throw NovExport.Damaged();

            // The name has to end in a nul within its stream and within the longest name there can be.
            int read = NovExport.ReadAt(file, start, name.AsSpan(0, (int)Math.Min(MaxNameBytes, end - start)), false);
            int terminator = Array.IndexOf(name, (byte)0, 0, read);
            if (terminator < 0)
                throw NovExport.Damaged();

            streams.Add(new Stream(Encoding.UTF8.GetString(name, 0, terminator), start + terminator + 1, end));
        }
        return streams;
    }

    /// <summary>Reads at a position and says how far it got - the name is the one place that is allowed to fall short.</summary>
    private static int ReadAt(System.IO.Stream file, long at, Span<byte> buffer, bool exactly = true)
    {
        file.Position = at;
        int read = file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        if (exactly && read != buffer.Length)
            throw NovExport.Damaged();
        return read;
    }

    private static InvalidDataException Damaged() =>
        new("This Wisenet WAVE / Nx Witness export is damaged: its index doesn't match the file.");

    /// <summary>A stream's name, and where its contents start and stop.</summary>
    internal sealed record Stream(string Name, long Start, long End)
    {
        public long Length => End - Start;
    }

    /// <summary>Whether the export is encrypted, and the streams its index lists.</summary>
    internal sealed record Index(bool Encrypted, IReadOnlyList<Stream> Streams);
}
