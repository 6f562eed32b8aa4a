/*
 * Holds the shapes that table finding works on: drawn rules and filled rectangles from a page, and
 * the grid built from them. A RuledTable keeps its column and row edges as ascending positions, so
 * its outer bounds are the first and last entries. Table fills it with cells that each cover a
 * rectangular block of grid slots. Each cell gets its text, borders and fill after the grid is
 * fixed.
 */
using Pelritor.Engines.Hwp.Hwpx;

namespace Pelritor.Engines.Ofd;

internal sealed partial class OfdReader
{
    /// <summary>
    /// Position is the cross coordinate: the y of a horizontal rule or the x of a vertical one.
    /// Start and End bound the rule along its own axis.
    /// </summary>
    private sealed record Rule(bool Horizontal, double Position, double Start, double End, double Thickness, string? Color)
    {
        public double Length => End - Start;
    }

    private sealed record Shade(double Left, double Top, double Right, double Bottom, string? Color);

    /// <summary>
    /// Rules whose endpoints meet, as one table.
    /// </summary>
    private sealed class RuledTable
    {
        public RuledTable(double[] columns, double[] rows, List<RuledCell> cells)
        {
            Columns = columns;
            Rows = rows;
            Cells = cells;
        }

        public double[] Columns { get; }

        public double[] Rows { get; }

        public List<RuledCell> Cells { get; }

        public double Left => Columns[0];

        public double Right => Columns[^1];

        public double Top => Rows[0];

        public double Bottom => Rows[^1];
    }

    private sealed class RuledCell
    {
        public RuledCell(int row, int column, int rowSpan, int columnSpan, double left, double top, double right, double bottom)
        {
            Row = row;
            Column = column;
            RowSpan = rowSpan;
            ColumnSpan = columnSpan;
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Row { get; }

        public int Column { get; }

        public int RowSpan { get; }

        public int ColumnSpan { get; }

        public double Left { get; }

        public double Top { get; }

        public double Right { get; }

        public double Bottom { get; }

        public List<Fragment> Fragments { get; } = [];

        public HBorders Borders { get; set; } = HBorders.Empty;

        public string? Fill { get; set; }
    }
}
