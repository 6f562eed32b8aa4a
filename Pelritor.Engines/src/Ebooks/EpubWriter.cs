/*
 * Writes an EPUB archive from a Book. Chapters come from XhtmlWriter, and the local Picture
 * callback records each picture in the pictures map as the chapters and the cover are written.
 * That map must be complete before the manifest is built, which is why chapters and cover are
 * resolved first. The archive then gets, in order: mimetype, container.xml, the chapter pages,
 * nav.xhtml, toc.ncx, and content.opf with its manifest, picture entries and spine.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Pelritor.Engines.Hwp.Hwpx;

namespace Pelritor.Engines.Ebooks;

/// <summary>Writes a book as EPUB 3 (with an EPUB 2 table of contents for older readers): one chapter per top-level
/// heading or page break, its pictures in a common format, its cover when it has one.</summary>
internal static class EpubWriter
{
    /// <summary>Writes the book; <paramref name="source"/> is the file it came from (its name stands in for a missing title).</summary>
    public static void Write(Book book, string output, string source, string work)
    {
        var images = EbookFiles.NewFolder(work, "epub-images");
        // Keyed by source path, so a picture used several times is stored and listed once.
        var pictures = new Dictionary<string, (string Name, string Mime)>(StringComparer.Ordinal);
        string? Picture(string path)
        {
            if (pictures.TryGetValue(path, out var known)) return "images/" + known.Name;
            // A missing file or a non-picture gives null.
            if (EbookFiles.CommonImage(path, images) is not ({ } file, { } mime)) return null;
            // Names count up from 1: the third new picture, a ".JPG", becomes "image003.jpg".
            var name = $"image{pictures.Count + 1:000}{Path.GetExtension(file).ToLowerInvariant()}";
            pictures[path] = (name, mime);
            // A PNG converted by CommonImage lands in the same folder under a random name; only
            // this numbered copy goes into the archive.
            File.Copy(file, Path.Combine(images, name), true);
            return "images/" + name;
        }

        var title = book.Metadata.Title ?? book.Document.Title ?? Path.GetFileNameWithoutExtension(source);
        var language = book.DisplayLanguage();
        // Chapter pages are written here, so the pictures map fills during this call.
        var chapters = XhtmlWriter.Write(book.Document, new XhtmlOptions { SplitChapters = true, Epub = true, ImageSource = Picture });
        // A cover already used in the text reuses that picture's name through the map.
        string? cover = book.Cover is { } c ? Picture(c) : null;
        // Without an identifier, each write gets a new random urn:uuid.
        var identifier = book.Metadata.Identifier ?? "urn:uuid:" + Guid.NewGuid();

        using var stream = File.Create(output);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        void Add(string name, string text, CompressionLevel level = CompressionLevel.Optimal)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name, level).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }
        string E(string text) => WebUtility.HtmlEncode(text);

        // The OCF container rules require this entry to come first and be stored uncompressed.
        Add("mimetype", "application/epub+zip", CompressionLevel.NoCompression);
        Add("META-INF/container.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
        foreach (var chapter in chapters)
            Add("OEBPS/" + chapter.FileName, XhtmlWriter.Page(chapter.Title.Length > 0 ? chapter.Title : title, chapter.Body, language));

        // The table of contents lists headings of level 1 and 2. A chapter with none still gets
        // one level-1 entry, pointing at its file and named by its title or else the book title.
        var toc = chapters.SelectMany(ch => ch.Headings.Where(h => h.Level <= 2).DefaultIfEmpty(new XhtmlHeading(1, ch.Title.Length > 0 ? ch.Title : title, ch.FileName))).ToList();
        var nav = new StringBuilder("<nav epub:type=\"toc\" id=\"toc\"><ol>");
        foreach (var entry in toc) nav.Append($"<li><a href=\"{E(entry.Target)}\">{E(entry.Text)}</a></li>");
        Add("OEBPS/nav.xhtml", XhtmlWriter.Page(title, nav.Append("</ol></nav>\n").ToString(), language));
        var ncx = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\"><head><meta name=\"dtb:uid\" content=\"{E(identifier)}\"/></head><docTitle><text>{E(title)}</text></docTitle><navMap>");
        // NCX playOrder runs 1, 2, 3… in the order of the table of contents.
        for (var i = 0; i < toc.Count; i++)
            ncx.Append($"<navPoint id=\"p{i + 1}\" playOrder=\"{i + 1}\"><navLabel><text>{E(toc[i].Text)}</text></navLabel><content src=\"{E(toc[i].Target)}\"/></navPoint>");
        Add("OEBPS/toc.ncx", ncx.Append("</navMap></ncx>").ToString());

        var opf = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"id\">" +
            "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">" +
            $"<dc:identifier id=\"id\">{E(identifier)}</dc:identifier><dc:title>{E(title)}</dc:title><dc:language>{E(language)}</dc:language>");
        foreach (var author in book.Metadata.Authors) opf.Append($"<dc:creator>{E(author)}</dc:creator>");
        if (book.Metadata.Description is { Length: > 0 } description) opf.Append($"<dc:description>{E(description)}</dc:description>");
        if (book.Metadata.Publisher is { Length: > 0 } publisher) opf.Append($"<dc:publisher>{E(publisher)}</dc:publisher>");
        opf.Append($"<meta property=\"dcterms:modified\">{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</meta>");
        // This refers to the id "cover-image", which the cover picture's manifest item receives
        // below.
        if (cover is not null) opf.Append("<meta name=\"cover\" content=\"cover-image\"/>");
        opf.Append("</metadata><manifest><item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/><item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/>");
        for (var i = 0; i < chapters.Count; i++)
            opf.Append($"<item id=\"c{i + 1}\" href=\"{E(chapters[i].FileName)}\" media-type=\"application/xhtml+xml\"/>");
        foreach (var (name, mime) in pictures.Values)
        {
            // For the cover, the id text also closes the id attribute and adds
            // properties="cover-image". Other pictures take their name without extension, such as
            // "image002".
            var id = cover == "images/" + name ? "cover-image\" properties=\"cover-image" : Path.GetFileNameWithoutExtension(name);
            opf.Append($"<item id=\"{id}\" href=\"images/{name}\" media-type=\"{mime}\"/>");
            zip.CreateEntryFromFile(Path.Combine(images, name), "OEBPS/images/" + name);
        }
        opf.Append("</manifest><spine toc=\"ncx\">");
        // The spine follows chapter order. nav.xhtml is listed in the manifest but not in the
        // spine.
        for (var i = 0; i < chapters.Count; i++) opf.Append($"<itemref idref=\"c{i + 1}\"/>");
        Add("OEBPS/content.opf", opf.Append("</spine></package>").ToString());
    }
}
