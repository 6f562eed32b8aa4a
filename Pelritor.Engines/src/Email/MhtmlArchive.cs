#nullable enable
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using Pelritor.Engines.Hwp.Hwpx;

namespace Pelritor.Engines.Email;

/// <summary>MIME HTML archives (`multipart/related`), as Internet Explorer saved
/// "Web Archive, Single File" (.mht): the page and the images it loads, each in its
/// own MIME part instead of a folder on disk.</summary>
/// <remarks>
/// The page is HTML, and the engine displays HTML: <see cref="Html"/> resolves every
/// picture and stylesheet the page references into the inline data it would have
/// loaded from the archive, and lets <see cref="EmlConverter"/> make it safe.
/// <see cref="Load"/> exposes the archive as a <see cref="MimeKit.MimeMessage"/>.
/// </remarks>
internal static partial class MhtmlArchive
{
    // Bounds: archives are untrusted input, and a resource that deflates a few bytes
    // into gigabytes would otherwise be inlined here.
    internal const long MaxFileBytes = 256L * 1024 * 1024;
    internal const int MaxPictureBytes = 32 * 1024 * 1024;
    internal const long MaxEmbeddedChars = 192L * 1024 * 1024;
    private const int MaxStyleChars = 8 * 1024 * 1024;
    private const int MaxImportDepth = 4;

    public static MimeKit.MimeMessage Load(string path, CancellationToken cancellationToken = default)
    {
        if (new FileInfo(path).Length > MaxFileBytes)
            throw new InvalidDataException(
                $"The web archive is larger than {MaxFileBytes / (1024 * 1024)} MB.");
        return EmlConverter.Load(path, cancellationToken);
    }

    /// <summary>Reads a web archive into the editor's document model.</summary>
    /// <param name="mediaFolder">Stands in for the folder a loose `.html` file would
    /// link its images from.</param>
    public static HDocument ReadDocument(string path, string mediaFolder)
    {
        var message = Load(path);
        var html = Html(message);
        return HtmlReader.ToDocument(HtmlReader.Parse(html, new HtmlReadOptions
        {
            BaseFolder   = mediaFolder,
            MediaFolder  = mediaFolder,
            ResourceRoot = mediaFolder,
        },
            false));
    }

