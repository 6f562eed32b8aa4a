/*
 * Writes the document model as an HWPX zip package. A single Writer renders every section to XML
 * first. While doing so it collects fonts, character formats, paragraph formats and pictures into
 * lists whose positions become the ids the section XML refers to. Only after all sections exist is
 * the header written from those lists, so Header must not be called before the last Section call.
 * The package then receives fixed parts (mimetype, version, container, manifest, settings), then
 * content.hpf, whose manifest and spine name the header, each section and each picture, and then
 * the header, the sections and a plain-text preview.
 */
using System.IO.Compression;
using System.Security;
using System.Text;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Ebooks;

namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>Writes the document model as HWPX (OWPML, KS X 6101): a header with the fonts, character and paragraph
/// shapes the text uses, and one section part per section with paragraphs, tables, pictures and equations.</summary>
internal static class HwpxWriter
{
    /// <summary>
    /// Namespace declarations placed on the root element of content.hpf, header.xml and every
    /// section part.
    /// </summary>
    private const string Ns =
        "xmlns:ha=\"http://www.hancom.co.kr/hwpml/2011/app\" xmlns:hp=\"http://www.hancom.co.kr/hwpml/2011/paragraph\" " +
        "xmlns:hs=\"http://www.hancom.co.kr/hwpml/2011/section\" xmlns:hc=\"http://www.hancom.co.kr/hwpml/2011/core\" " +
        "xmlns:hh=\"http://www.hancom.co.kr/hwpml/2011/head\" xmlns:hpf=\"http://www.hancom.co.kr/schema/2011/hpf\" " +
        "xmlns:opf=\"http://www.idpf.org/2007/opf/\"";

    /// <summary>
    /// One fontface list is written per language, each holding the same font entries.
    /// </summary>
    private static readonly string[] Languages = ["HANGUL", "LATIN", "HANJA", "JAPANESE", "OTHER", "SYMBOL", "USER"];

    /// <summary>The refusal for a table past the grid HWPX and spreadsheets can hold.</summary>
    public static ConversionRefusedException TableTooLarge() => new("error.document_table_too_large");

