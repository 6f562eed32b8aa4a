/*
 * Converts between FictionBook 2 and Book. Fb2Reader loads the XML, takes metadata from
 * title-info, and flattens every body into one section. Heading levels come from how deeply
 * sections nest, and formatting is stacked through nested inline elements. Fb2Writer builds the
 * body first and opens a new section at each level-1 heading. While it writes inline content it
 * fills a binaries list with PNG and JPEG pictures, and those are emitted as base64 after the
 * body, which is why the body must be finished before the rest is written.
 */
using System.Net;
using System.Text;
using System.Xml.Linq;
using Pelritor.Engines.Hwp.Hwpx;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Ebooks;

/// <summary>Reads FictionBook 2: its title info, and its body's sections, titles, paragraphs and emphasis.</summary>
internal static class Fb2Reader
{
    private static readonly XNamespace F = "http://www.gribuser.ru/xml/fictionbook/2.0";

    public static Book ReadBook(string path, string work)
    {
        // Whitespace is preserved so that spaces between text and inline elements inside a
        // paragraph survive.
        var root = BoundedXml.Bytes(File.ReadAllBytes(path), Path.GetFileName(path), LoadOptions.PreserveWhitespace).Root
            ?? throw new InvalidDataException("The FB2 file is empty.");
        // The root's own namespace is used, so elements are matched in whatever namespace the file
        // declares.
        var ns = root.Name.Namespace;
        var info = root.Element(ns + "description")?.Element(ns + "title-info");
        // An author's first, middle and last names are joined by spaces, skipping empty parts:
        // first "A", last "B" gives "A B". An author with no names at all is dropped.
        var metadata = new BookMetadata
        {
            Title = info?.Element(ns + "book-title")?.Value.Trim(),
            Language = info?.Element(ns + "lang")?.Value.Trim(),
            Description = info?.Element(ns + "annotation")?.Value.Trim(),
            Authors = info?.Elements(ns + "author").Select(a => string.Join(' ', a.Elements().Where(e => e.Name.LocalName is "first-name" or "middle-name" or "last-name")
                .Select(e => e.Value.Trim()).Where(v => v.Length > 0))).Where(a => a.Length > 0).ToList() ?? [],
        };
        var section = new HSection();
        // Every body, in document order, goes into the one section, starting at level 1.
        foreach (var body in root.Elements(ns + "body")) Blocks(body, section.Blocks, 1);
        if (section.Blocks.Count == 0) section.Blocks.Add(new HParagraph());
        var document = new HDocument { Title = metadata.Title };
        document.Sections.Add(section);
        return new Book(document, metadata);
    }

    /// <summary>
    /// Walks a container's children. Each nested section raises the heading level by one, capped at
    /// 6. A title directly in a body is level 1, its sections' titles level 2, and so on. Elements
    /// not matched below, such as images or tables, are dropped.
    /// </summary>
    private static void Blocks(XElement container, List<HBlock> output, int level)
    {
        foreach (var element in container.Elements())
        {
            switch (element.Name.LocalName)
            {
                case "section":
                    Blocks(element, output, Math.Min(level + 1, 6));
                    break;
                case "title":
                    // Each p of a title becomes its own heading paragraph; other children of the
                    // title are dropped.
                    foreach (var p in element.Elements().Where(e => e.Name.LocalName == "p"))
                        output.Add(Paragraph(p, level));
                    break;
                case "p" or "subtitle" or "v" or "text-author":
                    output.Add(Paragraph(element, 0));
                    break;
                // These wrappers are flattened at the current level, so a poem's title still
                // becomes a heading of that level.
                case "poem" or "stanza" or "cite" or "epigraph" or "annotation":
                    Blocks(element, output, level);
                    break;
                case "empty-line":
                    output.Add(new HParagraph());
                    break;
            }
        }
    }

    private static HParagraph Paragraph(XElement p, int heading)
    {
        var paragraph = new HParagraph { HeadingLevel = heading };
        // Heading text starts bold; other text starts from the default format.
        Inlines(p, paragraph.Inlines, heading > 0 ? new HCharFormat(Bold: true) : default);
        return paragraph;
    }

    private static void Inlines(XElement element, List<HInline> output, HCharFormat format)
    {
        foreach (var node in element.Nodes())
        {
            if (node is XText text) output.Add(new HText(text.Value, format));
            else if (node is XElement inner)
            {
                // Formats stack through nesting: strong inside emphasis gives bold and italic. An
                // unknown element keeps the format, and its text is still read.
                var innerFormat = inner.Name.LocalName switch
                {
                    "strong" => format with { Bold = true },
                    "emphasis" => format with { Italic = true },
                    "strikethrough" => format with { Strike = true },
                    "sup" => format with { Superscript = true },
                    "sub" => format with { Subscript = true },
                    "code" => format with { Font = "Courier New" },
                    _ => format,
                };
                // The href is matched by local name, so a namespaced xlink:href is found. A link
                // with no href has its content inlined as plain text.
                if (inner.Name.LocalName == "a" && inner.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value is { } href)
                {
                    var link = new HLink(href);
                    Inlines(inner, link.Content, innerFormat);
                    output.Add(link);
                }
                else Inlines(inner, output, innerFormat);
            }
        }
    }
}

