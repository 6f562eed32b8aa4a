/*
 * Renders the document model as XHTML. Write first groups the blocks into chapters, then walks
 * each group through Blocks. Blocks dispatches on block type and uses Inlines for runs and Notes
 * for footnotes and text boxes placed after their paragraph. A heading list and the chapter's file
 * name are passed down the recursion so each heading gets an anchor link into its chapter. Page
 * wraps a chapter body in a full document that declares the epub namespace used by the footnote
 * asides.
 */
using System.Net;
using System.Text;

namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>Writes a document as XHTML chapters (for EPUB and HTML output).</summary>
internal static class XhtmlWriter
{
    /// <summary>
    /// The document's chapters: one, or with <see cref="XhtmlOptions.SplitChapters"/> a new one at each top-level
    /// heading and each page break.
    /// </summary>
    public static IReadOnlyList<XhtmlChapter> Write(HDocument document, XhtmlOptions options)
    {
        // There is always one empty group at the start. A new group opens only when the current
        // one already has blocks, so a document that opens with a heading does not produce an
        // empty first chapter. For example, [H1 A, p, H1 B] gives two chapters.
        var groups = new List<List<HBlock>> { new() };
        foreach (var block in document.Sections.SelectMany(s => s.Blocks))
        {
            // Without SplitChapters every block stays in the first group, so exactly one chapter
            // comes back; HwpxConverter.Write relies on this when it calls Single.
            if (options.SplitChapters && groups[^1].Count > 0
                && block is HParagraph { HeadingLevel: 1 } or HParagraph { PageBreakBefore: true })
                groups.Add([]);
            groups[^1].Add(block);
        }

        var chapters = new List<XhtmlChapter>();
        foreach (var blocks in groups)
        {
            // The chapter's index is the count before it is added: 0, 1, 2 and so on.
            var file = options.ChapterFile(chapters.Count);
            var headings = new List<XhtmlHeading>();
            var body = new StringBuilder();
            Blocks(blocks, body, options, headings, file);
            // The summary joins only top-level paragraph text, leaving tables out, and is cut to
            // its first 200 characters.
            var plain = string.Join(' ', blocks.OfType<HParagraph>().Select(p => PlainTextWriter.Line(p.Inlines))).Trim();
            var title = headings.FirstOrDefault()?.Text ?? document.Title ?? "";
            chapters.Add(new XhtmlChapter(file, title, body.ToString(), plain.Length > 200 ? plain[..200] : plain, headings));
        }
        return chapters;
    }

    /// <summary>A whole XHTML page around a chapter's body.</summary>
    public static string Page(string title, string body, string language) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<!DOCTYPE html>\n" +
        $"<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\" lang=\"{Attribute(language)}\" xml:lang=\"{Attribute(language)}\">\n" +
        $"<head>\n<meta charset=\"utf-8\"/>\n<title>{Text(title)}</title>\n</head>\n<body>\n{body}</body>\n</html>\n";