    public static void Write(HDocument document, string output)
    {
        // One Writer is shared across sections, so element ids and shape indices stay unique in
        // the package.
        var state = new Writer();
        // A document with no sections is written as one section holding an empty paragraph.
        var sections = document.Sections.Count > 0 ? document.Sections : [new HSection { Blocks = { new HParagraph() } }];
        // ToList forces every section to render now, filling the shape lists and Pictures before
        // they are read below.
        var parts = sections.Select((section, index) => state.Section(section, index == 0)).ToList();

        // File.Create replaces any existing file at the output path.
        using var stream = File.Create(output);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        void Add(string name, string text, CompressionLevel level = CompressionLevel.Optimal)
        {
            // Parts are written as UTF-8 without a byte-order mark, matching their XML
            // declarations.
            using var writer = new StreamWriter(zip.CreateEntry(name, level).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }

        // The mimetype entry is written first and stored uncompressed.
        Add("mimetype", "application/hwp+zip", CompressionLevel.NoCompression);
        Add("version.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?><hv:HCFVersion xmlns:hv=\"http://www.hancom.co.kr/hwpml/2011/version\" tagetApplication=\"WORDPROCESSOR\" major=\"5\" minor=\"1\" micro=\"0\" buildNumber=\"1\" os=\"1\" xmlVersion=\"1.4\" application=\"Pelritor\" appVersion=\"1.0\"/>");
        Add("META-INF/container.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?><ocf:container xmlns:ocf=\"urn:oasis:names:tc:opendocument:xmlns:container\" xmlns:hpf=\"http://www.hancom.co.kr/schema/2011/hpf\"><ocf:rootfiles><ocf:rootfile full-path=\"Contents/content.hpf\" media-type=\"application/hwpml-package+xml\"/></ocf:rootfiles></ocf:container>");
        Add("META-INF/manifest.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?><odf:manifest xmlns:odf=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\"/>");
        Add("settings.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?><ha:HWPApplicationSetting xmlns:ha=\"http://www.hancom.co.kr/hwpml/2011/app\"><ha:CaretPosition listIDRef=\"0\" paraIDRef=\"0\" pos=\"0\"/></ha:HWPApplicationSetting>");

        // The header is listed first in both the manifest and the spine, ahead of the sections.
        var manifest = new StringBuilder("<opf:item id=\"header\" href=\"Contents/header.xml\" media-type=\"application/xml\"/>");
        var spine = new StringBuilder("<opf:itemref idref=\"header\" linear=\"yes\"/>");
        for (var i = 0; i < parts.Count; i++)
        {
            // These ids and paths match the section{i}.xml entries written below.
            manifest.Append($"<opf:item id=\"section{i}\" href=\"Contents/section{i}.xml\" media-type=\"application/xml\"/>");
            spine.Append($"<opf:itemref idref=\"section{i}\" linear=\"yes\"/>");
        }
        foreach (var (id, file, name) in state.Pictures)
        {
            // The item id equals the binaryItemIDRef that Picture wrote into the section XML, and
            // the file is copied into BinData under the same name.
            manifest.Append($"<opf:item id=\"{id}\" href=\"BinData/{name}\" media-type=\"{Mime(name)}\" isEmbeded=\"1\"/>");
            zip.CreateEntryFromFile(file, "BinData/" + name);
        }
        // The title is escaped; the language is fixed to ko.
        Add("Contents/content.hpf", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?><opf:package " + Ns + " version=\"\" unique-identifier=\"\" id=\"\">" +
            $"<opf:metadata><opf:title>{Escape(document.Title ?? "")}</opf:title><opf:language>ko</opf:language></opf:metadata>" +
            $"<opf:manifest>{manifest}</opf:manifest><opf:spine>{spine}</opf:spine></opf:package>");
        // Written after the sections were rendered, so every shape they referenced is already in
        // the lists.
        Add("Contents/header.xml", state.Header(parts.Count));
        for (var i = 0; i < parts.Count; i++) Add($"Contents/section{i}.xml", parts[i]);
        // The preview holds at most the first 1024 characters of the document's plain text.
        Add("Preview/PrvText.txt", PlainTextWriter.Write(document) is var text && text.Length > 1024 ? text[..1024] : text);
    }

    /// <summary>
    /// Maps a file name's extension to the manifest media type. ".jpg" and ".jpeg" both give
    /// "image/jpg", and unknown extensions give application/octet-stream.
    /// </summary>
    private static string Mime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpg", ".gif" => "image/gif", ".bmp" => "image/bmp", _ => "application/octet-stream",
    };

    internal static string Escape(string text) =>
        SecurityElement.Escape(new string(text.Where(c => c >= 0x20 || c is '\t' or '\n' or '\r').ToArray()));

    /// <summary>
    /// Registries of fonts, character shapes and paragraph shapes, plus the element id counter and
    /// the picture list, shared by all sections of one write.
    /// </summary>
    private sealed class Writer
    {
        /// <summary>
        /// Index 0 is the default face; it is also returned for a null name.
        /// </summary>
        private readonly List<string> _fonts = ["함초롬바탕"];
        /// <summary>
        /// Index 0 is the default format, so charPrIDRef="0", used by table wrappers and pictures,
        /// means plain text.
        /// </summary>
        private readonly List<HCharFormat> _chars = [default];
        /// <summary>
        /// Index 0 is the default paragraph shape (justified, no spacing, zero margins, no
        /// heading), used by table wrapper paragraphs.
        /// </summary>
        private readonly List<(HAlign Align, HLineSpacing? Spacing, int Left, int FirstLine, int Before, int After, int Heading)> _paras = [(HAlign.Justify, null, 0, 0, 0, 0, 0)];
        /// <summary>
        /// Next element id for paragraphs, tables, pictures and equations; it starts at 1 and only
        /// grows.
        /// </summary>
        private int _ids = 1;
        /// <summary>
        /// Each picture's manifest id, its source file on disk and its name inside BinData.
        /// </summary>
        public List<(string Id, string File, string Name)> Pictures { get; } = [];

        /// <summary>
        /// Returns a font's position, appending the font on first use; positions follow first-seen
        /// order.
        /// </summary>
        private int Font(string? name)
        {
            if (name is null) return 0;
            var index = _fonts.IndexOf(name);
            if (index >= 0) return index;
            _fonts.Add(name);
            return _fonts.Count - 1;
        }

