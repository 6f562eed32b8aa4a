using System.IO.Compression;
using System.Net;
using System.Text;
using Pelritor.Engines.Hwp.Hwpx;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Ebooks;

/// <summary>HTMLZ (a ZIP of index.html, its pictures and metadata.opf) and TXTZ (a ZIP of index.txt and metadata.opf).</summary>
internal static class ZippedText
{
    private static readonly System.Xml.Linq.XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    public static Book ReadHtmlzBook(string path, string work, CancellationToken cancellationToken)
    {
        var folder = Unpack(path, work, cancellationToken);
        var index = Directory.EnumerateFiles(folder, "*.htm*", SearchOption.AllDirectories).OrderBy(f => f.Length).FirstOrDefault()
            ?? throw new InvalidDataException("The HTMLZ holds no HTML page.");
        var content = HtmlReader.Parse(HtmlReader.Decode(File.ReadAllBytes(index)),
            new HtmlReadOptions { BaseFolder = Path.GetDirectoryName(index)!, MediaFolder = Path.Combine(folder, ".media"), ResourceRoot = folder }, false);
        return new Book(HtmlReader.ToDocument(content), Metadata(folder, content.Title, content.Language));
    }

    public static Book ReadTxtzBook(string path, string work)
    {
        var folder = Unpack(path, work, CancellationToken.None);
        var index = Directory.EnumerateFiles(folder, "*.txt", SearchOption.AllDirectories).OrderBy(f => f.Length).FirstOrDefault()
            ?? throw new InvalidDataException("The TXTZ holds no text file.");
        var document = PlainText.ToDocument(DocumentReaders.DecodeText(File.ReadAllBytes(index)));
        var metadata = Metadata(folder, null, null);
        document.Title = metadata.Title;
        return new Book(document, metadata);
    }

    public static void WriteHtmlz(Book book, string output, string source, string work)
    {
        var images = EbookFiles.NewFolder(work, "htmlz-images");
        var pictures = new Dictionary<string, string>(StringComparer.Ordinal);
        string? Picture(string path)
        {
            if (pictures.TryGetValue(path, out var known)) return "images/" + known;
            if (EbookFiles.CommonImage(path, images) is not ({ } file, _)) return null;
            var name = $"image{pictures.Count + 1:000}{Path.GetExtension(file).ToLowerInvariant()}";
            File.Copy(file, Path.Combine(images, name), true);
            pictures[path] = name;
            return "images/" + name;
        }
        var title = Title(book, source);
        var chapter = XhtmlWriter.Write(book.Document, new XhtmlOptions { ImageSource = Picture }).Single();
        using var zip = ZipFile.Open(output, ZipArchiveMode.Create);
        Add(zip, "index.html", XhtmlWriter.Page(title, chapter.Body, book.DisplayLanguage()));
        Add(zip, "metadata.opf", Opf(book, title));
        foreach (var name in pictures.Values) zip.CreateEntryFromFile(Path.Combine(images, name), "images/" + name);
    }

    public static void WriteTxtz(Book book, string output, string source, string work)
    {
        using var zip = ZipFile.Open(output, ZipArchiveMode.Create);
        Add(zip, "index.txt", PlainTextWriter.Write(book.Document));
        Add(zip, "metadata.opf", Opf(book, Title(book, source)));
    }

    private static string Title(Book book, string source) => book.Metadata.Title ?? book.Document.Title ?? Path.GetFileNameWithoutExtension(source);

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    private static string Opf(Book book, string title)
    {
        string E(string text) => WebUtility.HtmlEncode(text);
        var opf = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\" unique-identifier=\"id\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">");
        opf.Append($"<dc:title>{E(title)}</dc:title><dc:language>{E(book.DisplayLanguage())}</dc:language><dc:identifier id=\"id\">{E(book.Metadata.Identifier ?? "urn:uuid:" + Guid.NewGuid())}</dc:identifier>");
        foreach (var author in book.Metadata.Authors) opf.Append($"<dc:creator>{E(author)}</dc:creator>");
        if (book.Metadata.Description is { Length: > 0 } description) opf.Append($"<dc:description>{E(description)}</dc:description>");
        return opf.Append("</metadata></package>").ToString();
    }

    private static string Unpack(string path, string work, CancellationToken cancellationToken)
    {
        var folder = Path.GetFullPath(EbookFiles.NewFolder(work, "zipped"));
        var limit = UnpackLimit.For(path);
        using var zip = ZipFile.OpenRead(path);
        foreach (var entry in zip.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (entry.FullName.EndsWith('/')) continue;
            var target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
            if (!target.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, limit.Read(entry, 256L * 1024 * 1024));
        }
        return folder;
    }

    private static BookMetadata Metadata(string folder, string? title, string? language)
    {
        var opf = Directory.EnumerateFiles(folder, "*.opf", SearchOption.AllDirectories).FirstOrDefault();
        var metadata = opf is null ? null : BoundedXml.Bytes(File.ReadAllBytes(opf), "metadata.opf", System.Xml.Linq.LoadOptions.None).Root;
        return new BookMetadata
        {
            Title = metadata?.Descendants(Dc + "title").FirstOrDefault()?.Value ?? (string.IsNullOrEmpty(title) ? null : title),
            Language = metadata?.Descendants(Dc + "language").FirstOrDefault()?.Value ?? (string.IsNullOrEmpty(language) ? null : language),
            Description = metadata?.Descendants(Dc + "description").FirstOrDefault()?.Value,
            Authors = metadata?.Descendants(Dc + "creator").Select(c => c.Value).ToList() ?? [],
        };
    }
}