    /// <summary>The HTML page of the archive, with every resource it references
    /// inlined as a data URI.</summary>
    public static string Html(MimeKit.MimeMessage message)
    {
        var page = Page(message) ?? throw new InvalidDataException("The web archive holds no HTML page.");
        var archive = new Archive(message, page);
        var document = new HtmlParser().ParseDocument(Text(page, HtmlReader.Decode));

        // The base element redirects every other reference of the page, so it decides
        // what the rest of it points at.
        var baseReference = document.QuerySelector("base[href]")?.GetAttribute("href");
        var baseUri = Absolute(baseReference, archive.PageLocation) ?? archive.PageLocation;

        foreach (var style in document.QuerySelectorAll("style").ToArray())
            style.TextContent = archive.Css(style.TextContent, baseUri, 0);
        foreach (var link in document.QuerySelectorAll("link[href]").ToArray())
        {
            var rel = (link.GetAttribute("rel") ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (!rel.Contains("stylesheet", StringComparer.OrdinalIgnoreCase)) continue;
            var css = archive.StyleSheet(link.GetAttribute("href"), baseUri, 0);
            if (css is null) continue;
            var media = link.GetAttribute("media")?.Trim();
            var style = document.CreateElement("style");                    // keeps its conditions
            style.TextContent = string.IsNullOrEmpty(media) || media.Equals("all", StringComparison.OrdinalIgnoreCase)
                ? css
                : $"@media {media.Replace("<", @"\3c ", StringComparison.Ordinal)} {{\n{css}\n}}";
            link.Parent?.ReplaceChild(style, link);
        }
        foreach (var element in document.QuerySelectorAll("[style]").ToArray())
            element.SetAttribute("style", archive.Css(element.GetAttribute("style") ?? "", baseUri, 0));
        foreach (var element in document.QuerySelectorAll("[background]").ToArray())
        {
            var picture = archive.Picture(element.GetAttribute("background"), baseUri);
            if (picture is not null)
                element.SetAttribute("style", $"background-image: url(\"{picture}\"); "
                                            + element.GetAttribute("style"));
        }
        foreach (var image in document.QuerySelectorAll("img").ToArray())
        {
            // The plain source first, then the responsive candidates, larger ones first.
            var candidates = new[] { image.GetAttribute("src") }
                .Concat(SourceSet(image.GetAttribute("srcset")))
                .Concat(image.ParentElement is { LocalName: "picture" } parent
                    ? parent.Children.Where(c => c.LocalName == "source")
                            .SelectMany(c => SourceSet(c.GetAttribute("srcset")))
                    : []);
            var picture = candidates.Select(c => archive.Picture(c, baseUri))
                                    .FirstOrDefault(p => p is not null);
            if (picture is not null) image.SetAttribute("src", picture);
            else image.RemoveAttribute("src");
        }
        foreach (var anchor in document.QuerySelectorAll("a[href]").ToArray())
        {
            var href = anchor.GetAttribute("href")!.Trim();
            if (href.StartsWith('#')) continue;
            var target = Absolute(href, baseUri);
            if (target is null) continue;
            // The archive holds no pages to follow links to; within-page references
            // stay local and everything else turns back into its real address.
            if (archive.PageLocation is not null && Key(target) == Key(archive.PageLocation))
                anchor.SetAttribute("href", target.Fragment.Length > 1 ? target.Fragment : "#");
            else if (target.Scheme is "http" or "https" or "mailto")
                anchor.SetAttribute("href", target.AbsoluteUri);
        }

        var title = document.Title?.Trim() is { Length: > 0 } t ? t : message.Subject?.Trim() ?? "";
        var lang = document.DocumentElement?.GetAttribute("lang");
        var langTag = lang is not null && LanguageTag().IsMatch(lang) ? lang : null;
        var body = new StringBuilder();
        foreach (var attr in document.Body?.Attributes.ToArray() ?? [])
            if (EmlConverter.SafeHtmlAttributes.Contains(attr.Name))
                body.Append($" {attr.Name}=\"{WebUtility.HtmlEncode(attr.Value)}\"");
        var (html, inlineCss) = EmlConverter.SafeHtml(document.DocumentElement!.OuterHtml);
        var bit = new StringBuilder();
        bit.Append("<!DOCTYPE html>\n<html").Append(langTag is null ? "" : $" lang=\"{langTag}\"").Append(">\n<head>\n<meta charset=\"utf-8\">\n");
        // Nothing the page references may load anything from outside it.
        bit.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; "
            + "img-src data:; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\">\n");
        bit.Append($"<title>{WebUtility.HtmlEncode(title)}</title>\n");
        bit.Append(inlineCss);
        bit.Append("\n</head>\n<body").Append(body).Append(">\n");
        bit.Append(html);
        bit.Append("\n</body>\n</html>\n");
        return bit.ToString();
    }

    /// <summary>The page the archive is about: its `multipart/related` root when it has
    /// one and that root is HTML, otherwise the first HTML part.</summary>
    private static MimeKit.MimePart? Page(MimeKit.MimeMessage message)
    {
        if (message.Body is MimeKit.MultipartRelated related
            && related.Root is MimeKit.MimePart root && IsHtml(root))
            return root;
        return message.BodyParts.OfType<MimeKit.MimePart>().FirstOrDefault(IsHtml);
    }

    /// <summary>HTML by declaration: `text/html` or `application/xhtml+xml`.</summary>
    private static bool IsHtml(MimeKit.MimePart part)
        => part.ContentType.IsMimeType("text", "html")
        || part.ContentType.IsMimeType("application", "xhtml+xml");

