using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelritor.Engines.Subtitles;

/// <summary>
/// The markup every cue's text is kept in: literal text with '\n' line breaks and the tags
/// <c>&lt;i&gt;</c>, <c>&lt;b&gt;</c>, <c>&lt;u&gt;</c> and <c>&lt;font color="#RRGGBB"&gt;</c>, each
/// closed in order. Anything else that looks like a tag is text.
/// </summary>
internal static partial class SubtitleMarkup
{
    private static readonly (string Name, string Hex)[] Named =
    [
        ("white", "#FFFFFF"), ("lime", "#00FF00"), ("cyan", "#00FFFF"), ("red", "#FF0000"),
        ("yellow", "#FFFF00"), ("magenta", "#FF00FF"), ("blue", "#0000FF"), ("black", "#000000"),
        ("aqua", "#00FFFF"), ("fuchsia", "#FF00FF"), ("green", "#008000"), ("gray", "#808080"),
        ("grey", "#808080"), ("silver", "#C0C0C0"), ("maroon", "#800000"), ("olive", "#808000"),
        ("navy", "#000080"), ("purple", "#800080"), ("teal", "#008080"), ("orange", "#FFA500"),
    ];

    /// <summary>The text in the one canonical form: line ends as '\n', tags lower case and
    /// balanced, colours as #RRGGBB, no white space at either end of a line or of the text.</summary>
    public static string Normalize(string text)
    {
        var builder = new StringBuilder();
        foreach (var token in Tokens(text.Replace("\r\n", "\n").Replace('\r', '\n')))
            builder.Append(token.Kind switch
            {
                MarkupKind.Text => token.Value,
                MarkupKind.LineBreak => "\n",
                MarkupKind.Open => token.IsColor ? "<font color=\"" + token.Value + "\">" : "<" + token.Value + ">",
                _ => "</" + token.Value + ">",
            });
        return BlankEnds().Replace(builder.ToString().Trim(), "\n");
    }

    /// <summary>The text with every tag taken out.</summary>
    public static string PlainText(string text)
        => string.Concat(Tokens(text).Select(token => token.Kind switch
        {
            MarkupKind.Text => token.Value,
            MarkupKind.LineBreak => "\n",
            _ => "",
        }));

