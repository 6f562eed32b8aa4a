/*
 * Reads a PDF into a document model, lays its tables out as worksheets of one workbook and writes
 * that workbook in the requested format. Build works in three passes. It first records each table
 * and each non-blank paragraph with a page number. It then marks which tables open or close their
 * page. Finally it decides, table by table, whether to start a sheet or continue the previous one.
 * The sheet, the row cursor and the header row carry across that last loop, so tables must be
 * visited in document order.
 */
using Pelritor.Core.Conversion;
using Pelritor.Engines.Hwp.Hwpx;
using Pelritor.Engines.Office;
using Pelritor.Engines.Office.Sheets;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Converts the tables inside a PDF into spreadsheet workbooks — one sheet
/// per table — so numbers stay typed instead of becoming text lines.
///
/// <para>
/// The document is read by <see cref="PdfDocumentReader"/>. A table whose
/// last area on one page is followed by an area of the same columns at the
/// top of the next page is written to the same sheet. The continuation's
/// first row is dropped when it repeats the header row.
/// </para>
/// </summary>
public sealed class PdfTablesConverter : IConverter
{
    public string Id => "pdf-tables";
    public string DisplayName => "PDF tables (built-in)";

    public IReadOnlyList<ConversionEdge> Edges { get; } = [
        new("pdf", "xlsx", 10),
        new("pdf", "ods", 10),
        new("pdf", "csv", 10),
    ];

    public int MaxParallelism => 0;

    public EngineStatus GetStatus() =>
        EngineStatus.Available("PDF → XLSX, ODS, CSV", EngineVersions.BuiltIn);

    public Task<IReadOnlyList<string>> ConvertAsync(
        ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // Media go into a folder with a fresh GUID name under the work directory, so each read
            // gets its own folder.
            var converter = PdfDocumentReader.Read(
                step.InputPath, Path.Combine(step.WorkDirectory, $"media-{Guid.NewGuid():N}"));
            cancellationToken.ThrowIfCancellationRequested();
            // Reading counts as 70 per cent of progress; the rest is reported only once the output
            // files exist.
            progress?.Report(0.7);

            var workbook = Build(converter);
            // Tables without rows never reach the workbook, so a PDF holding only such tables is
            // refused as well.
            if (workbook.Sheets.Count == 0)
                throw new ConversionRefusedException("error.pdf_no_tables");

            IReadOnlyList<string> outputs = SpreadsheetConverter.Write(workbook, step);
            progress?.Report(1.0);
            return outputs;
        }, cancellationToken);

    // ── structure: cells → sheets ───────────────────────────────────────

    /// <summary>
    /// A placed table — one per detection — with the page it stands on and
    /// whether it is the first or the last entry of that page.
    /// </summary>
    private sealed record Placed(HTable Table, int Page)
    {
        public bool FirstOnPage { get; set; }

        public bool LastOnPage { get; set; }
    }

    /// <summary>
    /// Lays the document's tables out as worksheets, one per table, joining a
    /// table continued on the next page onto the sheet it started on. Pure.
    /// </summary>
    internal static Workbook Build(HDocument document)
    {
        // Every section, and every page break inside one, starts a new page.
        var placed = new List<(Placed? Table, int Page)>();
        // Starting at -1 makes the first section page 0.
        var group = -1;
        foreach (var section in document.Sections)
        {
            group++;
            foreach (var block in section.Blocks)
            {
                // Non-blank paragraphs are kept as placeholders so that text
                // between two tables on a page separates them.
                if (block is HParagraph paragraph)
                {
                    // The page is bumped even for a blank paragraph, so a blank page-break
                    // paragraph still splits pages although it adds no entry.
                    if (paragraph.PageBreakBefore)
                        group++;
                    if (paragraph.Inlines.OfType<HText>().Any(t => t.Text.Trim().Length > 0))
                        placed.Add((null, group));
                }
                else if (block is HTable { Rows.Count: > 0 } table)
                {
                    // Row-less tables are left out because Build reads Rows[0] of every table it
                    // keeps.
                    placed.Add((new Placed(table, group), group));
                }
            }
        }

        // An area is first (last) on its page when the entry before (after)
        // it stands on another page.
        for (var index = 0; index < placed.Count; index++)
        {
            if (placed[index].Table is not { } area)
                continue;
            // Example: entries table(p0), text(p0), table(p0), table(p1). The first table is not
            // last on its page, because text follows on page 0. The third table is last, and the
            // fourth is first on page 1.
            area.FirstOnPage = index == 0 || placed[index - 1].Page != area.Page;
            area.LastOnPage = index == placed.Count - 1 || placed[index + 1].Page != area.Page;
        }

        var tables = placed.Where(item => item.Table is not null).Select(item => item.Table!).ToList();

        var workbook = new Workbook();
        Worksheet? sheet = null;
        Placed? previous = null;
        string[]? firstRow = null;
        var cursor = 0;
        // Example: a table closing page 2 and a table opening page 3 with matching columns share a
        // sheet. If the second table opens page 4, a new sheet starts.
        foreach (var current in tables)
        {
            // Only the pair meeting at the page break joins, and only when
            // their columns match.
            var joined = previous is { LastOnPage: true } && sheet is not null && current.FirstOnPage && current.Page == previous.Page + 1
                && SameColumns(previous.Table, current.Table);

            // A continuation that repeats the sheet's header row drops it.
            var skip = 0;
            // The comparison is with the first row of the table that opened the sheet, so every
            // fragment of a three-page chain drops a repeated header.
            if (joined && firstRow is not null && TableSheets.RowTexts(current.Table.Rows[0]).SequenceEqual(firstRow))
                skip = 1;

            if (!joined)
            {
                sheet = new Worksheet($"Table {workbook.Sheets.Count + 1}");
                workbook.Sheets.Add(sheet);
                cursor = 0;
                // The header row is captured only when a sheet starts; joined fragments never
                // replace it.
                firstRow = TableSheets.RowTexts(current.Table.Rows[0]);
                TableSheets.SetColumnWidths(sheet, current.Table);
            }
            // Place returns the row after the last one written, and the next fragment continues
            // from there.
            cursor = TableSheets.Place(sheet!, current.Table, cursor, skip, true);

            // Previous moves on after every table, so a chain can run over any number of
            // consecutive pages.
            previous = current;
        }
        return workbook;
    }

    // ── grouping rules ──────────────────────────────────────────────────

    private static bool SameColumns(HTable a, HTable b)
    {
        // Example: widths 2000 and 2150 differ by 150, within 0.05 × 2150 + 100 = 207.5, so they
        // match.
        if (a.ColumnCount != b.ColumnCount)
            return false;

        // Without comparable widths on both sides, the column count decides.
        if (a.ColumnWidths is not { } aw || b.ColumnWidths is not { } bw || aw.Length != bw.Length)
            return true;

        // Widths may differ by 5 per cent plus a fixed allowance.
        return aw.Zip(bw).All(w => Math.Abs(w.First - w.Second) <= 0.05 * Math.Max(w.First, w.Second) + 100.0);
    }

}
