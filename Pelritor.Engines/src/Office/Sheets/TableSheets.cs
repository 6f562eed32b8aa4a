/*
 * Converts a parsed table into worksheet cells. Grid walks the rows and gives each cell an anchor
 * row and column plus clamped spans; LongestLines uses that walk for fallback column widths, and
 * Place uses it to write cells and merges. Place writes each anchor through Shown, which tries
 * Number, then Date, then plain text, and gives every other covered position an empty cell with
 * the same style. SetColumnWidths is separate from Place, and Place returns the first sheet row
 * below what it wrote so tables can be stacked.
 */
using System.Text.RegularExpressions;
using Pelritor.Engines.Hwp.Hwpx;

namespace Pelritor.Engines.Office.Sheets;

// A table becomes a grid of its own: one cell per cell, merges, column widths
// and a highlighted first row. `text` keeps every cell's words flat; the
// rendered view groups the same cells into a table so that round trip holds.
internal static partial class TableSheets
{
    /// <summary>
    /// Ratio that Characters uses to turn points into character widths: the 482-point text width
    /// becomes about 91.81 characters.
    /// </summary>
    private const double PointsPerCharacter = 5.25;
    private const double TextWidthPoints = 482;
    /// <summary>
    /// Caps only the longest-line fallback; explicit and relative widths are limited instead by the
    /// 2 to 100 clamp in Characters.
    /// </summary>
    private const double MaxFittedWidth = 60;

    /// <summary>
    /// Used on all four sides when StyleOf receives null borders, which Place does for every cell
    /// of a drawn table.
    /// </summary>
    private static readonly CellBorder Thin = new("thin", "#000000");

    // Without an explicit width a column is the sheet's default (8.43 chars),
    // so one long line forces every neighbour to that width and re-wraps the
    // page. Widths recorded by the source win; otherwise the widest line of
    // the table decides, because `text` keeps a paragraph's newlines in its
    // own cell and the writer's widest-cell rule reads `Text`, not a sheet.
    public static void SetColumnWidths(Worksheet sheet, HTable table)
    {
        // Stored widths are divided by 100 to get points, so 2100 becomes 21 points, which is 4
        // characters; this branch and the next return early, so only one width source ever
        // applies.
        if (table.ColumnWidths is { } widths)
        {
            for (var column = 0; column < widths.Length; column++)
                sheet.ColumnWidths[column] = Characters(widths[column] / 100.0);
            return;
        }

        // Taken only when every share is positive, so one zero share falls through to the
        // longest-line rule; a share of 0.25 gives 120.5 points, which is 22.95 characters.
        if (table.RelativeWidths is { } relative && relative.All(share => share > 0))
        {
            // No explicit size at all (Table2.hwp, 강의록형, 급여대장 do this).
            // Their share is still their width: ignoring it put every cell at
            // the same 8.43 chars, so a 강의록 page was squeezed into 15mm and
            // wrapped into a word per line.
            for (var column = 0; column < relative.Length; column++)
                sheet.ColumnWidths[column] = Characters(relative[column] * TextWidthPoints);
            return;
        }

        // A 20-column line gives 20 * 1.1 + 1 = 23, a 70-column line is capped at 60, and a
        // 6-column line gives 7.6, which is not written, so that column keeps the default.
        foreach (var (column, width) in LongestLines(table))
        {
            var fitted = Math.Min(MaxFittedWidth, Math.Round(width * 1.1 + 1, 2));
            if (fitted > 8.43)
                sheet.ColumnWidths[column] = fitted;
        }
    }

    /// <summary>
    /// Results stay between 2 and 100 characters, rounded to two decimals.
    /// </summary>
    private static double Characters(double points) =>
        Math.Round(Math.Clamp(points / PointsPerCharacter, 2, 100), 2);