        /// <summary>
        /// Equal formats share one index, so each distinct format becomes one charPr.
        /// </summary>
        private int Char(HCharFormat format)
        {
            var index = _chars.IndexOf(format);
            if (index >= 0) return index;
            _chars.Add(format);
            return _chars.Count - 1;
        }

        private int Para(HParagraph paragraph)
        {
            var f = paragraph.Format;
            // Nulls are normalised to the defaults before lookup, so a paragraph with no format
            // and one with explicit zeros share a shape. The heading level is part of the key.
            var key = (f.Align ?? HAlign.Justify, f.LineSpacing, f.Left ?? 0, f.FirstLine ?? 0, f.Before ?? 0, f.After ?? 0, paragraph.HeadingLevel);
            var index = _paras.IndexOf(key);
            if (index >= 0) return index;
            _paras.Add(key);
            return _paras.Count - 1;
        }

        /// <summary>
        /// Returns one complete section part as XML text.
        /// </summary>
        public string Section(HSection section, bool first)
        {
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?><hs:sec " + Ns + ">");
            // A section without page setup gets a default page size and margins.
            var page = section.Page ?? new HPage(59528, 84186, 8504, 8504, 5668, 4252, 4252, 4252, 0);
            // The section properties must sit in the first paragraph, so a section that is empty
            // or starts with a table gets an empty paragraph in front.
            var blocks = section.Blocks.Count > 0 && section.Blocks[0] is HParagraph ? section.Blocks : [new HParagraph(), .. section.Blocks];
            for (var i = 0; i < blocks.Count; i++)
            {
                // Built only for the first block. The pagePr landscape attribute is "NARROWLY"
                // when the page is wider than tall and "WIDELY" otherwise.
                var secPr = i == 0
                    ? "<hp:secPr id=\"\" textDirection=\"HORIZONTAL\" spaceColumns=\"1134\" tabStop=\"8000\" tabStopVal=\"4000\" tabStopUnit=\"HWPUNIT\" outlineShapeIDRef=\"1\" memoShapeIDRef=\"0\" textVerticalWidthHead=\"0\" masterPageCnt=\"0\">" +
                      "<hp:grid lineGrid=\"0\" charGrid=\"0\" wonggojiFormat=\"0\"/><hp:startNum pageStartsOn=\"BOTH\" page=\"0\" pic=\"0\" tbl=\"0\" equation=\"0\"/>" +
                      "<hp:visibility hideFirstHeader=\"0\" hideFirstFooter=\"0\" hideFirstMasterPage=\"0\" border=\"SHOW_ALL\" fill=\"SHOW_ALL\" hideFirstPageNum=\"0\" hideFirstEmptyLine=\"0\" showLineNumber=\"0\"/>" +
                      $"<hp:pagePr landscape=\"{(page.Width > page.Height ? "NARROWLY" : "WIDELY")}\" width=\"{page.Width}\" height=\"{page.Height}\" gutterType=\"LEFT_ONLY\">" +
                      $"<hp:margin header=\"{page.Header}\" footer=\"{page.Footer}\" gutter=\"{page.Gutter}\" left=\"{page.Left}\" right=\"{page.Right}\" top=\"{page.Top}\" bottom=\"{page.Bottom}\"/></hp:pagePr></hp:secPr>"
                    : null;
                Block(blocks[i], xml, secPr);
            }
            return xml.Append("</hs:sec>").ToString();
        }

        /// <summary>
        /// Blocks other than paragraphs and tables produce no output.
        /// </summary>
        private void Block(HBlock block, StringBuilder xml, string? secPr = null)
        {
            if (block is HParagraph paragraph) Paragraph(paragraph, xml, secPr);
            else if (block is HTable table)
            {
                // A table is written inside a paragraph of its own, using paragraph shape 0 and
                // character shape 0.
                xml.Append($"<hp:p id=\"{_ids++}\" paraPrIDRef=\"0\" styleIDRef=\"0\" pageBreak=\"0\" columnBreak=\"0\" merged=\"0\"><hp:run charPrIDRef=\"0\">");
                if (secPr is not null) xml.Append(secPr);
                Table(table, xml);
                xml.Append("</hp:run></hp:p>");
            }
        }

