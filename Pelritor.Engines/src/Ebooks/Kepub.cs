/*
 * Converts an EPUB into a KEPUB by wrapping each sentence in a numbered span, and converts back by
 * removing those spans. Rewrite opens the source archive and checks it for DRM. It finds the
 * chapters through container.xml, then the package manifest and spine, and falls back to every
 * HTML-named entry. It then writes a new archive whose first entry is the mimetype. Each chapter
 * is passed through Load, the transform (AddSpans or RemoveSpans) and Save, and every other entry
 * is copied unchanged. A chapter that fails to parse, or that the transform reports as unchanged,
 * keeps its original bytes.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Ebooks;

/// <summary>
/// Converts between EPUB and KEPUB.
///
/// A KEPUB is an EPUB whose text has been split into sentence-sized spans for
/// Kobo readers; the book is otherwise unchanged.
/// </summary>
internal static partial class Kepub
{
	/// <summary>
	/// Marks the spans that AddSpans creates, and is what IsKoboSpan looks for to detect an
	/// existing KEPUB and to find the spans RemoveSpans unwraps.
	/// </summary>
	private const string SpanClass = "koboSpan";

	/// <summary>
	/// RemoveSpans unwraps any div that carries one of these two ids.
	/// </summary>
	private const string ColumnsId = "book-columns";
	private const string InnerId = "book-inner";

	/// <summary>
	/// Size cap handed to the reader for each chapter and package document.
	/// </summary>
	private const long DocumentMax = 256L * 1024 * 1024;

	/// <summary>
	/// Visit never descends into these elements, so their text gets no spans.
	/// </summary>
	private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase)
	{
		"script", "style", "textarea", "select", "option", "noscript", "head", "title"
	};

	/// <summary>
	/// Elements that start a new paragraph number. Anything else is treated as inline, so text
	/// split across an em or a inside one p shares that p's number.
	/// </summary>
	private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
	{
		"body", "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "li", "ol", "ul", "dl", "dt",
		"dd", "blockquote", "pre", "td", "th", "tr", "table", "caption", "figure", "figcaption",
		"section", "article", "aside", "header", "footer", "nav", "address", "main", "hr"
	};

	public static void FromEpub(string epub, string output, CancellationToken cancellationToken)
		=> Rewrite(epub, output, AddSpans, cancellationToken);

	public static void ToEpub(string kepub, string output, CancellationToken cancellationToken)
		=> Rewrite(kepub, output, RemoveSpans, cancellationToken);

	/// <summary>
	/// The transform returns true only when it changed the document; false keeps the entry's
	/// original bytes.
	/// </summary>
	private static void Rewrite(string input, string output, Func<XDocument, bool> transform, CancellationToken cancellationToken)
	{
		using var source = OpenZip(input);
		EpubReader.CheckDrm(source);

		var documents = ContentDocuments(source);
		var limit = UnpackLimit.For(input);

		using var stream = File.Create(output);
		using var target = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create);

		// Written first and uncompressed, as the EPUB container requires; the source's own
		// mimetype entry is skipped below so it is not written twice.
		using (var mimetype = target.CreateEntry("mimetype", System.IO.Compression.CompressionLevel.NoCompression).Open())
			mimetype.Write("application/epub+zip"u8);

		foreach (var entry in source.Entries)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Directory entries (names ending in '/') are dropped because entries carry their full
			// paths.
			if (entry.FullName == "mimetype" || entry.FullName.EndsWith('/'))
				continue;

			var copy = target.CreateEntry(entry.FullName, System.IO.Compression.CompressionLevel.Optimal);
			copy.LastWriteTime = entry.LastWriteTime;

			// Only the content documents are rewritten. Every other part - cover, fonts,
			// style sheets, metadata - is copied byte for byte.
			byte[]? rewritten = null;
			// Ordinal matching, so a chapter is rewritten only if its entry name equals the
			// resolved manifest path exactly, including case.
			if (documents.Contains(entry.FullName))
			{
				var bytes = limit.Read(entry, DocumentMax);
				var document = Load(bytes);
				if (document != null && transform(document))
					rewritten = Save(document);
				// Covers both a chapter that failed to parse (Load returned null) and one the
				// transform left alone.
				rewritten ??= bytes;
			}

			using var destination = copy.Open();
			if (rewritten != null)
				destination.Write(rewritten);
			else
				limit.Copy(entry, destination);
		}
	}

	private static System.IO.Compression.ZipArchive OpenZip(string path)
	{
		try
		{
			return System.IO.Compression.ZipFile.OpenRead(path);
		}
		catch (InvalidDataException ex)
		{
			// Rethrown with a message that names the EPUB, keeping the ZIP error as the inner
			// exception.
			throw new InvalidDataException("This is not a valid EPUB file (it is not a ZIP package).", ex);
		}
	}

	/// <summary>The book's own pages, in reading order.</summary>
	internal static HashSet<string> ContentDocuments(System.IO.Compression.ZipArchive zip)
	{
		var documents = new HashSet<string>(StringComparer.Ordinal);
		var package = PackagePath(zip);
		var entry = package is null ? null : zip.GetEntry(package);
		var root = entry is null ? null : LoadEntry(entry)?.Root;
		if (root is not null && package is not null)
		{
			// Folder of the package document, with its trailing slash: "OEBPS/content.opf" gives
			// "OEBPS/", and a package at the root gives "".
			var folder = package.Contains('/') ? package[..(package.LastIndexOf('/') + 1)] : "";
			var manifest = new Dictionary<string, (string Path, string Type)>(StringComparer.Ordinal);
			foreach (var item in root.Descendants().Where(e => e.Name.LocalName == "item"))
			{
				var id = (string?)item.Attribute("id");
				var href = (string?)item.Attribute("href");
				if (id is null || href is null)
					continue;
				// The fragment is dropped and escapes are decoded, so "Text/ch%201.xhtml#top" in
				// folder "OEBPS/" becomes "OEBPS/Text/ch 1.xhtml".
				var path = Resolve(folder, Uri.UnescapeDataString(href.Split('#')[0]));
				if (path is not null)
					manifest.TryAdd(id, (path, ((string?)item.Attribute("media-type") ?? "").Trim().ToLowerInvariant()));
			}
			// Only spine entries count. An entry qualifies when its media type is HTML or its path
			// has an HTML extension.
			foreach (var itemref in root.Descendants().Where(e => e.Name.LocalName == "itemref"))
			{
				var idref = (string?)itemref.Attribute("idref");
				if (idref is not null && manifest.TryGetValue(idref, out var item) &&
					(item.Type is "application/xhtml+xml" or "text/html" || IsHtmlName(item.Path)))
					documents.Add(item.Path);
			}
		}
		// Reached when there is no package, it did not parse, or its spine named no HTML item.
		if (documents.Count == 0)
			documents.UnionWith(zip.Entries.Select(e => e.FullName).Where(IsHtmlName));
		return documents;
	}

	private static bool IsHtmlName(string name)
		=> name.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase) ||
		   name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
		   name.EndsWith(".htm", StringComparison.OrdinalIgnoreCase);

	private static string? PackagePath(System.IO.Compression.ZipArchive zip)
	{
		var container = zip.GetEntry("META-INF/container.xml");
		if (container is not null)
		{
			var path = LoadEntry(container)?.Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile");
			var full = (string?)path?.Attribute("full-path");
			if (full is { Length: > 0 })
				return Uri.UnescapeDataString(full).TrimStart('/');
		}
		// Without a usable container.xml, the first .opf entry in archive order is used.
		return zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".opf", StringComparison.OrdinalIgnoreCase))?.FullName;
	}

	/// <summary>Resolves a package reference relative to the package document.</summary>
	internal static string? Resolve(string folder, string href)
	{
		// Rebuilds the path segment by segment. Folder "OEBPS/" and href "../Images/a.jpg" give
		// "Images/a.jpg", while "../../x" climbs above the root and returns null, as does an empty
		// result.
		var parts = new List<string>();
		foreach (var part in (folder + href).Replace('\\', '/').Split('/'))
		{
			switch (part)
			{
				case "" or ".":
					continue;
				case "..":
					if (parts.Count == 0)
						return null;
					parts.RemoveAt(parts.Count - 1);
					continue;
				default:
					parts.Add(part);
					break;
			}
		}
		return parts.Count == 0 ? null : string.Join('/', parts);
	}

	private static XDocument? LoadEntry(System.IO.Compression.ZipArchiveEntry entry)
		=> Load(new UnpackLimit(DocumentMax).Read(entry, DocumentMax));

	internal static XDocument? Load(byte[] bytes)
	{
		string text;
		// A byte order mark overrides the UTF-8 default.
		using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
			text = reader.ReadToEnd();

		// XmlReader only knows the five entities XML itself defines, so a named
		// entity in a book (&nbsp;, &hellip;, &rsquo;, ...) makes it fail, and then
		// the whole chapter cannot be split at all. They are normally declared in a
		// DTD, which the reader is not allowed to fetch from the network, so rewrite
		// the well-known HTML ones as numeric character references and leave unknown
		// ones for the reader to resolve from the document's own entity declarations.
		text = NamedEntity().Replace(text, match =>
		{
			var name = match.Groups[1].Value;
			// The five XML entities are already understood by the parser.
			if (name is "amp" or "lt" or "gt" or "quot" or "apos") return match.Value;
			var decoded = System.Net.WebUtility.HtmlDecode(match.Value);
			// HtmlDecode returns the text unchanged for a name it does not know.
			if (decoded == match.Value) return match.Value; // not a known entity
			var numeric = new StringBuilder();
			// Each code point becomes a hex reference, with a surrogate pair combined first, so
			// &hellip; becomes &#x2026;.
			for (var i = 0; i < decoded.Length; i += char.IsSurrogatePair(decoded, i) ? 2 : 1)
				numeric.Append("&#x").Append(char.ConvertToUtf32(decoded, i).ToString("X")).Append(';');
			return numeric.ToString();
		});

		// Parse with a reader the caller owns, so DTD handling is explicit: entities
		// declared in the book's own subset are expanded, external ones are not loaded.
		var settings = new XmlReaderSettings
		{
			DtdProcessing = DtdProcessing.Parse,
			XmlResolver = null,
			// Guards the hand-made-EPUB case: a book that both declares its own named
			// entities and lets them expand into other entities (the "billion laughs"
			// shape of DTD abuse) expands into gigabytes of text even though it is a
			// few kilobytes on disk. XmlReader treats this as malformed XML once the
			// limit is crossed, so a crafted chapter cannot blow memory up by itself.
			MaxCharactersFromEntities = 1_000_000,
		};
		try
		{
			using var reader = XmlReader.Create(new StringReader(text), settings);
			return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
		}
		catch (XmlException)
		{
			// A null result makes Rewrite copy the original bytes, and makes ContentDocuments
			// treat the package as unreadable.
			return null;
		}
	}

	/// <summary>
	/// Names of 2 to 32 characters starting with a letter; numeric references start with '#' and
	/// never match.
	/// </summary>
	[GeneratedRegex(@"&([A-Za-z][A-Za-z0-9]{1,31});")]
	private static partial Regex NamedEntity();

	private static byte[] Save(XDocument document)
	{
		using var output = new MemoryStream();
		// No BOM and no indentation, so whitespace that was kept on load is written back as it
		// was.
		var settings = new XmlWriterSettings
		{
			Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
			Indent = false,
		};
		using (var writer = XmlWriter.Create(output, settings))
			document.Save(writer);
		return output.ToArray();
	}

	/// <summary>
	/// Gives every sentence of every text run its own span and wraps the body's
	/// content in the two grouping elements ".book-columns > .book-inner".
	/// </summary>
	internal static bool AddSpans(XDocument document)
	{
		var body = document.Root?.Descendants().FirstOrDefault(e => e.Name.LocalName == "body");
		// Any existing Kobo span anywhere stops the conversion, so converting twice does not nest
		// spans.
		if (body is null || document.Root!.Descendants().Any(IsKoboSpan))
			return false; // nothing to do, or already a KEPUB

		// New elements share the body's namespace. Visit skips elements in any other namespace,
		// such as embedded SVG or MathML.
		var ns = body.Name.Namespace;
		var state = new SpanState(ns);
		Visit(body, state);

		// The body's children, now including the new spans, are placed in book-inner, which in
		// turn is the only child of book-columns.
		var inner = new XElement(ns + "div", new XAttribute("id", InnerId), body.Nodes().ToList());
		body.RemoveNodes();
		body.Add(new XElement(ns + "div", new XAttribute("id", ColumnsId), inner));
		return true;
	}

	private static void Visit(XElement element, SpanState state)
	{
		// Snapshotted because Wrap and ReplaceWith change the child list during the loop.
		foreach (var node in element.Nodes().ToList())
		{
			var text = node as XText;
			if (text is not null)
			{
				// Whitespace-only text stays as it is and uses no id.
				if (text.Value.Trim().Length > 0)
					Wrap(text, state);
				continue;
			}
			if (node is not XElement child || child.Name.Namespace != state.Namespace || Skipped.Contains(child.Name.LocalName))
				continue;
			if (child.Name.LocalName.Equals("img", StringComparison.OrdinalIgnoreCase))
			{
				// An image becomes the content of its own span and takes the next sentence number
				// of its block.
				child.ReplaceWith(Span(state, BlockOf(child), child));
				continue;
			}
			Visit(child, state);
		}
	}

	private static void Wrap(XText text, SpanState state)
	{
		var value = text.Value;
		var start = 0;
		while (start < value.Length && char.IsWhiteSpace(value[start])) start++;

		// Indentation between sentences belongs to neither of them, so it stays plain.
		var block = BlockOf(text);
		var replacement = new List<XNode>();
		if (start > 0)
			replacement.Add(new XText(value[..start]));

		// "  Hi. Bye." becomes the plain text "  " followed by spans "Hi. " and "Bye."; trailing
		// whitespace stays inside the last sentence.
		foreach (var sentence in Sentences(value[start..]))
			replacement.Add(Span(state, block, new XText(sentence)));

		text.ReplaceWith(replacement);
	}

	private static XElement Span(SpanState state, XElement block, XNode content)
		=> new(state.Namespace + "span", new XAttribute("class", SpanClass), new XAttribute("id", state.NextId(block)), content);

	/// <summary>The paragraph a sentence is numbered under, walking up past inline elements.</summary>
	private static XElement BlockOf(XNode node)
	{
		var element = node.Parent!;
		// Stops at the nearest block ancestor; body is in Blocks, so the walk normally ends there
		// at the latest.
		while (!Blocks.Contains(element.Name.LocalName) && element.Parent is { } parent)
			element = parent;
		return element;
	}

	private sealed class SpanState(XNamespace ns)
	{
		public XNamespace Namespace { get; } = ns;
		public XElement? Block { get; set; }
		public int Paragraph { get; set; }
		public int Sentence { get; set; }

		/// <summary>
		/// Blocks are compared by reference. Two sentences in one p and then one in the next p give
		/// kobo.1.1, kobo.1.2, kobo.2.1. Coming back to a block after another block was numbered
		/// starts a new paragraph number.
		/// </summary>
		public string NextId(XElement block)
		{
			if (!ReferenceEquals(block, Block))
			{
				Block = block;
				Paragraph++;
				Sentence = 0;
			}
			Sentence++;
			return $"kobo.{Paragraph}.{Sentence}";
		}
	}

	/// <summary>
	/// Splits text at the ends of sentences: a terminal mark followed by whitespace,
	/// or a CJK terminal mark on its own. Closing quotes and brackets stay with the
	/// sentence they end.
	/// </summary>
	internal static IEnumerable<string> Sentences(string text)
	{
		const string enders = ".!?。！？…";
		const string closers = "'\"’”)]」』）";
		var start = 0;
		for (var i = 0; i < text.Length; i++)
		{
			if (!enders.Contains(text[i]))
				continue;

			// A run of them belongs to the sentence it ends.
			var end = i + 1;
			// For "Stop!" said he", the '!', the closing quote and the following space all end the
			// first sentence.
			while (end < text.Length && (enders.Contains(text[end]) || closers.Contains(text[end])))
				end++;

			// Unspaced scripts (CJK) do not separate sentences with whitespace, so
			// their terminal marks end a sentence on their own.
			var cjk = text[i] is '。' or '！' or '？';
			if (end < text.Length && char.IsWhiteSpace(text[end]))
			{
				while (end < text.Length && char.IsWhiteSpace(text[end]))
					end++;
			}
			else if (!cjk)
			{
				// A non-CJK mark not followed by whitespace ("3.5 km", "e.g.x") does not split the
				// text.
				i = end - 1;
				continue;
			}

			// A mark at the very end is not yielded here; the remainder, including the mark, comes
			// out after the loop. Joining the pieces always gives back the input.
			if (end < text.Length)
			{
				yield return text[start..end];
				start = end;
			}
			// Resumes after the consumed run of marks, closers and whitespace.
			i = end - 1;
		}
		if (start < text.Length)
			yield return text[start..];
	}

	/// <summary>Removes the Kobo spans and the bookkeeping wrappers, undoing <see cref="AddSpans"/>.</summary>
	internal static bool RemoveSpans(XDocument document)
	{
		if (document.Root is not { } root)
			return false;

		// Reversed so children are unwrapped before their parents are visited.
		var removed = root.Descendants().Where(e => IsKoboSpan(e) || IsWrapper(e)).Reverse().ToList();
		foreach (var element in removed)
			element.ReplaceWith(element.Nodes());
		// False when nothing was removed, so the entry keeps its original bytes.
		return removed.Count > 0;
	}

	private static bool IsKoboSpan(XElement element)
		=> element.Name.LocalName == "span" && ((string?)element.Attribute("class") ?? "").Split(' ').Contains(SpanClass);

	private static bool IsWrapper(XElement element)
		=> element.Name.LocalName == "div" && (string?)element.Attribute("id") is ColumnsId or InnerId;
}
