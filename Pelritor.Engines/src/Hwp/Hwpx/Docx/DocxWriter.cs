/*
 * Packs an HDocument into a DOCX zip with one flat body, taking page size and margins from the
 * first section only. `Write` first renders every section's blocks through a single `Writer`. That
 * pass builds the body XML and also collects hyperlink targets, picture files and footnote XML.
 * Only after it finishes are the fixed parts written (content types, package rels, core
 * properties, heading styles), followed by footnotes, the main document and the document
 * relationships, which need what the pass gathered. Text goes through `Escape` wherever it lands
 * in XML.
 */
using System.IO.Compression;
using System.Security;
using System.Text;
using Pelritor.Engines.Ebooks;

namespace Pelritor.Engines.Hwp.Hwpx.Docx;

/// <summary>Writes the document model as a DOCX: paragraphs with their formats, headings (Heading1-6 styles),
/// tables with spans, links, pictures, footnotes and equations (as their script text).</summary>
internal static class DocxWriter
{
    /// <summary>
    /// Shared by the styles, footnotes and document parts; the `wp`, `a` and `pic` prefixes are
    /// only used by the inline picture markup that `Writer.Picture` emits.
    /// </summary>
    private const string Namespaces =
        "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" " +
        "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
        "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" " +
        "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
        "xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"";

    public static void Write(HDocument document, string output)
    {
        // The writer must render all blocks before footnotes.xml and the relationships part are
        // built, since its Links, Pictures and Notes lists are filled only during rendering.
        var writer = new Writer();
        var body = new StringBuilder();
        foreach (var section in document.Sections) writer.Blocks(section.Blocks, body);
        // All sections are concatenated into one body with a single closing sectPr; with no
        // sections, or a first section without a page, the sectPr is left empty and the consumer's
        // defaults apply.
        var page = document.Sections.FirstOrDefault()?.Page;
        body.Append("<w:sectPr>");
        // Dividing by 5 turns the model's 1/7200-inch units into twentieths of a point, the unit
        // of pgSz and pgMar: a width of 59528 becomes 11905.
        if (page is not null)
            body.Append($"<w:pgSz w:w=\"{page.Width / 5}\" w:h=\"{page.Height / 5}\"/><w:pgMar w:top=\"{page.Top / 5}\" w:right=\"{page.Right / 5}\" w:bottom=\"{page.Bottom / 5}\" w:left=\"{page.Left / 5}\" w:header=\"{page.Header / 5}\" w:footer=\"{page.Footer / 5}\" w:gutter=\"{page.Gutter / 5}\"/>");
        body.Append("</w:sectPr>");

        // File.Create replaces any existing file at the output path.
        using var stream = File.Create(output);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        // The using disposes the writer, which flushes it and closes the entry stream before the
        // next entry is created; in Create mode a ZipArchive can have only one entry open for
        // writing at a time. UTF8Encoding(false) leaves out the byte-order mark.
        void Add(string name, string text)
        {
            using var entry = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
            entry.Write(text);
        }

        Add("[Content_Types].xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpg\" ContentType=\"image/jpeg\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/><Default Extension=\"gif\" ContentType=\"image/gif\"/>" +
            "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>" +
            "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>" +
            "<Override PartName=\"/word/footnotes.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.footnotes+xml\"/>" +
            "<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/></Types>");
        Add("_rels/.rels",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>" +
            "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/></Relationships>");
        Add("docProps/core.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">" +
            $"<dc:title>{Escape(document.Title ?? "")}</dc:title></cp:coreProperties>");
        // Normal is the default style, and each heading style is based on it, so a heading
        // inherits Normal and adds bold, keep-with-next and an outline level.
        var styles = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:styles " + Namespaces + ">" +
            "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/></w:style>");
        // The outline level is zero-based (Heading1 gets 0) and the size is in half-points: 40 - 3
        // × level gives 37 for level 1, 31 for level 3 and 22 for level 6.
        for (var level = 1; level <= 6; level++)
            styles.Append($"<w:style w:type=\"paragraph\" w:styleId=\"Heading{level}\"><w:name w:val=\"heading {level}\"/><w:basedOn w:val=\"Normal\"/><w:pPr><w:keepNext/><w:outlineLvl w:val=\"{level - 1}\"/></w:pPr><w:rPr><w:b/><w:sz w:val=\"{Math.Max(22, 40 - level * 3)}\"/></w:rPr></w:style>");
        Add("word/styles.xml", styles.Append("</w:styles>").ToString());
        // Ids -1 and 0 belong to the separator footnotes, which is why the writer numbers real
        // notes from 1.
        Add("word/footnotes.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:footnotes " + Namespaces + ">" +
            "<w:footnote w:type=\"separator\" w:id=\"-1\"><w:p><w:r><w:separator/></w:r></w:p></w:footnote>" +
            "<w:footnote w:type=\"continuationSeparator\" w:id=\"0\"><w:p><w:r><w:continuationSeparator/></w:r></w:p></w:footnote>" +
            writer.Notes + "</w:footnotes>");
        Add("word/document.xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document " + Namespaces + "><w:body>" + body + "</w:body></w:document>");