    /// <summary>The text split into runs, line breaks and tags. A colour opens with its
    /// #RRGGBB and closes as "font"; a closing tag with nothing open is dropped and whatever
    /// is still open at the end is closed.</summary>
    public static List<MarkupToken> Tokens(string text)
    {
        var tokens = new List<MarkupToken>();
        var open = new List<string>();   // "i", "b", "u", "font", or "" for a font without a colour
        var run = new StringBuilder();
        void Flush()
        {
            if (run.Length > 0) tokens.Add(new(MarkupKind.Text, run.ToString()));
            run.Clear();
        }
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\n')
            {
                Flush();
                tokens.Add(new(MarkupKind.LineBreak, "\n"));
                continue;
            }
            if (c == '<' && Tag().Match(text, i) is { Success: true } tag)
            {
                string name = tag.Groups["name"].Value.ToLowerInvariant();
                bool closing = tag.Groups["close"].Success;
                Flush();
                i += tag.Length - 1;
                if (!closing)
                {
                    string? color = name == "font" ? ParseColor(ColorAttribute().Match(tag.Groups["attributes"].Value).Groups["color"].Value) : null;
                    open.Add(name == "font" && color is null ? "" : name);
                    if (name != "font" || color is not null)
                        tokens.Add(new(MarkupKind.Open, color ?? name));
                    continue;
                }
                int at = name == "font" ? open.FindLastIndex(o => o is "font" or "") : open.LastIndexOf(name);
                if (at < 0)
                    continue;
                // Closing an outer tag closes the ones opened inside it first.
                for (int j = open.Count - 1; j >= at; j--)
                {
                    if (open[j].Length > 0)
                        tokens.Add(new(MarkupKind.Close, open[j]));
                }
                open.RemoveRange(at, open.Count - at);
                continue;
            }
            run.Append(c);
        }
        Flush();
        for (int j = open.Count - 1; j >= 0; j--)
            if (open[j].Length > 0)
                tokens.Add(new(MarkupKind.Close, open[j]));
        return tokens;
    }

    /// <summary>The WebVTT class of a #RRGGBB colour, or null when it has none.</summary>
    public static string? ColorName(string hex)
        => Named.Take(8).FirstOrDefault(n => n.Hex.Equals(hex, StringComparison.OrdinalIgnoreCase)).Name;

    /// <summary>A colour as #RRGGBB: #RGB, #RRGGBB (or the digits alone), #RRGGBBAA,
    /// rgb()/rgba() and the CSS basic names; null for anything else.</summary>
    public static string? ParseColor(string? text)
    {
        var value = (text ?? "").Trim().Trim('"', '\'');
        if (value.Length == 0) return null;
        var named = Named.FirstOrDefault(n => n.Name.Equals(value, StringComparison.OrdinalIgnoreCase)).Hex;
        if (named is not null) return named;
        var digits = value.TrimStart('#');
        if (digits.All(char.IsAsciiHexDigit))
        {
            if (digits.Length == 3)
                return ("#" + string.Concat(digits.Select(d => new string(d, 2)))).ToUpperInvariant();
            if (digits.Length is 6 or 8)
                return ("#" + digits[..6]).ToUpperInvariant();
        }
        if (Rgb().Match(value) is { Success: true } rgb)
            return "#" + string.Concat(Enumerable.Range(1, 3).Select(g =>
                Math.Clamp(int.Parse(rgb.Groups[g].Value, CultureInfo.InvariantCulture), 0, 255).ToString("X2", CultureInfo.InvariantCulture)));
        return null;
    }

    /// <summary>
    /// HTML-like cue text in this markup: entities decoded, &lt;br&gt; a line break, &lt;em&gt; and
    /// &lt;strong&gt; italic and bold, colours kept, other tags dropped.
    /// </summary>
    /// <param name="breaksAreSpaces">Whether a line break in the source is only white space, as
    /// in HTML, so that only &lt;br&gt; breaks a line.</param>
    public static string FromHtml(string html, bool breaksAreSpaces)
    {
        var builder = new StringBuilder();
        int last = 0;
        foreach (Match tag in HtmlTag().Matches(html))
        {
            builder.Append(Decode(html[last..tag.Index], breaksAreSpaces));
            last = tag.Index + tag.Length;
            string name = tag.Groups["name"].Value.ToLowerInvariant();
            string close = tag.Groups["close"].Success ? "/" : "";
            switch (name)
            {
                case "br":
                    builder.Append('\n');
                    break;
                case "i" or "em":
                    builder.Append('<').Append(close).Append("i>");
                    break;
                case "b" or "strong":
                    builder.Append('<').Append(close).Append("b>");
                    break;
                case "u":
                    builder.Append('<').Append(close).Append("u>");
                    break;
                case "font" when close.Length > 0:
                    builder.Append("</font>");
                    break;
                case "font":
                    builder.Append("<font color=\"")
                        .Append(ParseColor(ColorAttribute().Match(tag.Groups["attributes"].Value).Groups["color"].Value) ?? "")
                        .Append("\">");
                    break;
            }
        }
        builder.Append(Decode(html[last..], breaksAreSpaces));
        return builder.ToString();
    }

    private static string Decode(string text, bool breaksAreSpaces)
    {
        if (breaksAreSpaces)
            text = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        return WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
    }

    [GeneratedRegex(@"\G<(?<close>/)?(?<name>i|b|u|font)(?<attributes>\s[^<>]*)?>", RegexOptions.IgnoreCase)]
    private static partial Regex Tag();

    [GeneratedRegex(@"<(?<close>/)?(?<name>[A-Za-z][A-Za-z0-9]*)(?<attributes>[^<>]*)>")]
    private static partial Regex HtmlTag();

    [GeneratedRegex(@"color\s*=\s*(?<color>""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex ColorAttribute();

    [GeneratedRegex(@"^rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex Rgb();

    [GeneratedRegex(@"[ \t]*\n[ \t]*")]
    private static partial Regex BlankEnds();
}
