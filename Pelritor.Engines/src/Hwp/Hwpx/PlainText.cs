using System.Text;

namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>Plain text as a document: one paragraph per line.</summary>
internal static class PlainText
{
    public static HDocument ToDocument(string text)
    {
        var section = new HSection();
        // "\r\n" is replaced before a lone '\r', so "a\r\nb" splits into two lines, not three; a
        // trailing line end yields a final empty paragraph.
        foreach (var line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var paragraph = new HParagraph();
            // An empty line still becomes an empty paragraph, so blank lines survive a round trip.
            if (line.Length > 0) paragraph.Inlines.Add(new HText(line, default));
            section.Blocks.Add(paragraph);
        }
        var document = new HDocument();
        document.Sections.Add(section);
        return document;
    }
}

/// <summary>A document's text: one line per paragraph, table cells apart by tabs, notes and boxes after their paragraph.</summary>
internal static class PlainTextWriter
{
    public static string Write(HDocument document)
    {
        var text = new StringBuilder();
        // The title line and a blank line are written only when the title has visible text and the
        // first block of the document is not a heading paragraph.
        if (!string.IsNullOrWhiteSpace(document.Title)
            && document.Sections.SelectMany(s => s.Blocks).FirstOrDefault() is not HParagraph { HeadingLevel: > 0 })
            text.Append(document.Title).Append("\r\n\r\n");
        foreach (var section in document.Sections) Blocks(section.Blocks, text);
        return text.ToString();
    }

    private static void Blocks(IEnumerable<HBlock> blocks, StringBuilder text)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case HParagraph paragraph:
                    text.Append(Line(paragraph.Inlines)).Append("\r\n");
                    // The paragraph's own line comes first, then the blocks of each note or text
                    // box in inline order, recursively.
                    foreach (var inline in paragraph.Inlines)
                        if (inline is HNote note) Blocks(note.Blocks, text);
                        else if (inline is HTextBox box) Blocks(box.Blocks, text);
                    break;
                case HTable table:
                    foreach (var row in table.Rows)
                        text.Append(string.Join('\t', row.Cells.Select(c =>
                            string.Join(' ', c.Blocks.OfType<HParagraph>().Select(p => Line(p.Inlines)))))).Append("\r\n");
                    Blocks(table.Caption, text);
                    break;
            }
        }
    }

    /// <summary>A paragraph's inlines as one line of text.</summary>
    internal static string Line(IEnumerable<HInline> inlines) =>
        string.Concat(HDocumentWalker.InlinesOf(inlines).Select(inline => inline switch
        {
            HText run => run.Text,
            HTab => "\t",
            HLineBreak => "\r\n",
            _ => "",
        }));
}
