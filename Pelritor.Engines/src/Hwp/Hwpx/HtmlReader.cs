using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>Where an HTML page's pictures come from and go: relative links resolve against
/// <see cref="BaseFolder"/> and must stay inside <see cref="ResourceRoot"/>; embedded (data:) pictures are
/// written to <see cref="MediaFolder"/>.</summary>
internal sealed class HtmlReadOptions
{
    /// <summary>
    /// Relative picture paths are combined with this folder; it also serves as the containment root
    /// when ResourceRoot is null.
    /// </summary>
    public required string BaseFolder { get; init; }
    /// <summary>
    /// Created on demand the first time a data-URI picture is written.
    /// </summary>
    public required string MediaFolder { get; init; }
    /// <summary>
    /// A resolved picture path must lie strictly below this folder; null falls back to BaseFolder.
    /// </summary>
    public string? ResourceRoot { get; init; }
}

/// <summary>Reads HTML (AngleSharp) into the document model: paragraphs, headings, lists, tables, links and pictures.</summary>
internal static partial class HtmlReader
{
    /// <summary>Reads an HTML file; its pictures are looked up beside it.</summary>
    public static HDocument Read(string path, string mediaFolder)
    {
        // The file's own folder is both base and root, so "pics/a.png" or "a.png" resolve, while
        // "../a.png" lands outside the root and is dropped.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // Passing false for epub keeps the page's title element as the document title.
        return ToDocument(Parse(Decode(File.ReadAllBytes(path)),
            new HtmlReadOptions { BaseFolder = folder, MediaFolder = mediaFolder, ResourceRoot = folder }, false));
    }

