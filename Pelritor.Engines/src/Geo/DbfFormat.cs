/*
 * Converts between dBASE attribute tables and in-memory rows. Read loads the header and field
 * descriptors, then picks a text encoding. The encoding comes from the .cpg text, then from the
 * language-driver byte, then from a strict decoding trial over the character cells. The chosen
 * encoding is applied to field names and cell values. Write works the other way: it gathers
 * property names from features, lets Describe choose a type and width per column, and has
 * FieldName make unique short names. Put then fills fixed-width records, and Write reports renamed
 * fields, truncated text and dropped columns as DbfLosses.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Pelritor.Engines.Geo;

/// <summary>Reads and writes the standard dBASE/xBase tables accompanying Shapefiles.</summary>
internal static class DbfFormat
{
    /// <summary>
    /// Widest character field Describe will emit, counted in UTF-8 bytes rather than characters.
    /// </summary>
    private const int MaxTextBytes = 254;
    /// <summary>
    /// Columns beyond this count are dropped on write and reported through DbfLosses.
    /// </summary>
    private const int MaxFields = 255;
    /// <summary>
    /// Widest numeric field Describe will emit; wider numbers fall back to text.
    /// </summary>
    private const int MaxNumberWidth = 24;
    /// <summary>
    /// .cpg aliases that are all resolved to code page 949, and 949 is also the second strict
    /// candidate in Detect.
    /// </summary>
    private static readonly HashSet<string> KoreanNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "CP949", "UHC", "MS949", "WINDOWS-949", "X-WINDOWS-949", "KS_C_5601-1987"
    };

    /// <summary>
    /// Registers the code-page provider so GetEncoding can return code pages such as 437, 850 or
    /// 949, which Resolve and Detect ask for.
    /// </summary>
    static DbfFormat() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static DbfTable Read(string path, string? cpg, int maxRows, CancellationToken cancellationToken)
    {
        // Only the header plus enough bytes for maxRows records is loaded, so a large table is not
        // read whole when few rows are wanted.
        var all = ReadStart(path, maxRows);
        if (all.Length < 33) throw new InvalidDataException("The .dbf file is too short to be a dBASE table.");
        var records = BinaryPrimitives.ReadUInt32LittleEndian(all.AsSpan(4));
        var headerLength = BinaryPrimitives.ReadUInt16LittleEndian(all.AsSpan(8));
        var recordLength = BinaryPrimitives.ReadUInt16LittleEndian(all.AsSpan(10));
        // Header offsets 4, 8 and 10 hold the record count, header length and record length; a
        // header longer than the bytes read cannot be parsed.
        if (headerLength < 33 || headerLength > all.Length || recordLength < 1) throw new InvalidDataException("The .dbf header is damaged.");
        var table = new DbfTable();
        var offsets = new List<int>();
        // Record offsets start at 1 because byte 0 of every record is the deletion flag.
        var offset = 1;
        // Descriptors are 32 bytes each, starting at byte 32, and the list ends at a 0x0D byte or
        // at the header length.
        for (var at = 32; at + 32 <= headerLength && all[at] != 13; at += 32)
        {
            if (table.Fields.Count >= 2046) throw new InvalidDataException("The .dbf has too many fields.");
            // Names occupy the first 11 bytes and end at the first zero byte, or use all 11 if
            // none is found.
            var zero = Array.IndexOf(all, (byte)0, at, 11);
            // Names are read as Latin-1 here only so Detect can use the field list; they are
            // decoded again once the encoding is known.
            var field = new DbfField(Latin1(all.AsSpan(at, (zero < 0 ? at + 11 : zero) - at)), (char)all[at + 11], all[at + 16], all[at + 17]);
            table.Fields.Add(field);
            offsets.Add(offset);
            offset += field.Length;
        }
        // The field lengths plus the flag byte must fit in one record, or cell spans would run
        // past their record.
        if (offset > recordLength) throw new InvalidDataException("The .dbf field lengths do not fit the record length.");
        // A negative maxRows is treated as zero rows.
        var wanted = (uint)Math.Max(maxRows, 0);
        // The .cpg text takes precedence over header byte 29, the language driver; Detect runs
        // only when neither yields an encoding.
        var encoding = Resolve(cpg, all[29]) ?? Detect(all, headerLength, recordLength, table.Fields, offsets, Math.Min(records, wanted));
        for (var i = 0; i < table.Fields.Count; i++)
        {
            var p = 32 + 32 * i;
            var zero = Array.IndexOf(all, (byte)0, p, 11);
            var text = encoding.GetString(all, p, (zero < 0 ? p + 11 : zero) - p).Trim();
            // Blank names become FIELD plus the 1-based column number, so the third unnamed column
            // becomes FIELD3.
            table.Fields[i] = table.Fields[i] with { Name = text.Length == 0 ? $"FIELD{i + 1}" : text };
        }
        // Rows are limited by three things: the header count, the whole records actually present
        // in the bytes read, and maxRows.
        var rowsInFile = (all.Length - headerLength) / recordLength;
        var rows = (int)Math.Min(Math.Min(records, (uint)rowsInFile), wanted);
        for (var row = 0; row < rows; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var at = headerLength + row * recordLength;
            // Records flagged 0x2A are deleted; they still add a null entry so later rows keep
            // their file positions.
            if (all[at] == 0x2A) { table.Rows.Add(null); continue; }
            var values = new object?[table.Fields.Count];
            for (var i = 0; i < values.Length; i++) values[i] = Value(table.Fields[i], all.AsSpan(at + offsets[i], table.Fields[i].Length), encoding);
            table.Rows.Add(values);
        }
        return table;
    }

    private static byte[] ReadStart(string path, int maxRows)
    {
        // FileShare.Read allows other readers while the table is open.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var header = new byte[12];
        var count = file.ReadAtLeast(header, header.Length, false);
        if (count < header.Length) return header[..count];
        var headerLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8));
        var recordLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10));
        // For example, a 97-byte header, 21-byte records and maxRows 10 give 97 + 210 + 1 = 308
        // bytes; the result is never under 33 bytes and never past the file length.
        var wanted = (long)headerLength + (long)Math.Max(maxRows, 0) * recordLength + 1;
        var all = new byte[(int)Math.Min(file.Length, Math.Max(wanted, 33))];
        file.Position = 0;
        file.ReadExactly(all);
        return all;
    }

    private static string Latin1(ReadOnlySpan<byte> bytes) => Encoding.Latin1.GetString(bytes);

    private static object? Value(DbfField field, ReadOnlySpan<byte> cell, Encoding encoding)
    {
        // Type letters are matched case-insensitively; unknown types yield null.
        switch (char.ToUpperInvariant(field.Type))
        {
            case 'C':
                var end = cell.Length;
                while (end > 0 && (cell[end - 1] == 0 || cell[end - 1] == 32)) end--;
                return end == 0 ? "" : encoding.GetString(cell[..end]);
            case 'F':
            case 'N':
                var number = Latin1(cell).Trim();
                // Blank cells and cells starting with an asterisk read as null.
                if (number.Length == 0 || number[0] == '*') return null;
                // With no decimals declared, a plain integer such as "42" parses straight to a
                // long.
                if (field.Decimals == 0 && long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer)) return integer;
                if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || !double.IsFinite(parsed)) return null;
                // Whole doubles stay longs when the field has no decimals; for example, "12.0" in
                // such a field fails the long parse and then becomes the long 12.
                return parsed == Math.Floor(parsed) && Math.Abs(parsed) < 1e15 && field.Decimals == 0 ? (object)(long)parsed : parsed;
            case 'L':
                // T/Y and F/N in either case map to booleans; any other byte, such as '?', reads
                // as null.
                return cell.Length > 0 ? (char)cell[0] switch { 'T' or 'Y' or 't' or 'y' => true, 'F' or 'N' or 'f' or 'n' => false, _ => null } : null;
            case 'D':
                var date = Latin1(cell).Trim();
                // Eight-digit yyyyMMdd dates are returned as ISO-style text; anything else,
                // including blanks, is null.
                return date.Length == 8 && DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            case '+':
            case 'I':
                // Binary integer cells take their first 4 bytes in little-endian order and are
                // widened to long.
                return cell.Length >= 4 ? (long)BinaryPrimitives.ReadInt32LittleEndian(cell) : null;
            case 'B':
            case 'O':
                if (cell.Length < 8) return null;
                // BitConverter uses the machine's byte order for these 8-byte doubles.
                var real = BitConverter.ToDouble(cell[..8]);
                return double.IsFinite(real) ? real : null;
            default:
                return null;
        }
    }

    private static Encoding? Resolve(string? cpg, byte languageDriver)
    {
        if (!string.IsNullOrWhiteSpace(cpg))
        {
            // .cpg files may carry trailing whitespace or NUL bytes, so both are stripped before
            // matching.
            var name = cpg.Trim().Trim('\0');
            try
            {
                // Returns UTF-8 without a byte-order mark.
                if (name.Equals("UTF-8", StringComparison.OrdinalIgnoreCase) || name.Equals("UTF8", StringComparison.OrdinalIgnoreCase) || name == "65001") return new UTF8Encoding(false);
                if (KoreanNames.Contains(name)) return Encoding.GetEncoding(949);
                if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var code)) return Encoding.GetEncoding(code);
                // Accepts forms like "ANSI 1251" by parsing the number after the prefix.
                if (name.StartsWith("ANSI ", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.AsSpan(5), NumberStyles.None, CultureInfo.InvariantCulture, out code)) return Encoding.GetEncoding(code);
                // Other names go to GetEncoding, with LATIN1 rewritten to the ISO-8859-1 name it
                // accepts.
                return Encoding.GetEncoding(name.Replace("LATIN1", "ISO-8859-1", StringComparison.OrdinalIgnoreCase));
            }
            catch (ArgumentException)
            {
                // Continue to the language driver table.
            }
        }
        // Maps the header's language-driver byte to a code page; 0 means no known mapping, so
        // Resolve returns null.
        var codePage = languageDriver switch
        {
            0x01 or 0x09 or 0x0B or 0x0D or 0x0F or 0x11 or 0x15 or 0x18 or 0x19 or 0x1B => 437,
            0x02 or 0x0A or 0x0E or 0x10 or 0x12 or 0x14 or 0x16 or 0x1A or 0x1D or 0x25 or 0x37 => 850,
            0x03 or 0x57 or 0x58 or 0x59 => 1252,
            0x08 or 0x17 or 0x66 => 865,
            0x13 or 0x7B => 932,
            0x1C => 863,
            0x1F or 0x22 or 0x23 or 0x40 or 0x64 => 852,
            0x24 => 860,
            0x26 or 0x65 => 866,
            0x4D or 0x7A => 936,
            0x4E or 0x79 => 949,
            0x4F or 0x78 => 950,
            0x50 or 0x7C => 874,
            0x67 => 861,
            0x6A => 737,
            0x6B => 857,
            0x7D => 1255,
            0x7E => 1256,
            0xC8 => 1250,
            0xC9 => 1251,
            0xCA => 1254,
            0xCB => 1253,
            0xCC => 1257,
            _ => 0
        };
        if (codePage == 0) return null;
        try { return Encoding.GetEncoding(codePage); } catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Builds the encoding guess only from character fields, since other field types hold ASCII
    /// digits or binary data.
    /// </summary>
    private static Encoding Detect(byte[] bytes, int headerLength, int recordLength, List<DbfField> fields, List<int> offsets, uint recordCount)
    {
        var sample = new List<byte>();
        var rows = (int)Math.Min(recordCount, (uint)((bytes.Length - headerLength) / recordLength));
        // Sampling stops once about 1 MiB of cell bytes has been collected.
        for (var row = 0; row < rows && sample.Count < 1_048_576; row++)
        {
            var at = headerLength + row * recordLength;
            for (var i = 0; i < fields.Count; i++) if (char.ToUpperInvariant(fields[i].Type) == 'C') sample.AddRange(bytes.AsSpan(at + offsets[i], fields[i].Length).ToArray());
        }
        var buffer = sample.ToArray();
        // Strict decoders throw on invalid bytes, so the first candidate that decodes the whole
        // sample wins; pure ASCII passes as UTF-8.
        foreach (var candidate in new[] { Strict(new UTF8Encoding(false)), Strict(Encoding.GetEncoding(949)) })
        {
            try
            {
                candidate.GetString(buffer);
                // A non-strict encoding is returned so later reads substitute bad bytes instead of
                // throwing.
                return candidate.CodePage == 65001 ? new UTF8Encoding(false) : Encoding.GetEncoding(candidate.CodePage);
            }
            catch (DecoderFallbackException) { }
        }
        // When neither UTF-8 nor 949 decodes the sample, code page 1252 is used.
        return Encoding.GetEncoding(1252);
    }

    private static Encoding Strict(Encoding encoding) => Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    public static DbfLosses Write(string path, IReadOnlyList<GeoFeature> features, CancellationToken cancellationToken)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Column order follows the first time each property name appears across features.
        foreach (var feature in features) foreach (var (key, _) in feature.Properties) if (seen.Add(key)) names.Add(key);
        var lostFields = names.Count > MaxFields;
        if (lostFields) names = names.GetRange(0, MaxFields);
        // Each feature's properties are copied into a dictionary; for a repeated key, TryAdd keeps
        // the first value.
        var rows = features.Select(f => { var d = new Dictionary<string, object?>(StringComparer.Ordinal); foreach (var (k, v) in f.Properties) d.TryAdd(k, v); return d; }).ToList();
        // The comparison ignores case, so names differing only in case get distinct suffixes.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        var layouts = new List<Layout>();
        // A table with no attributes still gets one FID column, which holds each row's index.
        if (names.Count == 0) { layouts.Add(new Layout("FID", 'N', 11, 0, "FID", true)); used.Add("FID"); }
        foreach (var source in names)
        {
            var name = FieldName(source, used);
            changed |= name != source;
            layouts.Add(Describe(name, source, rows));
        }
        var lostValues = false;
        // The extra byte in the record length is the deletion flag; the extra header byte is the
        // 0x0D terminator.
        var recordLength = 1 + layouts.Sum(l => l.Length);
        var headerLength = 32 + 32 * layouts.Count + 1;
        if (recordLength > 65535 || headerLength > 65535) throw new InvalidDataException("The attribute table is too wide for a dBASE file.");
        using var file = new BufferedStream(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16), 1 << 16);
        var header = new byte[32];
        // Byte 0 is the version byte, and bytes 1–3 hold the update date with the year stored as
        // an offset from 1900.
        header[0] = 0x03;
        var now = DateTime.UtcNow;
        header[1] = (byte)(now.Year - 1900);
        header[2] = (byte)now.Month;
        header[3] = (byte)now.Day;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)rows.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(8), (ushort)headerLength);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(10), (ushort)recordLength);
        file.Write(header);
        foreach (var layout in layouts)
        {
            var field = new byte[32];
            // FieldName limits names to 10 UTF-8 bytes, so byte 10 stays zero and ends the name.
            Encoding.UTF8.GetBytes(layout.Name.AsSpan(), field);
            field[11] = (byte)layout.Type;
            field[16] = (byte)layout.Length;
            field[17] = (byte)layout.Decimals;
            file.Write(field);
        }
        file.WriteByte(0x0D);
        var record = new byte[recordLength];
        for (var index = 0; index < rows.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Filling with spaces marks the record as not deleted and leaves null cells blank,
            // which Value reads back as null or empty.
            Array.Fill(record, (byte)' ');
            var at = 1;
            foreach (var layout in layouts)
            {
                var value = layout.Fid ? (object)(long)index : rows[index].GetValueOrDefault(layout.Source);
                lostValues |= Put(record.AsSpan(at, layout.Length), layout, value);
                at += layout.Length;
            }
            file.Write(record);
        }
        // 0x1A is the dBASE end-of-file marker written after the last record.
        file.WriteByte(0x1A);
        return new DbfLosses(changed, lostValues, lostFields);
    }

    private static Layout Describe(string name, string source, List<Dictionary<string, object?>> rows)
    {
        var occurred = false;
        var logical = false;
        var integer = false;
        var real = false;
        var textWidth = 1;
        const int minLength = 1;
        var integerLength = minLength;
        var decimals = 0;
        // A single pass classifies the column's values, ignoring nulls, rows without the key and
        // non-finite doubles.
        foreach (var row in rows) if (row.TryGetValue(source, out var value) && value is not null)
        {
            switch (value)
            {
                case bool: logical = true; break;
                case long integral:
                    integer = true;
                    integerLength = Math.Max(integerLength, integral.ToString(CultureInfo.InvariantCulture).Length);
                    break;
                case double fraction:
                    if (!double.IsFinite(fraction)) break;
                    real = true;
                    var text = GeoText.Number(fraction);
                    var dot = text.IndexOf('.', StringComparison.Ordinal);
                    decimals = Math.Max(decimals, dot < 0 ? 0 : text.Length - dot - 1);
                    break;
                default:
                    occurred = true;
                    break;
            }
            // Any value that is not a bool, long or double forces text, so scanning stops early.
            if (occurred) break;
        }
        // Only columns holding nothing but booleans become logical fields.
        if (!occurred && logical && !(integer || real)) return new Layout(name, 'L', 1, 0, source);
        if (!occurred && !logical && real)
        {
            decimals = Math.Min(decimals, 15);
            var width = 1;
            foreach (var row in rows) if (row.TryGetValue(source, out var value) && value is not null)
            {
                var number = value switch { long l => l, double d when double.IsFinite(d) => d, _ => double.NaN };
                // Width is the longest fixed-point text, in which longs are also formatted with
                // the decimals found.
                if (!double.IsNaN(number)) width = Math.Max(width, number.ToString("F" + decimals, CultureInfo.InvariantCulture).Length);
            }
            // Each dropped decimal shortens the widest text by one; for example, width 26 with 5
            // decimals becomes width 24 with 3 decimals.
            while (width > MaxNumberWidth && decimals > 0) { decimals--; width--; }
            if (width <= MaxNumberWidth) return new Layout(name, 'N', Math.Max(width, 1), decimals, source);
            occurred = true; // Too wide for a dBASE number field.
        }
        // Integers up to 18 characters fit a numeric field; longer ones, or integers mixed with
        // booleans, fall through to text.
        if (!occurred && !logical && integer && integerLength <= 18) return new Layout(name, 'N', integerLength, 0, source);
        if (!occurred && !logical && !integer) return new Layout(name, 'C', 1, 0, source); // Columns without any value.
        // Lossy values and impossible numbers both become byte-bounded text.
        foreach (var row in rows) if (row.TryGetValue(source, out var value) && value is not null)
            textWidth = Math.Max(textWidth, Encoding.UTF8.GetByteCount(GeoText.ToText(value)));
        return new Layout(name, 'C', Math.Min(textWidth, MaxTextBytes), 0, source);
    }

    private static bool Put(Span<byte> cell, Layout layout, object? value)
    {
        switch (layout.Type)
        {
            case 'L':
                // Null or non-boolean values are written as '?', which Value reads back as null.
                cell[0] = value is true ? (byte)'T' : value is false ? (byte)'F' : (byte)'?';
                return false;
            case 'N':
                var number = value switch
                {
                    long integer => layout.Decimals != 0 ? ((double)integer).ToString("F" + layout.Decimals, CultureInfo.InvariantCulture) : integer.ToString(CultureInfo.InvariantCulture),
                    double fraction when double.IsFinite(fraction) => fraction.ToString("F" + layout.Decimals, CultureInfo.InvariantCulture),
                    _ => null
                };
                // Values that are not numbers leave the cell as spaces.
                if (number is null) return false;
                if (number.Length > cell.Length) number = number[..cell.Length];
                // Numbers are right-aligned within the space-filled cell.
                Encoding.ASCII.GetBytes(number.AsSpan(), cell[(cell.Length - number.Length)..]);
                return false;
            default:
                var text = GeoText.ToText(value);
                var all = Encoding.UTF8.GetBytes(text);
                var length = all.Length;
                var cut = length > cell.Length;
                // When text is cut, the cut backs up past UTF-8 continuation bytes so no character
                // is split; "é" in a 1-byte cell writes nothing.
                if (cut) { length = cell.Length; while (length > 0 && (all[length] & 0xC0) == 0x80) length--; }
                all.AsSpan(0, length).CopyTo(cell);
                return cut;
        }
    }

    private static string FieldName(string source, HashSet<string> used)
    {
        var clean = new StringBuilder();
        // Each rune that is not a letter, digit or underscore becomes "_", so "Population Density"
        // becomes "Population_Density".
        foreach (var rune in source.EnumerateRunes()) clean.Append(Rune.IsLetterOrDigit(rune) || rune.Value == '_' ? rune.ToString() : "_");
        var basic = clean.Length == 0 ? "FIELD" : clean.ToString();
        var name = Cut(basic, 10);
        // On a clash a numbered suffix replaces the tail: "Population" taken twice gives
        // "Populati_1".
        for (var suffix = 1; !used.Add(name); suffix++)
        {
            var tail = "_" + suffix.ToString(CultureInfo.InvariantCulture);
            name = Cut(basic, 10 - tail.Length) + tail;
        }
        return name;
    }

    /// <summary>
    /// Stops at the first rune that would exceed the byte budget, so multi-byte characters are
    /// never split.
    /// </summary>
    private static string Cut(string text, int bytes)
    {
        var output = new StringBuilder();
        var length = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            length += rune.Utf8SequenceLength;
            if (length > bytes) break;
            output.Append(rune.ToString());
        }
        return output.ToString();
    }

    /// <summary>
    /// Source is the property key a column reads from; Fid marks the synthetic row-index column.
    /// </summary>
    private sealed record Layout(string Name, char Type, int Length, int Decimals, string Source, bool Fid = false);
}