        // rIdStyles and rIdNotes are fixed ids; link and picture ids ("rIdLink1", "rIdPicture1",
        // …) cannot collide with them.
        var relations = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rIdStyles\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
            "<Relationship Id=\"rIdNotes\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/footnotes\" Target=\"footnotes.xml\"/>");
        // External hyperlinks get TargetMode External; the target is escaped because it sits
        // inside an attribute.
        foreach (var (id, target) in writer.Links)
            relations.Append($"<Relationship Id=\"{id}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink\" Target=\"{Escape(target)}\" TargetMode=\"External\"/>");
        // The picture file is copied into word/media under the generated name, so the relationship
        // target and the zip entry name must agree.
        foreach (var (id, (file, name)) in writer.Pictures)
        {
            relations.Append($"<Relationship Id=\"{id}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"media/{name}\"/>");
            zip.CreateEntryFromFile(file, "word/media/" + name);
        }
        Add("word/_rels/document.xml.rels", relations.Append("</Relationships>").ToString());
    }

    /// <summary>
    /// Control characters are removed first, then SecurityElement.Escape replaces &lt;, &gt;,
    /// &amp;, " and ', so the result can go into both element text and attribute values.
    /// </summary>
    internal static string Escape(string text) => SecurityElement.Escape(XmlSafe(text));

    /// <summary>The text without the control characters XML cannot hold.</summary>
    private static string XmlSafe(string text) =>
        text.Any(c => c < 0x20 && c is not ('\t' or '\n' or '\r')) ? new string(text.Where(c => c >= 0x20 || c is '\t' or '\n' or '\r').ToArray()) : text;

    /// <summary>
    /// Renders blocks into a caller-supplied StringBuilder while keeping, across the whole
    /// document, the link and picture relationships and the footnote XML that `Write` emits later.
    /// </summary>
    private sealed class Writer
    {
        public List<(string Id, string Target)> Links { get; } = [];
        public List<(string Id, (string File, string Name) Picture)> Pictures { get; } = [];
        public StringBuilder Notes { get; } = new();
        /// <summary>
        /// Last footnote id given out; notes are numbered from 1 in the order they are met, nested
        /// notes included.
        /// </summary>
        private int _notes;

        public void Blocks(IEnumerable<HBlock> blocks, StringBuilder xml)
        {
            foreach (var block in blocks)
            {
                // Only paragraphs and tables are rendered; any other block type is skipped.
                if (block is HParagraph paragraph) Paragraph(paragraph, xml);
                else if (block is HTable table) Table(table, xml);
            }
        }

        private void Paragraph(HParagraph paragraph, StringBuilder xml)
        {
            xml.Append("<w:p><w:pPr>");
            // Only levels 1 to 6 map to the Heading styles `Write` defines; 0 or any other value
            // leaves the paragraph in Normal.
            if (paragraph.HeadingLevel is > 0 and <= 6) xml.Append($"<w:pStyle w:val=\"Heading{paragraph.HeadingLevel}\"/>");
            if (paragraph.PageBreakBefore) xml.Append("<w:pageBreakBefore/>");
            // Justify maps to "both"; a null alignment writes no jc, so the paragraph keeps the
            // style's alignment.
            var align = paragraph.Format.Align switch
            {
                HAlign.Center => "center", HAlign.Right => "right", HAlign.Justify => "both", HAlign.Distribute => "distribute", HAlign.Left => "left", _ => null,
            };
            if (align is not null) xml.Append($"<w:jc w:val=\"{align}\"/>");
            xml.Append("</w:pPr>");
            Inlines(paragraph.Inlines, xml);
            xml.Append("</w:p>");
            // Text boxes follow their paragraph as paragraphs of their own.
            foreach (var box in paragraph.Inlines.OfType<HTextBox>()) Blocks(box.Blocks, xml);
        }

        private void Inlines(IEnumerable<HInline> inlines, StringBuilder xml)
        {
            foreach (var inline in inlines)
            {
                switch (inline)
                {
                    // HEquation derives from HText, so an equation is caught here too and written
                    // as its script text in its format.
                    case HText run:
                        xml.Append("<w:r>").Append(RunProperties(run.Format)).Append("<w:t xml:space=\"preserve\">").Append(Escape(run.Text)).Append("</w:t></w:r>");
                        break;
                    case HTab tab:
                        xml.Append("<w:r>").Append(RunProperties(tab.Format)).Append("<w:tab/></w:r>");
                        break;
                    case HLineBreak lineBreak:
                        xml.Append("<w:r>").Append(RunProperties(lineBreak.Format)).Append("<w:br/></w:r>");
                        break;
                    // A target starting with '#' is an internal bookmark jump: "#sec2" becomes
                    // w:anchor="sec2", with no relationship entry.
                    case HLink link when link.Target.StartsWith('#'):
                        xml.Append($"<w:hyperlink w:anchor=\"{Escape(link.Target[1..])}\">");
                        Inlines(link.Content, xml);
                        xml.Append("</w:hyperlink>");
                        break;
                    case HLink link:
                        // Ids are numbered from the list's current count, so the first external
                        // link gets "rIdLink1" and each one after gets the next number.
                        var id = "rIdLink" + (Links.Count + 1);
                        Links.Add((id, link.Target));
                        xml.Append($"<w:hyperlink r:id=\"{id}\">");
                        Inlines(link.Content, xml);
                        xml.Append("</w:hyperlink>");
                        break;
                    case HNote note:
                        // The note's blocks are rendered into Notes rather than the body, and
                        // nested content such as links or pictures still lands in the shared
                        // lists. Endnotes are written as footnotes too.
                        var number = ++_notes;
                        Notes.Append($"<w:footnote w:id=\"{number}\">");
                        Blocks(note.Blocks, Notes);
                        Notes.Append("</w:footnote>");
                        xml.Append($"<w:r><w:rPr><w:vertAlign w:val=\"superscript\"/></w:rPr><w:footnoteReference w:id=\"{number}\"/></w:r>");
                        break;
                    case HImage image:
                        Picture(image, xml);
                        break;
                }
            }
        }

        private void Picture(HImage image, StringBuilder xml)
        {
            // A picture is dropped with no output when CommonImage returns no file or no MIME
            // type, or returns SVG.
            if (EbookFiles.CommonImage(image.File, Path.Combine(Path.GetTempPath(), "pelritor-docx"), named: false) is not ({ } file, { } mime)
                || mime == "image/svg+xml")
                return;
            var id = "rIdPicture" + (Pictures.Count + 1);
            // The argument is evaluated before Add runs, so Count + 1 here matches the number in
            // the id: the first picture is "rIdPicture1" with media name "image1.png" for a .png
            // file. The extension is lowercased so it matches the Default content types.
            Pictures.Add((id, (file, $"image{Pictures.Count + 1}{Path.GetExtension(file).ToLowerInvariant()}")));
            long width, height;
            // With both model sizes known, each 1/7200-inch unit is 127 EMUs (914400 per inch), so
            // 7200 becomes 914400. Otherwise the image is only pinged for its pixel size, at 9525
            // EMUs per pixel.
            if (image.Width is { } w && image.Height is { } h) { width = w * 127L; height = h * 127L; }
            else
            {
                using var picture = new ImageMagick.MagickImage();
                picture.Ping(file);
                width = picture.Width * 9525L;
                height = picture.Height * 9525L;
            }
            // After the Add this equals the picture's number, giving each drawing a distinct docPr
            // and cNvPr id.
            var number = Pictures.Count;
            xml.Append($"<w:r><w:drawing><wp:inline><wp:extent cx=\"{width}\" cy=\"{height}\"/><wp:docPr id=\"{number}\" name=\"Picture {number}\" descr=\"{Escape(image.Description ?? "")}\"/>" +
                "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>" +
                $"<pic:nvPicPr><pic:cNvPr id=\"{number}\" name=\"Picture {number}\"/><pic:cNvPicPr/></pic:nvPicPr>" +
                $"<pic:blipFill><a:blip r:embed=\"{id}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
                $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{width}\" cy=\"{height}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>" +
                "</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r>");
        }

        /// <summary>
        /// Only members that are set become properties, so unset ones inherit from the paragraph
        /// style.
        /// </summary>
        private static string RunProperties(HCharFormat format)
        {
            var xml = new StringBuilder("<w:rPr>");
            // When only one font is set it fills all three slots: Font "Arial" with no East Asian
            // font writes Arial for ascii, hAnsi and eastAsia.
            if (format.Font is not null || format.EastAsianFont is not null)
                xml.Append($"<w:rFonts w:ascii=\"{Escape(format.Font ?? format.EastAsianFont!)}\" w:hAnsi=\"{Escape(format.Font ?? format.EastAsianFont!)}\" w:eastAsia=\"{Escape(format.EastAsianFont ?? format.Font!)}\"/>");
            if (format.Bold == true) xml.Append("<w:b/>");
            if (format.Italic == true) xml.Append("<w:i/>");
            if (format.Strike == true) xml.Append("<w:strike/>");
            // Only a seven-character value is written, with its first character dropped: "#1F3A5C"
            // becomes "1F3A5C".
            if (format.Color is { Length: 7 } color) xml.Append($"<w:color w:val=\"{color[1..]}\"/>");
            // Hundredths of a point become half-points by dividing by 50: 1000 (10 pt) gives 20.
            // The floor of 2 keeps tiny sizes from reaching 0.
            if (format.Size is { } size) xml.Append($"<w:sz w:val=\"{Math.Max(2, size / 50)}\"/>");
            if (format.Underline == true) xml.Append("<w:u w:val=\"single\"/>");
            // Superscript wins when both flags are true.
            if (format.Superscript == true) xml.Append("<w:vertAlign w:val=\"superscript\"/>");
            else if (format.Subscript == true) xml.Append("<w:vertAlign w:val=\"subscript\"/>");
            // A length of 7 means nothing was appended after "<w:rPr>", so an empty string is
            // returned rather than an empty element.
            return xml.Length == 7 ? "" : xml.Append("</w:rPr>").ToString();
        }

        private void Table(HTable table, StringBuilder xml)
        {
            // Without a declared count, the grid is as wide as the row with the largest summed
            // spans: cells with spans 2 and 1 give 3 columns. No rows gives 1, and the outer Max
            // keeps at least one column.
            var columns = Math.Max(1, table.ColumnCount > 0 ? table.ColumnCount : table.Rows.Select(r => r.Cells.Sum(c => Math.Max(1, c.ColSpan))).DefaultIfEmpty(1).Max());
            // The width type pct counts fiftieths of a percent, so 5000 spans the full text width.
            // Every table gets single borders on all six sides, whatever its own borders.
            xml.Append("<w:tbl><w:tblPr><w:tblW w:w=\"5000\" w:type=\"pct\"/><w:tblBorders>");
            foreach (var side in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
                xml.Append($"<w:{side} w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>");
            xml.Append("</w:tblBorders></w:tblPr><w:tblGrid>");
            for (var c = 0; c < columns; c++)
                xml.Append($"<w:gridCol w:w=\"{(table.ColumnWidths is { } widths && c < widths.Length ? widths[c] / 5 : 9000 / columns)}\"/>");
            xml.Append("</w:tblGrid>");
            // Row spans become vMerge continuations in the rows below.
            var continued = new Dictionary<(int Row, int Column), int>();
            // `continued` maps (row, grid column) to the span width of a cell merged down from
            // above; each entry is consumed once by Continuations.
            for (var r = 0; r < table.Rows.Count; r++)
            {
                var row = table.Rows[r];
                xml.Append("<w:tr>");
                if (row.Header) xml.Append("<w:trPr><w:tblHeader/></w:trPr>");
                var column = 0;
                // Emits vMerge continuation cells at the current column while entries exist,
                // advancing by their widths. Example: a cell at column 1 with ColSpan 2 and
                // RowSpan 3 in row 0 yields a gridSpan-2 continuation at column 1 in rows 1 and 2.
                void Continuations()
                {
                    while (continued.Remove((r, column), out var span))
                    {
                        xml.Append($"<w:tc><w:tcPr>{(span > 1 ? $"<w:gridSpan w:val=\"{span}\"/>" : "")}<w:vMerge/></w:tcPr><w:p/></w:tc>");
                        column += span;
                    }
                }
                foreach (var cell in row.Cells)
                {
                    Continuations();
                    // A Column of -1 never exceeds the running column, so such a cell follows
                    // right after the previous one. An explicit later column is reached by padding
                    // with empty cells.
                    if (cell.Column > column)
                        for (; column < cell.Column; column++) xml.Append("<w:tc><w:p/></w:tc>");
                    var span = Math.Max(1, cell.ColSpan);
                    xml.Append("<w:tc><w:tcPr>");
                    if (span > 1) xml.Append($"<w:gridSpan w:val=\"{span}\"/>");
                    if (cell.RowSpan > 1)
                    {
                        xml.Append("<w:vMerge w:val=\"restart\"/>");
                        // The restart cell records one continuation for each row below that it
                        // covers, at the same column and width.
                        for (var below = 1; below < cell.RowSpan; below++) continued[(r + below, column)] = span;
                    }
                    if (cell.Fill is { Length: 7 } fill) xml.Append($"<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"{fill[1..]}\"/>");
                    xml.Append("</w:tcPr>");
                    Blocks(cell.Blocks, xml);
                    // A table cell must contain a paragraph, so a cell with none, or with only
                    // nested tables, gets an empty one.
                    if (!cell.Blocks.Any(b => b is HParagraph)) xml.Append("<w:p/>");
                    xml.Append("</w:tc>");
                    column += span;
                }
                // Runs once more after the last cell so that merged cells at the end of the row
                // still get their continuations.
                Continuations();
                xml.Append("</w:tr>");
            }
            xml.Append("</w:tbl>");
            // The caption is written as ordinary blocks after the table.
            Blocks(table.Caption, xml);
        }
    }
}
