/*
 * Converts Markdown text into the H-document model and back. The reader parses with Markdig's
 * advanced-extension pipeline, walks the block tree recursively into one HSection (headings,
 * paragraphs, code blocks, lists, tables), and walks inlines into text runs whose HCharFormat
 * builds up as emphasis nests. The writer runs over every section's blocks, emitting headings,
 * paragraphs and pipe tables; other block types produce nothing. Pictures become existing local
 * files on read, and links supplied by a callback on write.
 */
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>Reads Markdown (Markdig) into the document model.</summary>
internal static class MarkdownReader
{
    /// <summary>The extensions Pelritor reads Markdown with: tables, strike-through, autolinks, footnotes and the like.</summary>
    public static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    /// <summary>Reads the text; relative picture links resolve against <paramref name="baseFolder"/>. The document's
    /// title is <paramref name="title"/>, or its first top-level heading.</summary>
    public static HDocument Read(string markdown, string? baseFolder, string? title)
    {
        var parsed = Markdown.Parse(markdown, Pipeline);
        var section = new HSection();
        // Blocks are converted before the title is chosen, so the heading lookup sees finished
        // HParagraphs.
        Blocks(parsed, section.Blocks, baseFolder);
        // A non-null title argument wins; otherwise the first level-1 heading's plain text is
        // used, or null if there is none.
        var document = new HDocument
        {
            Title = title ?? (section.Blocks.OfType<HParagraph>().FirstOrDefault(p => p.HeadingLevel == 1) is { } heading
                ? PlainTextWriter.Line(heading.Inlines) : null),
        };
        // This runs after the title lookup and keeps the section non-empty, for example when the
        // input is empty.
        if (section.Blocks.Count == 0) section.Blocks.Add(new HParagraph());
        document.Sections.Add(section);
        return document;
    }

    /// <summary>
    /// The prefix is a list marker such as "2. " or "• ". It is written in front of the first
    /// paragraph of a list item.
    /// </summary>
    private static void Blocks(ContainerBlock container, List<HBlock> output, string? baseFolder, string prefix = "")
    {
        foreach (var block in container)
        {
            switch (block)
            {
                case HeadingBlock heading:
                {
                    var paragraph = new HParagraph { HeadingLevel = heading.Level };
                    Inlines(heading.Inline, paragraph.Inlines, new HCharFormat(Bold: true), baseFolder);
                    output.Add(paragraph);
                    break;
                }
                case ParagraphBlock text:
                {
                    var paragraph = new HParagraph();
                    // Only the first paragraph uses the marker, and clearing it keeps it off later
                    // paragraphs of the same item. Headings and code blocks leave it unused.
                    if (prefix.Length > 0) paragraph.Inlines.Add(new HText(prefix, default));
                    prefix = "";
                    Inlines(text.Inline, paragraph.Inlines, default, baseFolder);
                    output.Add(paragraph);
                    break;
                }
                case CodeBlock code:
                {
                    var paragraph = new HParagraph();
                    // CRLF is normalised before splitting, and the lines are joined by Courier New
                    // line breaks. An empty line adds only its break, so blank lines inside the
                    // code still show.
                    var lines = code.Lines.ToString().Replace("\r\n", "\n").Split('\n');
                    for (var i = 0; i < lines.Length; i++)
                    {
                        if (i > 0) paragraph.Inlines.Add(new HLineBreak(new HCharFormat(Font: "Courier New")));
                        if (lines[i].Length > 0) paragraph.Inlines.Add(new HText(lines[i], new HCharFormat(Font: "Courier New")));
                    }
                    output.Add(paragraph);
                    break;
                }
                case ListBlock list:
                {
                    // For an ordered list, an OrderedStart of "3" numbers the items 3., 4., and so
                    // on. A missing or unparsable start gives 1. Nested lists reach this case
                    // again and get their own markers.
                    var number = int.TryParse(list.OrderedStart, out var start) ? start : 1;
                    foreach (var item in list.OfType<ListItemBlock>())
                        Blocks(item, output, baseFolder, list.IsOrdered ? $"{number++}. " : "• ");
                    break;
                }
                case Table table:
                {
                    var model = new HTable();
                    foreach (var row in table.OfType<TableRow>())
                    {
                        var hrow = new HRow { Header = row.IsHeader };
                        foreach (var cell in row.OfType<TableCell>())
                        {
                            var hcell = new HCell();
                            Blocks(cell, hcell.Blocks, baseFolder);
                            // An empty cell still gets one empty paragraph.
                            if (hcell.Blocks.Count == 0) hcell.Blocks.Add(new HParagraph());
                            hrow.Cells.Add(hcell);
                        }
                        model.Rows.Add(hrow);
                    }
                    // Rows can differ in cell count, so the widest row sets ColumnCount; with no
                    // rows it is 0.
                    model.ColumnCount = model.Rows.Count == 0 ? 0 : model.Rows.Max(r => r.Cells.Count);
                    output.Add(model);
                    break;
                }
                // Other containers, such as block quotes, are flattened into the same output and
                // pass the pending marker on. Leaf blocks not matched above add nothing.
                case ContainerBlock inner:
                    Blocks(inner, output, baseFolder, prefix);
                    break;
            }
        }
    }

