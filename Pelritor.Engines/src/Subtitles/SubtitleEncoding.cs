using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelritor.Engines.Subtitles;

/// <summary>Turns the bytes of a subtitle file into text.
///
/// Byte order marks and UTF-8 decide first. Text that is not valid UTF-8 falls back to a
/// declared charset, to CP949 when it looks Korean, and otherwise to the ANSI code page.</summary>
internal static partial class SubtitleEncoding
{
    public static string Decode(byte[] bytes) =>
        Decode(bytes, CultureInfo.CurrentCulture.TextInfo.ANSICodePage);

    /// <param name="ansiCodePage">The machine's ANSI code page, used when nothing else decides.</param>
    /// <param name="declaredCharset">Whether a charset declared in the file's head is honoured
    /// for text that is not valid UTF-8.</param>
    internal static string Decode(byte[] bytes, int ansiCodePage, bool declaredCharset = true)
    {
        // A UTF-8 BOM.
        if (bytes is [0xEF, 0xBB, 0xBF, ..])
            return new UTF8Encoding(false).GetString(bytes[3..]);

        // UTF-16 with a BOM; the reader picks the byte order from it.
        if (bytes is [0xFF, 0xFE, ..] or [0xFE, 0xFF, ..])
            return new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true)
                .ReadToEnd();

        // BOM-less little-endian UTF-16: the high bytes of ASCII characters are zero.
        if (bytes.Length >= 4 && bytes[1] == 0 && bytes[3] == 0 && bytes[0] is not 0)
            return Encoding.Unicode.GetString(bytes);

        // Strict UTF-8 before any legacy code page.
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { }

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        if (declaredCharset && Declared(bytes) is { } declared)
            return declared.GetString(bytes);

        // Korean text is checked before the ANSI page.
        if (LooksKorean(bytes) || ansiCodePage is 949 && IsCp949(bytes))
            return Encoding.GetEncoding(949).GetString(bytes);
        if (ansiCodePage is 874 or 932 or 936 or 950)
            return Encoding.GetEncoding(ansiCodePage).GetString(bytes);
        return Encoding.GetEncoding(ansiCodePage > 0 && ansiCodePage is not (949 or 1361 or 65001)
            ? ansiCodePage : 1252).GetString(bytes);
    }

    private static bool IsCp949(byte[] bytes)
    {
        try
        {
            Encoding.GetEncoding(949, EncoderFallback.ReplacementFallback, DecoderFallback.ExceptionFallback)
                .GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException) { return false; }
    }

    private static Encoding? Declared(byte[] bytes)
    {
        var head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 2048));
        if (DeclaredCharset().Match(head) is not { Success: true } match) return null;
        try
        {
            var encoding = Encoding.GetEncoding(match.Groups["name"].Value);
            return encoding.CodePage is 1200 or 1201 or 65001 ? null : encoding;
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Whether every high byte starts a CP949 double-byte pair, at least half of the
    /// pairs are Hangul syllables (lead 0xB0-0xC8) and at most a tenth have a lead above 0xC8.</summary>
    internal static bool LooksKorean(byte[] bytes)
    {
        var lead = 0;
        var syllable = 0;
        var hanja = 0;
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            if (b < 0x80) continue;

            if (b is < 0x81 or > 0xFE || i + 1 >= bytes.Length) return false;
            var trail = bytes[++i];
            if (trail is < 0x41 or > 0x5A and < 0x61 or > 0x7A and < 0x81 or > 0xFE)
                return false;
            lead++;
            if (b is >= 0xB0 and <= 0xC8 && trail >= 0xA1) syllable++;
            else if (b > 0xC8) hanja++;
        }
        return lead > 0 && syllable * 2 >= lead && hanja * 10 <= lead;
    }

    [GeneratedRegex(@"(?:charset|encoding)\s*=\s*[""']?(?<name>[A-Za-z0-9_.:-]+)",
        RegexOptions.IgnoreCase)]
    private static partial Regex DeclaredCharset();
}