    private static Dictionary<int, int> LongestLines(HTable table)
    {
        var widest = new Dictionary<int, int>();
        // Spanning cells are skipped because their text runs across several columns, so a column
        // that holds only spanning cells gets no entry and keeps the default width.
        foreach (var (cell, _, column, _, _) in Grid(table))
        {
            if (cell.ColSpan > 1)
                continue;
            // Splitting an empty text still yields one empty line, so Max never sees an empty
            // sequence and the cell contributes 0.
            var cell_widest = Text(cell).Split('\n').Max(DisplayWidth);
            widest[column] = Math.Max(widest.GetValueOrDefault(column), cell_widest);
        }
        return widest;
    }

    // Hangul and CJK characters count as two columns (HWP text is mostly
    // Korean); everything else counts as one.
    private static int DisplayWidth(string line)
    {
        // Counts per rune, so a character outside the BMP is measured once rather than per UTF-16
        // unit; "가a" measures 3.
        var width = 0;
        foreach (var rune in line.EnumerateRunes())
            width += rune.Value is (>= 0x1100 and <= 0x115F) or (>= 0x2E80 and <= 0xA4CF)
                or (>= 0xAC00 and <= 0xD7A3) or (>= 0xF900 and <= 0xFAFF) or (>= 0xFE30 and <= 0xFE4F)
                or (>= 0xFF00 and <= 0xFF60) or (>= 0xFFE0 and <= 0xFFE6) or (>= 0x20000 and <= 0x3FFFD) ? 2 : 1;
        return width;
    }

    // `skip` leading rows belong to a header (see Reader.RunOfTables); the
    // positions it reports are what the body's rows need so that adjacent runs
    // tile one table instead of drawing a second one.
    //
    // A cell walked into a neighbour's range is overhang, not a second cell:
    // it moves right to the next free column.
    private static IEnumerable<(HCell Cell, int Row, int Column, int Rows, int Columns)> Grid(
        HTable table, int skip = 0)
    {
        // freeFrom[c] is the first row at which column c is no longer covered by a row span above.
        // If the row-0 cell at column 0 spans 2 rows, freeFrom[0] becomes 2, and the first cell of
        // row 1 slides to column 1.
        var freeFrom = new List<int>();
        // Row spans are clamped to the rows left after skip, so no merge reaches past the last row
        // that Place writes.
        var rowCount = table.Rows.Count - skip;
        var row = 0;
        // Untrusted: a merge spans r * c cells. 16 384 columns is Excel's own
        // limit, and 10 Mi covered cells is far above any real table -- and
        // enough that every allocation stays under .NET's ~2 GiB array cap.
        var covered = 0L;
        foreach (var cells in table.Rows.Skip(skip).Select(tableRow => tableRow.Cells))
        {
            var column = 0;
            foreach (var cell in cells)
            {
                // A cell with a non-negative Column starts its search there, capped at 16384 so
                // the check below throws; otherwise it continues right after the previous cell.
                if (cell.Column >= 0)
                    column = Math.Min(cell.Column, 16384);
                while (column < freeFrom.Count && freeFrom[column] > row)
                    column++;
                if (column >= 16384)
                    throw HwpxWriter.TableTooLarge();
                // RowSpan 5 on the second-last row becomes 2, and a zero or negative span becomes
                // 1.
                var rows = Math.Clamp(cell.RowSpan, 1, Math.Max(1, rowCount - row));
                // Keeps column + columns at or below 16384.
                var columns = Math.Clamp(cell.ColSpan, 1, 16384 - column);
                // Sums the clamped areas over the whole table, so many medium merges can trip the
                // limit together.
                covered += (long)rows * columns;
                if (covered > 10_000_000)
                    throw HwpxWriter.TableTooLarge();
                // Grows the list lazily; columns not yet seen count as free from row 0.
                while (freeFrom.Count < column + columns)
                    freeFrom.Add(0);
                for (var columnIndex = column; columnIndex < column + columns; columnIndex++)
                    freeFrom[columnIndex] = Math.Max(freeFrom[columnIndex], row + rows);
                // Grid is an iterator, so these checks and the TableTooLarge exception happen
                // while the caller's foreach runs.
                yield return (cell, row, column, rows, columns);
                column += columns;
            }
            row++;
        }
    }

