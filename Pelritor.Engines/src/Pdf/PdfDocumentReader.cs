using Pelritor.Core.Conversion;
using Pelritor.Engines.Hwp.Hwpx;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Exceptions;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Reads the text of a PDF into the document model with PdfPig: each line of words a paragraph,
/// and runs of lines whose words stand in the same columns a table. Every page after the first
/// starts with a page break.
/// </summary>
internal static class PdfDocumentReader
{
    /// <summary>Two words further apart than this share of the line's height stand in different columns.</summary>
    private const double ColumnGap = 0.9;

    /// <summary>The refusal for a PDF that opens only with a password.</summary>
    public static ConversionRefusedException PasswordProtected() => new("error.pdf_password");

    public static HDocument Read(string path, string mediaFolder)
    {
        using var pdf = OpenPdf(path);
        var document = new HDocument();
        var section = new HSection();
        document.Sections.Add(section);
        foreach (var page in pdf.GetPages())
        {
            var blocks = PageBlocks(page);
            if (page.Number > 1)
            {
                if (blocks.Count == 0 || blocks[0] is not HParagraph)
                    blocks.Insert(0, new HParagraph());
                ((HParagraph)blocks[0]).PageBreakBefore = true;
            }
            section.Blocks.AddRange(blocks);
        }
        if (section.Blocks.Count == 0)
            section.Blocks.Add(new HParagraph());
        return document;
    }

    /// <summary>The text of each of <paramref name="pages"/> (0-based), in content order.</summary>
    public static IReadOnlyList<string> PageTexts(string path, IReadOnlyList<int> pages, CancellationToken cancellationToken)
    {
        using var pdf = OpenPdf(path);
        var texts = new List<string>(pages.Count);
        foreach (var index in pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            texts.Add(index >= 0 && index < pdf.NumberOfPages
                ? ContentOrderTextExtractor.GetText(pdf.GetPage(index + 1), false).Trim() : "");
        }
        return texts;
    }

    private static PdfDocument OpenPdf(string path)
    {
        try
        {
            return PdfDocument.Open(path, new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
        }
        catch (PdfDocumentEncryptedException)
        {
            throw PasswordProtected();
        }
    }

    private sealed record Line(double Top, double Bottom, List<Word> Words)
    {
        /// <summary>The words split where the gap between two is wide enough to part columns.</summary>
        public List<(double Left, double Right, string Text)> Segments { get; } = [];
    }

    private static List<HBlock> PageBlocks(Page page)
    {
        var lines = Lines(page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)));
        var blocks = new List<HBlock>();
        for (var i = 0; i < lines.Count;)
        {
            // The longest run from here whose segments fall into two or more shared columns.
            var end = i;
            List<(double Left, double Right)>? columns = null;
            for (var j = i; j < lines.Count && lines[j].Segments.Count >= 2; j++)
            {
                var candidate = Columns(lines.Skip(i).Take(j - i + 1));
                if (candidate is null) break;
                columns = candidate;
                end = j + 1;
            }
            if (end - i >= 2 && columns is { Count: >= 2 })
            {
                blocks.Add(Table(lines.GetRange(i, end - i), columns));
                i = end;
                continue;
            }
            blocks.Add(Paragraph(string.Join(" ", lines[i].Words.Select(w => w.Text))));
            i++;
        }
        return blocks;
    }

    /// <summary>Words grouped into lines top to bottom, each line's words left to right.</summary>
    private static List<Line> Lines(IEnumerable<Word> words)
    {
        var lines = new List<Line>();
        foreach (var word in words.OrderByDescending(w => w.BoundingBox.Top).ThenBy(w => w.BoundingBox.Left))
        {
            var box = word.BoundingBox;
            var line = lines.LastOrDefault(l => Math.Min(l.Top, box.Top) - Math.Max(l.Bottom, box.Bottom)
                > 0.5 * Math.Min(l.Top - l.Bottom, box.Top - box.Bottom));
            if (line is null)
                lines.Add(line = new Line(box.Top, box.Bottom, []));
            line.Words.Add(word);
        }
        var ordered = lines.Select(l => new Line(l.Top, l.Bottom, [.. l.Words.OrderBy(w => w.BoundingBox.Left)])).ToList();
        foreach (var line in ordered)
        {
            var height = Math.Max(1, line.Words.Max(w => w.BoundingBox.Height));
            foreach (var word in line.Words)
            {
                var box = word.BoundingBox;
                if (line.Segments.Count > 0 && box.Left - line.Segments[^1].Right < ColumnGap * height)
                {
                    var last = line.Segments[^1];
                    line.Segments[^1] = (last.Left, Math.Max(last.Right, box.Right), last.Text + " " + word.Text);
                }
                else
                {
                    line.Segments.Add((box.Left, box.Right, word.Text));
                }
            }
        }
        return ordered;
    }

    /// <summary>
    /// The columns the lines share: the horizontal spans of their segments, overlapping ones
    /// joined. Null when a line would put two segments into one column.
    /// </summary>
    private static List<(double Left, double Right)>? Columns(IEnumerable<Line> lines)
    {
        var spans = lines.SelectMany(l => l.Segments).Select(s => (s.Left, s.Right)).OrderBy(s => s.Left).ToList();
        var columns = new List<(double Left, double Right)>();
        foreach (var span in spans)
        {
            if (columns.Count > 0 && span.Left <= columns[^1].Right)
                columns[^1] = (columns[^1].Left, Math.Max(columns[^1].Right, span.Right));
            else
                columns.Add(span);
        }
        foreach (var line in lines)
            if (line.Segments.Select(s => ColumnOf(columns, s.Left)).Distinct().Count() != line.Segments.Count)
                return null;
        return columns;
    }

    private static int ColumnOf(List<(double Left, double Right)> columns, double left) =>
        columns.FindLastIndex(c => c.Left <= left + 0.01);

    private static HTable Table(List<Line> lines, List<(double Left, double Right)> columns)
    {
        var edges = columns.Select(c => c.Left).Append(columns[^1].Right).ToList();
        var table = new HTable
        {
            ColumnCount = columns.Count,
            ColumnWidths = [.. edges.Zip(edges.Skip(1), (a, b) => (int)Math.Round((b - a) * 100))],
        };
        foreach (var line in lines)
        {
            var row = new HRow();
            foreach (var segment in line.Segments)
            {
                var cell = new HCell { Column = ColumnOf(columns, segment.Left) };
                cell.Blocks.Add(Paragraph(segment.Text));
                row.Cells.Add(cell);
            }
            table.Rows.Add(row);
        }
        return table;
    }

    private static HParagraph Paragraph(string text)
    {
        var paragraph = new HParagraph();
        paragraph.Inlines.Add(new HText(text, new HCharFormat()));
        return paragraph;
    }
}