        private void Paragraph(HParagraph paragraph, StringBuilder xml, string? secPr)
        {
            // The paragraph's shape is registered here and referenced by index; PageBreakBefore
            // becomes pageBreak="1".
            xml.Append($"<hp:p id=\"{_ids++}\" paraPrIDRef=\"{Para(paragraph)}\" styleIDRef=\"0\" pageBreak=\"{(paragraph.PageBreakBefore ? 1 : 0)}\" columnBreak=\"0\" merged=\"0\">");
            // The mark format is the character shape for the run holding secPr and for the empty
            // run of an empty paragraph.
            var markChar = Char(paragraph.MarkFormat);
            if (secPr is not null) xml.Append($"<hp:run charPrIDRef=\"{markChar}\">{secPr}</hp:run>");
            var after = new List<HBlock>();
            Inlines(paragraph.Inlines, xml, after);
            // An empty paragraph still gets one run.
            if (paragraph.Inlines.Count == 0) xml.Append($"<hp:run charPrIDRef=\"{markChar}\"/>");
            xml.Append("</hp:p>");
            // Notes and text boxes follow their paragraph as paragraphs of their own.
            foreach (var block in after) Block(block, xml);
        }

        /// <summary>
        /// Writes each inline as a separate run. Blocks that cannot sit inside a run are added to
        /// after for the caller to write.
        /// </summary>
        private void Inlines(IEnumerable<HInline> inlines, StringBuilder xml, List<HBlock> after)
        {
            foreach (var inline in inlines)
            {
                switch (inline)
                {
                    case HEquation equation:
                        // Equations are placed inline as characters (treatAsChar="1") with a zero
                        // size and their script escaped.
                        xml.Append($"<hp:run charPrIDRef=\"{Char(equation.Format)}\"><hp:equation id=\"{_ids++}\" zOrder=\"0\" numberingType=\"EQUATION\" textWrap=\"TOP_AND_BOTTOM\" textFlow=\"BOTH_SIDES\" lock=\"0\" dropcapstyle=\"None\" version=\"Equation Version 60\" baseLine=\"85\" textColor=\"#000000\" baseUnit=\"1000\" lineMode=\"CHAR\" font=\"HancomEQN\">" +
                            "<hp:sz width=\"0\" widthRelTo=\"ABSOLUTE\" height=\"0\" heightRelTo=\"ABSOLUTE\" protect=\"0\"/><hp:pos treatAsChar=\"1\" affectLSpacing=\"0\" flowWithText=\"1\" allowOverlap=\"0\" holdAnchorAndSO=\"0\" vertRelTo=\"PARA\" horzRelTo=\"PARA\" vertAlign=\"TOP\" horzAlign=\"LEFT\" vertOffset=\"0\" horzOffset=\"0\"/>" +
                            $"<hp:script>{Escape(equation.Script)}</hp:script></hp:equation></hp:run>");
                        break;
                    case HText run:
                        xml.Append($"<hp:run charPrIDRef=\"{Char(run.Format)}\"><hp:t>{Escape(run.Text)}</hp:t></hp:run>");
                        break;
                    case HTab tab:
                        // Every tab gets a fixed width of 4000.
                        xml.Append($"<hp:run charPrIDRef=\"{Char(tab.Format)}\"><hp:t><hp:tab width=\"4000\" leader=\"0\" type=\"1\"/></hp:t></hp:run>");
                        break;
                    case HLineBreak lineBreak:
                        xml.Append($"<hp:run charPrIDRef=\"{Char(lineBreak.Format)}\"><hp:t><hp:lineBreak/></hp:t></hp:run>");
                        break;
                    case HLink link:
                        // A link's content is written in place; the target address is not kept.
                        Inlines(link.Content, xml, after);
                        break;
                    case HNote note:
                        // Note and text-box bodies are collected into after and written as
                        // paragraphs following this one.
                        after.AddRange(note.Blocks);
                        break;
                    case HTextBox box:
                        after.AddRange(box.Blocks);
                        break;
                    case HImage image:
                        Picture(image, xml);
                        break;
                }
            }
        }

