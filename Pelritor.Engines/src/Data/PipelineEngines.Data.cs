using System.Text;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Office.Sheets;

namespace Pelritor.Engines.Data;

/// <summary>
/// Converts the tree formats (JSON, JSON Lines, YAML, TOML, XML) among themselves and to and
/// from CSV. It also converts vCard and iCalendar to and from CSV, and HAR logs and property
/// lists to the tree formats and CSV; property lists also go to text. A FreeMASTER oscilloscope
/// export in text goes to CSV. Built-in.
/// </summary>
public sealed class DataConverter : IConverter
{
	/// <summary>The tree formats, each convertible to every other.</summary>
	private static readonly string[] Trees = ["json", "jsonl", "yaml", "toml", "xml"];

	private static readonly UTF8Encoding Utf8 = new(false);

	public string Id => "data";
	public string DisplayName => "Data (built-in)";
	public int MaxParallelism => 0;

	public EngineStatus GetStatus() => EngineStatus.Available("JSON, JSON Lines, YAML, TOML, XML, CSV ↔ each other; vCard and iCalendar ↔ CSV; property lists → each of them and TXT",
		$"{EngineVersions.BuiltIn} · {EngineVersions.Library("YamlDotNet", typeof(YamlDotNet.RepresentationModel.YamlStream))} · {EngineVersions.Library("Tomlyn", typeof(Tomlyn.TomlSerializer))}");

	public DataConverter()
	{
		var trees = Trees.SelectMany(from => Trees.Where(to => to != from)
			.Select(to => new ConversionEdge(from, to))).ToList();
		trees.AddRange(Trees.Select(from => new ConversionEdge(from, "csv")));
		trees.AddRange(Trees.Select(to => new ConversionEdge("csv", to)));
		trees.Add(new("vcf", "csv"));
		trees.Add(new("csv", "vcf"));
		trees.AddRange(Trees.Append("csv").Select(to => new ConversionEdge("har", to)));
		trees.AddRange(Trees.Append("csv").Append("txt").Select(to => new ConversionEdge("plist", to)));
		trees.Add(new("ics", "csv"));
		trees.Add(new("csv", "ics"));
		trees.Add(new("txt", "csv"));
		Edges = trees;
	}

	public IReadOnlyList<ConversionEdge> Edges { get; }

	public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken)
		=> Task.Run<IReadOnlyList<string>>(() =>
		{
			progress?.Report(0.1);
			if (step.From == "txt" && step.To == "csv")
			{
				// A FreeMASTER oscilloscope export: a header and tab-separated samples.
				var document = FreeMasterText.Read(Subtitles.SubtitleEncoding.Decode(File.ReadAllBytes(step.InputPath)));
				cancellationToken.ThrowIfCancellationRequested();
				var outputPath = step.Output.Allocate("csv");
				if (outputPath is null)
					return [];
				CsvFormat.WriteRows(document, outputPath, ',');
				progress?.Report(1);
				return [outputPath];
			}
			if (step.From == "vcf")
			{
				// A file without contacts is an error rather than an empty table.
				var contacts = VCard.Read(File.ReadAllBytes(step.InputPath));
				if (contacts.Count == 0) throw new InvalidDataException("The file has no vCard contacts.");
				cancellationToken.ThrowIfCancellationRequested();
				var outputPath = step.Output.Allocate("csv");
				if (outputPath is null) return [];
				CsvFormat.WriteRows(VCard.ToRows(contacts), outputPath, ',');
				progress?.Report(1);
				return [outputPath];
			}
			if (step.To == "vcf")
			{
				var contacts = VCard.FromRows(CsvData.ReadRows(step.InputPath));
				cancellationToken.ThrowIfCancellationRequested();
				var outputPath = step.Output.Allocate("vcf");
				if (outputPath is null)
					return [];
				File.WriteAllText(outputPath, VCard.Write(contacts), Utf8);
				progress?.Report(1);
				return [outputPath];
			}
			if (step.From == "ics")
			{
				var components = Data.ICalendar.Read(File.ReadAllBytes(step.InputPath));
				if (components.Count == 0)
					throw new InvalidDataException("The file has no iCalendar events or to-dos.");
				cancellationToken.ThrowIfCancellationRequested();
				var outputPath = step.Output.Allocate("csv");
				if (outputPath is null)
					return [];
				CsvFormat.WriteRows(Data.ICalendar.ToRows(components), outputPath, ',');
				progress?.Report(1);
				return [outputPath];
			}
			if (step.To == "ics")
			{
				// A table whose rows become no events or to-dos is an error rather than an empty
				// calendar.
				var components = Data.ICalendar.FromRows(CsvData.ReadRows(step.InputPath));
				if (components.Count == 0)
					throw new InvalidDataException("The table has no iCalendar events or to-dos.");
				cancellationToken.ThrowIfCancellationRequested();
				var outputPath = step.Output.Allocate("ics");
				if (outputPath is null)
					return [];
				File.WriteAllText(outputPath, ICalendar.Write(components), Utf8);
				progress?.Report(1);
				return [outputPath];
			}
			// Every other input is read as a tree first.
			var tree = Read(step.InputPath, step.From);
			cancellationToken.ThrowIfCancellationRequested();
			progress?.Report(0.6);
			if (step.To == "txt")
			{
				// As text, the tree is written as YAML, with a byte-order mark.
				var text = YamlData.Write(tree);
				var outputPath = step.Output.Allocate("txt");
				if (outputPath is null)
					return [];
				File.WriteAllText(outputPath, text, new UTF8Encoding(true));
				progress?.Report(1);
				return [outputPath];
			}
			var outputText = step.To switch
			{
				"csv" => null,
				"json" => JsonData.Write(tree),
				"jsonl" => JsonData.WriteLines(tree),
				"yaml" => YamlData.Write(tree),
				"toml" => TomlData.Write(tree),
				"xml" => XmlData.Write(tree),
				_ => throw new NotSupportedException("Data → " + step.To + " is not supported."),
			};
			// For CSV, a HAR log becomes one row per entry; any other tree goes through the
			// general table writer.
			var table = step.To != "csv"
				? null
				: step.From == "har" ? HarData.Table(tree) : CsvData.Table(tree);
			var outputPath2 = step.Output.Allocate(step.To);
			if (outputPath2 is null)
				return [];
			if (table is not null)
				CsvFormat.WriteRows(table, outputPath2, ',');
			else
				File.WriteAllText(outputPath2, outputText!, Utf8);
			progress?.Report(1);
			return [outputPath2];
		}, cancellationToken);

	/// <summary>
	/// What a step's input holds as a tree: XML, CSV and property lists through their own
	/// readers, every other format decoded as text first.
	/// </summary>
	internal static object Read(string path, string format) => format switch
	{
		"xml" => XmlData.Read(path),
		"csv" => CsvData.Read(path),
		"plist" => PlistData.Read(path),
		_ => ReadText(Subtitles.SubtitleEncoding.Decode(File.ReadAllBytes(path)), format),
	};

	private static object ReadText(string text, string format) => format switch
	{
		// HAR is JSON.
		"json" or "har" => JsonData.Read(text),
		"jsonl" => JsonData.ReadLines(text),
		"yaml" => YamlData.Read(text),
		"toml" => TomlData.Read(text),
		_ => throw new NotSupportedException(format + " → data is not supported."),
	};

}