    /// <summary>
    /// With drawn set, row heights recorded in hundredths are copied (1250 becomes 12.5) and every
    /// cell gets thin borders. Otherwise heights are left alone, and each cell uses its own
    /// borders, then the table's, then HBorders.Grid.
    /// </summary>
    public static int Place(Worksheet sheet, HTable table, int top, int skip, bool drawn)
    {
        if (drawn)
        {
            var sheetRow = top;
            foreach (var tableRow in table.Rows.Skip(skip))
            {
                if (tableRow.Height is int hunns && hunns > 0)
                    sheet.RowHeights[sheetRow] = Math.Round(hunns / 100.0, 2);
                sheetRow++;
            }
        }

        // Counts rows after skip regardless of spans, which Grid has already clamped to that
        // count; Math.Max keeps bottom at top when skip exceeds the row count.
        var bottom = top + Math.Max(0, table.Rows.Count - skip);
        var defaultBorders = table.Borders ?? HBorders.Grid;
        foreach (var (cell, row, column, rows, columns) in Grid(table, skip))
        {
            // A cell that records its own border (HeaderFooter.hwp's page
            // number is `가운데 / 사각 / 굵은` in every direction) is drawn
            // differently from the table around it; drawing the table style
            // instead is what made that page number lose its frame.
            var style = StyleOf(cell, drawn ? null : cell.Borders ?? defaultBorders);
            var anchor = top + row;
            sheet.Set(anchor, column, Shown(Text(cell), style));
            // Covered positions get empty, non-numeric cells that carry the anchor's style, so the
            // borders reach every edge of the merged block.
            for (var r = anchor; r < anchor + rows; r++)
                for (var c = column; c < column + columns; c++)
                    if (r != anchor || c != column)
                        sheet.Set(r, c, new SheetCell("", style, false));
            // Single cells get no merge entry; merge corners are inclusive, so a 2x3 span at (4,
            // 1) is recorded as (4, 1, 5, 3).
            if (rows > 1 || columns > 1)
                sheet.Merges.Add(new CellRange(anchor, column, anchor + rows - 1, column + columns - 1));
        }
        return bottom;
    }

    /// <summary>
    /// A cell is bold only if it has at least one text run and every run is bold or whitespace; a
    /// cell with no text runs stays plain. Any vertical alignment other than Center or Bottom maps
    /// to Top.
    /// </summary>
    private static CellStyle StyleOf(HCell cell, HBorders? borders) => new()
    {
        Bold = Texts(cell).ToList() is [_, ..] and var cellTexts
               && cellTexts.All(text => text.Format.Bold == true || text.Text.Trim().Length == 0),
        Fill = cell.Fill,
        Wrap = true,
        VerticalAlign = cell.VerticalAlign switch
        {
            HVerticalAlign.Center => CellVerticalAlign.Center,
            HVerticalAlign.Bottom => CellVerticalAlign.Bottom,
            _ => CellVerticalAlign.Top,
        },
        Left = borders is null ? Thin : Side(borders.Value.Left),
        Right = borders is null ? Thin : Side(borders.Value.Right),
        Top = borders is null ? Thin : Side(borders.Value.Top),
        Bottom = borders is null ? Thin : Side(borders.Value.Bottom),
    };

