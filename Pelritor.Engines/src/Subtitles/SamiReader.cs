/*
 * Turns SAMI markup into a SubtitleDocument in a single pass through Read. Read takes the title,
 * cuts the text down to the body, and splits the body at each SYNC tag into timed runs. It splits
 * each run at its P tags into cues, each tagged with an upper-cased class. Only the busiest class
 * is kept, along with any cues that have no class. Each cue ends where the next one starts. The
 * language comes from LanguageOf, which looks up the chosen class's CSS rule in the full original
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Pelritor.Engines.Subtitles;

/// <summary>
/// Reads a SAMI file: HTML markup that carries the cue time in &lt;SYNC START=..&gt;
/// and the text in paragraphs tagged with a class. The class with the most
/// non-empty cues is kept, and its language is taken from the document's own
/// style block.
/// </summary>
internal static partial class SamiReader
{
    public static SubtitleDocument Read(string text)
    {
        SubtitleDocument document = new SubtitleDocument();

        Match title = Title().Match(text);
        if (title != null && title.Success)
        {
            // The title is set only when its decoded and trimmed text is non-empty.
            string value = WebUtility.HtmlDecode(title.Groups["text"].Value).Trim();
            if (value != null && value.Length > 0)
            {
                document.Title = value;
            }
        }

        Match body = BodyStart().Match(text);
        // Without a body tag the whole text is scanned. Comments are removed before searching for
        // SYNC tags, so commented-out cues are never counted.
        string markup = body != null && body.Success ? text.Substring(body.Index + body.Length) : text;
        markup = Comment().Replace(markup, "");

        MatchCollection syncs = Sync().Matches(markup);
        List<(TimeSpan At, string Class, string Text)> cues =
            new List<(TimeSpan At, string Class, string Text)>();

        for (int index = 0; index < syncs.Count; index++)
        {
            int value;
            // A start that doesn't fit in an int, for example one too large, skips that SYNC. A
            // negative start is clamped to zero below.
            if (!int.TryParse(syncs[index].Groups["start"].Value, System.Globalization.NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
            {
                continue;
            }

            int from = syncs[index].Index + syncs[index].Length;
            int to = index + 1 < syncs.Count ? syncs[index + 1].Index : markup.Length;
            // A run reaches up to the next SYNC tag. For the last run, BodyEnd removes everything
            // from the closing body or sami tag onward.
            string run = BodyEnd().Replace(markup.Substring(from, to - from), "");
            TimeSpan at = TimeSpan.FromMilliseconds(System.Math.Max(0, value));

            MatchCollection paragraphs = Paragraph().Matches(run);
            if (paragraphs.Count == 0)
            {
                cues.Add((at, "", Text(run)));
                continue;
            }
            for (int i = 0; i < paragraphs.Count; i++)
            {
                // A paragraph has no closing tag to rely on, so its text runs up to the next P tag
                // or the end of the run.
                int end = i + 1 < paragraphs.Count ? paragraphs[i + 1].Index : run.Length;
                string html = run.Substring(paragraphs[i].Index + paragraphs[i].Length, end - (paragraphs[i].Index + paragraphs[i].Length));
                Match name = ClassAttribute().Match(paragraphs[i].Groups["attributes"].Value);
                // Class names are upper-cased so that differently cased spellings group together,
                // and so that LanguageOf matches case-insensitively.
                string className = name != null && name.Success ? name.Groups["name"].Value.ToUpperInvariant() : "";
                cues.Add((at, className, Text(html)));
            }
        }

        // GroupBy keeps groups in order of first appearance, which breaks ties. If ENCC and FRCC
        // both have 3 non-empty cues and ENCC appears first, ENCC is chosen.
        string chosen = cues
            .Where(e => e.Class.Length > 0 && SubtitleMarkup.PlainText(e.Text).Trim().Length > 0)
            .GroupBy(e => e.Class).Select((g, order) => new { g.Key, Count = g.Count(), Order = order })
            .OrderByDescending(g => g.Count).ThenBy(g => g.Order).Select(g => g.Key).FirstOrDefault() ?? "";

        // OrderBy is stable, so cues with the same start time keep their order in the document.
        List<(TimeSpan At, string Class, string Text)> kept = cues
            .Where(e => e.Class.Length == 0 || e.Class == chosen)
            .OrderBy(e => e.At).ToList();

        for (int index = 0; index < kept.Count; index++)
        {
            TimeSpan until = index + 1 < kept.Count ? kept[index + 1].At : kept[index].At + SubtitleDocument.DefaultDuration;
            // A cue whose next cue starts at the same time would have zero length and is skipped.
            // For cues at 1000, 1000 and 2500, only the second and third are added: 1000–2500, and
            // 2500 to 2500 plus DefaultDuration.
            if (until == kept[index].At && index + 1 < kept.Count)
            {
                continue;
            }
            document.Add(kept[index].At, until, kept[index].Text);
        }

        if (chosen.Length > 0)
        {
            string language = LanguageOf(text, chosen);
            if (language != null)
            {
                document.Language = language;
            }
        }
        return document;
    }

    private static string Text(string html)
    {
        // &nbsp; is routinely unterminated in a SAMI file, so the pattern must not require the ';'.
        return SubtitleMarkup.FromHtml(Whitespace().Replace(LooseNbsp().Replace(html, "&nbsp;"), " "), true);
    }
    [GeneratedRegex("&nbsp;?", RegexOptions.IgnoreCase)]
    private static partial Regex LooseNbsp();

    private static string? LanguageOf(string text, string className)
    {
        // The whole original text is searched, because the style block sits outside the body.
        Match rule = Regex.Match(text, @"\." + Regex.Escape(className) + @"\s*\{(?<rule>[^}]*)\}", RegexOptions.IgnoreCase);
        if (!rule.Success)
        {
            return null;
        }
        Match value = Lang().Match(rule.Groups["rule"].Value);
        return value != null && value.Success ? value.Groups["value"].Value : null;
    }

    [GeneratedRegex(@"<title[^>]*>(?<text>.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Title();
    [GeneratedRegex(@"<body[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BodyStart();
    [GeneratedRegex(@"</body\s*>.*|</sami\s*>.*", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex BodyEnd();
    [GeneratedRegex(@"<!--.*?-->", RegexOptions.Singleline)]
    private static partial Regex Comment();
    [GeneratedRegex(@"<sync\b[^>]*?start\s*=\s*[""']?(?<start>-?\d+)[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Sync();
    [GeneratedRegex(@"<p\b(?<attributes>[^>]*)>", RegexOptions.IgnoreCase)]
    private static partial Regex Paragraph();
    [GeneratedRegex(@"class\s*=\s*[""']?(?<name>[\w-]+)", RegexOptions.IgnoreCase)]
    private static partial Regex ClassAttribute();
    /// <summary>
    /// Takes a two- or three-letter code with optional hyphenated subtags, for example "en-US" from
    /// "lang: en-US;".
    /// </summary>
    [GeneratedRegex(@"lang\s*:\s*(?<value>[A-Za-z]{2,3}(?:-[A-Za-z0-9]+)*)", RegexOptions.IgnoreCase)]
    private static partial Regex Lang();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