    /// <summary>
    /// The format is a record copied with `with` at each level, so nested emphasis accumulates. In
    /// **_a_**, "a" comes out bold and italic.
    /// </summary>
    private static void Inlines(ContainerInline? container, List<HInline> output, HCharFormat format, string? baseFolder)
    {
        if (container is null) return;
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    output.Add(new HText(literal.Content.ToString(), format));
                    break;
                case CodeInline code:
                    output.Add(new HText(code.Content, format with { Font = "Courier New" }));
                    break;
                case LineBreakInline lineBreak:
                    // A soft line break becomes a single space; only hard breaks stay line breaks.
                    output.Add(lineBreak.IsHard ? new HLineBreak(format) : new HText(" ", format));
                    break;
                case EmphasisInline emphasis:
                    // Any '~' delimiter means strike-through; otherwise two or more delimiters
                    // mean bold and one means italic.
                    var inner = emphasis.DelimiterChar is '~' ? format with { Strike = true }
                        : emphasis.DelimiterCount >= 2 ? format with { Bold = true } : format with { Italic = true };
                    Inlines(emphasis, output, inner, baseFolder);
                    break;
                // This case must come before the general LinkInline case, or images would be read
                // as links.
                case LinkInline { IsImage: true } image:
                    // Only a relative URL with a base folder is resolved. Percent escapes are
                    // decoded, so "a%20b.png" becomes "a b.png" under baseFolder. If the file is
                    // missing the image is dropped, and its alt text is never read.
                    var file = image.Url is { Length: > 0 } url && baseFolder is not null && !url.Contains("://")
                        ? Path.GetFullPath(Path.Combine(baseFolder, Uri.UnescapeDataString(url))) : null;
                    if (file is not null && File.Exists(file)) output.Add(new HImage(file) { Description = image.Title });
                    break;
                case LinkInline link:
                    // A null URL gives an empty target. The link text keeps the surrounding
                    // format.
                    var hlink = new HLink(link.Url ?? "");
                    Inlines(link, hlink.Content, format, baseFolder);
                    output.Add(hlink);
                    break;
                case AutolinkInline auto:
                    output.Add(new HLink(auto.Url) { Content = { new HText(auto.Url, format) } });
                    break;
                case HtmlEntityInline entity:
                    output.Add(new HText(entity.Transcoded.ToString(), format));
                    break;
                // Any other inline container is flattened with an unchanged format.
                case ContainerInline nested:
                    Inlines(nested, output, format, baseFolder);
                    break;
            }
        }
    }
}

/// <summary>Writes a document as Markdown.</summary>
internal static class MarkdownWriter
{
    /// <summary>The Markdown text; <paramref name="imageLink"/> gives each picture's link (null leaves it out).</summary>
    public static string Write(HDocument document, Func<string, string?> imageLink)
    {
        var text = new System.Text.StringBuilder();
        foreach (var block in document.Sections.SelectMany(s => s.Blocks))
        {
            switch (block)
            {
                case HParagraph paragraph:
                    // The heading level becomes that many '#' marks; level 2 gives "## ".
                    if (paragraph.HeadingLevel > 0) text.Append('#', paragraph.HeadingLevel).Append(' ');
                    // In headings the bold markers are left out, since the reader makes heading
                    // text bold.
                    text.Append(Inlines(paragraph.Inlines, imageLink, paragraph.HeadingLevel > 0)).Append("\n\n");
                    break;
                case HTable table when table.Rows.Count > 0:
                    // The column count is never below 1, so a table whose rows are all empty still
                    // gets a separator.
                    var columns = Math.Max(1, table.Rows.Max(r => r.Cells.Count));
                    for (var i = 0; i < table.Rows.Count; i++)
                    {
                        // A cell's paragraphs are joined with <br>, and pipes are escaped so they
                        // don't split the cell. Non-paragraph blocks in a cell are dropped.
                        var cells = table.Rows[i].Cells.Select(c => string.Join("<br>", c.Blocks.OfType<HParagraph>()
                            .Select(p => Inlines(p.Inlines, imageLink, false).Replace("|", "\\|")))).ToList();
                        while (cells.Count < columns) cells.Add("");
                        // Short rows are padded with empty cells so every row has the full column
                        // count.
                        text.Append("| ").Append(string.Join(" | ", cells)).Append(" |\n");
                        // The separator always follows the first row, so that row becomes the
                        // header whatever its Header flag.
                        if (i == 0) text.Append('|').Append(string.Concat(Enumerable.Repeat(" --- |", columns))).Append('\n');
                    }
                    text.Append('\n');
                    break;
            }
        }
        return text.ToString();
    }

    private static string Inlines(IEnumerable<HInline> inlines, Func<string, string?> imageLink, bool heading)
    {
        var text = new System.Text.StringBuilder();
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                // Whitespace-only runs are written plain, so spacing never ends up wrapped in
                // markers such as "** **".
                case HText run when run.Text.Trim().Length == 0:
                    text.Append(run.Text);
                    break;
                case HText run:
                    var value = Escape(run.Text);
                    // Markers wrap from the inside out: bold, then italic, then strike. Bold and
                    // italic "x" becomes "***x***".
                    if (run.Format.Bold == true && !heading) value = "**" + value + "**";
                    if (run.Format.Italic == true) value = "*" + value + "*";
                    if (run.Format.Strike == true) value = "~~" + value + "~~";
                    text.Append(value);
                    break;
                case HTab:
                    text.Append('\t');
                    break;
                case HLineBreak:
                    text.Append("  \n");
                    break;
                // A null link from the callback skips this case, so the picture is left out.
                case HImage image when imageLink(image.File) is { } link:
                    text.Append("![").Append(Escape(image.Description ?? "")).Append("](").Append(link).Append(')');
                    break;
                case HLink link:
                    // The link text is rendered recursively with the same heading flag.
                    text.Append('[').Append(Inlines(link.Content, imageLink, heading)).Append("](").Append(link.Target).Append(')');
                    break;
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Backslash, backtick, asterisk, underscore and square brackets each get a backslash; "a_b"
    /// becomes "a\_b".
    /// </summary>
    private static string Escape(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"([\\`*_\[\]])", @"\$1");
}
