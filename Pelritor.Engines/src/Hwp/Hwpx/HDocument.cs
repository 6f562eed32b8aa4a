namespace Pelritor.Engines.Hwp.Hwpx;

// The document model every reader fills and every writer walks: sections of blocks (paragraphs and
// tables), paragraphs of inlines (text runs, tabs, breaks, pictures, links, notes, text boxes).
// Lengths are HWP units (1/7200 inch) unless a member says otherwise.

/// <summary>A whole document: its sections in order.</summary>
internal sealed class HDocument
{
    public List<HSection> Sections { get; } = [];

    /// <summary>The document's title, when the source names one.</summary>
    public string? Title { get; set; }
}

/// <summary>A run of pages with one page setup, with its headers and footers.</summary>
internal sealed class HSection
{
    public HPage? Page { get; set; }
    public List<HBlock> Blocks { get; } = [];
    public List<HHeaderFooter> Headers { get; } = [];
    public List<HHeaderFooter> Footers { get; } = [];

    /// <summary>The first page's own header, when it differs from the rest.</summary>
    public List<HBlock>? FirstPageHeader { get; set; }
}

/// <summary>Paper size and margins.</summary>
internal sealed record HPage(int Width, int Height, int Left, int Right, int Top, int Bottom, int Header, int Footer, int Gutter);

/// <summary>A header or footer and the pages it shows on.</summary>
internal sealed class HHeaderFooter
{
    public HPageType PageType { get; init; }
    public List<HBlock> Blocks { get; } = [];
}

/// <summary>A block: a paragraph or a table.</summary>
internal abstract class HBlock;

internal sealed class HParagraph : HBlock
{
    public HParaFormat Format { get; set; }

    /// <summary>The format of the paragraph mark (the size of an empty line).</summary>
    public HCharFormat MarkFormat { get; set; }

    public List<HInline> Inlines { get; } = [];
    public bool PageBreakBefore { get; set; }

    /// <summary>Heading level 1-6, 0 for body text.</summary>
    public int HeadingLevel { get; set; }
}

internal sealed class HTable : HBlock
{
    public int ColumnCount { get; set; }
    /// <summary>Column widths in hundredths of a point (HWP units), when the source fixes them.</summary>
    public int[]? ColumnWidths { get; set; }

    /// <summary>Each column's share of the table width (0-1), when only shares are known.</summary>
    public double[]? RelativeWidths { get; set; }
    public HBorders? Borders { get; set; }
    public HInsets? CellMargin { get; set; }

    /// <summary>Row heights are exact rather than at least.</summary>
    public bool Tight { get; set; }

    public int? Indent { get; set; }
    public List<HRow> Rows { get; } = [];
    public List<HBlock> Caption { get; } = [];
}

internal sealed class HRow
{
    public int? Height { get; set; }

    /// <summary>A header row, repeated on each page.</summary>
    public bool Header { get; set; }

    public List<HCell> Cells { get; } = [];
}

internal sealed class HCell
{
    /// <summary>The grid column the cell starts in, or -1 for "right after the previous cell".</summary>
    public int Column { get; set; } = -1;

    public int RowSpan { get; set; } = 1;
    public int ColSpan { get; set; } = 1;
    public HBorders? Borders { get; set; }
    public string? Fill { get; set; }
    public HVerticalAlign VerticalAlign { get; set; }
    public HInsets? CellMargin { get; set; }
    public List<HBlock> Blocks { get; } = [];
}

/// <summary>Something inside a paragraph.</summary>
internal abstract record HInline;

/// <summary>A run of text in one format.</summary>
internal record HText(string Text, HCharFormat Format) : HInline;

/// <summary>An equation, kept as its HWP equation script.</summary>
internal sealed record HEquation(string Script, HCharFormat Format) : HText(Script, Format);

internal sealed record HTab(HCharFormat Format) : HInline;

internal sealed record HLineBreak(HCharFormat Format) : HInline;

/// <summary>A picture from a file; floated when it has an anchor, inline otherwise.</summary>
internal sealed record HImage(string File) : HInline
{
    public int? Width { get; set; }
    public int? Height { get; set; }
    public HAnchor? Anchor { get; set; }
    public string? Description { get; set; }
}