    /// <summary>
    /// Solid and other styles are graded by width: 1 mm or more is thick, from 0.5 mm is medium,
    /// and anything thinner is thin, so 0.7 mm gives medium.
    /// </summary>
    private static CellBorder Side(HBorder border) => border.Style switch
    {
        HBorderStyle.None => CellBorder.None,
        // No spreadsheet border for dashed/dotted/chain; the closest printable
        // approximations, not thickness guesses from `widthMm`.
        HBorderStyle.Double => new CellBorder("double", border.Color),
        HBorderStyle.Dash => new CellBorder("dashed", border.Color),
        HBorderStyle.Dot => new CellBorder("dotted", border.Color),
        HBorderStyle.DashDot => new CellBorder("dashDot", border.Color),
        _ => new CellBorder(border.WidthMm is >= 1 ? "thick" : border.WidthMm is >= 0.5 ? "medium" : "thin", border.Color),
    };

    /// <summary>
    /// Only text runs inside paragraphs count, so a cell holding only a picture or a nested block
    /// has no runs.
    /// </summary>
    private static IEnumerable<HText> Texts(HCell cell) =>
        cell.Blocks.OfType<HParagraph>().SelectMany(p => HDocumentWalker.InlinesOf(p.Inlines)).OfType<HText>();

    /// <summary>
    /// One string per source cell in source order, with no regard for spans or grid position.
    /// </summary>
    public static string[] RowTexts(HRow row) => row.Cells.Select(Text).ToArray();

    // Crop's text of a cell: words and tabs, newlines for hard breaks, and
    // nothing from pictures, form fields or embedded objects (those stay
    // non-text everywhere rather than leaking their data into the sheet).
    public static string Text(HCell cell)
    {
        // Each paragraph becomes one line. Non-paragraph blocks add nothing, and the final Trim
        // drops leading and trailing blank paragraphs and tabs but keeps inner ones.
        var paragraphs = new List<string>();
        foreach (var paragraph in cell.Blocks.OfType<HParagraph>())
        {
            var builder = new System.Text.StringBuilder();
            foreach (var inline in HDocumentWalker.InlinesOf(paragraph.Inlines))
                builder.Append(inline switch
                {
                    HText text => text.Text,
                    HTab => "\t",
                    HLineBreak => "\n",
                    _ => "",
                });
            paragraphs.Add(builder.ToString());
        }
        return string.Join('\n', paragraphs).Trim();
    }

    // One cell = one sheet cell, and it must keep its original text: output last
    // month wrote every column as text, so `"₩1,234,567"` read back as
    // `1234567`. There is no such thing as a typed text column in .xlsx, so a
    // cell that is numeric in form is written numeric.
    //
    // The same goes for a date: `"2026-07-26."` written as text read back as
    // 45863 while the document's own prose still said 2026-07-26 -- one table on
    // a page, one writer, one column. Date.hwp's 발행일 hit this on 2026-05-26:
    // a table is the one place a date lands in a cell instead of a paragraph.
    public static SheetCell Shown(string text, CellStyle style)
    {
        // Number is tried before Date, and both keep the original text next to the typed value.
        if (Number(text) is var (value, format))
            return new SheetCell(text, style, true) { Value = value, NumberFormat = format };
        if (Date(text) is var (serial, dateFormat))
            return new SheetCell(text, style, true) { Value = serial, NumberFormat = dateFormat };
        return new SheetCell(text, style, false);
    }

