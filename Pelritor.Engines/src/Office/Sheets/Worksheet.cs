namespace Pelritor.Engines.Office.Sheets;

// One sheet of a Workbook: cells by row and column (0-based), merged ranges,
// column widths in characters, row heights in points and the rows frozen at the top.
internal sealed class Worksheet(string name)
{
    public string Name { get; set; } = name;

    /// <summary>Rows in order, each holding its cells by column in order.</summary>
    public SortedDictionary<int, SortedDictionary<int, SheetCell>> Rows { get; } = [];

    public List<CellRange> Merges { get; } = [];

    public Dictionary<int, double> ColumnWidths { get; } = [];

    public Dictionary<int, double> RowHeights { get; } = [];

    public int FrozenRows { get; set; }

    public void Set(int row, int column, SheetCell cell)
    {
        if (!Rows.TryGetValue(row, out var cells))
            Rows[row] = cells = [];
        cells[column] = cell;
    }

    public SheetCell? Get(int row, int column) =>
        Rows.TryGetValue(row, out var cells) && cells.TryGetValue(column, out var cell) ? cell : null;

    /// <summary>How many columns the widest row reaches; 0 for an empty sheet.</summary>
    public int ColumnCount => Rows.Values.Select(cells => cells.Count == 0 ? 0 : cells.Keys.Max() + 1).DefaultIfEmpty(0).Max();
}

// A cell as the source shows it: its text always, and a typed value with its
// display format when the text reads as a number or a date.
internal sealed record SheetCell(string Text, CellStyle? Style, bool IsNumber)
{
    public double? Value { get; init; }

    public string? NumberFormat { get; init; }

    /// <summary>Formula text, kept and never evaluated.</summary>
    public string? Formula { get; init; }
}

internal sealed record CellStyle
{
    public bool Bold { get; init; }

    /// <summary>Background colour, <c>#RRGGBB</c>.</summary>
    public string? Fill { get; init; }

    public bool Wrap { get; init; }

    public CellAlign Align { get; init; }

    public CellVerticalAlign VerticalAlign { get; init; } = CellVerticalAlign.Bottom;

    public CellBorder? Left { get; init; }
    public CellBorder? Right { get; init; }
    public CellBorder? Top { get; init; }
    public CellBorder? Bottom { get; init; }
}

/// <summary>One side of a cell's frame: a SpreadsheetML border style name and a <c>#RRGGBB</c> colour.</summary>
internal sealed record CellBorder(string Style, string? Color)
{
    public static readonly CellBorder None = new("none", null);
}
