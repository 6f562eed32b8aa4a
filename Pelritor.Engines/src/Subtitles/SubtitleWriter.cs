/*
 * Turns a SubtitleDocument into the bytes of one of eight text subtitle formats. Write picks a
 * builder by format name; each builder walks document.Cues in order and returns a string, which
 * Write encodes as UTF-8, adding a byte-order mark for some formats. Builders that keep styling go
 * through SubtitleMarkup.Tokens and map its text, line-break, open and close tokens onto their own
 * tags, while LRC, MicroDVD and plain text flatten cues with SubtitleMarkup.PlainText. Timestamps
 * come from SubtitleTime helpers, and no state is shared between calls.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace Pelritor.Engines.Subtitles;

internal static class SubtitleWriter
{
    /// <summary>
    /// These are exactly the names Write's switch accepts, in lower case; any other string,
    /// including "SRT", throws NotSupportedException.
    /// </summary>
    public static readonly string[] Formats = ["srt", "ass", "vtt", "smi", "lrc", "ttml", "sub", "txt"];

    /// <summary>The fps MicroDVD times are expressed in.</summary>
    internal const double MicroDvdFps = 23.976;

    /// <summary>
    /// The second tuple item picks the byte-order mark: srt, ass, smi, sub and txt get the
    /// three-byte UTF-8 preamble, while vtt, lrc and ttml are written without one.
    /// </summary>
    public static byte[] Write(SubtitleDocument document, string format)
    {
        var (text, utf8) = format switch
        {
            "srt" => (Srt(document), true),
            "ass" => (Ass(document), true),
            "vtt" => (Vtt(document), false),
            "smi" => (Sami(document), true),
            "lrc" => (Lrc(document), false),
            "ttml" => (Ttml(document), false),
            "sub" => (MicroDvd(document), true),
            "txt" => (PlainText(document), true),
            _ => throw new NotSupportedException("Subtitles can't be written as '" + format + "'."),
        };
        byte[] preamble = utf8 ? Encoding.UTF8.GetPreamble() : [];
        // The body encoder is built without a preamble, so the mark appears at most once, from the
        // copy of preamble placed ahead of the body.
        byte[] body = new UTF8Encoding(false).GetBytes(text);
        var output = new byte[preamble.Length + body.Length];
        int o = 0;
        preamble.CopyTo(output, o); o += preamble.Length;
        body.CopyTo(output, o); o += body.Length;
        return output;
    }

    /// <summary>
    /// Cues are numbered from 1, times use a comma before the milliseconds, line breaks in the text
    /// become CRLF, and a blank line ends each cue; markup in cue.Text is passed through unchanged.
    /// </summary>
    private static string Srt(SubtitleDocument document)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < document.Cues.Count; i++)
        {
            var cue = document.Cues[i];
            sb.Append(CultureInfo.InvariantCulture, $"{i + 1}\r\n").Append(CultureInfo.InvariantCulture, $"{SubtitleTime.Milliseconds(cue.Start, ',')} --> {SubtitleTime.Milliseconds(cue.End, ',')}\r\n")
              .Append(cue.Text.Replace("\n", "\r\n")).Append("\r\n\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The header is "WEBVTT", an optional Language line and then a blank line, after which every
    /// cue is a timing line, its text and a blank line.
    /// </summary>
    private static string Vtt(SubtitleDocument document)
    {
        var sb = new StringBuilder("WEBVTT\n");
        if (!string.IsNullOrEmpty(document.Language))
            sb.Append("Language: ").Append(document.Language).Append('\n');
        sb.Append('\n');
        foreach (var cue in document.Cues)
        {
            sb.Append(SubtitleTime.Milliseconds(cue.Start, '.')).Append(" --> ").Append(SubtitleTime.Milliseconds(cue.End, '.')).Append('\n');
            // For each opened font this records whether a <c.> class was written, so its close
            // emits </c> only when its open did; colors that ColorName can't name are dropped at
            // both ends, and a stray close with an empty stack writes nothing.
            var colored = new Stack<bool>();
            foreach (var token in SubtitleMarkup.Tokens(cue.Text))
                switch (token.Kind)
                {
                    case MarkupKind.Text:
                        // After escaping, "--&gt;" is shortened to "-&gt;", so the "-->" arrow
                        // that separates cue times never appears inside cue text.
                        sb.Append(Escape(token.Value).Replace("--&gt;", "-&gt;"));
                        break;
                    case MarkupKind.LineBreak:
                        sb.Append('\n');
                        break;
                    case MarkupKind.Open:
                        if (token.IsColor)
                        {
                            string? color = SubtitleMarkup.ColorName(token.Value);
                            colored.Push(color != null);
                            if (color != null) sb.Append("<c.").Append(color).Append('>');
                        }
                        else sb.Append('<').Append(token.Value).Append('>');
                        break;
                    case MarkupKind.Close:
                        if (token.Value == "font")
                        {
                            if (colored.Count > 0 && colored.Pop()) sb.Append("</c>");
                        }
                        else sb.Append("</").Append(token.Value).Append('>');
                        break;
                }
            sb.Append("\n\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The ampersand is replaced first so the entities made by the later replacements aren't
    /// escaped twice; "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
    /// </summary>
    private static string Escape(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// The header fixes a 1920 by 1080 play resolution and a single Default style, and each cue
    /// becomes a Dialogue line on layer 0 with zero margins and no name or effect; newlines in the
    /// title become spaces because header fields take one line.
    /// </summary>
    private static string Ass(SubtitleDocument document)
    {
        var sb = new StringBuilder();
        sb.Append("[Script Info]\r\n");
        if (!string.IsNullOrEmpty(document.Title))
            sb.Append("Title: ").Append(document.Title!.Replace('\n', ' ')).Append("\r\n");
        sb.Append("ScriptType: v4.00+\r\nWrapStyle: 0\r\nScaledBorderAndShadow: yes\r\nPlayResX: 1920\r\nPlayResY: 1080\r\n\r\n");
        // The colors are &HAABBGGRR.
        sb.Append("[V4+ Styles]\r\n");
        sb.Append("Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\r\n");
        sb.Append("Style: Default,Arial,64,&H00FFFFFF,&H000000FF,&H00000000,&H80000000,0,0,0,0,100,100,0,0,1,3,1,2,60,60,50,1\r\n\r\n");
        sb.Append("[Events]\r\n");
        sb.Append("Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\r\n");
        foreach (var cue in document.Cues)
            sb.Append("Dialogue: 0,").Append(SubtitleTime.Centiseconds(cue.Start)).Append(',')
              .Append(SubtitleTime.Centiseconds(cue.End)).Append(",Default,,0,0,0,,").Append(AssText(cue.Text)).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Braces in text turn into parentheses because ASS reads {...} as override blocks. A color
    /// open pushes its hex and switches color; a close pops it and switches back to the enclosing
    /// color, or writes an empty \c when none is left. Other tags become on and off switches, so
    /// "i" gives {\i1} and {\i0}.
    /// </summary>
    internal static string AssText(string text)
    {
        var sb = new StringBuilder();
        var colored = new Stack<string>();      // hex, for closing
        foreach (var token in SubtitleMarkup.Tokens(text))
            switch (token.Kind)
            {
                case MarkupKind.Text:
                    sb.Append(token.Value.Replace("{", "(").Replace("}", ")"));
                    break;
                case MarkupKind.LineBreak:
                    sb.Append("\\N");
                    break;
                case MarkupKind.Open:
                    if (token.IsColor)
                    {
                        colored.Push(token.Value);
                        sb.Append("{\\c").Append(AssColor(token.Value)).Append('}');
                    }
                    else sb.Append("{\\").Append(token.Value).Append("1}");
                    break;
                case MarkupKind.Close:
                    if (token.Value == "font")
                    {
                        if (colored.Count > 0) colored.Pop();
                        sb.Append("{\\c").Append(colored.Count > 0 ? AssColor(colored.Peek()) : "").Append('}');
                    }
                    else sb.Append("{\\").Append(token.Value).Append("0}");
                    break;
            }
        // Since text braces were already replaced, "}{" can only join two generated blocks, and
        // removing it merges them: "{\i1}{\b1}" becomes "{\i1\b1}".
        return sb.ToString().Replace("}{", "");
    }

    /// <summary>
    /// Expects "#RRGGBB" and reorders it into ASS's blue-green-red order: "#FF8000" becomes
    /// "&amp;H0080FF&amp;"; shorter input makes the range slices throw.
    /// </summary>
    private static string AssColor(string hex) => $"&H{hex[5..7]}{hex[3..5]}{hex[1..3]}&";

    /// <summary>
    /// The class name and language in the style block come from document.GuessLanguage, and every
    /// cue opens a SYNC at its start time, rounded to whole milliseconds.
    /// </summary>
    private static string Sami(SubtitleDocument document)
    {
        string language = document.GuessLanguage();
        var (cls, name) = SamiClass(language);
        var sb = new StringBuilder();
        sb.Append("<SAMI>\r\n<HEAD>\r\n<TITLE>").Append(Escape(document.Title ?? "")).Append("</TITLE>\r\n");
        sb.Append("<STYLE TYPE=\"text/css\">\r\n<!--\r\n");
        sb.Append("P { margin-left: 8pt; margin-right: 8pt; margin-bottom: 2pt; margin-top: 2pt; text-align: center; font-size: 20pt; font-family: sans-serif; font-weight: normal; color: white; }\r\n");
        sb.Append('.').Append(cls).Append(" { Name: ").Append(name).Append("; lang: ").Append(language).Append("; SAMIType: CC; }\r\n");
        sb.Append("-->\r\n</STYLE>\r\n</HEAD>\r\n<BODY>\r\n");
        for (int i = 0; i < document.Cues.Count; i++)
        {
            var cue = document.Cues[i];
            sb.Append(CultureInfo.InvariantCulture, $"<SYNC Start={(long)Math.Round(cue.Start.TotalMilliseconds)}><P Class={cls}>")
              .Append(Html(cue.Text, "<br>")).Append("\r\n");
            // Clear the caption when the next one doesn't follow straight away.
            TimeSpan? gap = i + 1 < document.Cues.Count ? document.Cues[i + 1].Start - cue.End : null;
            // A cue ending at 5000 ms followed by one starting at 5000 ms gets no clearing SYNC,
            // while a next start of 5200 ms gives a blank at 5000; the last cue is always cleared.
            if (gap is null || gap.Value > TimeSpan.Zero)
                sb.Append(CultureInfo.InvariantCulture, $"<SYNC Start={(long)Math.Round(cue.End.TotalMilliseconds)}><P Class={cls}>&nbsp;\r\n");
        }
        sb.Append("</BODY>\r\n</SAMI>\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Only the subtag before the first hyphen counts, lowercased, so "en-US" gives ("ENCC",
    /// "English"); an unlisted code like "fr" gives "FRCC" with the name from CultureName.
    /// </summary>
    private static (string Class, string Name) SamiClass(string language)
    {
        string code = language.Split('-')[0].ToLowerInvariant();
        return code switch
        {
            "ko" => ("KRCC", "Korean"),
            "en" => ("ENCC", "English"),
            "ja" => ("JPCC", "Japanese"),
            "zh" => ("ZHCC", "Chinese"),
            _ => (code.ToUpperInvariant() + "CC", CultureName(code)),
        };
    }

    private static string CultureName(string code)
    {
        // When .NET doesn't know the code, the raw code stands in as the language name.
        try { return CultureInfo.GetCultureInfo(code).EnglishName; }
        catch (CultureNotFoundException) { return code; }
    }

    /// <summary>
    /// Any token that isn't text, a line break or an open is written as a closing tag, and color
    /// opens become font tags carrying the token value.
    /// </summary>
    private static string Html(string text, string lineBreak) => string.Concat(SubtitleMarkup.Tokens(text).Select(token => token.Kind switch
    {
        MarkupKind.Text => Escape(token.Value),
        MarkupKind.LineBreak => lineBreak,
        MarkupKind.Open => token.IsColor ? "<font color=\"" + token.Value + "\">" : "<" + token.Value + ">",
        _ => "</" + token.Value + ">",
    }));

    private static string Lrc(SubtitleDocument document)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(document.Title))
            sb.Append("[ti:").Append(document.Title!.Replace('\n', ' ').Replace("]", ")")).Append("]\r\n");
        for (int i = 0; i < document.Cues.Count; i++)
        {
            var cue = document.Cues[i];
            // Each cue is flattened to one line: markup removed, lines trimmed and joined with
            // single spaces.
            string likeSrt = string.Join(" ", SubtitleMarkup.PlainText(cue.Text).Split('\n', StringSplitOptions.TrimEntries));
            sb.Append('[').Append(SubtitleTime.Lrc(cue.Start)).Append(']').Append(likeSrt).Append("\r\n");
            TimeSpan? gap = i + 1 < document.Cues.Count ? document.Cues[i + 1].Start - cue.End : null;
            // An empty timestamp marks where a cue ends; it follows the last cue and any cue whose
            // gap to the next is at least 10 ms, so a 5 ms gap is merged into the next start.
            if (gap is null || gap.Value >= TimeSpan.FromMilliseconds(10))
                sb.Append('[').Append(SubtitleTime.Lrc(cue.End)).Append("]\r\n");
        }
        return sb.ToString();
    }

    private static string Ttml(SubtitleDocument document)
    {
        var sb = new StringBuilder();
        // The declaration is omitted here and prepended as a string at the end, so it names UTF-8
        // whatever the writer would report for its StringBuilder output.
        var settings = new XmlWriterSettings { Indent = true, NewLineChars = "\n", Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true };
        using (var writer = XmlWriter.Create(sb, settings))
        {
            writer.WriteStartElement("tt", "http://www.w3.org/ns/ttml");
            writer.WriteAttributeString("xmlns", "tts", null, "http://www.w3.org/ns/ttml#styling");
            writer.WriteAttributeString("xmlns", "ttm", null, "http://www.w3.org/ns/ttml#metadata");
            writer.WriteAttributeString("xml", "lang", null, document.GuessLanguage());
            writer.WriteStartElement("head", "http://www.w3.org/ns/ttml");
            if (!string.IsNullOrEmpty(document.Title))
            {
                writer.WriteStartElement("metadata", "http://www.w3.org/ns/ttml");
                writer.WriteElementString("title", "http://www.w3.org/ns/ttml#metadata", document.Title);
                writer.WriteEndElement();
            }
            writer.WriteStartElement("styling", "http://www.w3.org/ns/ttml");
            writer.WriteStartElement("style", "http://www.w3.org/ns/ttml");
            writer.WriteAttributeString("xml", "id", null, "default");
            writer.WriteAttributeString("color", "http://www.w3.org/ns/ttml#styling", "white");
            writer.WriteAttributeString("fontFamily", "http://www.w3.org/ns/ttml#styling", "proportionalSansSerif");
            writer.WriteAttributeString("textAlign", "http://www.w3.org/ns/ttml#styling", "center");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("layout", "http://www.w3.org/ns/ttml");
            // The "bottom" region starts 10% from the left and 75% from the top and spans 80% by
            // 20%, a centered band from 75% to 95% of the height; body points at it and at the
            // "default" style by id.
            writer.WriteStartElement("region", "http://www.w3.org/ns/ttml");
            writer.WriteAttributeString("xml", "id", null, "bottom");
            writer.WriteAttributeString("origin", "http://www.w3.org/ns/ttml#styling", "10% 75%");
            writer.WriteAttributeString("extent", "http://www.w3.org/ns/ttml#styling", "80% 20%");
            writer.WriteAttributeString("displayAlign", "http://www.w3.org/ns/ttml#styling", "after");
            writer.WriteAttributeString("textAlign", "http://www.w3.org/ns/ttml#styling", "center");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("body", "http://www.w3.org/ns/ttml");
            writer.WriteAttributeString("region", "bottom");
            writer.WriteAttributeString("style", "default");
            writer.WriteStartElement("div", "http://www.w3.org/ns/ttml");
            foreach (var cue in document.Cues)
            {
                writer.WriteStartElement("p", "http://www.w3.org/ns/ttml");
                writer.WriteAttributeString("begin", SubtitleTime.Milliseconds(cue.Start, '.'));
                writer.WriteAttributeString("end", SubtitleTime.Milliseconds(cue.End, '.'));
                // WriteRaw writes TtmlContent's markup unescaped, which is why TtmlContent escapes
                // text itself; WriteFullEndElement keeps a separate closing tag even for an empty
                // cue.
                writer.WriteRaw(TtmlContent(cue.Text));
                writer.WriteFullEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + sb + "\n";
    }

    /// <summary>
    /// i, b and u opens map to styled spans and any other open is taken as a color, with its value
    /// used as tts:color; every close becomes &lt;/span&gt;.
    /// </summary>
    private static string TtmlContent(string text) => string.Concat(SubtitleMarkup.Tokens(text).Select(token => token.Kind switch
    {
        MarkupKind.Text => Escape(token.Value),
        MarkupKind.LineBreak => "<br />",
        MarkupKind.Open => token.Value switch
        {
            "i" => "<span tts:fontStyle=\"italic\">",
            "b" => "<span tts:fontWeight=\"bold\">",
            "u" => "<span tts:textDecoration=\"underline\">",
            _ => "<span tts:color=\"" + token.Value + "\">",
        },
        _ => "</span>",
    }));

    private static string MicroDvd(SubtitleDocument document)
    {
        var sb = new StringBuilder();
        // The first line, {1}{1} followed by the rate, records the frame rate the frame numbers
        // below are counted in.
        sb.Append(CultureInfo.InvariantCulture, $"{{1}}{{1}}{MicroDvdFps}\r\n");
        foreach (var cue in document.Cues)
        {
            // Frames are seconds times the rate, rounded: a cue at 10 s lands on frame 240 from
            // 239.76.
            long start = (long)Math.Round(cue.Start.TotalSeconds * MicroDvdFps);
            // The end is at least one frame past the start, so a zero-length cue still spans a
            // frame.
            long end = Math.Max(start + 1, (long)Math.Round(cue.End.TotalSeconds * MicroDvdFps));
            var tokens = SubtitleMarkup.Tokens(cue.Text);
            // Italic is set only when a single i pair wraps the whole cue: first token opens i,
            // last closes it, at least one token lies between, and exactly two tokens have the
            // value "i"; it then marks the whole line with {Y:i}, and other markup is lost to
            // PlainText.
            bool italic = tokens.Count > 2 && tokens[0].Kind == MarkupKind.Open && tokens[0].Value == "i"
                && tokens[^1].Kind == MarkupKind.Close && tokens[^1].Value == "i"
                && tokens.Count(t => t.Value == "i") == 2;
            string text = string.Join("|", SubtitleMarkup.PlainText(cue.Text).Split('\n'));
            // Lines are joined with "|", and braces become parentheses since MicroDVD reads braces
            // as frame numbers and control codes.
            sb.Append(CultureInfo.InvariantCulture, $"{{{start}}}{{{end}}}{(italic ? "{Y:i}" : "")}{text.Replace("{", "(").Replace("}", ")")}\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Timing is dropped; each cue's lines are trimmed, emptied ones removed, and the rest joined
    /// with spaces.
    /// </summary>
    private static string PlainText(SubtitleDocument document)
    {
        var sb = new StringBuilder();
        string? previous = null;
        foreach (var cue in document.Cues)
        {
            string text = string.Join(" ", SubtitleMarkup.PlainText(cue.Text).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // Empty cues are skipped, and a cue equal to the last written one is too; since
            // previous changes only on a write, "Hi", "", "Hi" gives a single "Hi".
            if (text.Length == 0 || text == previous) continue;
            sb.Append(text).Append("\r\n");
            previous = text;
        }
        return sb.ToString();
    }
}
