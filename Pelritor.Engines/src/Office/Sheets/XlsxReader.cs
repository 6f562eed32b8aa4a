/*
 * Opens the package, finds the workbook part and its shared-string table, then walks the sheets
 * list in order, following each sheet's relationship id to its part to fill a Worksheet with cells
 * and merged ranges. Shared strings are read once, and cells of type "s" look them up by index. No
 * styles are read, so every cell is given a null style.
 */
using System.Globalization;
using System.Xml.Linq;
using Pelritor.Engines.Office.Ooxml;

namespace Pelritor.Engines.Office.Sheets;

// Reads a SpreadsheetML workbook into the Workbook model: every sheet's cells
// as their text (shared, inline or plain values), numbers typed, formulas kept
// as text, and the merged ranges.
internal static class XlsxReader
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public static Workbook Read(string path)
    {
        using var package = new OpcPackage(path);
        // Falls back to the usual workbook path when the package names no main part.
        var main = package.MainPartPath ?? "xl/workbook.xml";
        var root = package.Part(main)?.Root
            ?? throw new InvalidDataException("The file is not an Excel workbook (no xl/workbook.xml).");
        var shared = package.TargetOfType(main, "/sharedStrings") is { } sharedPath && package.Part(sharedPath)?.Root is { } strings
            ? strings.Elements(S + "si").Select(RichText).ToList()
            : [];

        var workbook = new Workbook();
        foreach (var node in root.Element(S + "sheets")?.Elements(S + "sheet") ?? [])
        {
            // A sheet with no name is numbered by its place, counted before it is added, so the
            // third sheet becomes "Sheet 3".
            var sheet = new Worksheet((string?)node.Attribute("name") ?? $"Sheet {workbook.Sheets.Count + 1}");
            // The sheet is added before its part is looked up, so a sheet whose part is missing
            // still keeps its place, empty.
            workbook.Sheets.Add(sheet);
            if (package.Target(main, (string?)node.Attribute(R + "id")) is not { } target || package.Part(target)?.Root is not { } part)
                continue;
            foreach (var cell in part.Descendants(S + "c"))
            {
                if (!CellRange.TryParseCell((string?)cell.Attribute("r") ?? "", out var row, out var column))
                    continue;
                var value = (string?)cell.Element(S + "v");
                var type = (string?)cell.Attribute("t");
                var formula = (string?)cell.Element(S + "f");
                // An "s" cell whose index is not a valid position in the table, including when
                // there is no table, falls to the last arm and keeps its raw value text.
                var text = type switch
                {
                    "s" when int.TryParse(value, CultureInfo.InvariantCulture, out var index) && index >= 0 && index < shared.Count => shared[index],
                    "inlineStr" => cell.Element(S + "is") is { } inline ? RichText(inline) : "",
                    "b" => value == "1" ? "TRUE" : "FALSE",
                    _ => value ?? "",
                };
                // Only untyped or "n" cells get a number; NumberStyles.Float with the invariant
                // culture reads "1.5E3" as 1500, while a "b" or "str" cell keeps only its text.
                var number = type is null or "n" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed : (double?)null;
                // A cell with a formula is kept even when its text is empty.
                if (text.Length == 0 && formula is null) continue;
                sheet.Set(row, column, new SheetCell(text, null, number is not null) { Value = number, Formula = formula });
            }
            foreach (var merge in part.Descendants(S + "mergeCell"))
                if (CellRange.Parse((string?)merge.Attribute("ref")) is { } range)
                    sheet.Merges.Add(range);
        }
        return workbook;
    }

    // The text of a string item: its runs joined, phonetic hints left out.
    private static string RichText(XElement item) =>
        string.Concat(item.Descendants(S + "t").Where(t => t.Parent?.Name != S + "rPh").Select(t => t.Value));
}
