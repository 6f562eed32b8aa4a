/*
 * Reads the print layout of each worksheet in an Excel workbook. The file is opened twice: once as
 * an OPC package to resolve relationship targets, and once as a plain zip so each worksheet can be
 * streamed. Sheets are walked in workbook order, and each one gets a used range, hidden row and
 * column counts, and page setup. Its print area and print titles come from defined names matched
 * by sheet position, and margins are converted from inches to millimetres. The same range grammar
 * also backs the public range validator.
 */
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Pelritor.Engines.Office.Ooxml;
namespace Pelritor.Engines.Office.Sheets;
public static partial class SpreadsheetPrintInspector
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    public static SpreadsheetWorkbookInfo Read(string path)
    {
        using var package = new OpcPackage(path); using var zip = ZipFile.OpenRead(path);
        // If the package names no main part, the default path is tried; a missing or unparsable
        // root throws instead of returning an empty result.
        string wb = package.MainPartPath ?? "xl/workbook.xml"; XElement? workbook = package.Part(wb)?.Root ?? throw new InvalidDataException("The file is not an Excel workbook (no xl/workbook.xml).");
        var names = workbook.Element(S + "definedNames")?.Elements(S + "definedName").ToList() ?? [];
        // Starting at -1 and incrementing before any skip keeps index equal to the sheet's
        // position among all sheet elements, which is what localSheetId in defined names refers
        // to.
        var sheets = new List<SpreadsheetSheetInfo>(); int index = -1;
        foreach (XElement node in workbook.Element(S + "sheets")?.Elements(S + "sheet") ?? [])
        {
            // A sheet whose relationship or zip entry cannot be resolved is left out but still
            // uses up its index, so later sheets keep their positions.
            index++; string? target = package.Target(wb, (string?)node.Attribute(R + "id")); if (target == null) continue; ZipArchiveEntry? entry = zip.GetEntry(target); if (entry == null) continue;
            WorksheetSummary s = ReadWorksheet(entry); string name = (string?)node.Attribute("name") ?? $"Sheet {index + 1}";
            // Print titles keep only row bands such as 1:2, so column titles are dropped.
            string? area = DefinedRange(names, index, "_xlnm.Print_Area"), titles = DefinedRange(names, index, "_xlnm.Print_Titles", true);
            // Unknown orientation or page order maps to Source. Margins are multiplied by 25.4, so
            // the default 0.7 in becomes 17.78 mm.
            sheets.Add(new(index, name, target, (string?)node.Attribute("state") is "hidden" or "veryHidden", s.Reference, area, titles, s.Rows, s.Columns, s.HiddenRows, s.HiddenColumns,
                new(SpreadsheetPaper.FromCode(s.PaperSize), s.Orientation switch { "portrait" => SpreadsheetPageOrientation.Portrait, "landscape" => SpreadsheetPageOrientation.Landscape, _ => SpreadsheetPageOrientation.Source }, s.Scale, s.FitWidth, s.FitHeight,
                s.PageOrder switch { "downThenOver" => SpreadsheetPageOrder.DownThenOver, "overThenDown" => SpreadsheetPageOrder.OverThenDown, _ => SpreadsheetPageOrder.Source }, s.MarginLeftInches * 25.4, s.MarginRightInches * 25.4, s.MarginTopInches * 25.4, s.MarginBottomInches * 25.4)));
        }
        return new(path, wb, sheets);
    }
    /// <summary>
    /// Every comma-separated area must be a single cell, cell:cell, column:column or row:row after
    /// removing dollar signs. For example, "$A$1:$C$10,5:7" passes, while "A:5" fails because it
    /// mixes kinds.
    /// </summary>
    public static bool IsValidRange(string? range) => !string.IsNullOrWhiteSpace(range) && SplitAreas(range).All(part =>
    {
        string[] items = part.Trim().Replace("$", "", StringComparison.Ordinal).Split(':'); return items.Length is 1 or 2 && (items.All(cell => TryCell(cell, out _, out _))
            || (items.Length == 2 && items.All(TryColumn)) || (items.Length == 2 && items.All(cell => RowPattern().IsMatch(cell) && int.TryParse(cell, NumberStyles.None, CultureInfo.InvariantCulture, out int row) && row is >= 1 and <= 1048576)));
    });
    private static string? DefinedRange(List<XElement> names, int sheetIndex, string kind, bool rowsOnly = false)
    {
        // Only a name scoped to this sheet matches, so workbook-wide names without localSheetId
        // are ignored. When several match, the first one wins.
        string? raw = names.FirstOrDefault(n => (string?)n.Attribute("name") == kind && (string?)n.Attribute("localSheetId") == sheetIndex.ToString(CultureInfo.InvariantCulture))?.Value; if (string.IsNullOrWhiteSpace(raw)) return null;
        // Everything up to the last '!' is cut off, so "'Q1, Data'!$A$1:$D$20" becomes "A1:D20".
        // SplitAreas does not split on the comma inside the quotes.
        IEnumerable<string> parts = SplitAreas(raw).Select(part => part[(part.LastIndexOf('!') + 1)..].Replace("$", "", StringComparison.Ordinal).Trim());
        if (rowsOnly) parts = parts.Where(part => RowRangePattern().IsMatch(part));
        string range = string.Join(',', parts); return range.Length == 0 ? null : range;
    }
    private static WorksheetSummary ReadWorksheet(ZipArchiveEntry entry)
    {
        // MaxValue and -1 mean that no value cell has been seen yet. The margin defaults apply
        // when pageMargins or one of its attributes is missing or unparsable.
        int minR = int.MaxValue, minC = int.MaxValue, maxR = -1, maxC = -1, hiddenRows = 0, hiddenColumns = 0; List<string> merges = [];
        int? paper = null, scale = null, fitW = null, fitH = null; string? orientation = null, pageOrder = null; double left = .7, right = .7, top = .75, bottom = .75;
        using Stream stream = entry.Open(); using XmlReader reader = XmlReader.Create(stream, new() { IgnoreComments = true, IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Prohibit });
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || reader.NamespaceURI != S.NamespaceName) continue;
            switch (reader.LocalName)
            {
                case "row": if (On(reader.GetAttribute("hidden"))) hiddenRows++; break;
                // Bounds are clamped to columns 1 through 16384, and max defaults to min. For
                // example, min=3 and max=5 adds 3 hidden columns.
                case "col": { if (!On(reader.GetAttribute("hidden"))) break; int min = Math.Max(1, Int(reader.GetAttribute("min")) ?? 1), max = Math.Min(16384, Int(reader.GetAttribute("max")) ?? min); hiddenColumns += Math.Max(0, max - min + 1); break; }
                // Only cells with a value, inline string or formula child widen the used range, so
                // styled empty cells do not count.
                case "c": { string? r = reader.GetAttribute("r"); bool hasValue = false; using var cell = reader.ReadSubtree(); while (cell.Read()) if (cell.NodeType == XmlNodeType.Element && cell.NamespaceURI == S.NamespaceName && cell.LocalName is "v" or "is" or "f") { hasValue = true; break; } if (!hasValue || !TryCell(r, out int row, out int column)) break; minR = Math.Min(minR, row); minC = Math.Min(minC, column); maxR = Math.Max(maxR, row); maxC = Math.Max(maxC, column); break; }
                case "mergeCell": { string? str = reader.GetAttribute("ref"); if (str != null) merges.Add(str); break; }
                // If several pageSetup elements appear, the last one read wins.
                case "pageSetup": paper = Int(reader.GetAttribute("paperSize")); scale = Int(reader.GetAttribute("scale")); fitW = Int(reader.GetAttribute("fitToWidth")); fitH = Int(reader.GetAttribute("fitToHeight")); orientation = reader.GetAttribute("orientation"); pageOrder = reader.GetAttribute("pageOrder"); break;
                case "pageMargins": left = Double(reader.GetAttribute("left")) ?? left; right = Double(reader.GetAttribute("right")) ?? right; top = Double(reader.GetAttribute("top")) ?? top; bottom = Double(reader.GetAttribute("bottom")) ?? bottom; break;
            }
        }
        // A merge can only grow the used range, and only when its top-left cell lies inside the
        // current bounds. For example, used A1:C5 with merge B5:E7 grows to A1:E7.
        foreach (string m in merges) { string[] pair = m.Split(':'); if (pair.Length == 2 && TryCell(pair[0], out int startRow, out int startColumn) && TryCell(pair[1], out int endRow, out int endColumn) && maxR >= 0 && startRow >= minR && startColumn >= minC && startRow <= maxR && startColumn <= maxC) { maxR = Math.Max(maxR, endRow); maxC = Math.Max(maxC, endColumn); } }
        // A sheet with no value cells reports A1 with zero rows and columns.
        if (maxR < 0) return new("A1", 0, 0, hiddenRows, hiddenColumns, paper, scale, fitW, fitH, orientation, pageOrder, left, right, top, bottom);
        // For example, minR=1, minC=0, maxR=9 and maxC=2 give "A2:C10" with 9 rows and 3 columns.
        return new(Cell(minC, minR) + ":" + Cell(maxC, maxR), maxR - minR + 1, maxC - minC + 1, hiddenRows, hiddenColumns, paper, scale, fitW, fitH, orientation, pageOrder, left, right, top, bottom);
    }
    private static int? Int(string? value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;
    private static double? Double(string? value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
    /// <summary>
    /// Any other value, including "True", "0" and null, counts as not hidden.
    /// </summary>
    private static bool On(string? value) => value is "1" or "true";
    /// <summary>
    /// Splits on commas outside apostrophe-quoted sheet names. A doubled apostrophe is an escaped
    /// quote and does not toggle quoting. An empty input yields one empty part.
    /// </summary>
    internal static IEnumerable<string> SplitAreas(string value)
    {
        int start = 0; bool quoted = false;
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] == '\'' && i + 1 < value.Length && value[i + 1] == '\'') { i++; continue; }
            if (value[i] == '\'') quoted = !quoted; else if (value[i] == ',' && !quoted) { yield return value[start..i]; start = i + 1; }
        }
        yield return value[start..];
    }
    private static bool TryCell(string? reference, out int row, out int column)
    {
        // Outputs are zero-based, and -1 on failure.
        row = column = -1; if (string.IsNullOrWhiteSpace(reference)) return false;
        Match m = CellPattern().Match(reference.Replace("$", "", StringComparison.Ordinal)); if (!m.Success || !int.TryParse(m.Groups[2].Value, out int r) || r is < 1 or > 1048576) return false;
        // Letters are read as bijective base 26, so "AB" gives 1*26+2=28, which is column 27. The
        // loop stops as soon as the value passes 16384, so a long run of letters cannot overflow.
        int c = 0; foreach (char ch in m.Groups[1].Value) { c = c * 26 + (char.ToUpperInvariant(ch) - 'A' + 1); if (c > 16384) return false; } row = r - 1; column = c - 1; return true;
    }
    private static bool TryColumn(string value)
    {
        // Allows one to three letters, up to XFD (24*676+6*26+4=16384), so "XFE" is rejected.
        if (!ColumnPattern().IsMatch(value)) return false;
        int c = 0; foreach (char ch in value) c = c * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return c <= 16384;
    }
    private static string Cell(int column, int row)
    {
        // Reverses TryCell's column math: column 27 gives n=28, which yields 'B' then 'A', so the
        // result is "AB". Row 0 prints as 1.
        string name = ""; for (int n = column + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name + (row + 1).ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Margins stay in inches as written in the sheet XML; null page-setup fields mean the
    /// attribute was absent or not an integer.
    /// </summary>
    private sealed record WorksheetSummary(string Reference, int Rows, int Columns, int HiddenRows, int HiddenColumns, int? PaperSize, int? Scale, int? FitWidth, int? FitHeight,
        string? Orientation, string? PageOrder, double MarginLeftInches, double MarginRightInches, double MarginTopInches, double MarginBottomInches);
    /// <summary>
    /// The digit run has no length limit; an oversized row number fails int.TryParse instead.
    /// </summary>
    [GeneratedRegex(@"^([A-Za-z]+)(\d+)$", RegexOptions.CultureInvariant)] private static partial Regex CellPattern();
    /// <summary>
    /// Used to keep only row bands in print titles.
    /// </summary>
    [GeneratedRegex(@"^\d+:\d+$", RegexOptions.CultureInvariant)] private static partial Regex RowRangePattern();
    [GeneratedRegex("^[A-Za-z]{1,3}$", RegexOptions.CultureInvariant)] private static partial Regex ColumnPattern();
    /// <summary>
    /// Up to seven digits, which covers the row limit of 1048576; the exact bound is checked after
    /// parsing.
    /// </summary>
    [GeneratedRegex("^\\d{1,7}$", RegexOptions.CultureInvariant)] private static partial Regex RowPattern();
}
