/*
 * Holds the workbook's sheets and the A1-reference arithmetic used for merged ranges.
 * CellRange.Parse strips dollar signs, splits at the colon, parses each corner with TryParseCell,
 * and orders the corners so that Top ≤ Bottom and Left ≤ Right.
 */
namespace Pelritor.Engines.Office.Sheets;

// A reading-oriented model of a SpreadsheetML workbook: sheets, plain values,
// merged ranges and a small per-cell style. Formulas survive as text and are
// never evaluated — a replaced number must not masquerade as a computed one.
//
// Business use is one table per sheet with rows of labels and columns of
// amounts, so that is what gets reconstructed faithfully (text, merges,
// widths, header highlight). Everything else is honest cell text.
internal sealed class Workbook
{
    public List<Worksheet> Sheets { get; } = [];
}

// A-1 reference of the inclusive rectangle `ref` describes (`A1:C3`); a
// single-cell ref reads as 1x1. Rows and columns are 0-based.
internal readonly record struct CellRange(int Top, int Left, int Bottom, int Right)
{
    /// <summary>
    /// Inclusive on all four edges, so a 1x1 range contains only its own cell.
    /// </summary>
    public bool Contains(int row, int column) =>
        row >= Top && row <= Bottom && column >= Left && column <= Right;

    public static CellRange? Parse(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return null;
        // Anything after a second colon is ignored, and reversed corners are normalised, so
        // "B3:A1" becomes rows 0 to 2 and columns 0 to 1.
        var corners = reference.Replace("$", "", StringComparison.Ordinal).Split(':');
        if (!TryParseCell(corners[0], out var firstRow, out var firstColumn))
            return null;
        if (corners.Length == 1)
            return new CellRange(firstRow, firstColumn, firstRow, firstColumn);
        if (!TryParseCell(corners[1], out var lastRow, out var lastColumn))
            return null;
        return new CellRange(
            Math.Min(firstRow, lastRow), Math.Min(firstColumn, lastColumn),
            Math.Max(firstRow, lastRow), Math.Max(firstColumn, lastColumn));
    }

    // Column letters to indexes: `A -> 0`, `Z -> 25`, `AA -> 26`.
    public static bool TryParseCell(string reference, out int row, out int column)
    {
        // Both outputs stay -1 whenever the reference is rejected.
        row = column = -1;
        var index = 0;
        var letters = 0;
        // Letters are bijective base 26 with no zero digit: "AB" is 1 * 26 + 2 = 28, which becomes
        // column 27.
        while (index < reference.Length && char.IsAsciiLetter(reference[index]))
            letters = letters * 26 + (char.ToUpperInvariant(reference[index++]) - 'A' + 1);
        // A reference with no letters, with no digits, with trailing non-digits or with row 0 is
        // rejected; "C10" gives row 9, column 2.
        if (index == 0 || index == reference.Length
            || !int.TryParse(reference.AsSpan(index), out var number) || number < 1)
            return false;
        row = number - 1;
        column = letters - 1;
        return true;
    }
}