    /// <summary>The part's decoded body, as text: the declared charset wins when it
    /// decodes, and `fallback` reads a part that declares none, one whose bytes start
    /// with a byte order mark, or one labelled ASCII whose bytes are not.</summary>
    private static string Text(MimeKit.MimePart part, Func<byte[], string> fallback)
    {
        using var stream = new MemoryStream();
        part.Content?.DecodeTo(stream);
        var bytes = stream.ToArray();
        var claim = part.ContentType.Charset?.Trim();
        var legacy = claim is not null
            && (claim.Equals("us-ascii", StringComparison.OrdinalIgnoreCase)
                || claim.Equals("ascii", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(claim) && !HasBom(bytes) && !(legacy && bytes.Any(b => b >= 0x80)))
            try
            {
                return Encoding.GetEncoding(claim).GetString(bytes).TrimStart('\uFEFF');
            }
            catch (ArgumentException)                                       // an alias the runtime lacks
            {
            }
        return fallback(bytes);
    }

    private static bool HasBom(byte[] bytes) => bytes is
        [0xEF, 0xBB, 0xBF, ..] or [0xFF, 0xFE, ..] or [0xFE, 0xFF, ..];

    /// <summary>The URIs a responsive image lists — later ones are the larger
    /// versions, so they read first.</summary>
    private static IEnumerable<string> SourceSet(string? srcset)
        => string.IsNullOrWhiteSpace(srcset)
            ? [] : SourceCandidates(srcset).AsEnumerable().Reverse();

    /// <summary>The URL of each candidate in a source list: a URL runs to white space,
    /// so commas inside it (as in a data URI) do not split it.</summary>
    private static List<string> SourceCandidates(string srcset)
    {
        var urls = new List<string>();
        var i = 0;
        while (i < srcset.Length)
        {
            while (i < srcset.Length && (char.IsWhiteSpace(srcset[i]) || srcset[i] == ',')) i++;
            var start = i;
            while (i < srcset.Length && !char.IsWhiteSpace(srcset[i])) i++;
            var url = srcset[start..i];
            if (url.EndsWith(',')) url = url.TrimEnd(',');
            else
                for (var depth = 0; i < srcset.Length; i++)
                {
                    if (srcset[i] == '(') depth++;
                    else if (srcset[i] == ')' && depth > 0) depth--;
                    else if (srcset[i] == ',' && depth == 0) { i++; break; }
                }
            if (url.Length > 0) urls.Add(url);
        }
        return urls;
    }

    /// <summary>A reference resolved against a base — `Content-Location` may be a
    /// relative address. A relative reference without a base resolves to `null`.</summary>
    private static Uri? Absolute(string? reference, Uri? baseUri)
    {
        if (string.IsNullOrWhiteSpace(reference)) return null;
        reference = reference.Trim();
        try
        {
            if (UriScheme().IsMatch(reference))
                return Uri.TryCreate(reference, UriKind.Absolute, out var absolute) ? absolute : null;
            return baseUri is not null && Uri.TryCreate(baseUri, reference, out var resolved) ? resolved : null;
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string Key(Uri uri)
    {
        var full = uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString;
        var hash = full.IndexOf('#');
        return hash < 0 ? full : full[..hash];
    }

    /// <summary>The MIME type of sniffable picture bytes, or `null` for anything else.</summary>
    private static string? SniffPicture(byte[] bytes) => bytes switch
    {
        [0x89, (byte)'P', (byte)'N', (byte)'G', ..]                                 => "image/png",
        [0xFF, 0xD8, 0xFF, ..]                                                      => "image/jpeg",
        [(byte)'G', (byte)'I', (byte)'F', (byte)'8', ..]                            => "image/gif",
        [(byte)'B', (byte)'M', ..]                                                  => "image/bmp",
        [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..]
                                                                                    => "image/webp",
        [_, _, _, _, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'a', (byte)'v', (byte)'i', (byte)'f', ..]
                                                                                    => "image/avif",
        _ => null,
    };

    [GeneratedRegex(@"@import\s+(?:url\(\s*)?(?<q>[""']?)(?<url>[^""')\s;]+)\k<q>\s*\)?[^;{}]*;?", RegexOptions.IgnoreCase)]
    private static partial Regex CssImport();
    [GeneratedRegex(@"url\(\s*(?:""(?<url>[^""]*)""|'(?<url>[^']*)'|(?<url>[^)\s""']*))\s*\)", RegexOptions.IgnoreCase)]
    private static partial Regex CssUrl();
    /// <summary>The placeholder an imported sheet holds until its text is put back;
    /// NUL characters of the source are replaced first, so it never occurs naturally.</summary>
    [GeneratedRegex("\0([0-9]+)\0")]
    private static partial Regex ImportMark();
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9+.-]*:")]
    private static partial Regex UriScheme();
    [GeneratedRegex(@"^[A-Za-z]{1,8}(-[A-Za-z0-9]{1,8})*$")]
    private static partial Regex LanguageTag();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>One archive's parts, indexed the ways a reference names them.</summary>
    private sealed class Archive
    {
        private readonly Dictionary<string, MimeKit.MimePart> _byLocation = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MimeKit.MimePart> _byId = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<MimeKit.MimePart, string?> _pictures = [];
        private long _embedded;
        private long _styles;

        public Archive(MimeKit.MimeMessage message, MimeKit.MimePart page)
        {
            PageLocation = Absolute(Location(page), null);
            foreach (var part in message.BodyParts.OfType<MimeKit.MimePart>())
            {
                if (part.ContentId is { Length: > 0 } id)
                    _byId.TryAdd(id.Trim().Trim('<', '>'), part);
                if (Location(part) is { } location)
                {
                    _byLocation.TryAdd(location, part);
                    if (Absolute(location, PageLocation) is { } absolute)
                        _byLocation.TryAdd(Key(absolute), part);
                }
            }
        }

        /// <summary>Where the page itself says it lives; `null` when nothing names it.</summary>
        public Uri? PageLocation { get; }

        private static string? Location(MimeKit.MimePart part)
        {
            // `Content-Location` is a URI, and header folding may have put white space into it.
            var location = Whitespace().Replace(part.Headers[MimeKit.HeaderId.ContentLocation] ?? "", "");
            return location.Length > 0 ? location : null;
        }

        /// <summary>A part as a reference names it — by its exact location, by `cid:`,
        /// or by its address resolved against the base.</summary>
        private MimeKit.MimePart? Find(string? reference, Uri? baseUri)
        {
            if (string.IsNullOrWhiteSpace(reference)) return null;
            reference = reference.Trim();
            if (_byLocation.TryGetValue(reference, out var exact)) return exact;
            if (reference.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
                return _byId.GetValueOrDefault(
                    Uri.UnescapeDataString(reference[4..]).Trim('<', '>'));
            return Absolute(reference, baseUri) is { } absolute ? _byLocation.GetValueOrDefault(Key(absolute)) : null;
        }

        /// <summary>A reference as a data URI, or `null` when it names no picture or the
        /// cumulative budget of URIs already handed out is spent.</summary>
        public string? Picture(string? reference, Uri? baseUri)
        {
            if (string.IsNullOrWhiteSpace(reference)) return null;
            reference = reference.Trim();
            // Already a data URI: the inlining guard's own verdict on it.
            if (reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return EmlConverter.SafeInlineImage(reference) ? Spend(reference) : null;
            if (Find(reference, baseUri) is not { } part) return null;
            if (!_pictures.TryGetValue(part, out var picture)) _pictures[part] = picture = DataUri(part);
            return Spend(picture);
        }

        private string? Spend(string? uri)
        {
            if (uri is null || _embedded + uri.Length > MaxEmbeddedChars) return null;
            _embedded += uri.Length;
            return uri;
        }

        private static string? DataUri(MimeKit.MimePart part)
        {
            if (part.Content is null) return null;
            var mime = part.ContentType.MimeType.ToLowerInvariant();
            if ((mime.StartsWith("image/", StringComparison.Ordinal) || mime == "application/octet-stream")
                && part.Content.Stream is { CanSeek: true, Length: > 64L * 1024 * 1024 }) return null;  // spool check before any copy
            using var stream = new MemoryStream();
            part.Content.DecodeTo(stream);
            if (stream.Length is > MaxPictureBytes or 0) return null;
            var bytes = stream.ToArray();
            var sniffed = SniffPicture(bytes) ?? (mime.StartsWith("image/", StringComparison.Ordinal)
                                                  && !mime.Contains("svg", StringComparison.Ordinal)
                ? mime : null);
            return sniffed is null ? null : $"data:{sniffed};base64,{Convert.ToBase64String(bytes)}";
        }

        /// <summary>A referenced style sheet's decoded text, or `null` when the archive
        /// holds no CSS part for it. Its own references resolve against its own address
        /// when that is a real one, otherwise against the page's base.</summary>
        public string? StyleSheet(string? reference, Uri? baseUri, int depth)
        {
            if (depth > MaxImportDepth || Find(reference, baseUri) is not { } part
                || !part.ContentType.IsMimeType("text", "css")) return null;
            var location = Absolute(Location(part), PageLocation);
            var styleSheetBase = location?.Scheme is "http" or "https" or "file" or "ftp"
                ? location : baseUri;
            return Css(Text(part, HtmlReader.Decode), styleSheetBase, depth);
        }

        /// <summary>A style sheet with its `@import`s and `url()`s followed: the
        /// imported sheets' text inlined, and their pictures as data URIs. A `url()`
        /// that does not resolve turns into `none`.</summary>
        public string Css(string css, Uri? baseUri, int depth)
        {
            if (css.Length == 0) return css;
            if ((_styles += css.Length) > MaxStyleChars) return "";         // amplification guard
            var imported = new List<string>();
            css = CssImport().Replace(css.Replace('\0', '�'), match =>
            {
                imported.Add(StyleSheet(match.Groups["url"].Value, baseUri, depth + 1) ?? "");
                return $"\0{imported.Count - 1}\0";
            });
            css = CssUrl().Replace(css, match => Picture(match.Groups["url"].Value, baseUri) is { } uri
                ? $"url(\"{uri}\")" : "none");
            css = css.Replace("<", @"\3c ", StringComparison.Ordinal);                  // no markup can close the style element
            return imported.Count == 0 ? css : ImportMark().Replace(css,
                match => imported[int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)]);
        }
    }
}
