using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Pelritor.Engines.Infrastructure;

/// <summary>
/// Classifies code points by script and finds complex-script or unmeasured
/// letters in documents.
/// </summary>
internal static partial class ComplexScripts
{
    /// <summary>Neighbour value for a code point whose surrounding text is not known.</summary>
    private const int Unknown = -2;
    private const int MaxTextBytes = 64 << 20;

    /// <summary>
    /// Complex-script blocks in ascending order; a lookup stops at the first block
    /// that starts past the code point.
    /// </summary>
    private static readonly (int Start, int End, string Script)[] Blocks =
    [
        (0x0590, 0x05FF, "Hebrew"),
        (0x0600, 0x06FF, "Arabic"),
        (0x0700, 0x074F, "Syriac"), (0x0750, 0x077F, "Arabic"),
        (0x0780, 0x07BF, "Thaana"), (0x07C0, 0x07FF, "N'Ko"),
        (0x0800, 0x083F, "Samaritan"), (0x0840, 0x085F, "Mandaic"),
        (0x0860, 0x086F, "Syriac"), (0x0870, 0x08FF, "Arabic"),

        (0x0900, 0x097F, "Devanagari"), (0x0980, 0x09FF, "Bengali"),
        (0x0A00, 0x0A7F, "Gurmukhi"), (0x0A80, 0x0AFF, "Gujarati"),
        (0x0B00, 0x0B7F, "Odia"), (0x0B80, 0x0BFF, "Tamil"),
        (0x0C00, 0x0C7F, "Telugu"), (0x0C80, 0x0CFF, "Kannada"),
        (0x0D00, 0x0D7F, "Malayalam"), (0x0D80, 0x0DFF, "Sinhala"),
        (0x0E00, 0x0E7F, "Thai"), (0x0E80, 0x0EFF, "Lao"),
        (0x0F00, 0x0FFF, "Tibetan"), (0x1000, 0x109F, "Myanmar"),

        (0x1780, 0x17FF, "Khmer"), (0x1800, 0x18AF, "Mongolian"),
        (0x1900, 0x194F, "Limbu"), (0x1950, 0x19DF, "Tai Le"),
        (0x19E0, 0x19FF, "Khmer"), (0x1A00, 0x1A1F, "Buginese"),
        (0x1A20, 0x1AAF, "Tai Tham"), (0x1B00, 0x1B7F, "Balinese"),
        (0x1B80, 0x1BBF, "Sundanese"), (0x1BC0, 0x1BFF, "Batak"),
        (0x1C00, 0x1C4F, "Lepcha"),

        (0xA800, 0xA82F, "Syloti Nagri"), (0xA880, 0xA8DF, "Saurashtra"),
        (0xA8E0, 0xA8FF, "Devanagari"), (0xA900, 0xA95F, "Kayah Li"),
        (0xA980, 0xA9DF, "Javanese"), (0xA9E0, 0xA9FF, "Myanmar"),
        (0xAA00, 0xAA5F, "Cham"), (0xAA60, 0xAA7F, "Myanmar"),
        (0xAA80, 0xAADF, "Tai Viet"),
        (0xAAE0, 0xAAFF, "Meetei Mayek"), (0xABC0, 0xABFF, "Meetei Mayek"),

        (0xFB1D, 0xFB4F, "Hebrew"),
        (0xFB50, 0xFDFF, "Arabic"), (0xFE70, 0xFEFF, "Arabic"),

        (0x10800, 0x10FFF, "right-to-left"),
        (0x11000, 0x11FFF, "Brahmic"),
    ];

    public static string? ScriptOf(int codePoint)
    {
        if (codePoint < 0x0590 || codePoint >= 0xAC00 && codePoint < 0xFB1D
            || codePoint is >= 0x2000 and < 0xA800) return null;
        foreach (var (start, end, script) in Blocks)
        {
            if (codePoint < start) return null;
            if (codePoint <= end) return script;
        }
        return null;
    }

    /// <summary>
    /// Names for unmeasured letters; one outside all of these is reported by its
    /// code point.
    /// </summary>
    private static readonly (int Start, int End, string Name)[] UnmeasuredNames =
    [
        (0x0100, 0x024F, "Latin Extended"), (0x0250, 0x02AF, "IPA"),
        (0x0300, 0x036F, "combining marks"), (0x0370, 0x03FF, "Greek"),
        (0x0400, 0x052F, "Cyrillic"), (0x0530, 0x058F, "Armenian"),
        (0x10A0, 0x10FF, "Georgian"), (0x1C80, 0x1C8F, "Cyrillic"),
        (0x1E00, 0x1EFF, "Latin Extended"), (0x1F00, 0x1FFF, "Greek"),
        (0x2DE0, 0x2DFF, "Cyrillic"), (0xA640, 0xA69F, "Cyrillic"),
    ];

