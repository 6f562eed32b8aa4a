/*
 * Turns an in-memory Workbook into CSV, XLSX or ODS by building each format's XML directly, with
 * no spreadsheet library. XLSX and ODS are ZIP packages whose XML parts pass through Save. In
 * XLSX, the worksheets are written first so the shared StyleTable has seen every cell's style and
 * number format before styles.xml is produced last. The workbook, relationship and content-type
 * parts use the same numbering (sheetN.xml, rIdN) and must agree. Rows and columns are zero-based
 * in the model and become one-based references in the output.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Office.Sheets;

// Writes a Workbook as the step's target: one XLSX or ODS with a sheet per
// worksheet, or one CSV per worksheet (a CSV holds a single table).
internal static class SpreadsheetConverter
{
    /// <summary>
    /// SpreadsheetML namespace, shared by the worksheet, workbook and style parts and by
    /// StyleTable.
    /// </summary>
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public static IReadOnlyList<string> Write(Workbook workbook, ConversionStep step)
    {
        switch (step.To)
        {
            case "csv":
                var outputs = new List<string>();
                for (var index = 0; index < workbook.Sheets.Count; index++)
                {
                    // A suffix is added only when there are several sheets: three sheets give
                    // "_1", "_2", "_3", while one sheet gets none. A null path skips that sheet
                    // and the loop continues with the rest.
                    var path = step.Output.Allocate("csv", workbook.Sheets.Count > 1 ? $"_{index + 1}" : null);
                    if (path is null) continue;
                    // Written as UTF-8 with a byte order mark.
                    File.WriteAllText(path, Csv(workbook.Sheets[index]), new UTF8Encoding(true));
                    outputs.Add(path);
                }
                return outputs;
            case "xlsx" or "ods":
                var output = step.Output.Allocate(step.To);
                // No allocated path means no file is written and the step returns nothing.
                if (output is null) return [];
                if (step.To == "xlsx") WriteXlsx(workbook, output);
                else WriteOds(workbook, output);
                return [output];
            default:
                // Any other target is refused here, including "csv" spelled in another case.
                throw new NotSupportedException($"Spreadsheets are not written as {step.To}.");
        }
    }

    // ── CSV ─────────────────────────────────────────────────────────────

    internal static string Csv(Worksheet sheet)
    {
        var text = new StringBuilder();
        var columns = sheet.ColumnCount;
        // Every row from 0 up to the highest row key is written, so gaps become lines of commas.
        // Every line has ColumnCount fields. With ColumnCount 3 and row keys {0, 2}, there are
        // three lines and the middle one is ",,". A sheet with no rows gives an empty string.
        var last = sheet.Rows.Count == 0 ? -1 : sheet.Rows.Keys.Max();
        for (var row = 0; row <= last; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                if (column > 0) text.Append(',');
                var value = sheet.Get(row, column)?.Text ?? "";
                // Fields holding a comma, quote, CR or LF are quoted, with inner quotes doubled:
                // a"b,c becomes "a""b,c".
                text.Append(value.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value);
            }
            // Every row ends in CRLF, the last one included.
            text.Append("\r\n");
        }
        return text.ToString();
    }

    // ── XLSX ────────────────────────────────────────────────────────────

    internal static void WriteXlsx(Workbook workbook, string path)
    {
        // One StyleTable serves all sheets; SheetXml fills it, so styles.xml can only be saved
        // after every sheet.
        var styles = new StyleTable();
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        for (var index = 0; index < workbook.Sheets.Count; index++)
        {
            Save(zip, $"xl/worksheets/sheet{index + 1}.xml", SheetXml(workbook.Sheets[index], styles));
        }
        // The content types declare the workbook, styles and one override per worksheet, matching
        // the part names written above.
        Save(zip, "[Content_Types].xml", new XElement(XNamespace.Get("http://schemas.openxmlformats.org/package/2006/content-types") + "Types",
            Default("rels", "application/vnd.openxmlformats-package.relationships+xml"),
            Default("xml", "application/xml"),
            Override("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
            Override("/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"),
            workbook.Sheets.Select((_, i) => Override($"/xl/worksheets/sheet{i + 1}.xml",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))));
        Save(zip, "_rels/.rels", Relationships(("rId1",
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml")));
        // Worksheets take rId1..rIdN, and workbook.xml below refers to them by the same ids;
        // styles take the next id, so with two sheets styles is rId3.
        Save(zip, "xl/_rels/workbook.xml.rels", Relationships([
            .. workbook.Sheets.Select((_, i) => ($"rId{i + 1}",
                "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", $"worksheets/sheet{i + 1}.xml")),
            ($"rId{workbook.Sheets.Count + 1}", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml")]));
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // Shared across all sheets so SheetName can keep names unique, ignoring case.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Save(zip, "xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", r),
            new XElement(S + "sheets", workbook.Sheets.Select((sheet, i) => new XElement(S + "sheet",
                new XAttribute("name", SheetName(sheet.Name, i, names)), new XAttribute("sheetId", i + 1),
                new XAttribute(r + "id", $"rId{i + 1}"))))));
        // Saved last because StyleTable is only complete once every sheet has been written.
        Save(zip, "xl/styles.xml", styles.Xml());
    }

    // Sheet names are at most 31 characters, without []:*?/\ and unique.
    private static string SheetName(string name, int index, HashSet<string> used)
    {
        // Strips the forbidden characters, trims apostrophes at both ends, cuts to 31 characters,
        // and falls back to SheetN when nothing is left.
        var clean = new string([.. name.Where(c => "[]:*?/\\".IndexOf(c) < 0)]).Trim('\'');
        if (clean.Length > 31) clean = clean[..31];
        if (clean.Length == 0) clean = $"Sheet{index + 1}";
        var unique = clean;
        // The first Add also records the name. A repeat gets " (2)", " (3)" and so on, after a
        // base cut to 27 characters. Two sheets named "Data" and "data" become "Data" and "data
        // (2)".
        for (var n = 2; !used.Add(unique); n++)
            unique = clean[..Math.Min(clean.Length, 27)] + $" ({n})";
        return unique;
    }

    private static XElement SheetXml(Worksheet sheet, StyleTable styles)
    {
        var root = new XElement(S + "worksheet");
        // Frozen rows become a frozen bottom-left pane; FrozenRows 2 gives ySplit 2 and
        // topLeftCell A3.
        if (sheet.FrozenRows > 0)
            root.Add(new XElement(S + "sheetViews", new XElement(S + "sheetView", new XAttribute("workbookViewId", 0),
                new XElement(S + "pane", new XAttribute("ySplit", sheet.FrozenRows),
                    new XAttribute("topLeftCell", "A" + (sheet.FrozenRows + 1)), new XAttribute("activePane", "bottomLeft"),
                    new XAttribute("state", "frozen")))));
        // Widths are keyed by zero-based column and written in order as single-column ranges, min
        // and max both key+1.
        if (sheet.ColumnWidths.Count > 0)
            root.Add(new XElement(S + "cols", sheet.ColumnWidths.OrderBy(w => w.Key).Select(w => new XElement(S + "col",
                new XAttribute("min", w.Key + 1), new XAttribute("max", w.Key + 1),
                new XAttribute("width", Number(w.Value)), new XAttribute("customWidth", 1)))));
        var data = new XElement(S + "sheetData");
        // A row element is written for every index that has cells or a custom height, in ascending
        // order. A row with only a height gets an empty row element.
        foreach (var row in sheet.Rows.Keys.Union(sheet.RowHeights.Keys).Order())
        {
            var element = new XElement(S + "row", new XAttribute("r", row + 1));
            if (sheet.RowHeights.TryGetValue(row, out var height))
                element.Add(new XAttribute("ht", Number(height)), new XAttribute("customHeight", 1));
            foreach (var (column, cell) in sheet.Rows.GetValueOrDefault(row) ?? [])
            {
                var c = new XElement(S + "c", new XAttribute("r", Reference(row, column)));
                var style = styles.Index(cell);
                // Style index 0 is the default entry, so the attribute is left out.
                if (style > 0) c.Add(new XAttribute("s", style));
                if (cell.Formula is { } formula) c.Add(new XElement(S + "f", formula));
                // Numbers with a value go in v. Other non-empty text is written inline (no
                // shared-string part), keeping surrounding spaces. A cell with neither is still
                // written, so its style and formula remain.
                if (cell.IsNumber && cell.Value is { } value)
                    c.Add(new XElement(S + "v", Number(value)));
                else if (cell.Text.Length > 0)
                    c.Add(new XAttribute("t", "inlineStr"), new XElement(S + "is", new XElement(S + "t",
                        new XAttribute(XNamespace.Xml + "space", "preserve"), Clean(cell.Text))));
                element.Add(c);
            }
            data.Add(element);
        }
        root.Add(data);
        // Merge ranges are turned into A1-style "top-left:bottom-right" references.
        if (sheet.Merges.Count > 0)
            root.Add(new XElement(S + "mergeCells", new XAttribute("count", sheet.Merges.Count), sheet.Merges.Select(m =>
                new XElement(S + "mergeCell", new XAttribute("ref", Reference(m.Top, m.Left) + ":" + Reference(m.Bottom, m.Right))))));
        return root;
    }

    internal static string Reference(int row, int column)
    {
        var name = "";
        // Column letters count in base 26 with no zero digit. Zero-based column 27 gives n=28:
        // (27)%26=1 is B, then n=1 gives A, so "AB", and row 0 makes "AB1". Column 25 is "Z" and
        // column 26 is "AA".
        for (var n = column + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name + (row + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Round-trip format in the invariant culture, so the decimal separator is always '.' and no
    /// digits are lost.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    // XML 1.0 cannot hold most control characters.
    private static string Clean(string text) =>
        new([.. text.Where(c => c is '\t' or '\n' or '\r' || c >= ' ')]);

    private static XElement Default(string extension, string type) =>
        new(XNamespace.Get("http://schemas.openxmlformats.org/package/2006/content-types") + "Default",
            new XAttribute("Extension", extension), new XAttribute("ContentType", type));

    private static XElement Override(string part, string type) =>
        new(XNamespace.Get("http://schemas.openxmlformats.org/package/2006/content-types") + "Override",
            new XAttribute("PartName", part), new XAttribute("ContentType", type));

    private static XElement Relationships(params (string Id, string Type, string Target)[] items)
    {
        XNamespace ns = "http://schemas.openxmlformats.org/package/2006/relationships";
        return new XElement(ns + "Relationships", items.Select(i => new XElement(ns + "Relationship",
            new XAttribute("Id", i.Id), new XAttribute("Type", i.Type), new XAttribute("Target", i.Target))));
    }

    /// <summary>
    /// Each part gets an XML declaration and no indentation; the entry is closed when the using
    /// ends.
    /// </summary>
    private static void Save(ZipArchive zip, string name, XElement root)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream, SaveOptions.DisableFormatting);
    }

    // The cell formats of a workbook: each distinct style and number format once.
    private sealed class StyleTable
    {
        /// <summary>
        /// Custom number format codes, each stored once; a code's id is 164 plus its position, so
        /// the first is 164 and the second 165.
        /// </summary>
        private readonly List<string> _formats = [];
        /// <summary>
        /// Entry 0 is the default format with no style, so index 0 always means an unstyled cell.
        /// </summary>
        private readonly List<(bool Bold, string? Fill, CellStyle? Style, int Format)> _cells = [(false, null, null, 0)];

        /// <summary>
        /// Returns the cell's position in _cells, adding the combination if it is new; a new number
        /// format code is added to _formats on the way.
        /// </summary>
        public int Index(SheetCell cell)
        {
            var format = 0;
            if (cell.NumberFormat is { } code)
            {
                var at = _formats.IndexOf(code);
                if (at < 0) { _formats.Add(code); at = _formats.Count - 1; }
                format = 164 + at;
            }
            // Cells with neither a style nor a number format share entry 0.
            if (cell.Style is null && format == 0) return 0;
            // Entries are matched with the tuple's equality, so two cells share an entry only when
            // bold, fill, style and format all match.
            var key = (cell.Style?.Bold ?? false, cell.Style?.Fill, cell.Style, format);
            var index = _cells.IndexOf(key);
            if (index < 0) { _cells.Add(key); index = _cells.Count - 1; }
            return index;
        }

        public XElement Xml()
        {
            // Fills 0 and 1 are always none and gray125. A custom fill is used only for a
            // 7-character color such as "#1a2b3c", which is written as rgb "FF1A2B3C". Borders
            // start with an all-empty border at id 0.
            var fills = new List<string?> { null, "gray125" };
            var borders = new List<string> { Borders(null) };
            var xfs = new XElement(S + "cellXfs");
            foreach (var (bold, fill, style, format) in _cells)
            {
                var fillId = 0;
                if (fill is { Length: 7 } color)
                {
                    fillId = fills.IndexOf(color);
                    if (fillId < 0) { fills.Add(color); fillId = fills.Count - 1; }
                }
                var border = Borders(style);
                // Borders are compared as their serialized XML strings, so equal sides share one
                // borderId.
                var borderId = borders.IndexOf(border);
                if (borderId < 0) { borders.Add(border); borderId = borders.Count - 1; }
                // Bold uses font 1, the second of the two fonts written below.
                var xf = new XElement(S + "xf", new XAttribute("numFmtId", format), new XAttribute("fontId", bold ? 1 : 0),
                    new XAttribute("fillId", fillId), new XAttribute("borderId", borderId), new XAttribute("xfId", 0));
                if (format > 0) xf.Add(new XAttribute("applyNumberFormat", 1));
                if (style is not null)
                {
                    // No horizontal attribute is written for General alignment; vertical alignment
                    // falls back to bottom.
                    xf.Add(new XAttribute("applyAlignment", 1), new XElement(S + "alignment",
                        style.Align is CellAlign.General ? null : new XAttribute("horizontal", style.Align.ToString().ToLowerInvariant()),
                        new XAttribute("vertical", style.VerticalAlign switch
                        {
                            CellVerticalAlign.Top => "top",
                            CellVerticalAlign.Center => "center",
                            _ => "bottom",
                        }),
                        style.Wrap ? new XAttribute("wrapText", 1) : null));
                }
                xfs.Add(xf);
            }
            // The count is set after the loop because every entry has been added by then.
            xfs.SetAttributeValue("count", _cells.Count);
            return new XElement(S + "styleSheet",
                _formats.Count == 0 ? null : new XElement(S + "numFmts", new XAttribute("count", _formats.Count),
                    _formats.Select((code, i) => new XElement(S + "numFmt", new XAttribute("numFmtId", 164 + i), new XAttribute("formatCode", code)))),
                new XElement(S + "fonts", new XAttribute("count", 2),
                    new XElement(S + "font", new XElement(S + "sz", new XAttribute("val", 11)), new XElement(S + "name", new XAttribute("val", "Calibri"))),
                    new XElement(S + "font", new XElement(S + "b"), new XElement(S + "sz", new XAttribute("val", 11)), new XElement(S + "name", new XAttribute("val", "Calibri")))),
                new XElement(S + "fills", new XAttribute("count", fills.Count), fills.Select((f, i) => new XElement(S + "fill",
                    new XElement(S + "patternFill", new XAttribute("patternType", i == 0 ? "none" : i == 1 ? "gray125" : "solid"),
                        i < 2 ? null : new XElement(S + "fgColor", new XAttribute("rgb", "FF" + f![1..].ToUpperInvariant())))))),
                new XElement(S + "borders", new XAttribute("count", borders.Count), borders.Select(b => XElement.Parse(b))),
                new XElement(S + "cellStyleXfs", new XAttribute("count", 1), new XElement(S + "xf", new XAttribute("numFmtId", 0),
                    new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
                xfs,
                new XElement(S + "cellStyles", new XAttribute("count", 1), new XElement(S + "cellStyle",
                    new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))));
        }

        private static string Borders(CellStyle? style)
        {
            // A side that is missing or "none" is written as an empty element; a color is added
            // only in the 7-character "#rrggbb" form.
            XElement Side(string name, CellBorder? border) => border is null || border.Style == "none"
                ? new XElement(S + name)
                : new XElement(S + name, new XAttribute("style", border.Style),
                    border.Color is { Length: 7 } color ? new XElement(S + "color", new XAttribute("rgb", "FF" + color[1..].ToUpperInvariant())) : null);
            // Returns a string rather than an element so List.IndexOf can find duplicates; Xml
            // parses it back when writing.
            return new XElement(S + "border", Side("left", style?.Left), Side("right", style?.Right), Side("top", style?.Top),
                Side("bottom", style?.Bottom), new XElement(S + "diagonal")).ToString(SaveOptions.DisableFormatting);
        }
    }

    // ── ODS ─────────────────────────────────────────────────────────────

    internal static void WriteOds(Workbook workbook, string path)
    {
        XNamespace office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        XNamespace table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        XNamespace text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        XNamespace manifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The mimetype entry comes first, stored without compression and without a byte order
        // mark, as ODF packages require.
        using (var mimetype = new StreamWriter(zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open(), new UTF8Encoding(false)))
            mimetype.Write("application/vnd.oasis.opendocument.spreadsheet");

        var spreadsheet = new XElement(office + "spreadsheet");
        foreach (var sheet in workbook.Sheets)
        {
            // The sheet name is used as it stands, without the cleaning applied for XLSX.
            var element = new XElement(table + "table", new XAttribute(table + "name", sheet.Name));
            var columns = sheet.ColumnCount;
            // A single column definition covers every column through its repeat count.
            if (columns > 0)
                element.Add(new XElement(table + "table-column", new XAttribute(table + "number-columns-repeated", columns)));
            var last = sheet.Rows.Count == 0 ? -1 : sheet.Rows.Keys.Max();
            for (var row = 0; row <= last; row++)
            {
                var rowElement = new XElement(table + "table-row");
                // Each row from 0 to the highest key gets at least one cell, even when ColumnCount
                // is 0.
                for (var column = 0; column < Math.Max(1, columns); column++)
                {
                    var cell = sheet.Get(row, column);
                    // The top-left cell of a merge carries the spans, and the other cells inside
                    // it become covered cells. A merge over rows 0–1 and columns 0–2 spans 2 rows
                    // and 3 columns, leaving five covered cells.
                    var merge = sheet.Merges.FirstOrDefault(m => m.Top == row && m.Left == column);
                    var covered = sheet.Merges.Any(m => m.Contains(row, column) && (m.Top != row || m.Left != column));
                    var cellElement = new XElement(table + (covered ? "covered-table-cell" : "table-cell"));
                    if (merge != default && !covered)
                        cellElement.Add(new XAttribute(table + "number-rows-spanned", merge.Bottom - merge.Top + 1),
                            new XAttribute(table + "number-columns-spanned", merge.Right - merge.Left + 1));
                    // Numbers carry a float value. Text-only cells are typed string. Any non-empty
                    // text, on a number too, is added as one paragraph per '\n'-separated line.
                    if (cell is { IsNumber: true, Value: { } value })
                        cellElement.Add(new XAttribute(office + "value-type", "float"), new XAttribute(office + "value", Number(value)));
                    else if (cell is { Text.Length: > 0 })
                        cellElement.Add(new XAttribute(office + "value-type", "string"));
                    if (cell is { Text.Length: > 0 })
                        cellElement.Add(cell.Text.Split('\n').Select(line => new XElement(text + "p", Clean(line))));
                    rowElement.Add(cellElement);
                }
                element.Add(rowElement);
            }
            spreadsheet.Add(element);
        }
        // content.xml declares the office, table and text namespaces and ODF version 1.2.
        Save(zip, "content.xml", new XElement(office + "document-content",
            new XAttribute(XNamespace.Xmlns + "office", office), new XAttribute(XNamespace.Xmlns + "table", table),
            new XAttribute(XNamespace.Xmlns + "text", text), new XAttribute(office + "version", "1.2"),
            new XElement(office + "body", spreadsheet)));
        // The manifest lists the package root with the spreadsheet media type and content.xml.
        Save(zip, "META-INF/manifest.xml", new XElement(manifest + "manifest",
            new XAttribute(XNamespace.Xmlns + "manifest", manifest), new XAttribute(manifest + "version", "1.2"),
            new XElement(manifest + "file-entry", new XAttribute(manifest + "full-path", "/"),
                new XAttribute(manifest + "media-type", "application/vnd.oasis.opendocument.spreadsheet")),
            new XElement(manifest + "file-entry", new XAttribute(manifest + "full-path", "content.xml"),
                new XAttribute(manifest + "media-type", "text/xml"))));
    }
}