    // Group marks and any currency sign; the numeric core allows runs of whole
    // digits because HWP keeps a phone number as a single token, and
    // `TrimStart('0')` below rejects those.
    //
    // Three things used to make this a non-number, and `resume.docx`'s table
    // had all three: a `%` (`100%` is exactly 100, not 1), parentheses (where
    // the `(` number style means "negative"), and a currency sign (`£450`).
    // A table is the one place a number lands in a column instead of a
    // sentence, so this is its only chance to be a number at all.
    //
    // The display format is part of the value (`NumberFormat`): writing the
    // number as General would strip the `1,234`, the `₩` and the parentheses
    // that were just detected.
    public static (double Value, string Format)? Number(string text)
    {
        // The input is trimmed here, so surrounding spaces do not prevent a match.
        var match = NumberPattern().Match(text.Trim());
        if (!match.Success)
            return null;
        var whole = match.Groups["whole"].Value;
        var fraction = match.Groups["fraction"].Value;
        var digits = whole.Replace(",", "") + fraction;
        // A leading zero is an identifier (a phone number, for instance).
        if ((whole.Length > 1 && whole[0] == '0') || digits.TrimStart('0').Length > 15)
            return null;
        var negative = match.Groups["minus"].Success || match.Groups["open"].Success;
        // "(5" or "5)" is rejected; only balanced parentheses turn into a negative.
        if (match.Groups["open"].Success != match.Groups["close"].Success)
            return null;
        var value = double.Parse(
            whole.Replace(",", "") + (fraction.Length > 0 ? "." + fraction : ""),
            System.Globalization.CultureInfo.InvariantCulture);
        // "₩1,234,567" gives 1234567 with "₩"#,##0, "(12.50)" gives -12.5 with 0.00;(0.00), and
        // "12.5%" gives 0.125 with 0.0%.
        var format = (whole.Contains(',') ? "#,##0" : "0") + (fraction.Length > 0 ? "." + new string('0', fraction.Length) : "");
        if (match.Groups["percent"].Success)
        {
            // The sheet stores the real value, so the file reads `0.5` -> `50%`.
            value /= 100;
            format += "%";
        }
        if (match.Groups["currency"].Value is { Length: > 0 } sign)
            format = "\"" + sign + "\"" + format;
        if (match.Groups["open"].Success)
            format += ";(" + format + ")";
        return (negative ? -value : value, format);
    }

    // `2026-07-26` is three numbers to a sheet: left-aligned text, a sum of 0,
    // and a chart that cannot place it. `2026년 7월 26일` stays text -- there is
    // no serial to give it, and a guess would read back as the wrong day.
    public static (double Serial, string Format)? Date(string text)
    {
        var match = DatePattern().Match(text.Trim());
        if (!match.Success)
            return null;
        var year = match.Groups["y"].Value;
        var month = match.Groups["m"].Value;
        var day = match.Groups["d"].Value;
        // A month or day out of range, or a nonexistent day in that month, fails the parse and
        // leaves the cell as text.
        if (!DateOnly.TryParseExact(
                $"{year}-{month.PadLeft(2, '0')}-{day.PadLeft(2, '0')}",
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var date))
            return null;
        var separator = match.Groups["sep"].Value;
        // The format keeps the source's separator, digit counts and trailing dot, so a hyphenated
        // date with a two-digit month and a one-digit day gets yyyy-mm-d.
        var format = $"yyyy{separator}{(month.Length == 2 ? "mm" : "m")}{separator}{(day.Length == 2 ? "dd" : "d")}"
            + match.Groups["end"].Value;
        // Days after the epoch constant, the day count that spreadsheet date serials use.
        var serial = date.DayNumber - new DateOnly(1899, 12, 30).DayNumber;
        return (serial, format);
    }

    // `0041`-shaped codes keep their zeros; a writer that strips them corrupts
    // data. 15 significant digits is Excel's own rule for reading a cell back.
    [GeneratedRegex("^(?<minus>-)?(?<open>\\()?(?<currency>[$€£¥₩₹])?(?<whole>\\d{1,3}(?:,\\d{3})+|\\d+)(?:\\.(?<fraction>\\d+))?(?<percent>%)?(?<close>\\))?$")]
    private static partial Regex NumberPattern();

    /// <summary>
    /// Takes a four-digit year and one- or two-digit month and day; the backreference forces both
    /// separators to match, with '. ' allowed, and an optional final dot.
    /// </summary>
    [GeneratedRegex(@"^(?<y>\d{4})(?<sep>-|/|\. ?)(?<m>\d{1,2})\k<sep>(?<d>\d{1,2})(?<end>\.?)$")]
    private static partial Regex DatePattern();
}