/// <summary>Writes a book as FictionBook 2: one section per top-level heading, pictures as binaries.</summary>
internal static class Fb2Writer
{
    public static void Write(Book book, string output, string source, string work)
    {
        var images = EbookFiles.NewFolder(work, "fb2-images");
        // Filled by Inlines while the body is written, then read when the binaries are appended.
        var binaries = new List<(string Id, string File, string Mime)>();
        string E(string text) => WebUtility.HtmlEncode(text);
        var title = book.Metadata.Title ?? book.Document.Title ?? Path.GetFileNameWithoutExtension(source);

        var body = new StringBuilder("<section>");
        // The first block never closes the opening section. Any later level-1 heading closes it
        // and opens the next, so H1, P, H1 gives two sections, each opened by its title.
        var open = false;
        foreach (var block in book.Document.Sections.SelectMany(s => s.Blocks))
        {
            if (block is HParagraph { HeadingLevel: 1 } heading)
            {
                if (open) body.Append("</section><section>");
                // heading: true keeps strong out of titles and subtitles.
                body.Append("<title><p>").Append(Inlines(heading.Inlines, binaries, images, E, heading: true)).Append("</p></title>");
            }
            else if (block is HParagraph { HeadingLevel: > 1 } subtitle)
                body.Append("<subtitle>").Append(Inlines(subtitle.Inlines, binaries, images, E, heading: true)).Append("</subtitle>");
            else if (block is HParagraph paragraph)
                body.Append(paragraph.Inlines.Count == 0 ? "<empty-line/>" : "<p>" + Inlines(paragraph.Inlines, binaries, images, E, heading: false) + "</p>");
            else if (block is HTable table)
                foreach (var row in table.Rows)
                    body.Append("<p>").Append(E(string.Join(" | ", row.Cells.Select(c => string.Join(' ', c.Blocks.OfType<HParagraph>().Select(p => PlainTextWriter.Line(p.Inlines))))))).Append("</p>");
            open = true;
        }
        body.Append("</section>");

        var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<FictionBook xmlns=\"http://www.gribuser.ru/xml/fictionbook/2.0\" xmlns:l=\"http://www.w3.org/1999/xlink\">" +
            "<description><title-info><genre>prose</genre>");
        // With no authors, one author element with empty names is still written. Otherwise each
        // whole name goes into last-name.
        foreach (var author in book.Metadata.Authors.DefaultIfEmpty(""))
            text.Append($"<author><first-name></first-name><last-name>{E(author)}</last-name></author>");
        text.Append($"<book-title>{E(title)}</book-title>");
        if (book.Metadata.Description is { Length: > 0 } description) text.Append($"<annotation><p>{E(description)}</p></annotation>");
        // The date is the current UTC day, and the document id is a new GUID on every write.
        text.Append($"<lang>{E(book.DisplayLanguage())}</lang></title-info><document-info><program-used>Pelritor</program-used><date>{DateTime.UtcNow:yyyy-MM-dd}</date><id>{Guid.NewGuid()}</id><version>1.0</version></document-info></description>");
        text.Append("<body>").Append(body).Append("</body>");
        foreach (var (id, file, mime) in binaries)
            text.Append($"<binary id=\"{id}\" content-type=\"{mime}\">{Convert.ToBase64String(File.ReadAllBytes(file))}</binary>");
        File.WriteAllText(output, text.Append("</FictionBook>").ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Builds FB2 markup for a run of inlines, recursing into links with the same binaries list, so
    /// numbering continues across the whole book.
    /// </summary>
    private static string Inlines(IEnumerable<HInline> inlines, List<(string Id, string File, string Mime)> binaries, string images,
        Func<string, string> e, bool heading)
    {
        var text = new StringBuilder();
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case HText run:
                    var value = e(run.Text);
                    // Wrappers nest in a fixed order: bold italic text becomes
                    // <emphasis><strong>…</strong></emphasis>. Superscript, subscript and font are
                    // not written.
                    if (run.Format.Bold == true && !heading) value = "<strong>" + value + "</strong>";
                    if (run.Format.Italic == true) value = "<emphasis>" + value + "</emphasis>";
                    if (run.Format.Strike == true) value = "<strikethrough>" + value + "</strikethrough>";
                    text.Append(value);
                    break;
                case HTab:
                    text.Append(' ');
                    break;
                case HLineBreak:
                    text.Append(' ');
                    break;
                case HLink link:
                    text.Append($"<a l:href=\"{e(link.Target)}\">").Append(Inlines(link.Content, binaries, images, e, heading)).Append("</a>");
                    break;
                // Only PNG and JPEG are kept. GIF and SVG pictures, missing files and inline kinds
                // not listed here add nothing. Each use adds its own binary, numbered by count:
                // the first picture "a.JPG" becomes "image1.jpg".
                case HImage image when EbookFiles.CommonImage(image.File, images) is ({ } file, { } mime) && mime is "image/png" or "image/jpeg":
                    var id = $"image{binaries.Count + 1}{Path.GetExtension(file).ToLowerInvariant()}";
                    binaries.Add((id, file, mime));
                    text.Append($"<image l:href=\"#{id}\"/>");
                    break;
            }
        }
        return text.ToString();
    }
}
