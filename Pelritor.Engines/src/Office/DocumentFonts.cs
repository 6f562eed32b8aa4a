/*
 * Lists the font faces that an Office or HWPX package names but that this machine cannot draw.
 * Missing checks the file extension and then calls Referenced. Referenced opens the zip and first
 * reads the faces that have embedded data in word/fontTable.xml. It then streams a fixed set of
 * document, style, theme and slide parts through a forward-only XmlReader, taking faces from known
 * element and attribute names. Add drops blank names, '+' theme references, generic families and
 * symbol fonts, and the embedded faces are removed at the end. Missing then keeps only faces with
 * no installed family and no installed metric alias.
 */
using System.IO.Compression;
using System.Xml;
using Pelritor.Engines.Hwp;

namespace Pelritor.Engines.Office;

/// <summary>What a DOCX/XLSX/PPTX references that the machine cannot draw: declared font faces
/// with no installed or metric-compatible family. Bounded by requesting faces, not installed ones.</summary>
internal static class DocumentFonts {
	private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase) {
		"serif", "sans-serif", "sans serif", "monospace", "cursive", "fantasy", "system-ui", "emoji", "math"
	};
	private static readonly HashSet<string> PackageExtensions = new(StringComparer.OrdinalIgnoreCase) {
		".docx", ".docm", ".dotx", ".dotm", ".xlsx", ".xlsm", ".xltx", ".xltm", ".pptx", ".pptm", ".potx", ".potm",
		".ppsx", ".ppsm", ".hwpx", ".zip"
	};
	private static readonly HashSet<string> SymbolFonts = new(StringComparer.OrdinalIgnoreCase) {
		"Symbol", "Wingdings", "Wingdings 2", "Wingdings 3", "Webdings", "OpenSymbol"
	};
	/// <summary>
	/// A face is not reported when any of its substitutes is installed, so Calibri is not reported
	/// when Carlito is present.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, string[]> MetricAliases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
		["Arial"] = ["Liberation Sans"],
		["Calibri"] = ["Carlito"],
		["Calibri Light"] = ["Carlito"],
		["Cambria"] = ["Caladea"],
		["Courier New"] = ["Liberation Mono"],
		["Times New Roman"] = ["Liberation Serif"]
	};

	/// <summary>
	/// These are 16 MiB for a single part and 64 MiB summed over the scanned parts; the per-part
	/// value also caps the characters per XML document in SafeXml.
	/// </summary>
	private const long MaxPartBytes = 16L << 20;
	private const long MaxTotalBytes = 64L << 20;

	public static IReadOnlyList<string> Missing(string path)
		=> Missing(path, Installed);

	/// <summary>
	/// The installed test is passed in, and the public overload supplies Installed. Results are
	/// sorted case-insensitively, and any failure other than cancellation gives an empty list.
	/// </summary>
	internal static IReadOnlyList<string> Missing(string path, Func<string, bool> installed) {
		try {
			if (!PackageExtensions.Contains(Path.GetExtension(path))) return [];
			return Referenced(path)
				.Where(face => !installed(face) &&
					(!MetricAliases.TryGetValue(face, out var aliases) || !aliases.Any(installed)))
				.Order(StringComparer.OrdinalIgnoreCase)
				.ToList();
		} catch (Exception ex) when (ex is not OperationCanceledException) {
			// Malformed and pathological parts fail bounded and the conversion proceeds.
			return [];
		}
	}

	/// <summary>
	/// A face counts as installed only when Find returns a font whose Usable flag is set.
	/// </summary>
	private static bool Installed(string face) {
		RhwpFonts.Forget(face);
		var font = RhwpFonts.Find(face);
		return font is not null && font.Usable;
	}

	internal static IReadOnlyList<string> Referenced(string path) {
		using var zip = ZipFile.OpenRead(path);
		var embedded = EmbeddedFonts(zip);
		var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		long total = 0;
		foreach (var entry in zip.Entries.Where(IsDocumentXml)) {
			// An oversized part is skipped without adding to the total. Otherwise its length is
			// added first, so once the total passes 64 MiB every later part is skipped as well.
			if (entry.Length > MaxPartBytes || (total += entry.Length) > MaxTotalBytes) continue;
			using var input = entry.Open();
			using var reader = XmlReader.Create(input, SafeXml());
			var path2 = new List<string>();
			while (reader.Read()) {
				if (reader.NodeType != XmlNodeType.Element) continue;
				while (path2.Count > reader.Depth) path2.RemoveAt(path2.Count - 1);
				var parent = path2.Count == reader.Depth && path2.Count > 0 ? path2[^1] : null;
				switch (reader.LocalName) {
					case "rFonts":
						AddAttributes(reader, result, "ascii", "hAnsi", "eastAsia", "cs");
						break;
					case "latin" or "ea" or "cs":
						Add(Attribute(reader, "typeface"), result);
						break;
					// A name element counts only inside font, as in <font><name
					// val="Calibri"/></font>.
					case "name" when parent == "font":
						Add(Attribute(reader, "val"), result);
						break;
					case "font":
						Add(Attribute(reader, "face"), result);
						break;
				}
				// The element is pushed after the switch, so its children see it as their parent.
				// Empty elements are pushed too and are trimmed away at the next element.
				path2.Add(reader.LocalName);
			}
		}
		// Embedded faces are removed no matter which part named them.
		result.ExceptWith(embedded);
		return result.Order(StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>
	/// Tracks the open font element by its depth. Any descendant whose local name starts with embed
	/// marks that font's name attribute as embedded. A self-closing font element resets the
	/// tracking.
	/// </summary>
	private static HashSet<string> EmbeddedFonts(ZipArchive zip) {
		var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var entry = zip.GetEntry("word/fontTable.xml");
		if (entry is null || entry.Length > MaxPartBytes) return result;
		using var input = entry.Open();
		using var reader = XmlReader.Create(input, SafeXml());
		string? font = null;
		var fontDepth = -1;
		while (reader.Read()) {
			if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "font") {
				font = reader.IsEmptyElement ? null : Attribute(reader, "name");
				fontDepth = reader.IsEmptyElement ? -1 : reader.Depth;
			} else if (reader.NodeType == XmlNodeType.Element && fontDepth >= 0 && reader.Depth > fontDepth &&
				reader.LocalName.StartsWith("embed", StringComparison.OrdinalIgnoreCase)) {
				Add(font, result);
			} else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "font" && reader.Depth == fontDepth) {
				font = null;
				fontDepth = -1;
			}
		}
		return result;
	}

	private static bool IsDocumentXml(ZipArchiveEntry entry) {
		// Empty entries and entries that are not XML are never scanned.
		if (entry.Length == 0 || !entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) return false;
		var name = entry.FullName;
		if (name.StartsWith("word/", StringComparison.OrdinalIgnoreCase)) {
			var leaf = name["word/".Length..];
			return leaf.Equals("document.xml", StringComparison.OrdinalIgnoreCase) ||
				leaf.Equals("styles.xml", StringComparison.OrdinalIgnoreCase) ||
				leaf.Equals("numbering.xml", StringComparison.OrdinalIgnoreCase) ||
				leaf.Equals("footnotes.xml", StringComparison.OrdinalIgnoreCase) ||
				leaf.Equals("endnotes.xml", StringComparison.OrdinalIgnoreCase) ||
				leaf.StartsWith("header", StringComparison.OrdinalIgnoreCase) ||
				leaf.StartsWith("footer", StringComparison.OrdinalIgnoreCase) ||
				leaf.StartsWith("theme/", StringComparison.OrdinalIgnoreCase);
		}
		// Outside word/, only these names are scanned, and slide, layout and master parts match by
		// prefix.
		return name.Equals("xl/styles.xml", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("Contents/header.xml", StringComparison.OrdinalIgnoreCase) ||
			name.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) ||
			name.StartsWith("ppt/slideLayouts/slideLayout", StringComparison.OrdinalIgnoreCase) ||
			name.StartsWith("ppt/slideMasters/slideMaster", StringComparison.OrdinalIgnoreCase) ||
			name.StartsWith("ppt/theme/", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// DTDs are refused and no external resolver is used.
	/// </summary>
	private static XmlReaderSettings SafeXml() => new() {
		DtdProcessing = DtdProcessing.Prohibit,
		XmlResolver = null,
		MaxCharactersInDocument = MaxPartBytes
	};

	private static void AddAttributes(XmlReader reader, HashSet<string> result, params string[] names) {
		foreach (var name in names) Add(Attribute(reader, name), result);
	}

	/// <summary>
	/// Attributes are matched by local name alone, so any prefix is ignored. The reader is returned
	/// to the element so that later calls to Depth, LocalName and IsEmptyElement refer to the
	/// element itself.
	/// </summary>
	private static string? Attribute(XmlReader reader, string name) {
		if (!reader.MoveToFirstAttribute()) return null;
		do {
			if (reader.LocalName == name) {
				var value = reader.Value;
				reader.MoveToElement();
				return value;
			}
		} while (reader.MoveToNextAttribute());
		reader.MoveToElement();
		return null;
	}

	private static void Add(string? face, HashSet<string> result) {
		// Surrounding whitespace and quotes are stripped, so " 'Arial' " becomes Arial. Names
		// starting with '+', such as +mn-lt, are theme references rather than faces.
		face = face?.Trim().Trim('\'', '"');
		if (string.IsNullOrWhiteSpace(face) || face.StartsWith('+') ||
			Generic.Contains(face) || SymbolFonts.Contains(face)) return;
		result.Add(face);
	}
}
