/*
 * Converts between raw drag-and-drop payloads and plain values. File group descriptors are read
 * and built as a 4-byte entry count followed by fixed 592-byte records. Byte payloads become
 * strings through DecodeText, and the line-based parsers then split those strings through Lines.
 * ImageOnly and DecodeDataUrl can be chained: the first pulls the single image source out of an
 * HTML fragment, and the second decodes that source when it is an inline data link. All members
 * are static and share no state.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelritor.Core.Web;

public sealed record FileDescriptor(string Name, long? Size, bool IsFolder);
public sealed record DownloadUrl(string Mime, string Name, Uri Url);

public static partial class BrowserDragFormats
{
    public const string FileGroupDescriptorW = "FileGroupDescriptorW";
    public const string UniformResourceLocatorW = "UniformResourceLocatorW";
    public const string UniformResourceLocator = "UniformResourceLocator";
    public const string MozUrl = "text/x-moz-url";
    public const string NetscapeUrl = "_NETSCAPE_URL";
    public const string UriList = "text/uri-list";
    public const string DownloadUrlFormat = "DownloadURL";
    public const string MozFilePromiseUrl = "application/x-moz-file-promise-url";
    public const string MozFilePromiseName = "application/x-moz-file-promise-dest-filename";
    public const string MacUrl = "public.url";
    public const string MacUrlName = "public.url-name";
    public const string Html = "text/html";
    public const string WindowsHtml = "HTML Format";
    public const string MacHtml = "public.html";
    public const string PlainText = "text/plain";

    /// <summary>
    /// Returns an empty list when the count header is missing, zero or above 10000, or when the
    /// buffer cannot hold every record. Entries with empty names are skipped, so the result may be
    /// shorter than the count.
    /// </summary>
    public static IReadOnlyList<FileDescriptor> ParseFileGroupDescriptor(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4) return Array.Empty<FileDescriptor>();
        var count = BinaryPrimitives.ReadUInt32LittleEndian(data);
        // Each record holds fixed fields up to offset 72 and then 520 bytes of UTF-16 name, and 72
        // + 520 = 592.
        const int size = 592;
        // The long cast keeps count * size from overflowing before the length comparison.
        if (count == 0 || count > 10000 || data.Length < 4 + count * (long)size) return Array.Empty<FileDescriptor>();
        var result = new List<FileDescriptor>((int)count);
        for (var index = 0; index < count; index++)
        {
            var item = data.Slice(4 + index * size, size);
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(item);
            var name = Encoding.Unicode.GetString(item.Slice(72, 520));
            var end = name.IndexOf('\0');
            if (end >= 0) name = name[..end];
            // Flag bit 0x40 marks a size as present. The size is stored as a high 32-bit word at
            // offset 64 and a low word at offset 68, so high 1 and low 5 give 4294967301.
            long? logicalBytes = (flags & 0x40u) != 0 ? ((long)BinaryPrimitives.ReadUInt32LittleEndian(item.Slice(64)) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(item.Slice(68)) : null;
            // The folder bit 0x10 at offset 36 is read only when flag bit 0x4 is set.
            var folder = (flags & 0x4u) != 0 && (BinaryPrimitives.ReadUInt32LittleEndian(item.Slice(36)) & 0x10u) != 0;
            if (name.Length > 0) result.Add(new FileDescriptor(name, logicalBytes, folder));
        }
        return result;
    }

    public static byte[] BuildFileGroupDescriptor(IReadOnlyList<FileDescriptor> entries)
    {
        const int size = 592;
        var bytes = new byte[4 + entries.Count * size];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)entries.Count);
        for (var index = 0; index < entries.Count; index++)
        {
            var item = bytes.AsSpan(4 + index * size, size);
            // Bit 0x4 is always set because the field at offset 36 is always written; 0x40 is
            // added only when a size is known.
            uint flags = 0x4 | (entries[index].Size is null ? 0u : 0x40u);
            BinaryPrimitives.WriteUInt32LittleEndian(item, flags);
            BinaryPrimitives.WriteUInt32LittleEndian(item[36..], (uint)(entries[index].IsFolder ? 0x10 : 0x80));
            if (entries[index].Size is { } size2)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(item[64..], (uint)(size2 >> 32));
                BinaryPrimitives.WriteUInt32LittleEndian(item[68..], (uint)size2);
            }
            // The 520-byte name area holds 260 UTF-16 characters, so a name is cut to 259
            // characters to leave at least one zero terminator for the parser.
            string name = entries[index].Name.Length >= 260 ? entries[index].Name[..259] : entries[index].Name;
            Encoding.Unicode.GetBytes(name).AsSpan().CopyTo(item[72..]);
        }
        return bytes;
    }

    /// <summary>
    /// A UTF-16 little-endian or UTF-8 byte order mark is skipped; without one, LooksLikeUtf16
    /// chooses the encoding. For UTF-16, an odd trailing byte is dropped by the &amp; ~1.
    /// </summary>
    public static string DecodeText(byte[] data)
    {
        if (data is null || data.Length == 0) return "";
        string text;
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            text = Encoding.Unicode.GetString(data, 2, (data.Length - 2) & ~1);
        else if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            text = Encoding.UTF8.GetString(data, 3, data.Length - 3);
        else if (LooksLikeUtf16(data))
            text = Encoding.Unicode.GetString(data, 0, data.Length & ~1);
        else
            text = Encoding.UTF8.GetString(data);
        // Everything from the first NUL onward is dropped, so a trailing terminator never reaches
        // the parsers.
        var nul = text.IndexOf('\0');
        return nul < 0 ? text : text[..nul];
    }

    /// <summary>
    /// Trailing zero bytes are ignored, and then up to 64 odd-position bytes are sampled; at least
    /// half being zero means UTF-16. Only positions inside the trimmed length are sampled. For
    /// 48 00 69 00 the length trims to 3 and the sample is 1. Position 1 is zero, so 1 * 2 &gt;=
    /// 1 gives true.
    /// </summary>
    private static bool LooksLikeUtf16(byte[] data)
    {
        var length = data.Length;
        while (length > 0 && data[length - 1] == 0) length--;
        var sample = Math.Min(length / 2, 64);
        if (sample == 0) return false;
        var zeros = 0;
        for (var index = 0; index < sample; index++)
            if (index * 2 + 1 >= length || data[index * 2 + 1] == 0) zeros++;
        return zeros * 2 >= sample;
    }

    /// <summary>
    /// Lines alternate between a URL and its title, so only the even-indexed lines are kept.
    /// </summary>
    public static IReadOnlyList<string> ParseMozUrl(string text)
    {
        var lines = Lines(text);
        var urls = new List<string>();
        for (var index = 0; index < lines.Count; index += 2) urls.Add(lines[index]);
        return urls;
    }

    /// <summary>
    /// Lines starting with # are treated as comments and dropped.
    /// </summary>
    public static IReadOnlyList<string> ParseUriList(string text) => Lines(text).Where(l => !l.StartsWith('#')).ToList();

    /// <summary>
    /// Expects type:name:url and splits only at the first two colons, so the URL keeps its own
    /// colons, such as the one after its scheme. Returns null when the type is empty or has no
    /// slash, the name is empty, or the URL is not absolute.
    /// </summary>
    public static DownloadUrl? ParseDownloadUrl(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        var first = text.IndexOf(':');
        var second = first < 0 ? -1 : text.IndexOf(':', first + 1);
        if (first <= 0 || second < 0) return null;
        string mime = text[..first], name = text[(first + 1)..second], url = text[(second + 1)..];
        if (!mime.Contains('/') || name.Length == 0 || !Uri.TryCreate(url, UriKind.Absolute, out var target)) return null;
        return new(mime, name, target);
    }

    /// <summary>
    /// Returns the trimmed text after the first line that begins with URL=, matched
    /// case-insensitively, or null when there is no such line.
    /// </summary>
    public static string? ParseInternetShortcut(string text) =>
        Lines(text).FirstOrDefault(l => l.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))?[4..].Trim();

    public static string? ImageOnly(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return null;
        const string start = "<!--StartFragment-->", end = "<!--EndFragment-->";
        var begin = html.IndexOf(start, StringComparison.OrdinalIgnoreCase);
        var finish = html.IndexOf(end, StringComparison.OrdinalIgnoreCase);
        // When both fragment markers are present in order, only the text between them is examined.
        if (begin >= 0 && finish > begin) html = html[(begin + start.Length)..finish];
        var tags = ImageTag().Matches(html);
        if (tags.Count != 1) return null;
        // Comments are removed before tags because a comment may contain a > that would end the
        // tag pattern early. The text left after both removals, with entities decoded, must be
        // whitespace only.
        var outside = WebUtility.HtmlDecode(Tag().Replace(Comment().Replace(html, ""), ""));
        if (outside.Any(c => !char.IsWhiteSpace(c))) return null;
        var src = WebUtility.HtmlDecode(tags[0].Groups["src"].Value).Trim();
        return src.Length == 0 ? null : src;
    }

    /// <summary>
    /// Splits on CR and LF alike, trims each line and drops empty ones, so CRLF, LF and blank lines
    /// all give the same list.
    /// </summary>
    private static List<string> Lines(string text) =>
        string.IsNullOrEmpty(text) ? [] : text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// The src value may be double-quoted, single-quoted or unquoted; an unquoted value stops at
    /// whitespace or &gt;.
    /// </summary>
    [GeneratedRegex("<img\\b[^>]*?\\bsrc\\s*=\\s*(?:\"(?<src>[^\"]*)\"|'(?<src>[^']*)'|(?<src>[^\\s>]+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ImageTag();
    [GeneratedRegex("<[^>]*>", RegexOptions.CultureInvariant)]
    private static partial Regex Tag();
    [GeneratedRegex("<!--.*?-->", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex Comment();
    /// <summary>
    /// Returns null for text that is not a data link, has no comma, holds malformed base64, or
    /// would exceed maxBytes.
    /// </summary>
    public static (string Mime, byte[] Bytes)? DecodeDataUrl(string url, int maxBytes = 256 * 1024 * 1024)
    {
        if (url is null || !url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return null;
        var comma = url.IndexOf(',');
        if (comma < 0) return null;
        var metadata = url[5..comma];
        var payload = url[(comma + 1)..];
        var parts = metadata.Split(';');
        var mime = string.IsNullOrWhiteSpace(parts[0]) ? PlainText : parts[0].Trim();
        // The base64 marker may be any parameter after the type, in any case.
        var isBase64 = parts.Skip(1).Any(p => p.Trim().Equals("base64", StringComparison.OrdinalIgnoreCase));
        try
        {
            byte[] bytes;
            if (isBase64)
            {
                payload = Uri.UnescapeDataString(payload).Replace(" ", "").Replace("\r", "").Replace("\n", "");
                // Every 4 base64 characters yield at most 3 bytes, so 400 characters estimate 300
                // bytes. The limit is therefore checked before decoding allocates anything.
                if (payload.Length * 3L / 4 > maxBytes) return null;
                bytes = Convert.FromBase64String(payload);
            }
            else
            {
                // A payload that is not base64 is percent-decoded text, returned as UTF-8 bytes
                // and checked against the limit afterwards.
                bytes = Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
                if (bytes.Length > maxBytes) return null;
            }
            return (mime, bytes);
        }
        catch (FormatException) { return null; }
    }
}
