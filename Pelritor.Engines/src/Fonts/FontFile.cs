/*
 * Turns a font file's bytes into an SfntFont, which is a version number plus a dictionary of raw
 * tables keyed by their four-letter tags, and turns such a font back into bytes. Load tells the
 * container apart by its first four bytes, or by a marker at offset 34 for EOT. Save picks the
 * writer by format name. The WOFF and EOT writers first build a plain sfnt with WriteSfnt and take
 * their tables and checksums from it. Load reports reads that fall outside the data as one
 * InvalidDataException.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Pelritor.Engines.Fonts;

/// <summary>
/// Reads and writes the font containers around one sfnt font: plain TTF/OTF, WOFF (zlib per
/// table), WOFF2 (Brotli, with the glyf transform) and EOT (uncompressed). A collection gives
/// its first font.
/// </summary>
internal static class FontFile
{
    public static readonly string[] Formats = ["ttf", "otf", "woff", "woff2", "eot"];

    public static SfntFont Load(byte[] data, CancellationToken cancellationToken)
    {
        try
        {
            // Shorter reads further on, such as the collection offset at byte 12, throw
            // out-of-range exceptions, which the catch below turns into InvalidDataException.
            if (data.Length < 12)
                throw new InvalidDataException("The file is too short to be a font.");
            uint signature = BinaryPrimitives.ReadUInt32BigEndian(data);
            switch (signature)
            {
                case 0x00010000 or 0x4F54544F or 0x74727565:   // TrueType, 'OTTO', 'true'
                    return ReadSfnt(data, 0);
                case 0x74746366:   // 'ttcf'
                    // Offset 12 of a collection header holds the first font's position. The
                    // checked cast overflows on values above int.MaxValue, and that overflow is
                    // caught below.
                    return ReadSfnt(data, checked((int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(12))));
                case 0x774F4646:   // 'wOFF'
                    return ReadWoff(data, cancellationToken);
                case 0x774F4632:   // 'wOF2'
                    return Woff2.Read(data, cancellationToken);
            }
            // EOT has no leading signature. WriteEot puts 0x504C, little-endian, at byte 34, so
            // this check recognises the files it writes.
            if (data.Length > 36 && BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(34)) == 0x504C)
                return ReadEot(data);
            throw new InvalidDataException("The file is not a TrueType, OpenType, WOFF, WOFF2 or EOT font.");
        }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            // AsSpan past the end throws ArgumentOutOfRangeException, an ArgumentException, and
            // checked casts throw OverflowException. These include the ones Woff2.Read throws, and
            // each is rethrown with the original as the inner exception.
            throw new InvalidDataException("The font file is cut short or damaged.", exception);
        }
    }

    public static byte[] Save(SfntFont font, string format, CancellationToken cancellationToken, IProgress<double>? progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The format is matched case-sensitively. "ttf" and "otf" give identical bytes; the font's
        // Version decides what it is.
        byte[] result = format switch
        {
            "ttf" or "otf" => WriteSfnt(font),
            "woff" => WriteWoff(font, cancellationToken),
            "woff2" => Woff2.Write(font, cancellationToken),
            "eot" => WriteEot(font),
            _ => throw new NotSupportedException("Fonts can't be written as '" + format + "'."),
        };
        // Progress is reported only once, as 1, when the whole file is built.
        progress?.Report(1);
        return result;
    }

    // ── sfnt ─────────────────────────────────────────────────────────────

    private static SfntFont ReadSfnt(byte[] data, int start)
    {
        // The version comes from the offset table at start. Table offsets are read as positions in
        // the whole data, which also holds inside a collection.
        var font = new SfntFont(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(start)));
        int count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(start + 4));
        for (int i = 0; i < count; i++)
        {
            // Records are 16 bytes each: tag, checksum, offset and length. The stored checksum is
            // ignored because WriteSfnt works it out again, and a repeated tag keeps its last
            // table.
            var record = data.AsSpan(start + 12 + i * 16, 16);
            int offset = checked((int)BinaryPrimitives.ReadUInt32BigEndian(record[8..]));
            int length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(record[12..]));
            font.Tables[Tag(record)] = data.AsSpan(offset, length).ToArray();
        }
        return font;
    }

    internal static string Tag(ReadOnlySpan<byte> bytes) => Encoding.ASCII.GetString(bytes[..4]);

    internal static uint TagValue(string tag) => BinaryPrimitives.ReadUInt32BigEndian(Encoding.ASCII.GetBytes(tag));

    /// <summary>The font as one sfnt file, with every table's checksum and the head table's
    /// whole-font adjustment worked out afresh.</summary>
    internal static byte[] WriteSfnt(SfntFont font)
    {
        var tables = font.Tables.ToList();
        // The head table is cloned and its adjustment at bytes 8 to 11 is zeroed, so the
        // whole-file checksum sees a zero there and the caller's table stays as it was. A head
        // shorter than 12 bytes is written unchanged and gets no adjustment.
        if (font.Tables.TryGetValue("head", out var head) && head.Length >= 12)
        {
            head = (byte[])head.Clone();
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(8), 0);
            tables[tables.FindIndex(t => t.Key == "head")] = new("head", head);
        }
        // power is the largest power of two not above the table count. With 11 tables, power is 8
        // and log is 3, so searchRange is 128, entrySelector is 3 and rangeShift is 176 - 128 =
        // 48.
        int power = 1, log = 0;
        while (power * 2 <= tables.Count) { power *= 2; log++; }
        // The capacity allows up to three padding bytes per table.
        var w = new BigEndianWriter(12 + tables.Count * 16 + tables.Sum(t => t.Value.Length + 3));
        w.U32(font.Version);
        w.U16(tables.Count);
        w.U16(power * 16);
        w.U16(log);
        w.U16(tables.Count * 16 - power * 16);
        int offset = 12 + tables.Count * 16;
        foreach (var (tag, bytes) in tables)
        {
            w.U32(TagValue(tag));
            w.U32(Checksum(bytes));
            w.U32((uint)offset);
            w.U32((uint)bytes.Length);
            // Tables start on 4-byte boundaries, so a 13-byte table takes 16 bytes.
            offset += (bytes.Length + 3) & ~3;
        }
        foreach (var (_, bytes) in tables)
        {
            w.Bytes(bytes);
            w.Pad(4);
        }
        var file = w.ToArray();
        if (head is not null && head.Length >= 12)
        {
            // Tables are written in dictionary order, not sorted by tag. head's position is
            // therefore found by summing the padded lengths of the tables before it in that same
            // order.
            int headOffset = 12 + tables.Count * 16 + tables.TakeWhile(t => t.Key != "head").Sum(t => (t.Value.Length + 3) & ~3);
            // The adjustment is the sfnt format's fixed constant minus the checksum of the file
            // with the adjustment still zero.
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(headOffset + 8), 0xB1B0AFBA - Checksum(file));
        }
        return file;
    }

    /// <summary>
    /// The bytes are summed as big-endian 32-bit words with wraparound, and a short last word is
    /// padded with zeros. For 01 02 03 04 05 that is 0x01020304 + 0x05000000 = 0x06020304.
    /// </summary>
    internal static uint Checksum(ReadOnlySpan<byte> bytes)
    {
        uint sum = 0;
        for (int i = 0; i < bytes.Length; i += 4)
        {
            uint word = 0;
            for (int j = 0; j < 4; j++)
                word = (word << 8) | (i + j < bytes.Length ? bytes[i + j] : 0u);
            sum += word;
        }
        return sum;
    }

    // ── WOFF ─────────────────────────────────────────────────────────────

    private static SfntFont ReadWoff(byte[] data, CancellationToken cancellationToken)
    {
        // The WOFF header holds the flavor at 4 and the table count at 12. The directory starts at
        // 44, with 20-byte entries: tag, offset, stored length, original length and checksum.
        var font = new SfntFont(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)));
        int count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(12));
        for (int i = 0; i < count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = data.AsSpan(44 + i * 20, 20);
            int offset = checked((int)BinaryPrimitives.ReadUInt32BigEndian(entry[4..]));
            int stored = checked((int)BinaryPrimitives.ReadUInt32BigEndian(entry[8..]));
            int length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(entry[12..]));
            var bytes = data.AsSpan(offset, stored).ToArray();
            // A table counts as compressed only when it is stored shorter than its original
            // length, which is the rule WriteWoff follows. Otherwise the stored bytes are taken as
            // they are.
            if (stored < length)
            {
                var table = new byte[length];
                using var zlib = new ZLibStream(new MemoryStream(bytes), CompressionMode.Decompress);
                // Without throwing at the end of the stream, a short zlib stream returns fewer
                // bytes, and that count is checked here.
                if (zlib.ReadAtLeast(table, length, throwOnEndOfStream: false) != length)
                    throw new InvalidDataException("A WOFF table is shorter than its declared length.");
                bytes = table;
            }
            font.Tables[Tag(entry)] = bytes;
        }
        return font;
    }

    private static byte[] WriteWoff(SfntFont font, CancellationToken cancellationToken)
    {
        byte[] sfnt = WriteSfnt(font);
        // The tables as the sfnt has them, so the checksums and the head adjustment carry over.
        var tables = ReadSfnt(sfnt, 0).Tables.ToList();
        var stored = new List<byte[]>();
        foreach (var (_, bytes) in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.SmallestSize, leaveOpen: true))
                zlib.Write(bytes);
            // Compressed bytes are kept only when they are smaller, so ReadWoff can tell by length
            // alone.
            stored.Add(packed.Length < bytes.Length ? packed.ToArray() : bytes);
        }
        int offset = 44 + tables.Count * 20;
        var w = new BigEndianWriter(offset + stored.Sum(s => s.Length + 3));
        w.U32(0x774F4646);
        w.U32(font.Version);
        w.U32(0);                          // the file's length, set at the end
        w.U16(tables.Count);
        w.U16(0);
        // The total sfnt size is the length of the sfnt built above, padding included.
        w.U32((uint)sfnt.Length);
        w.U16(1); w.U16(0);
        // Five zero fields in a row give no metadata block and no private block.
        w.U32(0); w.U32(0); w.U32(0); w.U32(0); w.U32(0);
        for (int i = 0; i < tables.Count; i++)
        {
            w.U32(TagValue(tables[i].Key));
            w.U32((uint)offset);
            w.U32((uint)stored[i].Length);
            w.U32((uint)tables[i].Value.Length);
            // The checksum is taken over the uncompressed table, as it appears in the sfnt.
            w.U32(Checksum(tables[i].Value));
            offset += (stored[i].Length + 3) & ~3;
        }
        foreach (var bytes in stored)
        {
            w.Bytes(bytes);
            w.Pad(4);
        }
        var woff = w.ToArray();
        BinaryPrimitives.WriteUInt32BigEndian(woff.AsSpan(8), (uint)woff.Length);
        return woff;
    }

    // ── EOT ──────────────────────────────────────────────────────────────

    private static SfntFont ReadEot(byte[] data)
    {
        // All EOT header fields are little-endian: the total size at 0, the font data size at 4
        // and the flags at 12.
        int size = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(data));
        int fontSize = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)));
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
        if ((flags & 0x4) != 0)
            throw new InvalidDataException("The EOT font is MicroType-compressed, which can't be read.");
        // The font data ends the file. With a size of 1000 and a font size of 900, bytes 100 to
        // 999 are read. A declared size past the end is clamped to the data length.
        var font = data.AsSpan(Math.Min(size, data.Length) - fontSize, fontSize).ToArray();
        // When this flag is set, every font byte was XORed with 0x50, and XOR undoes it.
        if ((flags & 0x10000000) != 0)
            for (int i = 0; i < font.Length; i++) font[i] ^= 0x50;
        return ReadSfnt(font, 0);
    }

    /// <summary>An EOT 2.1 file: the header the OS/2, head and name tables give, then the font
    /// as it is.</summary>
    private static byte[] WriteEot(SfntFont font)
    {
        byte[] sfnt = WriteSfnt(font);
        // A missing or short OS/2 table is zero-padded to 86 bytes so that every fixed offset read
        // below fits.
        var os2 = font.Tables.GetValueOrDefault("OS/2") ?? new byte[86];
        if (os2.Length < 86) Array.Resize(ref os2, 86);
        // head is taken from the written sfnt so that its checksum adjustment is the fresh one.
        var head = ReadSfnt(sfnt, 0).Tables.GetValueOrDefault("head") ?? new byte[12];
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(0u);                       // EOTSize, set at the end
        w.Write((uint)sfnt.Length);
        w.Write(0x00020001u);
        w.Write(0u);                       // no compression, no obfuscation
        w.Write(os2.AsSpan(32, 10));       // PANOSE
        w.Write((byte)1);                  // DEFAULT_CHARSET
        // Bit 0 of fsSelection, at OS/2 offset 62, is the italic bit.
        w.Write((byte)(BinaryPrimitives.ReadUInt16BigEndian(os2.AsSpan(62)) & 1));
        w.Write((uint)BinaryPrimitives.ReadUInt16BigEndian(os2.AsSpan(4)));
        w.Write(BinaryPrimitives.ReadUInt16BigEndian(os2.AsSpan(8)));
        w.Write((ushort)0x504C);
        // The four Unicode range words from OS/2 offset 42 are copied, then the two code-page
        // range words from offset 78.
        for (int i = 0; i < 4; i++) w.Write(BinaryPrimitives.ReadUInt32BigEndian(os2.AsSpan(42 + i * 4)));
        for (int i = 0; i < 2; i++) w.Write(BinaryPrimitives.ReadUInt32BigEndian(os2.AsSpan(78 + i * 4)));
        w.Write(BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(8)));
        for (int i = 0; i < 4; i++) w.Write(0u);
        // The names are family (1), subfamily (2), version (5) and full name (4). Each is written
        // as a zero padding word, a byte length and UTF-16LE text, which is empty when the font
        // has no such name.
        foreach (int id in new[] { 1, 2, 5, 4 })
        {
            var name = Encoding.Unicode.GetBytes(NameOf(font, id));
            w.Write((ushort)0);
            w.Write((ushort)name.Length);
            w.Write(name);
        }
        w.Write((ushort)0);
        w.Write((ushort)0);                // no root string
        w.Write(sfnt);
        w.Flush();
        var eot = stream.ToArray();
        // The total size is patched in once every field's length is known.
        BinaryPrimitives.WriteUInt32LittleEndian(eot, (uint)eot.Length);
        return eot;
    }

    /// <summary>A Windows Unicode name record's text, or "".</summary>
    private static string NameOf(SfntFont font, int id)
    {
        // The name table has its record count at 2 and its string-storage offset at 4, with
        // 12-byte records from byte 6.
        if (!font.Tables.TryGetValue("name", out var name) || name.Length < 6) return "";
        int count = BinaryPrimitives.ReadUInt16BigEndian(name.AsSpan(2));
        int strings = BinaryPrimitives.ReadUInt16BigEndian(name.AsSpan(4));
        for (int i = 0; i < count && 6 + i * 12 + 12 <= name.Length; i++)
        {
            var record = name.AsSpan(6 + i * 12, 12);
            // Only Windows-platform records (platform 3) with this name ID are used. Encoding and
            // language are not checked, and the first record that fits inside the table wins.
            if (BinaryPrimitives.ReadUInt16BigEndian(record) != 3 || BinaryPrimitives.ReadUInt16BigEndian(record[6..]) != id) continue;
            int length = BinaryPrimitives.ReadUInt16BigEndian(record[8..]);
            int offset = strings + BinaryPrimitives.ReadUInt16BigEndian(record[10..]);
            // Record offsets count from the string storage, and Windows names are UTF-16BE.
            if (offset + length <= name.Length) return Encoding.BigEndianUnicode.GetString(name, offset, length);
        }
        return "";
    }
}