    /// <summary>
    /// The name of a letter or mark outside every measured, CJK and complex-script
    /// range; null for anything else.
    /// </summary>
    private static string? UnmeasuredScriptOf(int codePoint)
    {
        if (codePoint is < 0 or > 0x10FFFF || Inside(VariationSelectors, codePoint)
            || CharUnicodeInfo.GetUnicodeCategory(codePoint) > UnicodeCategory.SpacingCombiningMark) return null;
        if (Inside(MeasuredRanges, codePoint) || Inside(FullWidthCjk, codePoint)
            || ScriptOf(codePoint) is not null) return null;
        foreach (var (start, end, name) in UnmeasuredNames)
        {
            if (codePoint < start) break;
            if (codePoint <= end) return name;
        }
        return $"U+{codePoint:X4}";
    }

    public static bool IsUnmeasuredLetter(int codePoint) => UnmeasuredScriptOf(codePoint) is not null;

    /// <summary>
    /// Ranges never reported as unmeasured: ASCII, Latin-1, general punctuation,
    /// mathematical operators, CJK symbols, Hangul and the fullwidth forms.
    /// </summary>
    private static readonly (int Start, int End)[] MeasuredRanges =
    [
        (0x20, 0x7E), (0xA0, 0xFF), (0x2000, 0x206F), (0x2200, 0x22FF),
        (0x3000, 0x303F), (0x3130, 0x318F), (0xAC00, 0xD7A3), (0xFF00, 0xFF5E),
    ];

    /// <summary>
    /// Hangul, CJK, kana and fullwidth blocks, which are never reported as
    /// unmeasured.
    /// </summary>
    private static readonly (int Start, int End)[] FullWidthCjk =
    [
        (0x1100, 0x11FF), (0x2E80, 0x2FDF), (0x3000, 0x303F),
        (0x3040, 0x30FF), (0x3100, 0x312F), (0x3130, 0x318F),
        (0x31A0, 0x31FF), (0x3200, 0x33FF), (0x3400, 0x4DBF),
        (0x4E00, 0x9FFF), (0xA960, 0xA97F), (0xAC00, 0xD7FF),
        (0xF900, 0xFAFF), (0xFF00, 0xFFEF), (0x20000, 0x3FFFF),
    ];

    /// <summary>
    /// The Mongolian free variation selectors, U+FE00–FE0F and the supplement
    /// U+E0100–E01EF. They modify the character before them and are never
    /// reported on their own.
    /// </summary>
    private static readonly (int Start, int End)[] VariationSelectors =
    [
        (0x180B, 0x180D), (0xFE00, 0xFE0F), (0xE0100, 0xE01EF),
    ];

    private static bool Inside((int Start, int End)[] ranges, int codePoint)
    {
        foreach (var (start, end) in ranges)
        {
            if (codePoint < start) return false;
            if (codePoint <= end) return true;
        }
        return false;
    }

    public static bool IsComplex(int codePoint) => ScriptOf(codePoint) is not null;

    public static bool IsRightToLeft(int codePoint) => codePoint is >= 0x0590 and <= 0x08FF
        or >= 0xFB1D and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF
        or >= 0x10800 and <= 0x10FFF or >= 0x1E800 and <= 0x1EFFF;