    private static void Blocks(IEnumerable<HBlock> blocks, StringBuilder html, XhtmlOptions options, List<XhtmlHeading> headings, string file)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case HParagraph paragraph when paragraph.HeadingLevel is > 0 and <= 6:
                {
                    // Ids run h1, h2 and so on within a chapter. Headings inside notes, text boxes
                    // and captions share the same list and counter. Levels above 6 fall through to
                    // the plain paragraph case.
                    var id = "h" + (headings.Count + 1);
                    headings.Add(new XhtmlHeading(paragraph.HeadingLevel, PlainTextWriter.Line(paragraph.Inlines).Trim(), file + "#" + id));
                    html.Append($"<h{paragraph.HeadingLevel} id=\"{id}\"{Align(paragraph)}>");
                    Inlines(paragraph.Inlines, html, options, heading: true);
                    html.Append($"</h{paragraph.HeadingLevel}>\n");
                    Notes(paragraph, html, options, headings, file);
                    break;
                }
                case HParagraph paragraph:
                    html.Append($"<p{Align(paragraph)}>");
                    Inlines(paragraph.Inlines, html, options, heading: false);
                    html.Append("</p>\n");
                    Notes(paragraph, html, options, headings, file);
                    break;
                case HTable table:
                    html.Append("<table>\n");
                    foreach (var row in table.Rows)
                    {
                        html.Append("<tr>");
                        // A header row makes every one of its cells a th.
                        var tag = row.Header ? "th" : "td";
                        foreach (var cell in row.Cells)
                        {
                            html.Append('<').Append(tag);
                            if (cell.RowSpan > 1) html.Append($" rowspan=\"{cell.RowSpan}\"");
                            if (cell.ColSpan > 1) html.Append($" colspan=\"{cell.ColSpan}\"");
                            html.Append('>');
                            // Cell content gets a fresh heading list, so headings inside cells
                            // never enter the chapter's heading list.
                            Blocks(cell.Blocks, html, options, [], file);
                            html.Append("</").Append(tag).Append('>');
                        }
                        html.Append("</tr>\n");
                    }
                    html.Append("</table>\n");
                    Blocks(table.Caption, html, options, headings, file);
                    break;
            }
        }
    }

    /// <summary>Notes and text boxes follow their paragraph as blocks of their own.</summary>
    private static void Notes(HParagraph paragraph, StringBuilder html, XhtmlOptions options, List<XhtmlHeading> headings, string file)
    {
        foreach (var inline in paragraph.Inlines)
        {
            if (inline is HNote note)
            {
                html.Append("<aside epub:type=\"footnote\">\n");
                Blocks(note.Blocks, html, options, headings, file);
                html.Append("</aside>\n");
            }
            else if (inline is HTextBox box)
            {
                html.Append("<div>\n");
                Blocks(box.Blocks, html, options, headings, file);
                html.Append("</div>\n");
            }
        }
    }

    private static void Inlines(IEnumerable<HInline> inlines, StringBuilder html, XhtmlOptions options, bool heading)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case HText run:
                    var value = Text(run.Text);
                    var format = run.Format;
                    // Bold is left off inside headings. Tags wrap outward in the order b, i, u, s,
                    // sup, sub, so a bold italic run "x" becomes <i><b>x</b></i>.
                    if (format.Bold == true && !heading) value = "<b>" + value + "</b>";
                    if (format.Italic == true) value = "<i>" + value + "</i>";
                    if (format.Underline == true) value = "<u>" + value + "</u>";
                    if (format.Strike == true) value = "<s>" + value + "</s>";
                    if (format.Superscript == true) value = "<sup>" + value + "</sup>";
                    if (format.Subscript == true) value = "<sub>" + value + "</sub>";
                    html.Append(value);
                    break;
                case HTab:
                    // A tab becomes four non-breaking spaces.
                    html.Append("&#160;&#160;&#160;&#160;");
                    break;
                case HLineBreak:
                    html.Append("<br/>");
                    break;
                // An image for which ImageSource gives no source matches no case and is dropped.
                case HImage image when options.ImageSource(image.File) is { } source:
                    html.Append($"<img src=\"{Attribute(source)}\" alt=\"{Attribute(image.Description ?? "")}\"/>");
                    break;
                case HLink link:
                    html.Append($"<a href=\"{Attribute(link.Target)}\">");
                    Inlines(link.Content, html, options, heading);
                    html.Append("</a>");
                    break;
            }
        }
    }

    private static string Align(HParagraph paragraph) => paragraph.Format.Align switch
    {
        HAlign.Center => " style=\"text-align:center\"",
        HAlign.Right => " style=\"text-align:right\"",
        HAlign.Justify or HAlign.Distribute => " style=\"text-align:justify\"",
        _ => "",
    };

    /// <summary>
    /// HtmlEncode turns an apostrophe into &amp;#39;. In element text it is turned back to a plain
    /// apostrophe, while Attribute keeps it encoded.
    /// </summary>
    private static string Text(string text) => WebUtility.HtmlEncode(text).Replace("&#39;", "'");

    private static string Attribute(string text) => WebUtility.HtmlEncode(text);
}