        private void Picture(HImage image, StringBuilder xml)
        {
            // A picture is dropped when CommonImage gives no file and MIME type, or when it gives
            // SVG.
            if (EbookFiles.CommonImage(image.File, Path.Combine(Path.GetTempPath(), "pelritor-hwpx"), named: false) is not ({ } file, { } mime)
                || mime == "image/svg+xml") return;
            // Ids run image1, image2 and so on, in the order pictures are written. The BinData
            // name is the id plus the lower-cased extension.
            var id = "image" + (Pictures.Count + 1);
            Pictures.Add((id, file, id + Path.GetExtension(file).ToLowerInvariant()));
            int width, height;
            // Sizes from the model are used as given when both are set. Otherwise the file is
            // pinged for its pixel size and each dimension is multiplied by 75, so 200 × 100
            // pixels gives 15000 × 7500.
            if (image.Width is { } w && image.Height is { } h) (width, height) = (w, h);
            else
            {
                using var picture = new ImageMagick.MagickImage();
                picture.Ping(file);
                (width, height) = ((int)picture.Width * 75, (int)picture.Height * 75);
            }
            // _ids is incremented when read for id, so instid gets the following value.
            xml.Append($"<hp:run charPrIDRef=\"0\"><hp:pic id=\"{_ids++}\" zOrder=\"0\" numberingType=\"PICTURE\" textWrap=\"TOP_AND_BOTTOM\" textFlow=\"BOTH_SIDES\" lock=\"0\" dropcapstyle=\"None\" href=\"\" groupLevel=\"0\" instid=\"{_ids}\" reverse=\"0\">" +
                "<hp:offset x=\"0\" y=\"0\"/>" +
                $"<hp:orgSz width=\"{width}\" height=\"{height}\"/><hp:curSz width=\"{width}\" height=\"{height}\"/>" +
                "<hp:flip horizontal=\"0\" vertical=\"0\"/><hp:rotationInfo angle=\"0\" centerX=\"0\" centerY=\"0\" rotateimage=\"1\"/>" +
                "<hp:renderingInfo><hc:transMatrix e1=\"1\" e2=\"0\" e3=\"0\" e4=\"0\" e5=\"1\" e6=\"0\"/><hc:scaMatrix e1=\"1\" e2=\"0\" e3=\"0\" e4=\"0\" e5=\"1\" e6=\"0\"/><hc:rotMatrix e1=\"1\" e2=\"0\" e3=\"0\" e4=\"0\" e5=\"1\" e6=\"0\"/></hp:renderingInfo>" +
                $"<hc:img binaryItemIDRef=\"{id}\" bright=\"0\" contrast=\"0\" effect=\"REAL_PIC\" alpha=\"0\"/>" +
                $"<hp:imgRect><hc:pt0 x=\"0\" y=\"0\"/><hc:pt1 x=\"{width}\" y=\"0\"/><hc:pt2 x=\"{width}\" y=\"{height}\"/><hc:pt3 x=\"0\" y=\"{height}\"/></hp:imgRect>" +
                $"<hp:imgClip left=\"0\" right=\"{width}\" top=\"0\" bottom=\"{height}\"/><hp:inMargin left=\"0\" right=\"0\" top=\"0\" bottom=\"0\"/>" +
                $"<hp:sz width=\"{width}\" widthRelTo=\"ABSOLUTE\" height=\"{height}\" heightRelTo=\"ABSOLUTE\" protect=\"0\"/>" +
                "<hp:pos treatAsChar=\"1\" affectLSpacing=\"0\" flowWithText=\"1\" allowOverlap=\"0\" holdAnchorAndSO=\"0\" vertRelTo=\"PARA\" horzRelTo=\"COLUMN\" vertAlign=\"TOP\" horzAlign=\"LEFT\" vertOffset=\"0\" horzOffset=\"0\"/>" +
                "<hp:outMargin left=\"0\" right=\"0\" top=\"0\" bottom=\"0\"/>" +
                $"<hp:shapeComment>{Escape(image.Description ?? "")}</hp:shapeComment></hp:pic></hp:run>");
        }