    /// <summary>
    /// -1 when right-to-left letters are at least as many as left-to-right ones,
    /// +1 when there is any other letter or digit, 0 when there is none at all.
    /// </summary>
    public static int Direction(string text)
    {
        int strongRight = 0, strongLeft = 0, digits = 0;
        for (int i = 0; i < text.Length; i++)
        {
            int c = text[i];
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length
                && char.IsLowSurrogate(text[i + 1]))
                c = char.ConvertToUtf32(text[i], text[++i]);
            if (c is >= 0xD800 and <= 0xDFFF) continue;
            if (IsRightToLeft(c))
            {
                if (c is (>= 0x0660 and <= 0x0669) or (>= 0x06F0 and <= 0x06F9))
                    digits++;
                else if (Rune.IsLetter(new Rune(c))) strongRight++;
            }
            else if (Rune.IsLetter(new Rune(c))) strongLeft++;
            else if (Rune.IsDigit(new Rune(c))) digits++;
        }
        if (strongRight > 0 && strongRight >= strongLeft) return -1;
        return strongLeft + digits > 0 ? +1 : 0;
    }

    private delegate string? Classifier(int codePoint, int before, int after);

    public static string? Find(ReadOnlySpan<char> text) => Find(text, Shaping,
        Blocks[0].Start);

    private static string? Shaping(int codePoint, int before, int after)
        => ScriptOf(codePoint);

    private static string? Find(ReadOnlySpan<char> text, Classifier classifier, int skipBelow)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c < skipBelow) continue;
            int before = i > 0 ? text[i - 1] : -1;
            int codePoint = char.IsHighSurrogate(c) && i + 1 < text.Length
                && char.IsLowSurrogate(text[i + 1])
                ? char.ConvertToUtf32(c, text[++i]) : c;
            int after = i + 1 < text.Length ? text[i + 1] : -1;
            if (classifier(codePoint, before, after) is { } name) return name;
        }
        return null;
    }

    public static bool Contains(string text) => Find(text) is not null;

    public static string? FindInFile(string path, string format) => FindInFile(path, format, Shaping,
        Blocks[0].Start);

    /// <summary>
    /// The first unmeasured letter that sits among letters of its own kind.
    /// </summary>
    public static string? FindUnmeasuredInFile(string path, string format) =>
        FindBothInFile(path, format).Unmeasured;

    /// <summary>
    /// Both reports of one file in one pass: the first complex script, and the
    /// first unmeasured letter among its own kind met before it.
    /// </summary>
    public static (string? Defect, string? Unmeasured) FindBothInFile(string path, string format)
    {
        string? named = null;
        string? defect = FindInFile(path, format, (codePoint, before, after) =>
        {
            if (ScriptOf(codePoint) is { } script) return script;
            if (named is null && UnmeasuredScriptOf(codePoint) is { } name
                && NeighborsMatchScript(name, before, after))
            {
                named = name;
            }
            return null;
        }, 0x0100);
        return (defect, named);
    }

    /// <summary>
    /// Whether a neighbour places the letter among its own kind: any letter for
    /// Latin Extended, IPA and combining marks, a letter of the same name for the
    /// rest. Unknown neighbours always count.
    /// </summary>
    internal static bool NeighborsMatchScript(string name, int before, int after)
    {
        if (before == Unknown || after == Unknown) return true;
        if (name is "Latin Extended" or "IPA" or "combining marks")
            return IsLetterCodePoint(before) || IsLetterCodePoint(after);
        return before >= 0 && UnmeasuredScriptOf(before) == name
            || after >= 0 && UnmeasuredScriptOf(after) == name;
    }

    internal static bool IsLetterCodePoint(int codePoint) => codePoint >= 0 && char.IsLetter((char)codePoint);

    /// <summary>
    /// Cell text of a workbook the sheet reader has already read.
    /// </summary>
    private static string? FindInCells(Pelritor.Engines.Office.Sheets.Workbook workbook,
        Classifier classifier, int skipBelow)
        => workbook.Sheets.SelectMany(sheet => sheet.Rows.Values).SelectMany(cells => cells.Values)
            .Select(cell => Find(cell.Text, classifier, skipBelow))
            .FirstOrDefault(script => script is not null);

    private static bool IsZip(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[4];
        return stream.ReadAtLeast(header, 4, false) == 4
            && header is [0x50, 0x4B, 0x03, 0x04];
    }

    /// <summary>
    /// At most the first 64 MB of a text file, decoded and searched together
    /// with its character references.
    /// </summary>
    private static string? FindInText(string path, Classifier classifier, int skipBelow)
    {
        byte[] bytes;
        using (var stream = File.OpenRead(path))
        {
            bytes = new byte[(int)Math.Min(stream.Length, MaxTextBytes)];
            stream.ReadExactly(bytes);
        }
        return FindInString(Pelritor.Engines.Hwp.Hwpx.DocumentReaders.DecodeText(bytes),
            classifier, skipBelow);
    }

    private static string? FindInString(string text, Classifier classifier, int skipBelow)
        => Find(text, classifier, skipBelow) ?? FindReferences(text,
            CharacterReference(), classifier);

    private static string? FindReferences(string text, Regex references, Classifier classifier)
    {
        foreach (Match match in references.Matches(text))
        {
            int codePoint = match.Groups["hex"].Success
                ? int.Parse(match.Groups["hex"].ValueSpan, NumberStyles.HexNumber)
                : int.Parse(match.Groups["dec"].ValueSpan, CultureInfo.InvariantCulture);
            if (codePoint < 0) codePoint += 0x10000;
            if (codePoint is >= 0 and <= 0x10FFFF
                && classifier(codePoint, Unknown, Unknown) is { } name)
            {
                return name;
            }
        }
        return null;
    }

    [GeneratedRegex(
        @"&#(?:[xX](?<hex>[0-9a-fA-F]{1,6})|(?<dec>[0-9]{1,7}));|\\u(?<dec>-?[0-9]{1,5})",
        RegexOptions.CultureInvariant)]
    private static partial Regex CharacterReference();

    [GeneratedRegex("&#(?:[xX](?<hex>[0-9a-fA-F]{1,6})|(?<dec>[0-9]{1,7}));",
        RegexOptions.CultureInvariant)]
    private static partial Regex XmlCharacterReference();

    private static bool IsContentPart(string name, string format)
    {
        // Exactly the parts that hold text; anything else is not read.
        bool Xml(string folder, string prefix) =>
            name.StartsWith(folder + prefix, StringComparison.OrdinalIgnoreCase)
            && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            && name.IndexOf('/', folder.Length) < 0;
        return format switch
        {
            "docx" or "docm" or "dotx" or "dotm" =>
                Xml("word/", "document") || Xml("word/", "header") ||
                Xml("word/", "footer") || Xml("word/", "footnotes") ||
                Xml("word/", "endnotes"),
            "pptx" or "pptm" or "potx" or "potm" or "ppsx" =>
                Xml("ppt/slides/", "slide"),
            "xlsx" or "xlsm" or "xltx" =>
                Xml("xl/", "sharedStrings") || Xml("xl/worksheets/", "sheet"),
            "hwpx" => Xml("Contents/", "section"),
            "odt" or "ods" or "odp" => name.Equals("content.xml",
                StringComparison.OrdinalIgnoreCase),
            "ofd" => name.EndsWith("/Content.xml", StringComparison.OrdinalIgnoreCase),
            _ => !name.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase) &&
                (name.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase) ||
                 name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
                 name.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) ||
                 name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)),
        };
    }

    /// <remarks>
    /// Each text part is decoded in 65536-character blocks. A part of more than
    /// 256M characters, or a package of more than 1G, ends the search with
    /// nothing found.
    /// </remarks>
    private static string? FindInPackage(string path, string format,
        Classifier classifier, int skipBelow)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        var block = new char[1 << 16];
        // One budget for the whole package, another for each part.
        long scanRemaining = 1L << 30;
        foreach (var entry in zip.Entries)
        {
            if (!IsContentPart(entry.FullName, format)) continue;
            using var reader = new System.IO.StreamReader(entry.Open());
            long partRemaining = 1L << 28;
            for (int read; (read = reader.Read(block, 0, block.Length)) > 0;)
            {
                partRemaining -= read;
                scanRemaining -= read;
                if (partRemaining < 0 || scanRemaining < 0) return null;
                if (Find(block.AsSpan(0, read), classifier, skipBelow) is { } script) return script;
                if (block.AsSpan(0, read).Contains("&#".AsSpan(), StringComparison.Ordinal)
                    && FindReferences(new string(block, 0, read), XmlCharacterReference(),
                        classifier) is { } reference)
                {
                    return reference;
                }
            }
        }
        return format switch
        {
            // Cells are only read through the sheet reader when a number format
            // holds a letter worth reporting.
            "xlsx" or "xlsm" or "xltx" when NumberFormatsHaveLetters(zip) =>
                FindInCells(Pelritor.Engines.Office.Sheets.XlsxReader.Read(path),
                    classifier, skipBelow),
            // Master and layout text is drawn on every slide carrying those
            // placeholders, so a defect there is as real as one on the slide.
            "pptx" or "pptm" or "ppsx" or "potx" or "potm" =>
                FindInDecorations(zip, classifier, skipBelow),
            _ => null,
        };
    }

    private static bool NumberFormatsHaveLetters(System.IO.Compression.ZipArchive zip)
    {
        var styles = zip.GetEntry("xl/styles.xml");
        if (styles is null) return false;
        return BoundedXml.Part(styles, System.Xml.Linq.LoadOptions.None).Descendants()
            .Attributes("formatCode").Any(code => Find(code.Value,
                (codePoint, _, _) => ScriptOf(codePoint) ?? UnmeasuredScriptOf(codePoint), 0x0100) is not null);
    }

    /// <remarks>
    /// Text of master and layout shapes that are not placeholders.
    /// </remarks>
    private static string? FindInDecorations(System.IO.Compression.ZipArchive zip,
        Classifier classifier, int skipBelow)
    {
        var cache = new BoundedXml();
        foreach (var entry in zip.Entries)
        {
            if (!(entry.FullName.StartsWith("ppt/slideMasters/", StringComparison.OrdinalIgnoreCase)
                  || entry.FullName.StartsWith("ppt/slideLayouts/", StringComparison.OrdinalIgnoreCase))
                || !entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            foreach (var text in cache.Load(entry, System.Xml.Linq.LoadOptions.None).Descendants()
                .Where(element => element.Name.LocalName == "sp")
                .Where(shape => !shape.Descendants().Any(e => e.Name.LocalName == "ph"))
                .SelectMany(shape => shape.Descendants())
                .Where(element => element.Name.LocalName == "t"))
            {
                if (Find(text.Value, classifier, skipBelow) is { } script) return script;
            }
        }
        return null;
    }
}