/// <summary>Where a floating object sits: HWPX's relative-to, alignment and offset for each axis.</summary>
internal sealed record HAnchor(string HorzRelTo, string HorzAlign, int HorzOffset,
    string VertRelTo, string VertAlign, int VertOffset, string TextWrap, bool AllowOverlap);

internal sealed record HLink(string Target) : HInline
{
    public List<HInline> Content { get; init; } = [];
}

/// <summary>A footnote or endnote.</summary>
internal sealed record HNote(bool Endnote) : HInline
{
    public List<HBlock> Blocks { get; init; } = [];
}

internal sealed record HTextBox : HInline
{
    public int? Width { get; set; }
    public int? Height { get; set; }
    public List<HBlock> Blocks { get; init; } = [];
}

/// <summary>Character format; null members inherit. Size is in hundredths of a point.</summary>
internal readonly record struct HCharFormat(
    string? Font = null,
    string? EastAsianFont = null,
    bool? Bold = null,
    bool? Italic = null,
    bool? Underline = null,
    bool? Strike = null,
    int? Size = null,
    string? Color = null,
    string? Highlight = null,
    bool? Superscript = null,
    bool? Subscript = null,
    string? Language = null);

/// <summary>Paragraph format; null members inherit.</summary>
internal readonly record struct HParaFormat(
    HAlign? Align = null,
    int? Left = null,
    int? Right = null,
    int? FirstLine = null,
    int? Before = null,
    int? After = null,
    HLineSpacing? LineSpacing = null,
    bool? KeepWithNext = null,
    bool? KeepLines = null,
    bool? WidowControl = null,
    List<HTabStop>? Tabs = null,
    int? OutlineLevel = null,
    string? Fill = null,
    HBorders? Borders = null,
    string? Style = null);

internal readonly record struct HLineSpacing(HLineSpacingKind Kind, int Value);

/// <summary>A tab stop: position, kind, and leader (HWPX's line type, "NONE" for none).</summary>
internal sealed record HTabStop(int Position, HTabKind Kind, string Leader);

internal readonly record struct HInsets(int Left, int Right, int Top, int Bottom);

/// <summary>One border line; the width is in millimetres, the colour #RRGGBB.</summary>
internal readonly record struct HBorder(HBorderStyle Style, double WidthMm, string? Color)
{
    public static readonly HBorder None = new(HBorderStyle.None, 0, null);
}

internal readonly record struct HBorders(HBorder Left, HBorder Right, HBorder Top, HBorder Bottom)
{
    public static readonly HBorders Empty = new(HBorder.None, HBorder.None, HBorder.None, HBorder.None);

    private static readonly HBorder Thin = new(HBorderStyle.Solid, 0.12, "#000000");

    /// <summary>Thin lines all round: what a table with no borders of its own is drawn with.</summary>
    public static readonly HBorders Grid = new(Thin, Thin, Thin, Thin);
}

/// <summary>Walks a document's content.</summary>
internal static class HDocumentWalker
{
    /// <summary>The leaf inlines of a paragraph in reading order, the content of links included.</summary>
    public static IEnumerable<HInline> InlinesOf(IEnumerable<HInline> inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is HLink link)
            {
                foreach (var inner in InlinesOf(link.Content)) yield return inner;
            }
            else
            {
                yield return inline;
            }
        }
    }

    /// <summary>Every paragraph of the blocks, in tables, captions, notes and text boxes too.</summary>
    public static IEnumerable<HParagraph> Paragraphs(IEnumerable<HBlock> blocks)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case HParagraph paragraph:
                    yield return paragraph;
                    foreach (var inline in paragraph.Inlines)
                    {
                        var inner = inline switch { HNote note => note.Blocks, HTextBox box => box.Blocks, _ => null };
                        if (inner is not null)
                            foreach (var nested in Paragraphs(inner)) yield return nested;
                    }
                    break;
                case HTable table:
                    foreach (var cell in table.Rows.SelectMany(r => r.Cells))
                        foreach (var nested in Paragraphs(cell.Blocks)) yield return nested;
                    foreach (var nested in Paragraphs(table.Caption)) yield return nested;
                    break;
            }
        }
    }
}
