#nullable enable
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using MimeKit;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Email;

/// <summary>
/// E-mail messages (.eml, Outlook .msg) and web archives (.mhtml) to one self-contained HTML page: the
/// message's headers above its body, pictures it carries inlined, attachments named, and
/// nothing that runs or loads from outside. The page is what WeasyPrint prints.
/// </summary>
public sealed partial class EmlConverter : IConverter
{
    internal const long MaxFileBytes = 256L * 1024 * 1024;
    private const int MaxPictureBytes = 32 * 1024 * 1024;

    public string Id => "eml";
    public string DisplayName => "E-mail (built-in)";
    public int MaxParallelism => 0;

    public IReadOnlyList<ConversionEdge> Edges { get; } = [new("eml", "html", 5), new("msg", "html", 5), new("mhtml", "html", 5)];

    public EngineStatus GetStatus() => EngineStatus.Available(
        "EML, MSG, MHTML → HTML", $"{EngineVersions.BuiltIn} · {EngineVersions.Library("MimeKit", typeof(MimeMessage))}");

    /// <summary>Attributes kept on an element; every other one — event handlers above all — goes.</summary>
    internal static readonly IReadOnlySet<string> SafeHtmlAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "align", "alt", "bgcolor", "border", "cellpadding", "cellspacing", "class", "color", "colspan", "dir", "face",
        "height", "href", "id", "lang", "name", "rowspan", "size", "span", "src", "start", "style", "summary", "text",
        "title", "type", "valign", "width", "link", "vlink", "alink", "nowrap", "headers", "scope", "reversed", "value",
    };

    /// <summary>Elements dropped with everything inside them.</summary>
    private static readonly HashSet<string> Dropped = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "noscript", "iframe", "frame", "frameset", "object", "embed", "applet", "form", "input", "button",
        "select", "textarea", "base", "meta", "link", "template", "svg", "math", "audio", "video", "source", "track",
        "portal", "dialog", "title", "head",
    };

    public static MimeMessage Load(string path, CancellationToken cancellationToken = default)
    {
        if (new FileInfo(path).Length > MaxFileBytes)
            throw new InvalidDataException($"The message is larger than {MaxFileBytes / (1024 * 1024)} MB.");
        return MimeMessage.Load(path, cancellationToken);
    }

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress,
        CancellationToken cancellationToken) => Task.Run<IReadOnlyList<string>>(() =>
    {
        var page = step.From switch
        {
            "mhtml" => MhtmlArchive.Html(MhtmlArchive.Load(step.InputPath, cancellationToken)),
            "msg" => Page(FromOutlook(step.InputPath)),
            _ => Page(Load(step.InputPath, cancellationToken)),
        };
        progress?.Report(0.8);
        var output = step.Output.Allocate("html");
        if (output is null) return [];
        File.WriteAllText(output, page, new UTF8Encoding(false));
        progress?.Report(1);
        return [output];
    }, cancellationToken);

    /// <summary>An Outlook message as the MIME message it would have been sent as: its headers, bodies, inline pictures and attachments.</summary>
    internal static MimeMessage FromOutlook(string path)
    {
        if (new FileInfo(path).Length > MaxFileBytes)
            throw new InvalidDataException($"The message is larger than {MaxFileBytes / (1024 * 1024)} MB.");
        using var outlook = new MsgReader.Outlook.Storage.Message(path, FileAccess.Read);
        var message = new MimeMessage { Subject = outlook.Subject ?? "" };
        if (outlook.Sender is { } sender)
            message.From.Add(new MailboxAddress(sender.DisplayName ?? "", sender.Email ?? ""));
        if (InternetAddressList.TryParse(outlook.GetEmailRecipientsRfc822Format(MsgReader.Outlook.RecipientType.To), out var to))
            message.To.AddRange(to);
        if (InternetAddressList.TryParse(outlook.GetEmailRecipientsRfc822Format(MsgReader.Outlook.RecipientType.Cc), out var cc))
            message.Cc.AddRange(cc);
        if (outlook.SentOn is { } sent)
            message.Date = sent;
        var body = new BodyBuilder { HtmlBody = outlook.BodyHtml, TextBody = outlook.BodyText };
        foreach (var attachment in outlook.Attachments.OfType<MsgReader.Outlook.Storage.Attachment>())
        {
            if (attachment.Data is null) continue;
            var name = attachment.FileName is { Length: > 0 } file ? file : "attachment";
            if (attachment.IsInline && attachment.ContentId is { Length: > 0 } id)
                body.LinkedResources.Add(name, attachment.Data).ContentId = id;
            else
                body.Attachments.Add(name, attachment.Data);
        }
        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>The message as one page: a header table, the body and the names of its attachments.</summary>
    internal static string Page(MimeMessage message)
    {
        var pictures = message.BodyParts.OfType<MimePart>()
            .Where(p => p.ContentId is { Length: > 0 })
            .GroupBy(p => p.ContentId.Trim('<', '>'), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var body = message.HtmlBody is { } html
            ? CidPictures().Replace(html, m => pictures.TryGetValue(Uri.UnescapeDataString(m.Groups["id"].Value), out var part)
                && DataUri(part) is { } uri ? m.Groups["quote"].Value + uri + m.Groups["quote"].Value : m.Value)
            : "<pre style=\"white-space: pre-wrap; font-family: inherit\">" + WebUtility.HtmlEncode(message.TextBody ?? "") + "</pre>";
        var (content, css) = SafeHtml(body);

        var headers = new StringBuilder("<table class=\"pelritor-headers\" style=\"border-collapse: collapse; margin-bottom: 1em\">");
        void Row(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                headers.Append($"<tr><th style=\"text-align: left; padding-right: 1em; vertical-align: top\">{name}</th><td>{WebUtility.HtmlEncode(value)}</td></tr>");
        }
        Row("From", message.From.ToString());
        Row("To", message.To.ToString());
        Row("Cc", message.Cc.ToString());
        Row("Date", message.Date == DateTimeOffset.MinValue ? null : message.Date.ToString("f", System.Globalization.CultureInfo.InvariantCulture));
        Row("Subject", message.Subject);
        var attachments = message.Attachments.Select(a => a is MimePart part ? part.FileName : a.ContentType.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        Row("Attachments", attachments.Count == 0 ? null : string.Join(", ", attachments));
        headers.Append("</table><hr>");

        return "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n"
            + "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'\">\n"
            + $"<title>{WebUtility.HtmlEncode(message.Subject ?? "")}</title>\n{css}\n</head>\n<body>\n{headers}\n{content}\n</body>\n</html>\n";
    }

    /// <summary>
    /// The body of an HTML document made safe to show: no scripts, frames, forms or embedded
    /// objects, no event handlers, no links that run code and no picture that is not inline data;
    /// its style sheets come back separately, as <c>&lt;style&gt;</c> elements for the head.
    /// </summary>
    internal static (string Html, string InlineCss) SafeHtml(string html)
    {
        var document = new HtmlParser().ParseDocument(html);
        var css = new StringBuilder();
        foreach (var style in document.QuerySelectorAll("style").ToArray())
        {
            css.Append("<style>").Append(SafeCss(style.TextContent).Replace("<", @"\3c ", StringComparison.Ordinal)).Append("</style>\n");
            style.Remove();
        }
        foreach (var element in document.All.ToArray())
        {
            if (element.Parent is null && element != document.DocumentElement) continue;
            if (Dropped.Contains(element.LocalName) && element != document.Head)
            {
                element.Remove();
                continue;
            }
            foreach (var attribute in element.Attributes.ToArray())
            {
                var keep = SafeHtmlAttributes.Contains(attribute.Name);
                if (keep && attribute.Name.Equals("href", StringComparison.OrdinalIgnoreCase))
                    keep = SafeLink(attribute.Value);
                else if (keep && attribute.Name.Equals("src", StringComparison.OrdinalIgnoreCase))
                    keep = SafeInlineImage(attribute.Value);
                else if (keep && attribute.Name.Equals("style", StringComparison.OrdinalIgnoreCase))
                    element.SetAttribute("style", SafeCss(attribute.Value));
                if (!keep)
                    element.RemoveAttribute(attribute.Name);
            }
        }
        return (document.Body?.InnerHtml ?? "", css.ToString());
    }

    /// <summary>Whether a picture source is inline picture data a browser draws without running anything: no SVG.</summary>
    internal static bool SafeInlineImage(string source) =>
        InlinePicture().IsMatch(source.Trim()) && source.Length <= MaxPictureBytes * 4 / 3 + 64;

    private static bool SafeLink(string href)
    {
        var target = href.Trim();
        return target.StartsWith('#') || target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>CSS without anything that loads or runs: outside <c>url()</c>s, imports, expressions and bindings.</summary>
    private static string SafeCss(string css)
    {
        css = CssImport().Replace(css, "");
        css = CssUrl().Replace(css, m => SafeInlineImage(m.Groups["url"].Value) ? m.Value : "none");
        return CssActive().Replace(css, "");
    }

    private static string? DataUri(MimePart part)
    {
        if (part.Content is null || !part.ContentType.MediaType.Equals("image", StringComparison.OrdinalIgnoreCase)
            || part.ContentType.MediaSubtype.Contains("svg", StringComparison.OrdinalIgnoreCase))
            return null;
        using var stream = new MemoryStream();
        part.Content.DecodeTo(stream);
        if (stream.Length is 0 or > MaxPictureBytes) return null;
        return $"data:{part.ContentType.MimeType.ToLowerInvariant()};base64,{Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length)}";
    }

    [GeneratedRegex(@"(?<quote>[""']?)cid:(?<id>[^""'\s>)]+)\k<quote>", RegexOptions.IgnoreCase)]
    private static partial Regex CidPictures();

    [GeneratedRegex(@"^data:image/(png|jpe?g|gif|bmp|webp|avif);base64,[A-Za-z0-9+/=\s]*$", RegexOptions.IgnoreCase)]
    private static partial Regex InlinePicture();

    [GeneratedRegex(@"@import[^;]*;?", RegexOptions.IgnoreCase)]
    private static partial Regex CssImport();

    [GeneratedRegex(@"url\(\s*(?:""(?<url>[^""]*)""|'(?<url>[^']*)'|(?<url>[^)\s""']*))\s*\)", RegexOptions.IgnoreCase)]
    private static partial Regex CssUrl();

    [GeneratedRegex(@"expression\s*\(|-moz-binding|behavior\s*:|javascript:", RegexOptions.IgnoreCase)]
    private static partial Regex CssActive();
}
