/*
 * Turns DOCX-family, HTML and MHTML documents into a workbook with one worksheet per table.
 * ConvertAsync reads the document, and Build walks every section's blocks, including tables nested
 * inside cells. A sheet is added for each table with any cell text. SpreadsheetConverter.Write
 * produces the outputs, and a workbook with no sheets is refused.
 */
using System.Threading.Tasks;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Hwp.Hwpx;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Office.Sheets;

namespace Pelritor.Engines.Office;

/// <summary>Extracts every document table as its own worksheet; document order on fixed grids.</summary>
public sealed class DocumentTablesConverter : IConverter {
	private static readonly string[] Sources = ["docx", "docm", "dotx", "dotm", "html", "mhtml"];

	public DocumentTablesConverter() {
		var edges = new List<ConversionEdge>();
		// Pairs each of the six sources with xlsx, ods and csv, giving 18 edges.
		edges.AddRange(Sources.SelectMany(from => new[] { "xlsx", "ods", "csv" }.Select(to =>
			new ConversionEdge(from, to, 10))));
		Edges = [.. edges];
	}

	public string Id => "document-tables";
	public string DisplayName => "Document tables (built-in)";
	public int MaxParallelism => 0;
	public IReadOnlyList<ConversionEdge> Edges { get; }

	public EngineStatus GetStatus() => EngineStatus.Available(
		"DOCX, HTML, MHTML → XLSX, ODS, CSV", EngineVersions.BuiltIn);

	public async Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step,
		IProgress<double>? progress, CancellationToken cancellationToken) {
		var document = await DocumentReaders.ReadAsync(step.InputPath, step.From,
			step.WorkDirectory, cancellationToken, includeTables: false);
		cancellationToken.ThrowIfCancellationRequested();
		progress?.Report(0.7);
		var workbook = Build(document);
		if (workbook.Sheets.Count == 0)
			throw new ConversionRefusedException("error.document_no_tables");
		var outputs = SpreadsheetConverter.Write(workbook, step);
		progress?.Report(1);
		return outputs;
	}

	internal static Workbook Build(HDocument document) {
		var workbook = new Workbook();
		foreach (var table in Tables(document.Sections.SelectMany(s => s.Blocks))) {
			// Tables with no cell text are skipped without using up a number, so sheet names stay
			// consecutive.
			if (!table.Rows.SelectMany(r => r.Cells).Any(c => TableSheets.Text(c).Length > 0)) continue;
			var sheet = new Worksheet($"Table {workbook.Sheets.Count + 1}");
			TableSheets.SetColumnWidths(sheet, table);
			TableSheets.Place(sheet, table, 0, 0, drawn: false);
			// Header rows are the leading rows flagged Header. Of five rows with two headers, two
			// are frozen; a table made only of header rows freezes none.
			var header = table.Rows.TakeWhile(r => r.Header).Count();
			if (header < table.Rows.Count) sheet.FrozenRows = header;
			workbook.Sheets.Add(sheet);
		}
		return workbook;
	}

	/// <summary>
	/// Walks depth-first, yielding each table before the tables nested in its cells, in document
	/// order. Tables with no rows are not yielded.
	/// </summary>
	private static IEnumerable<HTable> Tables(IEnumerable<HBlock> blocks) {
		foreach (var table in blocks.OfType<HTable>()) {
			if (table.Rows.Count > 0) yield return table;
			foreach (var nested in Tables(table.Rows.SelectMany(r => r.Cells).SelectMany(c => c.Blocks))) yield return nested;
		}
	}
}
