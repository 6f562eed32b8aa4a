using System.Buffers;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Core.Web;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Signed;

/// <summary>Signed files: a .p7m envelope holding another file in plain sight,
/// so the name under the signature decides what comes out — readable, because a
/// signature is not a secret. Envelopes in envelopes are opened until something
/// else answers; manifests and archives are named but not unpacked.</summary>
public sealed class P7mConverter : IConverter, IEnvelopeOpener
{
    internal const long MaxSize = 512L << 20;
    internal const int MaxDepth = 8;

    // CMS content types.
    private const string SignedData = "1.2.840.113549.1.7.2";
    private const string EnvelopedData = "1.2.840.113549.1.7.3";

    public string Id => "p7m";
    public string DisplayName => "Signed files (P7M)";
    public int MaxParallelism => 0;

    public IReadOnlyList<ConversionEdge> Edges { get; } =
        [.. FormatRegistry.Known.Where(f => f.Id != "p7m")
            .Select(f => new ConversionEdge("p7m", f.Id, 10))];

    public EngineStatus GetStatus() => EngineStatus.Available(
        "P7M → the signed file inside",
        EngineVersions.BuiltIn + " · " +
        EngineVersions.Library("System.Security.Cryptography.Pkcs", typeof(SignedCms)));

    public bool Opens(string format) => format == "p7m";

