/*
 * Copies a spreadsheet zip package entry by entry into a new file and rewrites only the XML parts
 * needed to print one region of one worksheet. Create drives the loop: the workbook part gets
 * sheet visibility, the active tab and the print-area defined name; the chosen sheet part gets tab
 * selection, unhidden rows and columns, margins, page setup and scaling; other worksheet parts
 * lose their tab selection; every other entry goes through the UnpackLimit copy. Rewritten parts
 * are loaded through BoundedXml with whitespace preserved and saved without reformatting. Ensure
 * adds missing worksheet elements at a schema-ordered position, using AfterPageSetup as a fallback
 * anchor.
 */
using System.IO.Compression;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Office.Sheets;

public static partial class SpreadsheetPrintPackage
{
    /// <summary>
    /// Margins arrive in millimetres but pageMargins stores inches, so 20 mm becomes 20 / 25.4 =
    /// 0.7874.
    /// </summary>
    private const double MillimetresPerInch = 25.4;
    private static readonly XNamespace S = XNamespace.Get("http://schemas.openxmlformats.org/spreadsheetml/2006/main");
    /// <summary>
    /// Worksheet child names that may follow pageSetup. Ensure puts a new element before the first
    /// of these when no closer neighbour exists.
    /// </summary>
    private static readonly string[] AfterPageSetup = ["headerFooter", "rowBreaks", "colBreaks", "customProperties", "cellWatches", "ignoredErrors", "smartTags", "drawing", "legacyDrawing", "legacyDrawingHF", "drawingHF", "picture", "oleObjects", "controls", "webPublishItems", "tableParts", "extLst"];

    public static void Create(string source, string destination, SpreadsheetWorkbookInfo workbook, SpreadsheetPrintRegion region,
        CompressionLevel compressionLevel = CompressionLevel.Fastest)
    {
        // The range is checked before any directory or file is created.
        if (!SpreadsheetPrintInspector.IsValidRange(region.Range)) throw new ArgumentException("The print area is not a valid A1 cell range.", nameof(region));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var unpack = UnpackLimit.For(source);
        using var input = ZipFile.OpenRead(source);
        using var output = ZipFile.Open(destination, ZipArchiveMode.Create);
        foreach (var entry in input.Entries)
        {
            var target = output.CreateEntry(entry.FullName, compressionLevel);
            // Keeps each entry's original timestamp in the copy.
            target.LastWriteTime = entry.LastWriteTime;
            using var stream = target.Open();
            // The chosen sheet's part is also listed in workbook.Sheets, so it must be matched
            // before the general sheet test, or it would only be deselected instead of rewritten.
            if (entry.FullName.Equals(workbook.WorkbookPartPath, StringComparison.OrdinalIgnoreCase)) RewriteWorkbook(entry, stream, region);
            else if (entry.FullName.Equals(region.Sheet.PartPath, StringComparison.OrdinalIgnoreCase)) RewriteSheet(entry, stream, region);
            else if (workbook.Sheets.Any(sheet => entry.FullName.Equals(sheet.PartPath, StringComparison.OrdinalIgnoreCase))) RewriteSheetSelection(entry, stream, false);
            else unpack.Copy(entry, stream);
        }
    }

    private static void RewriteWorkbook(ZipArchiveEntry entry, Stream output, SpreadsheetPrintRegion region)
    {
        var document = Load(entry);
        var root = document.Root!;
        var sheets = root.Element(S + "sheets")?.Elements(S + "sheet").ToList() ?? [];
        // The index is a position within the sheets element, so a workbook changed since
        // inspection can leave it out of range.
        if (region.Sheet.Index < 0 || region.Sheet.Index >= sheets.Count) throw new InvalidDataException("The selected worksheet is no longer in the workbook.");
        var selected = sheets[region.Sheet.Index];
        // Removing state makes the chosen sheet visible even if it was hidden. Every other sheet
        // is then set to hidden, which also replaces any other state value.
        selected.Attribute("state")?.Remove();
        foreach (var sheet in sheets.Where(sheet => sheet != selected)) sheet.SetAttributeValue("state", "hidden");
        var views = root.Element(S + "bookViews");
        // The new bookViews goes before sheets, matching the workbook schema order.
        if (views == null) { views = new XElement(S + "bookViews"); root.Element(S + "sheets")?.AddBeforeSelf(views); }
        var view = views.Elements(S + "workbookView").FirstOrDefault();
        if (view == null) { view = new XElement(S + "workbookView"); views.Add(view); }
        // Setting activeTab and firstSheet to the same index opens the file on the chosen sheet.
        view.SetAttributeValue("activeTab", region.Sheet.Index);
        view.SetAttributeValue("firstSheet", region.Sheet.Index);
        var names = root.Element(S + "definedNames");
        // Only the print area local to this sheet is removed. The index is compared as invariant
        // text, so index 2 matches localSheetId="2", and other sheets' print areas stay.
        names?.Elements(S + "definedName").Where(name => (string?)name.Attribute("name") == "_xlnm.Print_Area" && (string?)name.Attribute("localSheetId") == region.Sheet.Index.ToString(CultureInfo.InvariantCulture)).Remove();
        if (region.WritePrintArea)
        {
            if (names == null) { names = new XElement(S + "definedNames"); root.Element(S + "sheets")?.AddAfterSelf(names); }
            // A quote inside a sheet name is doubled for the quoted reference, so O'Brien becomes
            // 'O''Brien'.
            var escaped = region.Sheet.Name.Replace("'", "''", StringComparison.Ordinal);
            // For sheet Data, the range "a1:c5,E2" becomes 'Data'!$A$1:$C$5,'Data'!$E$2.
            var address = string.Join(',', SpreadsheetPrintInspector.SplitAreas(region.Range).Select(part => "'" + escaped + "'!" + AbsoluteRange(part)));
            names.Add(new XElement(S + "definedName", new XAttribute("name", "_xlnm.Print_Area"), new XAttribute("localSheetId", region.Sheet.Index), address));
        }
        document.Save(output, SaveOptions.DisableFormatting);
    }

