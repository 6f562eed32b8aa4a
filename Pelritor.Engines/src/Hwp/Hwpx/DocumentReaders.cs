using System.Text;
using Pelritor.Engines.Email;
using Pelritor.Engines.Hwp.Hwpx.Docx;
using Pelritor.Engines.Ofd;
using Pelritor.Engines.Pdf;

namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>Reads any document the model knows into an <see cref="HDocument"/>, and decodes text files.</summary>
internal static class DocumentReaders
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Reads the document at <paramref name="path"/> (its format id in <paramref name="format"/>); its pictures land in a
    /// media folder under <paramref name="workDirectory"/>. The readers always keep a document's tables;
    /// <paramref name="includeTables"/> is what the caller asked for and changes nothing here.
    /// </summary>
    public static Task<HDocument> ReadAsync(string path, string format, string workDirectory,
        CancellationToken cancellationToken, bool includeTables = true) =>
        Task.Run(() =>
        {
            var media = Path.Combine(workDirectory, "media-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(media);
            var document = format.ToLowerInvariant() switch
            {
                "docx" => DocxReader.Read(path, media),
                "hwpx" => HwpxReader.Read(path, media),
                "html" or "htm" or "xhtml" => HtmlReader.Read(path, media),
                "mhtml" or "mht" => MhtmlArchive.ReadDocument(path, media),
                "md" => MarkdownReader.Read(DecodeText(File.ReadAllBytes(path)), Path.GetDirectoryName(Path.GetFullPath(path)), null),
                "txt" => PlainText.ToDocument(DecodeText(File.ReadAllBytes(path))),
                "ofd" => new OfdReader(path, media).Read(),
                "pdf" => PdfDocumentReader.Read(path, media),
                _ => throw new NotSupportedException("Reading format " + format + " into a document is not supported."),
            };
            cancellationToken.ThrowIfCancellationRequested();
            return document;
        }, cancellationToken);

    /// <summary>
    /// A text file's characters: its byte-order mark decides; otherwise UTF-8 when the bytes are valid UTF-8,
    /// else the Korean code page (CP949) HWP-era files use, else Latin-1.
    /// </summary>
    public static string DecodeText(byte[] bytes)
    {
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        if (bytes is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        try
        {
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException) { }
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(949, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetString(bytes);
        }
        catch (Exception exception) when (exception is DecoderFallbackException or ArgumentException or NotSupportedException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }
}