    public string InnerFormat(string path, string format)
        => FormatOf(InnerName(path), Open(path))
        ?? throw new ConversionRefusedException("error.p7m_unknown_content");

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress,
        CancellationToken cancellationToken) => Task.Run<IReadOnlyList<string>>(() =>
    {
        var content = Open(step.InputPath);
        // The inner name comes from the original source, since a work file
        // may carry another name.
        var name = InnerName(step.OriginalSourcePath ?? step.InputPath);
        if (FormatOf(name, content) != step.To)
            throw new ConversionRefusedException("error.p7m_unknown_content");
        progress?.Report(0.5);
        cancellationToken.ThrowIfCancellationRequested();

        // Keep the inner name's own extension; use the target format's primary
        // one only when that one does not belong to the target.
        var extension = FormatRegistry.ExtensionOf(name);
        if (FormatRegistry.FindByExtension(extension)?.Id != step.To)
            extension = FormatRegistry.Get(step.To).PrimaryExtension;
        var output = step.Output.Allocate(extension);
        if (output is null) return [];
        File.WriteAllBytes(output, content);
        progress?.Report(1);
        return [output];
    }, cancellationToken);

    /// <summary>The name under the envelope: ".p7m" peeled off until nothing
    /// is left to peel. A CAdES double signature is a.docx.p7m.p7m.</summary>
    internal static string InnerName(string path)
    {
        var name = Path.GetFileName(path);
        while (name.Length > 4 && name.EndsWith(".p7m", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        return name;
    }

    /// <summary>The content, whatever the envelopes wrapped it in: nested
    /// envelopes are opened up to MaxDepth layers deep.</summary>
    internal static byte[] Open(string path)
    {
        if (new FileInfo(path).Length > MaxSize)
            throw new ConversionRefusedException("error.p7m_too_large", $"{MaxSize >> 20} MB");
        var data = Unwrap(File.ReadAllBytes(path), outer: true)!;
        for (var depth = 1; depth < MaxDepth; depth++)
        {
            var inner = Unwrap(data, outer: false);
            if (inner is null) break;
            data = inner;
        }
        return data;
    }

    /// <summary>One layer: the bytes when they hold a decodable signed
    /// message, null when they do not — a plain file is not an error. The
    /// outer layer must decode; an inner envelope that fails to decode
    /// is simply where unwrapping stops.</summary>
    private static byte[]? Unwrap(byte[] data, bool outer)
    {
        var der = data is [0x30, ..] ? data : FromText(data);
        string? content = null;
        if (der is not null)
        {
            try { content = ContentInfo.GetContentType(der).Value; }
            catch (CryptographicException) { }
        }
        if (content == EnvelopedData)
            throw new ConversionRefusedException("error.p7m_encrypted");
        if (content != SignedData || der is null)
        {
            if (!outer) return null;
            throw new ConversionRefusedException("error.p7m_unreadable");
        }
        var message = new SignedCms();
        try { message.Decode(der); }
        catch (CryptographicException)
        {
            if (!outer) return null;
            throw new ConversionRefusedException("error.p7m_unreadable");
        }
        if (message.ContentInfo.Content.Length == 0)
        {
            // A detached signature is its own companion file: naming the
            // signature and extracting nothing would be the confusing success.
            if (!outer) return null;
            throw new ConversionRefusedException("error.p7m_detached");
        }
        return message.ContentInfo.Content;
    }

    /// <summary>Base64 around the DER: the armour between the markers out,
    /// the text folded or not, always decoded whole, never line by line. Null
    /// when the bytes are not such a text after all.</summary>
    private static byte[]? FromText(byte[] data)
    {
        var span = data.AsSpan();
        // A BOM is invisible to base64 and to a human glancing at it.
        if (span.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) span = span[3..];
        var begin = span.IndexOf("-----BEGIN"u8);
        if (begin >= 0)
        {
            var armour = span[begin..].IndexOf((byte)'\n');
            if (armour < 0) return null;
            span = span[(begin + armour + 1)..];
            var end = span.IndexOf("-----END"u8);
            if (end < 0) return null;
            span = span[..end];
        }
        // Whitespace dropped, then decoded in place.
        var buffer = new byte[span.Length];
        var count = 0;
        foreach (var b in span)
        {
            if (b is not (9 or 10 or 13 or 32))
            {
                var base64 = b is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z'
                          or >= (byte)'0' and <= (byte)'9' or (byte)'+' or (byte)'/' or (byte)'=';
                if (!base64) return null;
                buffer[count++] = b;
            }
        }
        // DER opens with the tag of a sequence: anything else decodes from
        // base64 too and then fails one layer down, in the signed reader.
        return count > 0
            && Base64.DecodeFromUtf8InPlace(buffer.AsSpan(0, count), out var used) == OperationStatus.Done
            && used > 0 && buffer[0] == 0x30
            ? buffer[..used] : null;
    }

    /// <summary>What the content answers to: its name first — .docx, .html and
    /// the rest keep their own face — then its bytes, since most content goes
    /// out under a generic ".bin" or no name at all.</summary>
    internal static string? FormatOf(string name, ReadOnlySpan<byte> content)
    {
        if (FormatRegistry.Detect(name) is { Id: not "p7m" } known) return known.Id;
        return Sniff(content);
    }

    /// <summary>Reads a bounded head: everything here is decided by the
    /// prefix, except a zip, which is opened to name its kind.</summary>
    internal static string? Sniff(ReadOnlySpan<byte> content)
    {
        var head = content[..Math.Min(content.Length, 4096)];
        var web = WebFormats.Sniff(head);
        if (web is not null) return FormatRegistry.FindByExtension(web)?.Id;
        if (head.StartsWith("PK\x03\x04"u8)) return ZipKind(content);
        var text = System.Text.Encoding.UTF8.GetString(head).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (text.StartsWith("<?xml", StringComparison.Ordinal)) return "xml";
        if (WebFormats.LooksLikePage(head)) return "html";
        if (text.StartsWith("{\\rtf", StringComparison.Ordinal)) return "rtf";
        if (text.StartsWith("MIME-Version:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
            return "eml";
        // Plain text only when the head is valid UTF-8.
        return IsText(head, whole: head.Length == content.Length) ? "txt" : null;
    }

    /// <summary>The zip envelope answers for itself: the OpenDocument
    /// mimetype entry, the OOXML part names, the EPUB one — opened lazily,
    /// only what resolving the name needs.</summary>
    private static string? ZipKind(ReadOnlySpan<byte> content)
    {
        try
        {
            using var archive = new System.IO.Compression.ZipArchive(
                new MemoryStream(content.ToArray(), writable: false), System.IO.Compression.ZipArchiveMode.Read);
            var mimetype = archive.GetEntry("mimetype");
            if (mimetype is not null && mimetype.Length < 256)
            {
                using var reader = new StreamReader(mimetype.Open(), System.Text.Encoding.ASCII);
                switch (reader.ReadToEnd().Trim())
                {
                    case "application/vnd.oasis.opendocument.text": return "odt";
                    case "application/vnd.oasis.opendocument.spreadsheet": return "ods";
                    case "application/vnd.oasis.opendocument.presentation": return "odp";
                    case "application/epub+zip": return "epub";
                }
            }
            if (archive.GetEntry("[Content_Types].xml") is not null)
            {
                if (archive.GetEntry("word/document.xml") is not null) return "docx";
                if (archive.GetEntry("xl/workbook.xml") is not null) return "xlsx";
                if (archive.GetEntry("ppt/presentation.xml") is not null) return "pptx";
            }
        }
        catch (InvalidDataException) { }
        return "zip";
    }

    private static bool IsText(ReadOnlySpan<byte> head, bool whole)
    {
        if (head.IsEmpty) return false;
        foreach (var b in head)
            if (b < 0x20 && b != 9 && b != 10 && b != 12 && b != 13) return false;
        return System.Text.Unicode.Utf8.ToUtf16(head, new char[head.Length], out _, out _,
            replaceInvalidSequences: false, isFinalBlock: whole) is OperationStatus.Done or OperationStatus.NeedMoreData;
    }
}