    private static void RewriteSheetSelection(ZipArchiveEntry entry, Stream output, bool selected)
    {
        var document = Load(entry);
        SetSheetSelected(document.Root!, selected);
        document.Save(output, SaveOptions.DisableFormatting);
    }

    private static void RewriteSheet(ZipArchiveEntry entry, Stream output, SpreadsheetPrintRegion region)
    {
        var document = Load(entry);
        var sheet = document.Root!;
        SetSheetSelected(sheet, true);
        // Dropping the hidden flags lets hidden rows and columns print with the rest.
        if (region.IncludeHidden)
        {
            foreach (var row in sheet.Element(S + "sheetData")?.Elements(S + "row") ?? [])
                row.Attribute("hidden")?.Remove();
            foreach (var column in sheet.Element(S + "cols")?.Elements(S + "col") ?? [])
                column.Attribute("hidden")?.Remove();
        }
        if (!region.KeepManualBreaks)
        {
            sheet.Element(S + "rowBreaks")?.Remove();
            sheet.Element(S + "colBreaks")?.Remove();
        }
        var margins = Ensure(sheet, "pageMargins");
        SetNumber(margins, "left", region.MarginLeftMm / MillimetresPerInch);
        SetNumber(margins, "right", region.MarginRightMm / MillimetresPerInch);
        SetNumber(margins, "top", region.MarginTopMm / MillimetresPerInch);
        SetNumber(margins, "bottom", region.MarginBottomMm / MillimetresPerInch);
        // Existing header and footer distances are kept; 0.3 inches is filled in only when the
        // attribute is missing.
        if (margins.Attribute("header") == null) margins.SetAttributeValue("header", "0.3");
        if (margins.Attribute("footer") == null) margins.SetAttributeValue("footer", "0.3");
        var setup = Ensure(sheet, "pageSetup");
        // The id is matched by local name so that the namespaced relationship to stored printer
        // settings is dropped whatever its prefix. This happens once any print setting differs
        // from the source.
        if (region.Paper != SpreadsheetPaper.Source || region.Orientation != SpreadsheetPageOrientation.Source || region.ScaleMode != SpreadsheetScaleMode.Source || region.Order != SpreadsheetPageOrder.Source)
            setup.Attributes().Where(attribute => attribute.Name.LocalName == "id").Remove();
        if (region.Paper != SpreadsheetPaper.Source) setup.SetAttributeValue("paperSize", region.Paper.OoxmlCode);
        SetEnum(setup, "orientation", region.Orientation, SpreadsheetPageOrientation.Source, (SpreadsheetPageOrientation.Portrait, "portrait"), (SpreadsheetPageOrientation.Landscape, "landscape"));
        SetEnum(setup, "pageOrder", region.Order, SpreadsheetPageOrder.Source, (SpreadsheetPageOrder.DownThenOver, "downThenOver"), (SpreadsheetPageOrder.OverThenDown, "overThenDown"));
        // sheetPr must be the first worksheet child, so a new one is added at the front.
        var sheetPr = sheet.Element(S + "sheetPr") ?? new XElement(S + "sheetPr");
        if (sheetPr.Parent == null) sheet.AddFirst(sheetPr);
        var setupPr = sheetPr.Element(S + "pageSetUpPr") ?? new XElement(S + "pageSetUpPr");
        if (setupPr.Parent == null) sheetPr.Add(setupPr);
        // Source matches neither case, which leaves the existing scale and fit attributes
        // unchanged.
        switch (region.ScaleMode)
        {
            case SpreadsheetScaleMode.Percent:
                // Out-of-range percentages are clamped, so 5 becomes 10 and 500 becomes 400.
                setup.SetAttributeValue("scale", Math.Clamp(region.ScalePercent, 10, 400));
                setup.Attribute("fitToWidth")?.Remove();
                setup.Attribute("fitToHeight")?.Remove();
                setupPr.SetAttributeValue("fitToPage", "0");
                break;
            case SpreadsheetScaleMode.FitToPages:
                setup.Attribute("scale")?.Remove();
                setup.SetAttributeValue("fitToWidth", Math.Clamp(region.FitWidth, 1, 100));
                // Height may be 0, which in SpreadsheetML leaves the page count tall unlimited;
                // width is at least 1.
                setup.SetAttributeValue("fitToHeight", Math.Clamp(region.FitHeight, 0, 100));
                setupPr.SetAttributeValue("fitToPage", "1");
                break;
        }
        document.Save(output, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Sets or clears tabSelected on every sheetView. A sheet with no sheetViews element is left
    /// unchanged.
    /// </summary>
    private static void SetSheetSelected(XElement root, bool selected)
    {
        foreach (var view in root.Element(S + "sheetViews")?.Elements(S + "sheetView") ?? [])
        {
            if (selected) view.SetAttributeValue("tabSelected", "1");
            else view.Attribute("tabSelected")?.Remove();
        }
    }

    private static XDocument Load(ZipArchiveEntry entry) => BoundedXml.Part(entry, LoadOptions.PreserveWhitespace);

    /// <summary>
    /// Returns the existing child or inserts a new one in this order of preference: pageMargins
    /// goes directly before pageSetup; otherwise the element goes after its predecessor
    /// (printOptions for pageMargins, pageMargins for pageSetup); otherwise before the first
    /// AfterPageSetup element; otherwise at the end. For example, a new pageSetup in a sheet
    /// holding pageMargins and headerFooter lands right after pageMargins.
    /// </summary>
    private static XElement Ensure(XElement root, string localName)
    {
        var existing = root.Element(S + localName);
        if (existing != null) return existing;
        var element = new XElement(S + localName);
        if (localName == "pageMargins")
        {
            var setup = root.Element(S + "pageSetup");
            if (setup != null) { setup.AddBeforeSelf(element); return element; }
        }
        var previousName = localName == "pageMargins" ? "printOptions" : "pageMargins";
        var previous = root.Element(S + previousName);
        if (previous != null) previous.AddAfterSelf(element);
        else
        {
            var next = root.Elements().FirstOrDefault(child => child.Name.Namespace == S && AfterPageSetup.Contains(child.Name.LocalName));
            if (next != null) next.AddBeforeSelf(element);
            else root.Add(element);
        }
        return element;
    }

    /// <summary>
    /// Writes at most four decimals with a culture-invariant point, so 0.787401… becomes "0.7874"
    /// and 1.0 becomes "1".
    /// </summary>
    private static void SetNumber(XElement element, string name, double value) => element.SetAttributeValue(name, value.ToString("0.####", CultureInfo.InvariantCulture));

    /// <summary>
    /// Existing dollar signs are stripped and each endpoint is rebuilt: "a" becomes "$A", "5"
    /// becomes "$5" and "b12" becomes "$B$12". An endpoint with no digit, or one starting with a
    /// digit, is returned unchanged.
    /// </summary>
    private static string AbsoluteRange(string range) => string.Join(':', range.Replace("$", "", StringComparison.Ordinal).Trim().Split(':').Select(value =>
    {
        if (ColumnPattern().IsMatch(value)) return "$" + value.ToUpperInvariant();
        if (RowPattern().IsMatch(value)) return "$" + value;
        var boundary = value.IndexOfAny("0123456789".ToCharArray());
        return boundary <= 0 ? value : "$" + value[..boundary].ToUpperInvariant() + "$" + value[boundary..];
    }));
    /// <summary>
    /// Whole-column and whole-row endpoints, such as "C" or "12", get a single dollar sign.
    /// </summary>
    [GeneratedRegex("^[A-Za-z]{1,3}$", RegexOptions.CultureInvariant)] private static partial Regex ColumnPattern();
    [GeneratedRegex("^\\d{1,7}$", RegexOptions.CultureInvariant)] private static partial Regex RowPattern();

    /// <summary>
    /// Leaves the attribute alone when value equals source. Otherwise it writes the matching text,
    /// and First throws if value has no entry in choices.
    /// </summary>
    private static void SetEnum<T>(XElement element, string name, T value, T source, params (T Value, string Text)[] choices) where T : struct, Enum
    {
        if (EqualityComparer<T>.Default.Equals(value, source)) return;
        element.SetAttributeValue(name, choices.First(choice => EqualityComparer<T>.Default.Equals(choice.Value, value)).Text);
    }
}
