namespace Pelritor.Engines.Pdf;

/// <summary>
/// Blanks surplus '&gt;&gt;' dictionary closes in the objects that the cross-reference tables list as in use.
/// </summary>
internal static class PdfRepair
{
    private const int MaxBytes = 128 * 1024 * 1024;
    private const int MaxObjectBytes = 4 * 1024 * 1024;
    private const int MaxHeaderBytes = 32;

    /// <summary>Returns a corrected copy, or null when nothing is wrong or the file is out of scope, so the original bytes decide.</summary>
    public static byte[]? Repair(byte[] pdf, CancellationToken cancellationToken = default)
    {
        if (pdf.Length is > MaxBytes or 0) return null;
        // Encrypted bodies are ciphertext to the byte scan.
        if (pdf.AsSpan().IndexOf("/Encrypt"u8) >= 0) return null;
        var bodies = ListedObjects(pdf).Order().ToArray();
        byte[]? corrected = null;
        for (var i = 0; i < bodies.Length; i++)
        {
            if ((i & 0x3FF) == 0) cancellationToken.ThrowIfCancellationRequested();
            var bound = i + 1 < bodies.Length ? bodies[i + 1] : pdf.Length;
            var points = SurplusClose(pdf, bodies[i], bound);
            if (points.Count == 0) continue;
            corrected ??= (byte[])pdf.Clone();
            foreach (var point in points)
            {
                // Two spaces keep every byte offset in place.
                corrected[point] = (byte)' ';
                corrected[point + 1] = (byte)' ';
            }
        }
        return corrected;
    }

    /// <summary>Byte offsets of the in-use entries of every xref table reached from the last startxref through /Prev.</summary>
    private static HashSet<int> ListedObjects(byte[] pdf)
    {
        var found = new HashSet<int>();
        var seen = new HashSet<int>();
        int? at = LastStartXref(pdf);
        while (at is { } offset && seen.Add(offset)) at = ReadTable(pdf, offset, found);
        return found;
    }

    /// <summary>The offset written after the last startxref keyword.</summary>
    private static int? LastStartXref(byte[] pdf)
    {
        var at = pdf.AsSpan().LastIndexOf("startxref"u8);
        if (at < 0) return null;
        var pos = at + "startxref".Length;
        return TryNumber(pdf, ref pos, out var value) ? value : null;
    }

    /// <summary>Adds one table's in-use offsets and returns its trailer's /Prev, or null when there is none or the table cannot be read.</summary>
    private static int? ReadTable(byte[] pdf, int offset, HashSet<int> found)
    {
        if (offset < 0 || offset >= pdf.Length) return null;
        var pos = offset;
        SkipWhite(pdf, ref pos);
        if (!pdf.AsSpan(pos).StartsWith("xref"u8)) return null;
        pos += 4;
        while (true)
        {
            SkipWhite(pdf, ref pos);
            if (pdf.AsSpan(pos).StartsWith("trailer"u8)) { pos += 7; break; }
            if (!TryNumber(pdf, ref pos, out var start) || !TryNumber(pdf, ref pos, out var count)) return null;
            for (var i = 0; i < count; i++)
            {
                if (!TryNumber(pdf, ref pos, out var entryOffset) || !TryNumber(pdf, ref pos, out _)) return null;
                SkipWhite(pdf, ref pos);
                if (pos >= pdf.Length) return null;
                if (pdf[pos++] == (byte)'n' && entryOffset > 0) found.Add(entryOffset);
            }
        }
        var span = pdf.AsSpan(pos);
        var startXref = span.IndexOf("startxref"u8);
        if (startXref >= 0) span = span[..startXref];
        var prev = span.IndexOf("/Prev"u8);
        if (prev < 0) return null;
        pos += prev + "/Prev".Length;
        return TryNumber(pdf, ref pos, out var value) ? value : null;
    }

    /// <summary>Positions of the '&gt;&gt;' closes beyond the '&lt;&lt;' opens between an object's header and its endobj.
    /// None when the header is malformed, a hex string is unterminated or a stream keyword is met.</summary>
    private static List<int> SurplusClose(byte[] pdf, int offset, int bound)
    {
        var points = new List<int>();
        if (offset < 0 || offset >= pdf.Length) return points;
        // Header is "{objnum} 0 obj" within the first bytes at the offset.
        var objAt = pdf.AsSpan(offset, Math.Min(MaxHeaderBytes, pdf.Length - offset)).IndexOf("obj"u8);
        if (objAt < 0) return points;
        for (var i = offset; i < offset + objAt; i++)
            if (!char.IsAsciiDigit((char)pdf[i]) && pdf[i] != (byte)' ') return points;
        var start = offset + objAt + 3;
        var end = Math.Min(Math.Min(bound, pdf.Length), start + MaxObjectBytes);
        if (end <= start) return points;
        var streamAt = pdf.AsSpan(start, end - start).IndexOf("endobj"u8);
        if (streamAt < 0) return points;
        var keyword = start + streamAt;
        var hexDepth = 0;
        var unknown = new List<int>();
        for (var i = start; i < keyword; i++)
            switch ((char)pdf[i])
            {
                case '(': i = SkipLiteralString(pdf, i, keyword); break;
                case '%':
                    while (i + 1 < keyword && pdf[i + 1] is not (10 or 13)) i++;
                    break;
                case '<':
                    if (i + 1 < keyword && pdf[i + 1] == (byte)'<') { hexDepth++; i++; break; }
                    var close = pdf.AsSpan(i, keyword - i).IndexOf((byte)'>');
                    if (close < 0) return points;
                    i += close;
                    break;
                case '>':
                    if (i + 1 >= keyword || pdf[i + 1] != (byte)'>') break;
                    unknown.Add(i++);
                    break;
                case 's' when IsStreamKeyword(pdf, i, start): return points;
            }
        if (unknown.Count > hexDepth) return unknown.GetRange(hexDepth, unknown.Count - hexDepth);
        return points;
    }

    private static bool IsStreamKeyword(byte[] pdf, int at, int start) =>
        pdf.AsSpan(at).StartsWith("stream"u8) && at > start && (pdf[at - 1] is 0 or 9 or 10 or 12 or 13 or 32 || pdf[at - 1] == (byte)'>');

    private static int SkipLiteralString(byte[] pdf, int open, int end)
    {
        var depth = 1;
        for (var i = open + 1; i < end; i++)
            switch ((char)pdf[i])
            {
                case '\\': i++; break;
                case '(': depth++; break;
                case ')' when --depth == 0: return i;
            }
        return end;
    }

    private static void SkipWhite(byte[] pdf, ref int pos)
    {
        while (pos < pdf.Length && pdf[pos] is 0 or 9 or 10 or 12 or 13 or 32) pos++;
    }

    /// <summary>Skips whitespace and reads up to ten digits as a non-negative int; false when there are no digits or the value overflows.</summary>
    private static bool TryNumber(byte[] pdf, ref int pos, out int value)
    {
        SkipWhite(pdf, ref pos);
        var start = pos;
        while (pos < pdf.Length && char.IsAsciiDigit((char)pdf[pos])) pos++;
        value = 0;
        if (pos == start || pos - start > 10) return false;
        var digits = pdf.AsSpan(start, pos - start);
        for (var i = 0; i < digits.Length; i++)
        {
            var next = value * 10L + digits[i] - '0';
            if (next > int.MaxValue) return false;
            value = (int)next;
        }
        return true;
    }
}