        private void Table(HTable table, StringBuilder xml)
        {
            // An explicit column count wins. Otherwise the widest row by summed colspan (each span
            // at least 1) is used, and the result is never less than 1: rows spanning 2+1 and 1
            // give 3.
            var columns = Math.Max(1, table.ColumnCount > 0 ? table.ColumnCount : table.Rows.Select(r => r.Cells.Sum(c => Math.Max(1, c.ColSpan))).DefaultIfEmpty(1).Max());
            // More than 16384 columns refuses the whole conversion.
            if (columns > 16384) throw TableTooLarge();
            // Missing widths split 42520 evenly, so 4 columns get 10630 each.
            var widths = Enumerable.Range(0, columns).Select(c => table.ColumnWidths is { } w && c < w.Length ? w[c] : 42520 / columns).ToArray();
            // The table's width is the sum of its column widths, and its height is 1000 per row.
            xml.Append($"<hp:tbl id=\"{_ids++}\" zOrder=\"0\" numberingType=\"TABLE\" textWrap=\"TOP_AND_BOTTOM\" textFlow=\"BOTH_SIDES\" lock=\"0\" dropcapstyle=\"None\" pageBreak=\"CELL\" repeatHeader=\"1\" rowCnt=\"{table.Rows.Count}\" colCnt=\"{columns}\" cellSpacing=\"0\" borderFillIDRef=\"2\" noAdjust=\"0\">" +
                $"<hp:sz width=\"{widths.Sum()}\" widthRelTo=\"ABSOLUTE\" height=\"{table.Rows.Count * 1000}\" heightRelTo=\"ABSOLUTE\" protect=\"0\"/>" +
                "<hp:pos treatAsChar=\"0\" affectLSpacing=\"0\" flowWithText=\"1\" allowOverlap=\"0\" holdAnchorAndSO=\"0\" vertRelTo=\"PARA\" horzRelTo=\"COLUMN\" vertAlign=\"TOP\" horzAlign=\"LEFT\" vertOffset=\"0\" horzOffset=\"0\"/>" +
                "<hp:outMargin left=\"283\" right=\"283\" top=\"283\" bottom=\"283\"/><hp:inMargin left=\"510\" right=\"510\" top=\"141\" bottom=\"141\"/>");
            // Grid slots already covered by a row or column span, stored as (row, column) pairs.
            var taken = new HashSet<(int, int)>();
            for (var r = 0; r < table.Rows.Count; r++)
            {
                xml.Append("<hp:tr>");
                var column = 0;
                foreach (var cell in table.Rows[r].Cells)
                {
                    // An explicit cell address can only move the cursor forward; slots taken by
                    // spans from above are then skipped. A 2-row cell at column 0 pushes the next
                    // row's first cell to column 1.
                    if (cell.Column >= 0) column = Math.Max(column, cell.Column);
                    while (taken.Contains((r, column))) column++;
                    // The colspan is cut to the columns left in the row and kept at least 1, even
                    // past the last column.
                    var span = Math.Clamp(cell.ColSpan, 1, Math.Max(1, columns - column));
                    // The rowspan is cut to the rows left in the table.
                    var rows = Math.Clamp(cell.RowSpan, 1, table.Rows.Count - r);
                    for (var dr = 0; dr < rows; dr++) for (var dc = 0; dc < span; dc++) taken.Add((r + dr, column + dc));
                    // A cell's width is the sum of the columns it covers; columns past the end add
                    // nothing.
                    var width = widths.Skip(column).Take(span).Sum();
                    // The header flag comes from the row. The vertical alignment is the enum name
                    // upper-cased, such as CENTER.
                    xml.Append($"<hp:tc name=\"\" header=\"{(table.Rows[r].Header ? 1 : 0)}\" hasMargin=\"0\" protect=\"0\" editable=\"0\" dirty=\"0\" borderFillIDRef=\"2\">" +
                        $"<hp:subList id=\"\" textDirection=\"HORIZONTAL\" lineWrap=\"BREAK\" vertAlign=\"{cell.VerticalAlign.ToString().ToUpperInvariant()}\" linkListIDRef=\"0\" linkListNextIDRef=\"0\" textWidth=\"0\" textHeight=\"0\" hasTextRef=\"0\" hasNumRef=\"0\">");
                    // An empty cell gets one empty paragraph.
                    var blocks = cell.Blocks.Count > 0 ? cell.Blocks : [new HParagraph()];
                    foreach (var block in blocks) Block(block, xml);
                    xml.Append($"</hp:subList><hp:cellAddr colAddr=\"{column}\" rowAddr=\"{r}\"/><hp:cellSpan colSpan=\"{span}\" rowSpan=\"{rows}\"/>" +
                        $"<hp:cellSz width=\"{width}\" height=\"{table.Rows[r].Height ?? 1000}\"/><hp:cellMargin left=\"510\" right=\"510\" top=\"141\" bottom=\"141\"/></hp:tc>");
                    // The cursor moves past the columns this cell covers.
                    column += span;
                }
                xml.Append("</hp:tr>");
            }
            xml.Append("</hp:tbl>");
            foreach (var block in table.Caption) Block(block, xml);
        }

