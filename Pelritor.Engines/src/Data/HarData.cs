namespace Pelritor.Engines.Data;

/// <summary>
/// What a browser's devtools export — <c>{"log": {"entries": [ … ]}}</c> — as a table: one row
/// per request, with its start, method, URL, status, time, size and content type.
/// </summary>
internal static class HarData
{
	/// <summary>The table's header row.</summary>
	private static readonly string[] Columns = ["Started", "Method", "URL", "Status", "Time (ms)", "Size (bytes)", "Type"];

	/// <summary>The header row, then one row per log entry.</summary>
	public static List<List<string>> Table(object tree)
	{
		var entries = Get(Get(tree, "log"), "entries") as List<object?>
			?? throw new InvalidDataException("The file isn't a HAR log: it has no log.entries list.");
		var rows = new List<List<string>> { Columns.ToList() };
		foreach (var entry in entries)
		{
			var request = Get(entry, "request");
			var response = Get(entry, "response");
			var content = Get(response, "content");
			// The content's size, else the response body's; a negative size (unknown) leaves
			// the cell empty.
			var size = Get(content, "size") ?? Get(response, "bodySize");
			rows.Add([
				Text(Get(entry, "startedDateTime")),
				Text(Get(request, "method")),
				Text(Get(request, "url")),
				Text(Get(response, "status")),
				Text(Get(entry, "time")),
				size is long negative && negative < 0 ? "" : Text(size),
				Text(Get(content, "mimeType")),
			]);
		}
		return rows;
	}

	/// <summary>A key's value in a map, nothing when the node isn't a map or the key isn't there.</summary>
	private static object? Get(object? node, string key) =>
		node is DataMap map && map.TryGetValue(key, out var value) ? value : null;

	/// <summary>A scalar node as a cell's text, nothing for a map or a list.</summary>
	private static string Text(object? value) => DataTree.IsScalar(value) ? DataTree.Text(value) : "";
}
