/*
 * Reads an HWPX zip package into the document model. The package file Contents/content.hpf maps
 * item ids to paths, and its spine lists the section parts in order; when that yields none, the
 * Contents/section*.xml entries are used instead. One Reader is built from header.xml, turning its
 * character and paragraph shape definitions into lookup tables keyed by their id attributes, and
 * then converts each section's paragraphs by looking those ids up. The zip stays open through the
 * whole read because Reader extracts pictures from BinData items while walking paragraphs.
 * Elements are matched by local name only, so namespace prefixes do not matter.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>Reads HWPX (OWPML) into the document model: page setup, paragraphs with their character and paragraph
/// shapes, tabs, line breaks, tables with spans, pictures (from BinData), equations (their script) and notes.</summary>
internal static class HwpxReader
{
    public static HDocument Read(string path, string mediaFolder)
    {
        // Disposed only after every section is read, since Reader.Picture extracts entries from
        // it.
        using var zip = ZipFile.OpenRead(path);
        var xml = new BoundedXml();
        // Returns null for a part the package lacks, so every caller has to handle a missing part.
        XDocument? Load(string name) => zip.GetEntry(name) is { } entry ? xml.Load(entry, LoadOptions.PreserveWhitespace) : null;

        var package = Load("Contents/content.hpf")?.Root;
        // Manifest items without an id or href are ignored; when an id repeats, the first item
        // wins.
        var items = (package?.Descendants().Where(e => e.Name.LocalName == "item") ?? [])
            .Where(e => e.Attribute("id") is not null && e.Attribute("href") is not null)
            .GroupBy(e => e.Attribute("id")!.Value).ToDictionary(g => g.Key, g => g.First().Attribute("href")!.Value);
        // Spine references are resolved in order. Unknown idrefs are dropped, and so are hrefs not
        // containing "section", such as the header.
        var sectionNames = (package?.Descendants().Where(e => e.Name.LocalName == "itemref") ?? [])
            .Select(r => items.GetValueOrDefault(r.Attribute("idref")?.Value ?? ""))
            .Where(h => h is not null && h.Contains("section", StringComparison.OrdinalIgnoreCase)).Select(h => h!).ToList();
        // Without a usable spine, section files are ordered by name length and then by name, so
        // section2.xml comes before section10.xml.
        if (sectionNames.Count == 0)
            sectionNames = zip.Entries.Select(e => e.FullName).Where(n => n.StartsWith("Contents/section", StringComparison.Ordinal) && n.EndsWith(".xml", StringComparison.Ordinal))
                .OrderBy(n => n.Length).ThenBy(n => n, StringComparer.Ordinal).ToList();

        // A missing header leaves the lookup tables empty, and every run and paragraph then gets
        // the default format.
        var reader = new Reader(Load("Contents/header.xml")?.Root, zip, items, mediaFolder);
        // The first title element anywhere in the package becomes the title; an empty one gives
        // null.
        var document = new HDocument
        {
            Title = package?.Descendants().FirstOrDefault(e => e.Name.LocalName == "title")?.Value is { Length: > 0 } title ? title : null,
        };
        foreach (var name in sectionNames)
        {
            // A listed section that is absent from the zip is skipped.
            if (Load(name)?.Root is not { } root) continue;
            var section = new HSection();
            // The first pagePr found anywhere in the section sets the page; a section without one
            // leaves Page unset.
            if (root.Descendants().FirstOrDefault(e => e.Name.LocalName == "pagePr") is { } page)
            {
                var margin = Child(page, "margin");
                section.Page = new HPage(Int(page, "width") ?? 59528, Int(page, "height") ?? 84186, Int(margin, "left") ?? 0, Int(margin, "right") ?? 0,
                    Int(margin, "top") ?? 0, Int(margin, "bottom") ?? 0, Int(margin, "header") ?? 0, Int(margin, "footer") ?? 0, Int(margin, "gutter") ?? 0);
            }
            // Only paragraphs that are direct children of the section root are read here.
            reader.Blocks(root, section.Blocks);
            document.Sections.Add(section);
        }
        // A package with no readable section still yields one section holding an empty paragraph.
        if (document.Sections.Count == 0) document.Sections.Add(new HSection { Blocks = { new HParagraph() } });
        // Notes and table cells make Blocks recursive, so the finished tree is handed to
        // Nesting.Limit before it is returned.
        Nesting.OnLargeStack(() => Nesting.Limit(document));
        return document;
    }

    /// <summary>
    /// Returns the first direct child with the given local name; a null element gives null.
    /// </summary>
    private static XElement? Child(XElement? element, string name) => element?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>
    /// Null for a missing element or attribute, or for text that is not an integer.
    /// </summary>
    private static int? Int(XElement? element, string name) =>
        int.TryParse(element?.Attribute(name)?.Value, out var value) ? value : null;

    /// <summary>
    /// Holds the shape tables built from the header, plus the zip and item map needed to extract
    /// pictures. One instance serves all sections of a package.
    /// </summary>
    private sealed class Reader
    {
        /// <summary>
        /// Maps a charPr id to a character format; a run whose id is missing here gets the default
        /// format.
        /// </summary>
        private readonly Dictionary<string, HCharFormat> _chars = [];
        /// <summary>
        /// Maps a paraPr id to a paragraph format and heading level, where 0 means no heading.
        /// </summary>
        private readonly Dictionary<string, (HParaFormat Format, int Heading)> _paras = [];
        private readonly ZipArchive _zip;
        private readonly Dictionary<string, string> _items;
        private readonly string _mediaFolder;

        public Reader(XElement? header, ZipArchive zip, Dictionary<string, string> items, string mediaFolder)
        {
            _zip = zip;
            _items = items;
            _mediaFolder = mediaFolder;
            if (header is null) return;
            // Maps each fontface's lang to a table from font id to face name, so a charPr's
            // fontRef can be resolved per language.
            var fonts = header.Descendants().Where(e => e.Name.LocalName == "fontface")
                .ToDictionary(f => f.Attribute("lang")?.Value ?? "", f => f.Elements().Where(e => e.Name.LocalName == "font")
                    .ToDictionary(e => e.Attribute("id")?.Value ?? "", e => e.Attribute("face")?.Value ?? ""));
            // Null when the reference, the language list or the id is missing.
            string? Face(string lang, string? id) => id is not null && fonts.TryGetValue(lang, out var faces) ? faces.GetValueOrDefault(id) : null;
            foreach (var pr in header.Descendants().Where(e => e.Name.LocalName == "charPr"))
            {
                var fontRef = Child(pr, "fontRef");
                // A later charPr with the same id replaces an earlier one. Flags become true or
                // null, never false, so an absent property stays unset.
                _chars[pr.Attribute("id")?.Value ?? ""] = new HCharFormat(
                    Font: Face("LATIN", fontRef?.Attribute("latin")?.Value),
                    EastAsianFont: Face("HANGUL", fontRef?.Attribute("hangul")?.Value),
                    Bold: Child(pr, "bold") is not null ? true : null,
                    Italic: Child(pr, "italic") is not null ? true : null,
                    Underline: Child(pr, "underline")?.Attribute("type")?.Value is { } u && u != "NONE" ? true : null,
                    Strike: Child(pr, "strikeout")?.Attribute("shape")?.Value is { } s && s != "NONE" && s != "3D" ? true : null,
                    Size: Int(pr, "height"),
                    Color: pr.Attribute("textColor")?.Value is { Length: 7 } color && color != "#000000" ? color : null,
                    Superscript: Child(pr, "supscript") is not null ? true : null,
                    Subscript: Child(pr, "subscript") is not null ? true : null);
            }
            foreach (var pr in header.Descendants().Where(e => e.Name.LocalName == "paraPr"))
            {
                // An unknown or missing alignment maps to null.
                var align = Child(pr, "align")?.Attribute("horizontal")?.Value switch
                {
                    "CENTER" => HAlign.Center, "RIGHT" => HAlign.Right, "JUSTIFY" => HAlign.Justify, "DISTRIBUTE" => HAlign.Distribute, "LEFT" => (HAlign?)HAlign.Left, _ => null,
                };
                // Margin children are keyed by their own local names (intent, left, right, prev,
                // next) and read from their value attribute.
                var margin = pr.Descendants().Where(e => e.Parent?.Name.LocalName == "margin").ToDictionary(e => e.Name.LocalName, e => Int(e, "value"));
                // Without a lineSpacing element the spacing stays null. When one is present, an
                // unknown type counts as percent and a missing value as 160.
                var spacing = pr.Descendants().FirstOrDefault(e => e.Name.LocalName == "lineSpacing");
                // Only OUTLINE headings count. The stored level is 0-based, so level="2" gives
                // heading level 3.
                var heading = Child(pr, "heading") is { } h && h.Attribute("type")?.Value == "OUTLINE" ? (Int(h, "level") ?? 0) + 1 : 0;
                _paras[pr.Attribute("id")?.Value ?? ""] = (new HParaFormat(align, margin.GetValueOrDefault("left"), margin.GetValueOrDefault("right"),
                    margin.GetValueOrDefault("intent"), margin.GetValueOrDefault("prev"), margin.GetValueOrDefault("next"),
                    spacing is null ? null : new HLineSpacing(spacing.Attribute("type")?.Value switch
                    {
                        "FIXED" => HLineSpacingKind.Fixed, "AT_LEAST" => HLineSpacingKind.AtLeast, _ => HLineSpacingKind.Percent,
                    }, Int(spacing, "value") ?? 160)), heading);
            }
        }

        public void Blocks(XElement container, List<HBlock> output)
        {
            // Only direct p children are read; a table cell or a note passes its subList here.
            foreach (var p in container.Elements().Where(e => e.Name.LocalName == "p"))
            {
                // pageBreak="1" sets a page break before the paragraph.
                var paragraph = new HParagraph { PageBreakBefore = p.Attribute("pageBreak")?.Value == "1" };
                // An unknown paraPrIDRef leaves the paragraph with its default format and no
                // heading.
                if (_paras.TryGetValue(p.Attribute("paraPrIDRef")?.Value ?? "", out var shape))
                    (paragraph.Format, paragraph.HeadingLevel) = shape;
                // Tables inside runs are gathered and written after the paragraph, because the
                // model keeps tables as blocks.
                var tables = new List<HBlock>();
                foreach (var run in p.Elements().Where(e => e.Name.LocalName == "run"))
                {
                    // Each run's charPr applies to all of its items.
                    var format = _chars.GetValueOrDefault(run.Attribute("charPrIDRef")?.Value ?? "");
                    foreach (var item in run.Elements())
                    {
                        switch (item.Name.LocalName)
                        {
                            case "t":
                                // Text, tab and line-break nodes keep their document order within
                                // the t element; other child elements are ignored.
                                foreach (var node in item.Nodes())
                                {
                                    if (node is XText text) Text(paragraph.Inlines, text.Value, format);
                                    else if (node is XElement control && control.Name.LocalName == "tab") paragraph.Inlines.Add(new HTab(format));
                                    else if (node is XElement control2 && control2.Name.LocalName == "lineBreak") paragraph.Inlines.Add(new HLineBreak(format));
                                }
                                break;
                            case "tbl":
                                tables.Add(Table(item));
                                break;
                            case "equation":
                                // The equation keeps its script text, or an empty string when
                                // there is no script.
                                paragraph.Inlines.Add(new HEquation(Child(item, "script")?.Value ?? "", format));
                                break;
                            // A picture whose binary data cannot be found or is too large is left
                            // out.
                            case "pic" when Picture(item) is { } image:
                                paragraph.Inlines.Add(image);
                                break;
                            case "ctrl":
                                // A ctrl element may carry several notes. Each becomes an inline
                                // note whose body is read from its subList by a recursive Blocks
                                // call.
                                foreach (var note in item.Elements().Where(e => e.Name.LocalName is "footNote" or "endNote"))
                                {
                                    var model = new HNote(note.Name.LocalName == "endNote");
                                    if (Child(note, "subList") is { } list) Blocks(list, model.Blocks);
                                    paragraph.Inlines.Add(model);
                                }
                                break;
                        }
                    }
                }
                // A paragraph that only holds a table stands for the table.
                if (tables.Count == 0 || paragraph.Inlines.Count > 0) output.Add(paragraph);
                output.AddRange(tables);
            }
        }

        /// <summary>
        /// Appends to the previous plain HText when the format is equal, so consecutive runs
        /// sharing a format become one, while a tab or line break between pieces keeps them apart.
        /// </summary>
        private static void Text(List<HInline> output, string text, HCharFormat format)
        {
            if (output.Count > 0 && output[^1] is HText previous && previous.GetType() == typeof(HText) && previous.Format == format)
                output[^1] = previous with { Text = previous.Text + text };
            else output.Add(new HText(text, format));
        }

        private HTable Table(XElement tbl)
        {
            // colCnt sets the column count, or 0 when it is absent.
            var table = new HTable { ColumnCount = Int(tbl, "colCnt") ?? 0 };
            // The width array is clamped to 0 through 16384 entries, so a negative or huge colCnt
            // cannot size it beyond that.
            var widths = new int[Math.Clamp(table.ColumnCount, 0, 16384)];
            foreach (var tr in tbl.Elements().Where(e => e.Name.LocalName == "tr"))
            {
                var row = new HRow();
                foreach (var tc in tr.Elements().Where(e => e.Name.LocalName == "tc"))
                {
                    var span = Child(tc, "cellSpan");
                    var cell = new HCell
                    {
                        Column = Int(Child(tc, "cellAddr"), "colAddr") ?? -1,
                        ColSpan = Int(span, "colSpan") ?? 1,
                        RowSpan = Int(span, "rowSpan") ?? 1,
                        VerticalAlign = Child(tc, "subList")?.Attribute("vertAlign")?.Value switch
                        {
                            "CENTER" => HVerticalAlign.Center, "BOTTOM" => HVerticalAlign.Bottom, _ => HVerticalAlign.Top,
                        },
                    };
                    // A row is a header if any of its cells is marked header="1".
                    row.Header |= tc.Attribute("header")?.Value == "1";
                    // Cell content is read by the same Blocks method, so nested tables and notes
                    // also work inside cells.
                    if (Child(tc, "subList") is { } list) Blocks(list, cell.Blocks);
                    // Column widths come only from cells spanning one column with a valid address;
                    // a later such cell in the same column overwrites the earlier one.
                    if (cell.ColSpan == 1 && cell.Column >= 0 && cell.Column < widths.Length && Int(Child(tc, "cellSz"), "width") is { } width)
                        widths[cell.Column] = width;
                    row.Cells.Add(cell);
                }
                table.Rows.Add(row);
            }
            // Widths are kept only when every column received a positive width; otherwise the
            // table has none.
            if (widths.Length > 0 && widths.All(w => w > 0)) table.ColumnWidths = widths;
            return table;
        }

        private HImage? Picture(XElement pic)
        {
            // The first img descendant names a binary item, which the manifest maps to a zip path.
            var reference = pic.Descendants().FirstOrDefault(e => e.Name.LocalName == "img")?.Attribute("binaryItemIDRef")?.Value;
            if (reference is null || !_items.TryGetValue(reference, out var href) || _zip.GetEntry(href) is not { } entry
                || entry.Length > 64L * 1024 * 1024) return null;
            Directory.CreateDirectory(_mediaFolder);
            // A fresh GUID name with the entry's lower-cased extension keeps pictures from
            // colliding in the media folder.
            var file = Path.Combine(_mediaFolder, "hwpx-" + Guid.NewGuid().ToString("N") + Path.GetExtension(entry.Name).ToLowerInvariant());
            entry.ExtractToFile(file);
            // curSz gives the displayed size; either dimension may be null.
            var size = Child(pic, "curSz");
            return new HImage(file)
            {
                Width = Int(size, "width"), Height = Int(size, "height"),
                Description = Child(pic, "shapeComment")?.Value is { Length: > 0 } comment ? comment : null,
            };
        }
    }
}