        /// <summary>
        /// Builds header.xml from the registries, so it reflects only the shapes registered by
        /// sections rendered before the call.
        /// </summary>
        public string Header(int sections)
        {
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?><hh:head " + Ns + $" version=\"1.4\" secCnt=\"{sections}\">" +
                "<hh:beginNum page=\"1\" footnote=\"1\" endnote=\"1\" pic=\"1\" tbl=\"1\" equation=\"1\"/><hh:refList>");
            // Each of the seven languages lists the fonts registered at this point, under the same
            // ids.
            xml.Append($"<hh:fontfaces itemCnt=\"{Languages.Length}\">");
            foreach (var language in Languages)
            {
                xml.Append($"<hh:fontface lang=\"{language}\" fontCnt=\"{_fonts.Count}\">");
                for (var i = 0; i < _fonts.Count; i++) xml.Append($"<hh:font id=\"{i}\" face=\"{Escape(_fonts[i])}\" type=\"TTF\" isEmbedded=\"0\"/>");
                xml.Append("</hh:fontface>");
            }
            // Border fill 1 has no lines and is used by character and paragraph shapes; fill 2 has
            // solid lines and is used by tables and cells.
            xml.Append("</hh:fontfaces><hh:borderFills itemCnt=\"2\">");
            for (var id = 1; id <= 2; id++)
            {
                var line = id == 1 ? "NONE" : "SOLID";
                xml.Append($"<hh:borderFill id=\"{id}\" threeD=\"0\" shadow=\"0\" centerLine=\"NONE\" breakCellSeparateLine=\"0\"><hh:slash type=\"NONE\" Crooked=\"0\" isCounter=\"0\"/><hh:backSlash type=\"NONE\" Crooked=\"0\" isCounter=\"0\"/>");
                foreach (var side in new[] { "left", "right", "top", "bottom" })
                    xml.Append($"<hh:{side}Border type=\"{line}\" width=\"0.12 mm\" color=\"#000000\"/>");
                xml.Append("<hh:diagonal type=\"SOLID\" width=\"0.1 mm\" color=\"#000000\"/></hh:borderFill>");
            }
            // Every font is registered before the character shapes that name it are written.
            var refs = _chars.Select(f => (Font(f.Font ?? f.EastAsianFont), Font(f.EastAsianFont ?? f.Font))).ToList();
            xml.Append($"</hh:borderFills><hh:charProperties itemCnt=\"{_chars.Count}\">");
            // Each charPr id is its list position, matching the values Char returned.
            for (var i = 0; i < _chars.Count; i++)
            {
                var f = _chars[i];
                var (latin, east) = refs[i];
                // A missing size gives height 1000, and a missing color gives black.
                xml.Append($"<hh:charPr id=\"{i}\" height=\"{f.Size ?? 1000}\" textColor=\"{f.Color ?? "#000000"}\" shadeColor=\"none\" useFontSpace=\"0\" useKerning=\"0\" symMark=\"NONE\" borderFillIDRef=\"1\">" +
                    $"<hh:fontRef hangul=\"{east}\" latin=\"{latin}\" hanja=\"{east}\" japanese=\"{east}\" other=\"{latin}\" symbol=\"{latin}\" user=\"{latin}\"/>" +
                    "<hh:ratio hangul=\"100\" latin=\"100\" hanja=\"100\" japanese=\"100\" other=\"100\" symbol=\"100\" user=\"100\"/>" +
                    "<hh:spacing hangul=\"0\" latin=\"0\" hanja=\"0\" japanese=\"0\" other=\"0\" symbol=\"0\" user=\"0\"/>" +
                    "<hh:relSz hangul=\"100\" latin=\"100\" hanja=\"100\" japanese=\"100\" other=\"100\" symbol=\"100\" user=\"100\"/>" +
                    "<hh:offset hangul=\"0\" latin=\"0\" hanja=\"0\" japanese=\"0\" other=\"0\" symbol=\"0\" user=\"0\"/>");
                // Bold, italic, superscript and subscript produce an element only when true.
                // Underline and strikeout are always written, as NONE when unset.
                if (f.Bold == true) xml.Append("<hh:bold/>");
                if (f.Italic == true) xml.Append("<hh:italic/>");
                xml.Append($"<hh:underline type=\"{(f.Underline == true ? "BOTTOM" : "NONE")}\" shape=\"SOLID\" color=\"#000000\"/>");
                xml.Append($"<hh:strikeout shape=\"{(f.Strike == true ? "SOLID" : "NONE")}\" color=\"#000000\"/>");
                if (f.Superscript == true) xml.Append("<hh:supscript/>");
                if (f.Subscript == true) xml.Append("<hh:subscript/>");
                xml.Append("</hh:charPr>");
            }
            // One tab property, referenced by every paragraph shape.
            xml.Append("</hh:charProperties><hh:tabProperties itemCnt=\"1\"><hh:tabPr id=\"0\" autoTabLeft=\"0\" autoTabRight=\"0\"/></hh:tabProperties>");
            xml.Append($"<hh:paraProperties itemCnt=\"{_paras.Count}\">");
            for (var i = 0; i < _paras.Count; i++)
            {
                var p = _paras[i];
                // Without spacing, the shape gets PERCENT 160, the same default the reader
                // assumes.
                var (kind, value) = p.Spacing is { } s
                    ? (s.Kind switch { HLineSpacingKind.Fixed => "FIXED", HLineSpacingKind.AtLeast => "AT_LEAST", _ => "PERCENT" }, s.Value)
                    : ("PERCENT", 160);
                // Each paraPr id is its list position, matching the values Para returned.
                xml.Append($"<hh:paraPr id=\"{i}\" tabPrIDRef=\"0\" condense=\"0\" fontLineHeight=\"0\" snapToGrid=\"1\" suppressLineNumbers=\"0\" checked=\"0\">" +
                    $"<hh:align horizontal=\"{p.Align.ToString().ToUpperInvariant()}\" vertical=\"BASELINE\"/>" +
                    $"<hh:heading type=\"{(p.Heading > 0 ? "OUTLINE" : "NONE")}\" idRef=\"0\" level=\"{Math.Max(0, p.Heading - 1)}\"/>" +
                    "<hh:breakSetting breakLatinWord=\"KEEP_WORD\" breakNonLatinWord=\"KEEP_WORD\" widowOrphan=\"0\" keepWithNext=\"0\" keepLines=\"0\" pageBreakBefore=\"0\" lineWrap=\"BREAK\"/>" +
                    "<hh:autoSpacing eAsianEng=\"0\" eAsianNum=\"0\"/>" +
                    $"<hh:margin><hc:intent value=\"{p.FirstLine}\" unit=\"HWPUNIT\"/><hc:left value=\"{p.Left}\" unit=\"HWPUNIT\"/><hc:right value=\"0\" unit=\"HWPUNIT\"/><hc:prev value=\"{p.Before}\" unit=\"HWPUNIT\"/><hc:next value=\"{p.After}\" unit=\"HWPUNIT\"/></hh:margin>" +
                    $"<hh:lineSpacing type=\"{kind}\" value=\"{value}\" unit=\"HWPUNIT\"/>" +
                    "<hh:border borderFillIDRef=\"1\" offsetLeft=\"0\" offsetRight=\"0\" offsetTop=\"0\" offsetBottom=\"0\" connect=\"0\" ignoreMargin=\"0\"/></hh:paraPr>");
            }
            // A single style, 0, pointing at paragraph and character shape 0 and referenced by
            // every paragraph.
            xml.Append("</hh:paraProperties><hh:styles itemCnt=\"1\"><hh:style id=\"0\" type=\"PARA\" name=\"바탕글\" engName=\"Normal\" paraPrIDRef=\"0\" charPrIDRef=\"0\" nextStyleIDRef=\"0\" langID=\"1042\" lockForm=\"0\"/></hh:styles>");
            xml.Append("</hh:refList><hh:compatibleDocument targetProgram=\"HWP201X\"><hh:layoutCompatibility/></hh:compatibleDocument><hh:docOption><hh:linkinfo path=\"\" pageInherit=\"0\" footnoteInherit=\"0\"/></hh:docOption></hh:head>");
            return xml.ToString();
        }
    }
}
