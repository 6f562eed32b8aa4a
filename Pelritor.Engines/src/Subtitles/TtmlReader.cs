/*
 * Turns TTML text into a SubtitleDocument. Read parses the XML once, builds a Context holding the
 * frame rate, the tick rate and the style elements keyed by id, and then walks the body. Visit
 * descends through div and p elements and passes each parent's begin and end down, so times
 * accumulate along the tree. Each p becomes one cue whose text AppendContent builds from spans, br
 * elements and i, b, u or font colour tags. Time turns clock values and offset values into spans,
 * using the Context's rates for frames and ticks.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Pelritor.Engines.Subtitles;

/// <summary>The TTML reader: timed-text XML with its frame and tick timebases,
/// styles and colours.</summary>
internal static partial class TtmlReader
{
    public static SubtitleDocument Read(string text)
    {
        XDocument document;
        // Whitespace is kept so that spaces lying between spans stay in the text; AppendContent
        // later collapses each run to a single space.
        try { document = XDocument.Parse(text, LoadOptions.PreserveWhitespace); }
        catch (XmlException exception) { throw new InvalidDataException("The TTML file is not valid XML: " + exception.Message, exception); }

        var root = document.Root ?? throw new InvalidDataException("The TTML file is empty.");
        var result = new SubtitleDocument { Language = Attribute(root, "lang") };
        // Example: frameRate 30 with frameRateMultiplier "1000 1001" gives about 29.97. If two
        // styles share an id, the first one wins.
        var context = new Context(
            Number(Attribute(root, "frameRate"), 30) * Ratio(Attribute(root, "frameRateMultiplier")),
            Number(Attribute(root, "tickRate"), 0),
            root.Descendants()
                .Where(e => e.Name.LocalName == "style" && Attribute(e, "id") is not null)
                .GroupBy(e => Attribute(e, "id")!)
                .ToDictionary(g => g.Key, g => g.First()));
        // When no tick rate is given, the frame rate is used, so with 30 fps "60t" reads as 2
        // seconds.
        if (context.TickRate <= 0)
            context = context with { TickRate = context.FrameRate > 0 ? context.FrameRate : 1 };
        var title = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "title");
        if (title is not null && title.Value.Trim().Length > 0)
            result.Title = title.Value.Trim();

        // Only a body that is a direct child of the root is read.
        var body = root.Elements().FirstOrDefault(e => e.Name.LocalName == "body");
        if (body is not null) Visit(body, TimeSpan.Zero, null, result, context);
        return result;
    }

    private static void Visit(XElement element, TimeSpan parentBegin, TimeSpan? parentEnd,
                              SubtitleDocument document, Context context)
    {
        // Begin and end are both offsets from the parent's begin, while dur counts from the
        // element's own begin. With a div at 10s, a p with begin 2s and end 5s runs from 12s to
        // 15s; with begin 2s and dur 5s it runs from 12s to 17s. With neither, the p keeps the
        // parent's end.
        var begin = parentBegin + (Time(Attribute(element, "begin"), context) ?? TimeSpan.Zero);
        var end = Time(Attribute(element, "end"), context) is { } endOffset ? parentBegin + endOffset
            : Time(Attribute(element, "dur"), context) is { } duration ? begin + duration : parentEnd;
        if (element.Name.LocalName == "p")
        {
            var content = new StringBuilder();
            AppendContent(element, content, context);
            document.Add(begin, end ?? begin + SubtitleDocument.DefaultDuration, content.ToString());
            return;
        }
        // Only div and p children are followed; any other element outside a p is skipped.
        foreach (var child in element.Elements().Where(c => c.Name.LocalName is "div" or "p"))
            Visit(child, begin, end, document, context);
    }

    private static void AppendContent(XElement element, StringBuilder sb, Context context)
    {
        // Tags open in list order and close in reverse, so ["i", "#FF0000"] gives <i><font
        // color="#FF0000">…</font></i>.
        var styles = Styles(element, context);
        foreach (var style in styles)
            sb.Append(style.StartsWith('#') ? "<font color=\"" + style + "\">" : "<" + style + ">");
        foreach (var node in element.Nodes())
        {
            switch (node)
            {
                // Newlines in the source text become spaces; a line break comes only from br.
                case XText text: sb.Append(Whitespace().Replace(text.Value, " ")); break;
                case XElement child when child.Name.LocalName is "br": sb.Append('\n'); break;
                case XElement child when child.Name.LocalName is "span":
                    AppendContent(child, sb, context); break;
            }
        }
        foreach (var style in Enumerable.Reverse(styles))
            sb.Append(style.StartsWith('#') ? "</font>" : "</" + style + ">");
    }

    /// <summary>
    /// Referenced styles apply in attribute order and the element's own attributes apply last. A
    /// reference to another style inside a style is not followed, and unknown ids are skipped.
    /// </summary>
    private static List<string> Styles(XElement element, Context context)
    {
        var applied = new List<XElement>();
        foreach (var reference in (Attribute(element, "style") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (context.Styles.TryGetValue(reference, out var style)) applied.Add(style);
        applied.Add(element);

        var result = new List<string>();
        foreach (var source in applied)
        {
            var fontStyle = Attribute(source, "fontStyle");
            if ((fontStyle == "italic" || fontStyle == "oblique") && !result.Contains("i")) result.Add("i");
            if (Attribute(source, "fontWeight") == "bold" && !result.Contains("b")) result.Add("b");
            if ((Attribute(source, "textDecoration")?.Contains("underline", StringComparison.Ordinal) ?? false)
                && !result.Contains("u")) result.Add("u");
            var color = Attribute(source, "color");
            if (color is not null)
            {
                var parsed = SubtitleMarkup.ParseColor(color);
                // A later colour replaces an earlier one. A parsed #FFFFFF adds no tag and leaves
                // any earlier colour in place.
                if (parsed is not null && parsed != "#FFFFFF")
                {
                    result.RemoveAll(s => s.StartsWith('#'));
                    result.Add(parsed);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Matching on the local name ignores the namespace, so tts:color and color both match; the
    /// first such attribute wins.
    /// </summary>
    private static string? Attribute(XElement element, string localName)
        => element.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value.Trim();

    internal static TimeSpan? Time(string? value, double frameRate, double tickRate)
        => Time(value, new Context(frameRate, tickRate, new()));

    private static TimeSpan? Time(string? value, Context context)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // "01:02:03.5" gives 3723.5 s, and "00:00:01:15" at 30 fps gives 1.5 s.
        var clock = Clock().Match(value);
        if (clock.Success)
        {
            var seconds = int.Parse(clock.Groups["h"].Value, CultureInfo.InvariantCulture) * 3600.0
                        + int.Parse(clock.Groups["m"].Value, CultureInfo.InvariantCulture) * 60.0
                        + double.Parse(clock.Groups["s"].Value, CultureInfo.InvariantCulture);
            if (clock.Groups["frames"].Success && context.FrameRate > 0)
                seconds += double.Parse(clock.Groups["frames"].Value, CultureInfo.InvariantCulture) / context.FrameRate;
            return TimeSpan.FromSeconds(seconds);
        }
        var offset = Offset().Match(value);
        if (offset.Success)
        {
            // "1.5m" gives 90 s and "500ms" gives 0.5 s. A bare number without a unit does not
            // match.
            var number = double.Parse(offset.Groups["n"].Value, CultureInfo.InvariantCulture);
            var seconds = offset.Groups["unit"].Value switch
            {
                "h" => number * 3600,
                "m" => number * 60,
                "ms" => number / 1000,
                "f" => context.FrameRate > 0 ? number / context.FrameRate : 0,
                "t" => context.TickRate > 0 ? number / context.TickRate : 0,
                _ => number,
            };
            return TimeSpan.FromSeconds(seconds);
        }
        // Any other form returns null, and Visit treats that as if the attribute were absent.
        return null;
    }

    /// <summary>
    /// A value that is zero, negative or unparsable falls back to the default.
    /// </summary>
    private static double Number(string? text, double fallback)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : fallback;
    /// <summary>
    /// "1000 1001" gives 0.999. Anything other than two positive numbers gives 1.
    /// </summary>
    private static double Ratio(string? text)
    {
        var parts = text?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts is { Length: 2 }
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator)
            && numerator > 0 && denominator > 0 ? numerator / denominator : 1;
    }

    [GeneratedRegex(@"^(?<h>\d+):(?<m>\d{2}):(?<s>\d{2}(?:\.\d+)?)(?::(?<frames>\d+(?:\.\d+)?))?$")]
    private static partial Regex Clock();
    [GeneratedRegex(@"^(?<n>\d+(?:\.\d+)?)(?<unit>h|ms|m|s|f|t)$")]
    private static partial Regex Offset();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    private sealed record Context(double FrameRate, double TickRate, Dictionary<string, XElement> Styles);
}