    /// <summary>The page's text: a byte-order mark or a declared charset decides, UTF-8 otherwise.</summary>
    public static string Decode(byte[] bytes)
    {
        // A UTF-8 mark is three bytes and is skipped rather than decoded, so no U+FEFF reaches the
        // parser.
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        // For two-byte UTF-16 marks, FF FE is little-endian and FE FF big-endian; the mark is
        // dropped before decoding.
        if (bytes is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        // Only the first 2048 bytes are searched for a charset. Reading them as ASCII turns every
        // byte above 0x7F into '?', which cannot form part of a match.
        var head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 2048));
        // The pattern accepts both the meta charset="x" form and the older content="text/html;
        // charset=x" form, and captures just the name.
        if (Charset().Match(head) is { Success: true } declared)
        {
            try
            {
                // Encoding.GetEncoding throws ArgumentException for a name the runtime does not
                // recognise; the catch lets decoding fall through to the default below.
                var encoding = Encoding.GetEncoding(declared.Groups[1].Value);
                // The whole buffer is decoded, including the head that declared the charset.
                return encoding.GetString(bytes);
            }
            catch (ArgumentException) { }
        }
        // Reached when there is no mark and no usable declaration.
        return DocumentReaders.DecodeText(bytes);
    }

    /// <summary>
    /// Case-insensitive. The name is letters, digits, underscore or hyphen after an optional quote,
    /// so charset='Shift_JIS' yields Shift_JIS.
    /// </summary>
    [GeneratedRegex(@"charset\s*=\s*[""']?([A-Za-z0-9_\-]+)", RegexOptions.IgnoreCase)]
    private static partial Regex Charset();

    /// <summary>Parses a page into blocks. <paramref name="epub"/> marks a book's chapter, whose title is no document title.</summary>
    public static HtmlContent Parse(string html, HtmlReadOptions options, bool epub)
    {
        var page = new HtmlParser().ParseDocument(html);
        var reader = new Walk(options);
        var blocks = new List<HBlock>();
        // Walking starts from the default character format. Only the body is read, so head content
        // never becomes blocks.
        if (page.Body is { } body) reader.Blocks(body, blocks, default);
        var title = epub ? "" : page.Title?.Trim() ?? "";
        // lang is preferred over xml:lang; when neither is present the language is an empty
        // string.
        var language = page.DocumentElement.GetAttribute("lang") ?? page.DocumentElement.GetAttribute("xml:lang") ?? "";
        return new HtmlContent(blocks, title, language);
    }

    /// <summary>
    /// Puts all blocks into one section. An empty title becomes null, and a page with no blocks
    /// gets one empty paragraph so the section is never empty.
    /// </summary>
    public static HDocument ToDocument(HtmlContent content)
    {
        var document = new HDocument { Title = content.Title.Length > 0 ? content.Title : null };
        var section = new HSection();
        section.Blocks.AddRange(content.Blocks);
        if (section.Blocks.Count == 0) section.Blocks.Add(new HParagraph());
        document.Sections.Add(section);
        return document;
    }

    /// <summary>
    /// Holds the options and one piece of mutable state, _open, so an instance belongs to one walk;
    /// table cells get their own instance.
    /// </summary>
    private sealed class Walk(HtmlReadOptions options)
    {
        /// <summary>
        /// Elements that end the open paragraph and are read as blocks, compared against
        /// upper-cased tag names.
        /// </summary>
        private static readonly HashSet<string> BlockTags =
            ["P", "DIV", "H1", "H2", "H3", "H4", "H5", "H6", "LI", "BLOCKQUOTE", "PRE", "SECTION", "ARTICLE", "HEADER", "FOOTER",
             "MAIN", "NAV", "ASIDE", "UL", "OL", "DL", "DT", "DD", "TABLE", "FIGURE", "FIGCAPTION", "HR", "ADDRESS", "CENTER", "BODY"];

        /// <summary>
        /// The paragraph currently receiving inline content between block elements. Null means the
        /// next visible inline content starts a new paragraph.
        /// </summary>
        private HParagraph? _open;

        public void Blocks(IElement container, List<HBlock> output, HCharFormat format)
        {
            // Blocks is re-entered recursively for nested containers, so each level starts and
            // ends with no open paragraph and never appends to one that belongs to its caller.
            _open = null;
            foreach (var node in container.ChildNodes)
            {
                if (node is IElement element && BlockTags.Contains(element.TagName.ToUpperInvariant()))
                {
                    // Clearing before and after a block puts text on either side into separate
                    // paragraphs: "a<div>b</div>c" yields three paragraphs.
                    _open = null;
                    Block(element, output, format);
                    _open = null;
                }
                else
                {
                    var inlines = new List<HInline>();
                    // Blocks met inside an inline element are written straight into output through
                    // the spill argument.
                    Inline(node, inlines, format, output);
                    // Whitespace-only text is dropped only while no paragraph is open. Indentation
                    // between blocks therefore makes no empty paragraph, while the space in
                    // "<b>a</b> <i>b</i>" is kept between the two words.
                    if (inlines.Count == 0 || _open is null && inlines.All(i => i is HText { Text: var t } && string.IsNullOrWhiteSpace(t))) continue;
                    // The assignment inside Add both opens the paragraph and appends it to output.
                    if (_open is null) output.Add(_open = new HParagraph());
                    _open.Inlines.AddRange(inlines);
                }
            }
            _open = null;
        }

        private void Block(IElement element, List<HBlock> output, HCharFormat format)
        {
            var tag = element.TagName.ToUpperInvariant();
            switch (tag)
            {
                case "TABLE":
                    output.Add(Table(element, format));
                    return;
                // Horizontal rules produce nothing.
                case "HR":
                    return;
                // Text-like blocks become one paragraph only when no direct child is a block
                // element. "<li><p>x</p></li>" instead goes to the default branch, where its P
                // becomes the paragraph, with no bullet.
                case "P" or "H1" or "H2" or "H3" or "H4" or "H5" or "H6" or "LI" or "DT" or "PRE" or "FIGCAPTION" or "ADDRESS"
                    when !element.Children.Any(c => BlockTags.Contains(c.TagName.ToUpperInvariant())):
                {
                    var paragraph = new HParagraph { Format = new HParaFormat(Align: Align(element)) };
                    if (tag[0] == 'H' && tag.Length == 2) paragraph.HeadingLevel = tag[1] - '0';
                    // Headings are also made bold through their run format, which every inline
                    // below inherits.
                    var run = tag[0] == 'H' && tag.Length == 2 ? format with { Bold = true } : format;
                    // PRE switches to a monospace face and, through keepSpace below, keeps its
                    // whitespace and line breaks.
                    if (tag == "PRE") run = run with { Font = "Courier New" };
                    // Collects blocks found inside this paragraph's inline children, such as a DIV
                    // inside a SPAN; they are written after the paragraph.
                    var nested = new List<HBlock>();
                    foreach (var node in element.ChildNodes) Inline(node, paragraph.Inlines, run, nested, tag == "PRE");
                    // Ordered items are numbered from their position among all of the parent's
                    // element children, counting from 1, so the third LI gets "3. ". The start
                    // attribute is not read.
                    if (tag == "LI" && element.ParentElement?.TagName.ToUpperInvariant() == "OL")
                        paragraph.Inlines.Insert(0, new HText($"{element.ParentElement.Children.Index(element) + 1}. ", run));
                    else if (tag == "LI") paragraph.Inlines.Insert(0, new HText("• ", run));
                    output.Add(paragraph);
                    output.AddRange(nested);
                    return;
                }
                // Containers such as DIV, UL or SECTION, and text blocks that hold block children,
                // are flattened by walking their children at the same output level.
                default:
                    Blocks(element, output, format);
                    return;
            }
        }

        private HTable Table(IElement element, HCharFormat format)
        {
            var table = new HTable();
            // QuerySelectorAll also returns the rows of nested tables; the Closest filter keeps
            // only rows whose nearest table is this one. Rows inside THEAD, TBODY and TFOOT are
            // all taken, in document order.
            var rows = element.QuerySelectorAll("tr").Where(r => r.Closest("table") == element);
            foreach (var tr in rows)
            {
                var row = new HRow();
                // Only direct TD and TH children count, matched on the upper-case tag name.
                foreach (var td in tr.Children.Where(c => c.TagName is "TD" or "TH"))
                {
                    // Missing or non-numeric span attributes count as 1; a value that parses, even
                    // 0, is kept.
                    var cell = new HCell
                    {
                        RowSpan = int.TryParse(td.GetAttribute("rowspan"), out var rs) ? rs : 1,
                        ColSpan = int.TryParse(td.GetAttribute("colspan"), out var cs) ? cs : 1,
                    };
                    // A fresh Walk gives the cell its own open-paragraph state; header cells start
                    // bold.
                    new Walk(options).Blocks(td, cell.Blocks, td.TagName == "TH" ? format with { Bold = true } : format);
                    // An empty cell still gets one paragraph.
                    if (cell.Blocks.Count == 0) cell.Blocks.Add(new HParagraph());
                    row.Cells.Add(cell);
                }
                // && binds before ||. A row is a header when it has cells that are all TH, or when
                // it sits directly in THEAD, so "<tr><th>A</th><td>1</td></tr>" outside THEAD is
                // not one.
                row.Header = row.Cells.Count > 0 && tr.Children.All(c => c.TagName == "TH") || tr.ParentElement?.TagName == "THEAD";
                // Rows without any TD or TH are dropped.
                if (row.Cells.Count > 0) table.Rows.Add(row);
            }
            // The widest row by summed colspan sets the column count, with each span counted as at
            // least 1: cells spanning 2 and 1 give 3. Slots covered by a rowspan from above are
            // not added.
            table.ColumnCount = table.Rows.Count == 0 ? 0 : table.Rows.Max(r => r.Cells.Sum(c => Math.Max(1, c.ColSpan)));
            // The caption's text is flattened into one plain paragraph in the table's format.
            if (element.QuerySelector("caption") is { } caption)
                table.Caption.Add(Paragraph(caption.TextContent.Trim(), format));
            return table;
        }

        /// <summary>
        /// Appends a node's inline content to output, recursing through its children with the
        /// format extended at each element. Block elements found on the way go to spill, and
        /// keepSpace carries PRE's whitespace rule down the subtree.
        /// </summary>
        private void Inline(INode node, List<HInline> output, HCharFormat format, List<HBlock> spill, bool keepSpace = false)
        {
            if (node is IText text)
            {
                // Outside PRE, every whitespace run becomes one space, so "a\n   b" becomes "a b";
                // leading and trailing spaces stay.
                var value = keepSpace ? text.Data : Whitespace().Replace(text.Data, " ");
                if (value.Length == 0) return;
                // Preformatted text is split at each newline into text pieces separated by line
                // breaks, and empty pieces are dropped: "x\ny\n" gives x, break, y, break.
                if (keepSpace && value.Contains('\n'))
                {
                    var lines = value.Split('\n');
                    for (var i = 0; i < lines.Length; i++)
                    {
                        if (i > 0) output.Add(new HLineBreak(format));
                        if (lines[i].Length > 0) output.Add(new HText(lines[i], format));
                    }
                    return;
                }
                // Adjacent text with an equal format is merged into one run. The exact-type check
                // keeps subclasses of HText from being merged into.
                if (output.Count > 0 && output[^1] is HText previous && previous.GetType() == typeof(HText) && previous.Format == format)
                    output[^1] = previous with { Text = previous.Text + value };
                else output.Add(new HText(value, format));
                return;
            }
            // Comments and other non-element nodes are dropped.
            if (node is not IElement element) return;
            var tag = element.TagName.ToUpperInvariant();
            // These subtrees carry no visible body text and are skipped whole.
            if (tag is "SCRIPT" or "STYLE" or "TEMPLATE" or "NOSCRIPT" or "HEAD" or "TITLE") return;
            // A block element nested in inline content leaves the paragraph and is written as a
            // block through spill.
            if (BlockTags.Contains(tag))
            {
                Block(element, spill, format);
                return;
            }
            switch (tag)
            {
                case "BR":
                    output.Add(new HLineBreak(format));
                    return;
                case "IMG":
                    // An image whose source does not resolve is dropped; its alt text becomes the
                    // description.
                    if (Picture(element.GetAttribute("src")) is { } file)
                        output.Add(new HImage(file) { Description = element.GetAttribute("alt") });
                    return;
                // Only an anchor with a non-empty href becomes a link, holding its children as
                // content. Other anchors fall through and their children are read inline.
                case "A" when element.GetAttribute("href") is { Length: > 0 } href:
                    var link = new HLink(href);
                    foreach (var child in element.ChildNodes) Inline(child, link.Content, format, spill, keepSpace);
                    output.Add(link);
                    return;
            }
            var style = element.GetAttribute("style") ?? "";
            // Tag formatting is added on top of the inherited format, so "<b><i>x</i></b>" gives
            // bold italic.
            var inner = tag switch
            {
                "B" or "STRONG" => format with { Bold = true },
                "I" or "EM" or "CITE" or "DFN" => format with { Italic = true },
                "U" or "INS" => format with { Underline = true },
                "S" or "DEL" or "STRIKE" => format with { Strike = true },
                "SUP" => format with { Superscript = true },
                "SUB" => format with { Subscript = true },
                "CODE" or "KBD" or "SAMP" or "TT" => format with { Font = "Courier New" },
                _ => format,
            };
            // The inline style is matched as plain text, with or without one space after the
            // colon.
            if (style.Contains("font-weight:bold", StringComparison.OrdinalIgnoreCase) || style.Contains("font-weight: bold", StringComparison.OrdinalIgnoreCase))
                inner = inner with { Bold = true };
            if (style.Contains("font-style:italic", StringComparison.OrdinalIgnoreCase) || style.Contains("font-style: italic", StringComparison.OrdinalIgnoreCase))
                inner = inner with { Italic = true };
            foreach (var child in element.ChildNodes) Inline(child, output, inner, spill, keepSpace || tag == "PRE");
        }

        /// <summary>The picture's file: a data URI is written out, a relative link is resolved inside the resource root.</summary>
        private string? Picture(string? source)
        {
            // Null, empty or blank sources yield no picture.
            if (string.IsNullOrWhiteSpace(source)) return null;
            if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                var comma = source.IndexOf(',');
                // Only base64 data URIs are accepted: the text before the first comma must end in
                // ";base64".
                if (comma < 0 || !source[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null;
                try
                {
                    var bytes = Convert.FromBase64String(source[(comma + 1)..]);
                    // The media type is the text between "data:" and the first ';', matched
                    // exactly, so "data:image/png;base64,..." gives ".png". Any other type returns
                    // null.
                    var extension = source[5..comma].Split(';')[0] switch
                    {
                        "image/png" => ".png", "image/jpeg" => ".jpg", "image/gif" => ".gif", "image/svg+xml" => ".svg",
                        "image/webp" => ".webp", "image/bmp" => ".bmp", _ => null,
                    };
                    if (extension is null) return null;
                    Directory.CreateDirectory(options.MediaFolder);
                    // A fresh GUID name, "html-" followed by 32 hex digits, keeps repeated or
                    // identical pictures from overwriting each other.
                    var file = Path.Combine(options.MediaFolder, "html-" + Guid.NewGuid().ToString("N") + extension);
                    File.WriteAllBytes(file, bytes);
                    return file;
                }
                catch (FormatException) { return null; }
            }
            if (source.Contains("://", StringComparison.Ordinal)) return null;
            // The query and fragment are cut off and percent-escapes decoded: "img/a%20b.png?v=2"
            // becomes "img/a b.png".
            var relative = Uri.UnescapeDataString(source.Split('#', '?')[0]);
            // GetFullPath resolves ".." segments before the containment check below.
            var full = Path.GetFullPath(Path.Combine(options.BaseFolder, relative));
            var root = Path.GetFullPath(options.ResourceRoot ?? options.BaseFolder);
            // The root is compared with a trailing separator, so a sibling folder such as "root2"
            // does not pass for "root". The comparison is ordinal and case-sensitive.
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return null;
            // A path inside the root that names no existing file yields null.
            return File.Exists(full) ? full : null;
        }

        /// <summary>
        /// Searches the align attribute and the style text together. Center is tested first, then
        /// right, then justify, so style="text-align:right" gives Right and no keyword gives null.
        /// </summary>
        private static HAlign? Align(IElement element)
        {
            var value = (element.GetAttribute("align") ?? "") + (element.GetAttribute("style") ?? "");
            return value.Contains("center", StringComparison.OrdinalIgnoreCase) ? HAlign.Center
                : value.Contains("right", StringComparison.OrdinalIgnoreCase) ? HAlign.Right
                : value.Contains("justify", StringComparison.OrdinalIgnoreCase) ? HAlign.Justify : null;
        }

        /// <summary>
        /// Empty text gives a paragraph with no inlines.
        /// </summary>
        private static HParagraph Paragraph(string text, HCharFormat format)
        {
            var paragraph = new HParagraph();
            if (text.Length > 0) paragraph.Inlines.Add(new HText(text, format));
            return paragraph;
        }
    }

    /// <summary>
    /// Matches any run of whitespace characters, for collapsing in Inline.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
