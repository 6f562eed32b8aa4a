/*
 * Immutable records describe a workbook with its sheets and one sheet's print layout; FromSource
 * builds a print region from a sheet's current page setup without writing anything.
 */
using System;
using System.Collections.Generic;

namespace Pelritor.Engines.Office.Sheets;

public sealed record SpreadsheetWorkbookInfo(string Path, string WorkbookPartPath, IReadOnlyList<SpreadsheetSheetInfo> Sheets);

/// <summary>
/// FromSource fills gaps in the page setup with defaults: a missing scale becomes 100, and fit
/// width is at least 1 (null or 0 gives 1). Fit height is at least 0 (null gives 0, and -2 gives
/// 0). Hidden cells are left out, manual breaks are kept, and a print area is written only if the
/// sheet already has one.
/// </summary>
public sealed record SpreadsheetPrintRegion(
    SpreadsheetSheetInfo Sheet,
    string Range,
    SpreadsheetPaper Paper,
    SpreadsheetPageOrientation Orientation,
    SpreadsheetScaleMode ScaleMode,
    int ScalePercent,
    int FitWidth,
    int FitHeight,
    SpreadsheetPageOrder Order,
    double MarginLeftMm,
    double MarginRightMm,
    double MarginTopMm,
    double MarginBottomMm,
    bool IncludeHidden,
    bool KeepManualBreaks,
    bool WritePrintArea
)
{
    /// <summary>
    /// Materializes the current source geometry as an editable region without
    /// writing.
    /// </summary>
    public static SpreadsheetPrintRegion FromSource(SpreadsheetSheetInfo sheet) => new(
        sheet, sheet.InitialRange, sheet.PageSetup.Paper, sheet.PageSetup.Orientation,
        SpreadsheetScaleMode.Source,
        sheet.PageSetup.ScalePercent ?? 100,
        Math.Max(1, sheet.PageSetup.FitWidth ?? 1),
        Math.Max(0, sheet.PageSetup.FitHeight ?? 0),
        sheet.PageSetup.Order,
        sheet.PageSetup.MarginLeftMm,
        sheet.PageSetup.MarginRightMm,
        sheet.PageSetup.MarginTopMm,
        sheet.PageSetup.MarginBottomMm,
        IncludeHidden: false,
        KeepManualBreaks: true,
        WritePrintArea: sheet.PrintArea is not null);
}
