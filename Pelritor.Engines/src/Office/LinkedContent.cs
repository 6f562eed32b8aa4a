/*
 * Produces a copy of an office or web document with references to outside content removed, and
 * returns the copy's path, or null when nothing changed or the format is not handled. Strip
 * chooses a handler by the leading bytes (ZIP, RTF) or by the from name (flat OpenDocument, HTML).
 * Packages have their .rels parts, or their OpenDocument content.xml and styles.xml parts,
 * rewritten and repacked. Single-file formats are stripped in memory through a Latin-1 round trip
 * that keeps every other byte. Every copy lands in its own new folder under the work directory
 * with the input's file name. For HTML, PagePictures lets img sources be inlined as data: URIs
 * under a size cap instead of being dropped.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Office;

/// <summary>
/// Copies an OOXML, OpenDocument, RTF or HTML source with its references to content outside
/// the document removed, so the linked object is never requested.
/// </summary>
internal static partial class LinkedContent
{
    /// <summary>
    /// Namespace of OPC relationship parts, whose Relationship elements carry TargetMode and Type.
    /// </summary>
    private static readonly XNamespace Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
    /// <summary>
    /// Elements whose xlink:href is kept even when it points outside: OpenDocument hyperlinks and
    /// event listeners.
    /// </summary>
    private static readonly HashSet<XName> KeepHref =
    [
        XName.Get("a", "urn:oasis:names:tc:opendocument:xmlns:text:1.0"),
        XName.Get("a", "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0"),
        XName.Get("event-listener", "urn:oasis:names:tc:opendocument:xmlns:script:1.0"),
        XName.Get("event-listener", "urn:oasis:names:tc:opendocument:xmlns:presentation:1.0"),
    ];

    /// <summary>
    /// Total bytes one PagePictures resolver may inline: 256 × 1024 × 1024 = 268,435,456.
    /// </summary>
    private const long MaxEmbeddedBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Null means the input can be used as it is. A ZIP signature wins over the from name, and RTF
    /// is recognised by its content before the flat OpenDocument and HTML names are checked.
    /// </summary>
    public static string? Strip(string input, string from, string workDirectory, string? originalSource = null)
    {
        var header = new byte[8];
        using (var stream = File.OpenRead(input))
            header = header[..stream.ReadAtLeast(header, header.Length, false)];
        // 0x50 0x4B is the ZIP signature, shared by OOXML and OpenDocument packages.
        if (header is [0x50, 0x4B, ..])
            return StripPackage(input, workDirectory);
        if (Encoding.ASCII.GetString(header).StartsWith(@"{\rtf", StringComparison.Ordinal))
            return Write(input, workDirectory, StripRtf(File.ReadAllBytes(input)));
        if (from is "fodt" or "fods" or "fodp" or "fodg")
            return Write(input, workDirectory, StripOpenDocument(File.ReadAllBytes(input), null));
        if (from == "html")
            return Write(input, workDirectory, StripHtml(File.ReadAllBytes(input), PagePictures(input, originalSource)));
        return null;
    }

    private static string? StripPackage(string input, string workDirectory)
    {
        // Rewritten parts keyed by entry name; only these differ in the repacked copy.
        var changed = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        try
        {
            using var archive = ZipFile.OpenRead(input);
            var entries = archive.Entries.Select(e => e.FullName).ToHashSet(StringComparer.Ordinal);
            // An entry named mimetype marks an OpenDocument package; any other archive is handled
            // as OOXML.
            var opendocument = entries.Contains("mimetype");
            var bounded = new BoundedXml();
            foreach (var entry in archive.Entries)
            {
                var name = entry.FullName;
                // The suffix tests also reach parts in subfolders, such as the content.xml of an
                // embedded object.
                if (!opendocument && !name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)) continue;
                if (opendocument && !(name.EndsWith("content.xml", StringComparison.Ordinal) || name.EndsWith("styles.xml", StringComparison.Ordinal)))
                    continue;

                XDocument document;
                // A part that does not parse is left as it is rather than failing the whole
                // package.
                try { document = bounded.Load(entry, LoadOptions.PreserveWhitespace); } catch (XmlException) { continue; }
                var removed = opendocument
                    ? StripOpenDocument(document, entries)
                    : StripRelationships(document);
                if (!removed) continue;
                changed[name] = Save(document);
            }
        }
        catch (InvalidDataException)
        {
            // The input is not a readable ZIP archive, so no copy is made.
            return null;
        }
        // No part changed, so no folder or copy is created.
        if (changed.Count == 0) return null;

        var target = Target(input, workDirectory);
        PackageRepacker.Repack(input, target, changed);
        return target;
    }

    /// <summary>An OOXML part with every relationship that points outside the package removed, or null when there was none.</summary>
    internal static byte[]? StripRelationships(byte[] part)
    {
        var document = Load(part);
        return document != null && StripRelationships(document) ? Save(document) : null;
    }

    /// <summary>
    /// Removes only relationships whose TargetMode is External (any letter case). Those whose Type
    /// ends in /hyperlink are kept, so clickable links remain. Internal relationships are never
    /// touched.
    /// </summary>
    private static bool StripRelationships(XDocument document)
    {
        if (document.Root is not { } root) return false;
        var removed = root.Elements(Relationships + "Relationship")
            .Where(r => string.Equals((string?)r.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase))
            .Where(r => !((string?)r.Attribute("Type") ?? "").EndsWith("/hyperlink", StringComparison.OrdinalIgnoreCase))
            .ToList();
        removed.ForEach(r => r.Remove());
        return removed.Count > 0;
    }

    /// <summary>An OpenDocument part with every link that points outside the package removed, or null when there was none.</summary>
    internal static byte[]? StripOpenDocument(byte[] part, IReadOnlySet<string>? entries)
    {
        var document = Load(part);
        return document != null && StripOpenDocument(document, entries) ? Save(document) : null;
    }

    /// <param name="entries">The package's entry names, relative to the package root; <c>null</c> treats every path as outside.</param>
    /// <returns>Whether the document changed.</returns>
    private static bool StripOpenDocument(XDocument document, IReadOnlySet<string>? entries)
    {
        if (document.Root is not { } root) return false;
        // Every element, root included, is checked; an xlink:href is dropped unless its element is
        // in KeepHref or IsOutside places the target inside the package.
        var removed = root.DescendantsAndSelf()
            .Where(e => !KeepHref.Contains(e.Name))
            .Select(e => e.Attribute(XLink + "href")).OfType<XAttribute>()
            .Where(href => IsOutside(href.Value, entries))
            .ToList();
        removed.ForEach(href => href.Remove());
        return removed.Count > 0;
    }

    /// <summary>
    /// Empty values, fragments and vnd.sun.star package or graphic URLs stay inside. A relative
    /// path is unescaped and loses leading ./ segments, then it is matched against the entries. For
    /// example, Object%201 becomes Object 1 and stays inside when some entry starts with Object 1/.
    /// </summary>
    private static bool IsOutside(string href, IReadOnlySet<string>? entries)
    {
        var target = href.Trim();
        if (target.Length == 0 || target.StartsWith('#')) return false;
        if (target.StartsWith("vnd.sun.star.Package:", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("vnd.sun.star.GraphicObject:", StringComparison.OrdinalIgnoreCase)) return false;
        // Any letter-led prefix ending in a colon counts as a scheme, so http:, file: and a drive
        // path like C: all count as outside, as do rooted paths.
        if (Scheme().IsMatch(target) || target.StartsWith('/') || target.StartsWith('\\'))
            return true;
        var path = Uri.UnescapeDataString(target).Replace('\\', '/');
        while (path.StartsWith("./", StringComparison.Ordinal)) path = path[2..];
        // A path with a .. segment, or any path when no entry set is given, is treated as outside
        // without being resolved.
        if (entries == null || path.Split('/').Contains("..")) return true;
        // Trimming a trailing slash lets a folder reference match the entries beneath it.
        path = path.TrimEnd('/');
        return !entries.Contains(path) && !entries.Any(e => e.StartsWith(path + "/", StringComparison.Ordinal));
    }

    /// <summary>The page with every address that names content outside it removed, or null when there was none.</summary>
    /// <param name="picture">
    /// Turns the address of an image into a <c>data:</c> URI, or null for a link that must go.
    /// </param>
    internal static byte[]? StripHtml(byte[] html, Func<string, string?>? picture = null)
    {
        // Byte-preserving: HTML is not always UTF-8, and decoding it would corrupt everything we must keep.
        var text = Encoding.Latin1.GetString(html);
        // Tag matches start tags only; end tags, comments and doctypes pass through as they are.
        var stripped = Tag().Replace(text, tag =>
        {
            var name = tag.Groups["name"].Value.ToLowerInvariant();
            // Returning attribute.Value keeps an attribute byte for byte; returning an empty
            // string drops it together with its leading whitespace.
            var attributes = Attribute().Replace(tag.Groups["attributes"].Value, attribute =>
            {
                var key = attribute.Groups["key"].Value.ToLowerInvariant();
                var value = WebUtility.HtmlDecode(attribute.Groups["value"].Value.Trim('"', '\''));
                // The raw, still-encoded text is rewritten first. If decoding that result leaves
                // no url() to empty, the raw form is kept with its original quote. Otherwise the
                // decoded rewrite is re-encoded in double quotes, so urls written with entities
                // are still emptied.
                if (key == "style")
                {
                    var rewritten = CssUrls(value);
                    if (rewritten == value) return attribute.Value;
                    var quoted = attribute.Groups["value"].Value;
                    var raw = CssUrls(quoted.Trim('"', '\''));
                    var quote = quoted.StartsWith('\'') ? "'" : "\"";
                    var decoded = WebUtility.HtmlDecode(raw);
                    return CssUrls(decoded) == decoded
                        ? attribute.Groups["space"].Value + "style=" + quote + raw + quote
                        : attribute.Groups["space"].Value + "style=\"" + WebUtility.HtmlEncode(rewritten) + "\"";
                }
                // Only attributes that load a resource are considered: the listed keys on any
                // element, and href on link, base, image and use; data: URIs and #fragments are
                // kept.
                if (key is not ("src" or "srcset" or "lowsrc" or "dynsrc" or "poster" or "data" or "background" or "xlink:href" or "codebase" or "longdesc")
                    && !(key == "href" && name is "link" or "base" or "image" or "use")
                    || value.TrimStart().StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                    || SameDocument(value))
                    return attribute.Value;
                // Only img src may be inlined. The resolver gets the address decoded as UTF-8, and
                // a null result drops the attribute; with PagePictures, null comes from a missing
                // file, an unsupported type or a spent budget.
                var embedded = name == "img" && key == "src"
                    ? picture?.Invoke(Utf8(attribute.Groups["value"].Value))
                    : null;
                return embedded == null ? "" : attribute.Groups["space"].Value + "src=\"" + embedded + "\"";
            });
            // Rebuilding from the original name and closing part means only the attribute text can
            // change.
            return $"<{tag.Groups["name"].Value}{attributes}{tag.Groups["end"].Value}>";
        });

        // Inline style blocks get the same url() and @import treatment as style attributes.
        stripped = StyleBlock().Replace(stripped, block =>
            block.Groups["open"].Value + CssUrls(block.Groups["css"].Value) + block.Groups["close"].Value);
        // Latin-1 maps each char back to its original byte, so unchanged text is reported as null.
        return stripped == text ? null : Encoding.Latin1.GetBytes(stripped);
    }

    /// <summary>An attribute value read as UTF-8 from its bytes, without quotes and with entities decoded.</summary>
    private static string Utf8(string attribute)
        => WebUtility.HtmlDecode(Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(attribute.Trim('"', '\''))));

    /// <summary>A resolver for the <c>src</c> of an <c>img</c>, embedding the file it names as a <c>data:</c> URI capped in total; <c>svg</c> also accepts vector art.</summary>
    internal static Func<string, string?> PagePictures(string page, string? originalSource, bool svg = false)
    {
        // Addresses are resolved from the page's folder; when originalSource is given, its folder
        // is passed to DocumentFiles.Find as a second root.
        var folder = Path.GetDirectoryName(Path.GetFullPath(page))!;
        var roots = originalSource == null ? new[] { folder }
            : [folder, Path.GetDirectoryName(Path.GetFullPath(originalSource))!];
        // The budget lives in the returned closure and is shared by every image it resolves: a 200
        // MiB picture fits, and a following 100 MiB one then returns null.
        var left = MaxEmbeddedBytes;
        return address =>
        {
            var file = DocumentFiles.Find(address, folder, roots);
            if (file == null) return null;
            var extension = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            if (extension is not ("png" or "jpg" or "gif" or "bmp" or "tif" or "jpeg" or "webp" or "tiff")
                && !(svg && extension == "svg")) return null;
            var length = new FileInfo(file).Length;
            // An image larger than the remaining budget is skipped without spending any of it, so
            // smaller later images can still fit.
            if (length > left) return null;
            left -= length;
            // The lowercase extension becomes the image subtype; for example photo.JPG gives
            // image/jpeg and scan.tif gives image/tiff.
            var media = extension switch { "svg" => "svg+xml", "jpg" => "jpeg", "tif" => "tiff", _ => extension };
            return "data:image/" + media + ";base64," + Convert.ToBase64String(File.ReadAllBytes(file));
        };
    }

    /// <summary>Empties the <c>url()</c> references and drops the <c>@import</c> rules of CSS, keeping <c>data:</c> and same-document addresses.</summary>
    private static string CssUrls(string css) => Import().Replace(
        CssUrl().Replace(css, url => url.Groups["address"].Value.TrimStart().StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || SameDocument(url.Groups["address"].Value)
            ? url.Value : "url()"),
        "");

    /// <summary>
    /// Only leading whitespace may come before the #.
    /// </summary>
    private static bool SameDocument(string address) => address.TrimStart().StartsWith('#');

    /// <summary>
    /// Replaces the INCLUDEPICTURE keyword in RTF field instructions, leaving the cached result
    /// and the document otherwise untouched.
    /// </summary>
    internal static byte[]? StripRtf(byte[] rtf)
    {
        // Byte-preserving decoding: RTF is an ASCII container, and keeping every byte outside the
        // stripped instructions is the whole point.
        var text = Encoding.Latin1.GetString(rtf);
        // Each \fldinst run, up to the next \fldrslt or the end of the text, is copied with
        // INCLUDEPICTURE replaced. The text between runs, including the cached results, is copied
        // unchanged.
        var stripped = new StringBuilder(text.Length);
        var changed = false;
        var start = 0;

        var field = text.IndexOf(@"\fldinst", StringComparison.Ordinal);
        while (field >= 0)
        {
            // An instruction runs to its result block, or to the end of the document.
            var resultBlock = text.IndexOf(@"\fldrslt", field, StringComparison.Ordinal);
            var end = resultBlock < 0 ? text.Length : resultBlock;
            var instruction = text[field..end];
            var sanitised = IncludePicture().Replace(instruction, "FILEEREMOVED");
            stripped.Append(text, start, field - start).Append(sanitised);
            changed |= sanitised != instruction;
            start = end;
            // The search resumes at the result block, so a field that starts after it is still
            // found.
            field = text.IndexOf(@"\fldinst", start, StringComparison.Ordinal);
        }
        stripped.Append(text, start, text.Length - start);
        // Null when no instruction held the keyword, so Write makes no copy.
        return changed ? Encoding.Latin1.GetBytes(stripped.ToString()) : null;
    }

    private static string? Write(string input, string workDirectory, byte[]? content)
    {
        // Nothing was stripped, so no folder is created.
        if (content == null) return null;
        var target = Target(input, workDirectory);
        File.WriteAllBytes(target, content);
        return target;
    }

    private static string Target(string input, string workDirectory)
    {
        // A new folder per call lets each copy keep the input's file name without clashing; it is
        // named after the first eight hex characters of a new GUID.
        var folder = Path.Combine(workDirectory, "lo-unlinked-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, Path.GetFileName(input));
    }

    private static XDocument? Load(byte[] part)
    {
        try
        {
            // Parse failures become null, so the byte-level strippers report no change for that
            // part.
            return BoundedXml.Bytes(part, "document", LoadOptions.PreserveWhitespace);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static byte[] Save(XDocument document)
    {
        using var output = new MemoryStream();
        // UTF-8 without a byte order mark, matching the profile writer.
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            document.Save(writer);
        return output.ToArray();
    }

    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9+.\-]*:")] private static partial Regex Scheme();
    /// <summary>
    /// Values may be double-quoted, single-quoted or bare, so a &gt; inside a quoted value does not
    /// end the tag.
    /// </summary>
    [GeneratedRegex("<(?<name>[A-Za-z][\\w:.\\-]*)(?<attributes>(?:\\s+[^\\s=>/]+(?:\\s*=\\s*(?:\"[^\"]*\"|'[^']*'|[^\\s>]+))?)*)(?<end>\\s*/?)>")] private static partial Regex Tag();
    [GeneratedRegex("(?<space>\\s+)(?<key>[^\\s=>/]+)(?:\\s*=\\s*(?<value>\"[^\"]*\"|'[^']*'|[^\\s>]+))?")] private static partial Regex Attribute();
    /// <summary>
    /// The lazy match across lines stops each &lt;style&gt; block at its own closing tag, in any
    /// letter case.
    /// </summary>
    [GeneratedRegex(@"(?<open><style\b[^>]*>)(?<css>.*?)(?<close></style\s*>)", RegexOptions.Singleline | RegexOptions.IgnoreCase)] private static partial Regex StyleBlock();
    /// <summary>
    /// The optional quote must close with the same character and is left out of the address.
    /// </summary>
    [GeneratedRegex(@"url\(\s*(?<quote>[""']?)(?<address>.*?)\k<quote>\s*\)", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex CssUrl();
    [GeneratedRegex(@"@import\s+(?:url\(\))?\s*(?:""[^""]*""|'[^']*')?[^;]*;?", RegexOptions.IgnoreCase)] private static partial Regex Import();
    /// <summary>
    /// Matches the keyword in any letter case.
    /// </summary>
    [GeneratedRegex("INCLUDEPICTURE", RegexOptions.IgnoreCase)] private static partial Regex IncludePicture();
}
