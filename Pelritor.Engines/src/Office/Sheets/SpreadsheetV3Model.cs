/*
 * Describes the print shape of spreadsheet sheets: a fixed catalogue of paper sizes matched by
 * numeric code, the page setup read from a source workbook, and per-sheet facts from which a
 * starting range and two warning flags are derived. Paper lookup falls back to the Source entry,
 * so it never returns null.
 */
namespace Pelritor.Engines.Office.Sheets;

public sealed record SpreadsheetPaper(
   string Id,
   string Name,
   int OoxmlCode,
   double WidthMm,
   double HeightMm)
{
   /// <summary>
   /// Сохранить paperSize источника без пересчёта.
   /// </summary>
   public static readonly SpreadsheetPaper Source = new("source", "From workbook", 0, 0, 0);

   public static readonly SpreadsheetPaper A5 = new("a5", "A5", 11, 148, 210);
   public static readonly SpreadsheetPaper A4 = new("a4", "A4", 9, 210, 297);
   public static readonly SpreadsheetPaper A3 = new("a3", "A3", 8, 297, 420);
   public static readonly SpreadsheetPaper Letter = new("letter", "Letter", 1, 215.9, 279.4);
   public static readonly SpreadsheetPaper Legal = new("legal", "Legal", 5, 215.9, 355.6);
   public static readonly SpreadsheetPaper Tabloid = new("tabloid", "Tabloid", 3, 279.4, 431.8);

   public static IReadOnlyList<SpreadsheetPaper> All { get; } = [Source, A5, A4, A3, Letter, Legal, Tabloid];

   /// <summary>
   /// A null or unlisted code matches no entry and returns Source; code 0 also resolves to Source.
   /// </summary>
   public static SpreadsheetPaper FromCode(int? code) =>
      All.FirstOrDefault(p => p.OoxmlCode == code) ?? Source;
}

public sealed record SpreadsheetSourcePageSetup(
   SpreadsheetPaper Paper,
   SpreadsheetPageOrientation Orientation,
   int? ScalePercent,
   int? FitWidth,
   int? FitHeight,
   SpreadsheetPageOrder Order,
   double MarginLeftMm,
   double MarginRightMm,
   double MarginTopMm,
   double MarginBottomMm);

public sealed record SpreadsheetSheetInfo(
   int Index,
   string Name,
   string PartPath,
   bool IsHidden,
   string? UsedRange,
   string? PrintArea,
   string? RepeatRows,
   int UsedRows,
   int UsedColumns,
   int HiddenRows,
   int HiddenColumns,
   SpreadsheetSourcePageSetup PageSetup)
{
   /// <summary>
   /// A defined print area wins over the used range; if both are null the result is null.
   /// </summary>
   public string? InitialRange => PrintArea ?? UsedRange;

   /// <summary>
   /// True only for 1 to 25 percent; a null or 0 scale gives false.
   /// </summary>
   public bool HasSuspiciousScale =>
      PageSetup.ScalePercent is > 0 and <= 25;

   /// <summary>
   /// For example, 61 used columns with no print area is flagged, while any print area suppresses
   /// the flag.
   /// </summary>
   public bool HasWideUnboundedRange =>
      PrintArea is null && UsedColumns > 60;
}
