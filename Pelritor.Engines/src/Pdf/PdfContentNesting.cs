/*
 * Rejects a PDF page whose content streams nest arrays or dictionaries deeper than a fixed limit,
 * by throwing InvalidDataException. Check resolves the page's /Contents through
 * PdfCompressor.Resolve and copies either one stream or every stream of an array into a single
 * buffer, then scans it. If /Contents is neither, the buffer stays empty and the scan passes. The
 * byte-array overload scans the given bytes and returns the same array, so it can wrap a value
 * inline. Each scan keeps its own depth counter, and helpers return the index where the main loop
 * resumes.
 */
using PdfSharp.Pdf;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Walks a decoded content stream as a lexer: a byte inside a string, comment or
/// hex string can only be part of that token, and inline image data is skipped.
/// Depth climbs only on an array or dictionary opener, and the limit is checked
/// as soon as it does. A surplus closing delimiter never takes the depth below zero.
/// </summary>
internal static class PdfContentNesting
{
    /// <summary>
    /// Enter throws only when depth passes this value, so 64 nested openers pass and the 65th
    /// fails.
    /// </summary>
    public const int MaxDepth = 64;

    public static void Check(PdfPage page)
    {
        using var contents = new MemoryStream();
        switch (PdfCompressor.Resolve(page.Elements["/Contents"]))
        {
            case PdfDictionary stream when stream.Stream is not null:
                contents.Write(stream.Stream.UnfilteredValue);
                break;
            case PdfArray array:
                foreach (var item in array.Elements.Select(PdfCompressor.Resolve).OfType<PdfDictionary>())
                    if (item.Stream is not null)
                    {
                        contents.Write(item.Stream.UnfilteredValue);
                        // The newline keeps a token at the end of one stream from joining the
                        // first token of the next, for example "I" and "D" becoming ID.
                        contents.WriteByte((byte)'\n');
                    }
                break;
        }
        // GetBuffer can be longer than the written data, so the span is cut to Length.
        Checked(contents.GetBuffer().AsSpan(0, (int)contents.Length));
    }

    public static byte[] Checked(byte[] content)
    {
        Checked(content.AsSpan());
        return content;
    }

    private static void Checked(ReadOnlySpan<byte> data)
    {
        var depth = 0;
        for (var i = 0; i < data.Length;)
        {
            var c = data[i];
            switch (c)
            {
                case (byte)'%':
                    while (i < data.Length && data[i] is not ((byte)'\n' or (byte)'\r')) i++;
                    continue;
                case (byte)'(':
                    i = AfterString(data, i);
                    continue;
                // This guard must come before the plain '<' case, or "<<" would be read as a hex
                // string.
                case (byte)'<' when i + 1 < data.Length && data[i + 1] == (byte)'<':
                    i += 2;
                    Enter(ref depth);
                    continue;
                case (byte)'<':
                    while (i < data.Length && data[i] is not (byte)'>') i++;
                    // If no '>' exists, i ends at Length + 1, which still ends the loop.
                    i++;
                    continue;
                case (byte)'>' when i + 1 < data.Length && data[i + 1] == (byte)'>':
                    i += 2;
                    depth = Math.Max(0, depth - 1);
                    continue;
                case (byte)'[':
                    i++;
                    Enter(ref depth);
                    continue;
                case (byte)']':
                    i++;
                    depth = Math.Max(0, depth - 1);
                    continue;
                default:
                    if (!IsRegular(c)) { i++; continue; }
                    var start = i;
                    while (i < data.Length && IsRegular(data[i])) i++;
                    // Only a bare two-byte ID keyword starts image data; a name such as /ID does
                    // not.
                    if (i - start == 2 && data[start] == (byte)'I' && data[start + 1] == (byte)'D' &&
                        (start == 0 || data[start - 1] != (byte)'/'))
                        i = AfterInlineImage(data, i);
                    continue;
            }
        }
    }

    private static void Enter(ref int depth)
    {
        if (++depth > MaxDepth)
            throw new InvalidDataException($"The content stream nests arrays or dictionaries more than {MaxDepth} deep.");
    }

    private static int AfterString(ReadOnlySpan<byte> data, int i)
    {
        // The opening paren at index i raises the count to 1, and the return comes when the count
        // drops back to 0.
        var parens = 0;
        for (; i < data.Length; i++)
        {
            var c = data[i];
            // Skipping the escaped byte keeps \( and \) from changing the count.
            if (c == (byte)'\\') { i++; continue; }
            if (c == (byte)'(') parens++;
            else if (c == (byte)')' && --parens == 0) return i + 1;
        }
        return i;
    }

    private static int AfterInlineImage(ReadOnlySpan<byte> data, int i)
    {
        // Starting at i + 1 keeps data[j - 1] in range. EI counts only with whitespace before it
        // and whitespace or the end of data after it. With no such EI, the rest of the data is
        // skipped.
        for (var j = i + 1; j + 1 < data.Length; j++)
            if (data[j] == (byte)'E' && data[j + 1] == (byte)'I' &&
                IsSpace(data[j - 1]) && (j + 2 == data.Length || IsSpace(data[j + 2])))
                return j + 2;
        return data.Length;
    }

    private static bool IsRegular(byte c) => !IsSpace(c) &&
        c is not ((byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>'
            or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}');

    /// <summary>
    /// These are the six PDF whitespace bytes: NUL, tab, LF, FF, CR and space.
    /// </summary>
    private static bool IsSpace(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32;
}
