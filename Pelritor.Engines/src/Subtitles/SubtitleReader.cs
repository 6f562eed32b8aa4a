/*
 * Turns subtitle files of ten formats into one SubtitleDocument. Read picks a reader by format
 * name: KRC goes to KrcReader as raw bytes, and every other format is first decoded through
 * SubtitleEncoding, with a leading byte-order mark removed. SrtReader, VttReader, AssReader,
 * LrcReader, KrcReader and MicroDvdReader each walk their input line by line, turn its timing into
 * TimeSpan starts and ends, and call Add on a new document, converting styling into SubtitleMarkup
 * tags where the format has any. Read returns whatever Finish gives back. The WebVTT and KRC
 * readers throw InvalidDataException when their signature is missing.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelritor.Engines.Subtitles;

/// <summary>Reads every subtitle format the converter takes into one <see cref="SubtitleDocument"/>.</summary>
internal static class SubtitleReader
{
    /// <summary>
    /// Lower-case names as Read matches them; every one except krc reaches ReadText, and ass and
    /// ssa share one reader.
    /// </summary>
    public static readonly string[] Formats = ["srt", "ass", "ssa", "vtt", "smi", "lrc", "krc", "ttml", "sub", "scc"];

    /// <summary>
    /// The format must already be lower case, since both switches compare it ordinally; KRC stays
    /// as bytes because its body is masked and compressed, not text.
    /// </summary>
    public static SubtitleDocument Read(string format, byte[] bytes)
    {
        var document = format switch
        {
            "krc" => KrcReader.Read(bytes),
            _ => ReadText(format, SubtitleEncoding.Decode(bytes).TrimStart('\uFEFF')),
        };
        // Every format, KRC included, passes through Finish before the document is returned.
        return document.Finish();
    }

    /// <summary>
    /// krc never arrives here, so any name not listed, including krc, ends in
    /// NotSupportedException.
    /// </summary>
    private static SubtitleDocument ReadText(string format, string text) => format switch
    {
        "srt" => SrtReader.Read(text),
        "ass" or "ssa" => AssReader.Read(text),
        "vtt" => VttReader.Read(text),
        "smi" => SamiReader.Read(text),
        "lrc" => LrcReader.Read(text),
        "ttml" => TtmlReader.Read(text),
        "sub" => MicroDvdReader.Read(text),
        "scc" => SccReader.Read(text),
        _ => throw new NotSupportedException("Subtitles can't be read from '" + format + "'."),
    };

    /// <summary>The text's lines, whatever ends them.</summary>
    internal static string[] Lines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
}

/// <summary>SubRip: numbered blocks of a time line and text, apart by blank lines.</summary>
internal static partial class SrtReader
{
    /// <summary>
    /// Gathers the text lines after each time line and adds them as one cue when a blank line, the
    /// next time line or the end of the text comes; lines before the first time line are dropped
    /// because start is still null.
    /// </summary>
    public static SubtitleDocument Read(string text)
    {
        var document = new SubtitleDocument();
        TimeSpan? start = null, end = null;
        var cue = new List<string>();
        void Flush()
        {
            // A cue is added only when both times are set, and blocks of the form {\…} are removed
            // from its text.
            if (start is { } from && end is { } to)
                document.Add(from, to, AssOverride().Replace(string.Join("\n", cue), ""));
            start = end = null;
            cue.Clear();
        }
        foreach (var line in SubtitleReader.Lines(text))
        {
            if (Timing().Match(line) is { Success: true } timing)
            {
                // A time line starts a cue even without the blank line before it; a number
                // line just before belongs to it, not to the text of the last cue.
                if (cue.Count > 0 && int.TryParse(cue[^1].Trim(), out _)) cue.RemoveAt(cue.Count - 1);
                // The trailing number line is removed before this Flush, so the previous cue is
                // added without it: lines Hi and 2 followed by a time line leave that cue as just
                // Hi.
                Flush();
                // Hours take any number of digits and the fraction up to three, after a comma, dot
                // or colon, as in 00:01:02.5 --> 00:01:04,000; a missing fraction passes an empty
                // group.
                start = SubtitleTime.From(timing.Groups[1].Value, timing.Groups[2].Value, timing.Groups[3].Value, timing.Groups[4].Value);
                end = SubtitleTime.From(timing.Groups[5].Value, timing.Groups[6].Value, timing.Groups[7].Value, timing.Groups[8].Value);
            }
            else if (line.Trim().Length == 0)
                Flush();
            else if (start is not null)
                cue.Add(line);
        }
        // Needed when the text ends without a blank line after the last cue.
        Flush();
        return document;
    }

    [GeneratedRegex(@"^\s*(\d+):(\d{1,2}):(\d{1,2})(?:[,.:](\d{1,3}))?\s*-->\s*(\d+):(\d{1,2}):(\d{1,2})(?:[,.:](\d{1,3}))?")]
    private static partial Regex Timing();

    [GeneratedRegex(@"\{\\[^}]*\}")]
    private static partial Regex AssOverride();
}

/// <summary>WebVTT: a WEBVTT header, then cues of an optional name, a time line and text.</summary>
internal static partial class VttReader
{
    /// <summary>
    /// Splits everything after the header into blocks at blank lines and keeps a block only if its
    /// time line is its first line or, after a cue identifier, its second.
    /// </summary>
    public static SubtitleDocument Read(string text)
    {
        var lines = SubtitleReader.Lines(text);
        // Checked after Read has removed any byte-order mark, so anything else before WEBVTT on
        // the first line fails.
        if (lines.Length == 0 || !lines[0].StartsWith("WEBVTT", StringComparison.Ordinal))
            throw new InvalidDataException("The file is not WebVTT: it does not start with WEBVTT.");
        var document = new SubtitleDocument();
        int i = 1;
        // Header lines run to the first blank line; Language: is the one kept.
        for (; i < lines.Length && lines[i].Trim().Length > 0; i++)
            if (lines[i].StartsWith("Language:", StringComparison.OrdinalIgnoreCase))
                document.Language = lines[i]["Language:".Length..].Trim();
        while (i < lines.Length)
        {
            if (lines[i].Trim().Length == 0) { i++; continue; }
            var block = new List<string>();
            for (; i < lines.Length && lines[i].Trim().Length > 0; i++) block.Add(lines[i]);
            // NOTE, STYLE and REGION blocks have no time line and are passed over with the rest.
            int at = block.FindIndex(l => l.Contains("-->", StringComparison.Ordinal));
            // A block whose arrow line is further down, or doesn't parse as a time line, is
            // skipped whole.
            if (at < 0 || at > 1 || Timing().Match(block[at]) is not { Success: true } timing) continue;
            var payload = string.Join("\n", block.Skip(at + 1));
            // A <c> span becomes a font tag: coloured when its class parses as a colour, as in
            // <c.yellow>, otherwise a bare <font>, which FromHtml turns into an empty color
            // attribute.
            payload = ClassTag().Replace(payload, m => SubtitleMarkup.ParseColor(m.Groups["class"].Value) is { } color
                ? "<font color=\"" + color + "\">" : "<font>");
            // Turning every </c> into </font> keeps the spans paired with the font tags made
            // above.
            payload = payload.Replace("</c>", "</font>");
            // false keeps the payload's own line breaks as breaks instead of treating them as HTML
            // white space.
            document.Add(Time(timing.Groups["start"].Value), Time(timing.Groups["end"].Value), SubtitleMarkup.FromHtml(payload, false));
        }
        return document;
    }

    /// <summary>
    /// Hours are optional: 01:02.500 splits into two parts, giving empty hours, minutes 01, seconds
    /// 02 and fraction 500; 1:01:02 has no fraction and passes an empty one.
    /// </summary>
    private static TimeSpan Time(string text)
    {
        var parts = text.Split(':');
        var seconds = parts[^1].Split('.');
        return SubtitleTime.From(parts.Length > 2 ? parts[0] : "", parts[^2], seconds[0], seconds.Length > 1 ? seconds[1] : "");
    }

    [GeneratedRegex(@"^\s*(?<start>(?:\d+:)?\d{1,2}:\d{1,2}(?:\.\d{1,3})?)\s*-->\s*(?<end>(?:\d+:)?\d{1,2}:\d{1,2}(?:\.\d{1,3})?)")]
    private static partial Regex Timing();

    /// <summary>A class span; its first class that names a colour gives the colour.</summary>
    [GeneratedRegex(@"<c(?:\.(?<class>[^.>\s]+))*(?:\s[^>]*)?>")]
    private static partial Regex ClassTag();
}

/// <summary>Advanced SubStation Alpha and SubStation Alpha: the Dialogue lines of [Events].</summary>
internal static partial class AssReader
{
    /// <summary>
    /// Tracks the current [section] and reads key: value lines; only Dialogue lines in [Events]
    /// become cues, read through the column order of the latest Format line there.
    /// </summary>
    public static SubtitleDocument Read(string text)
    {
        var document = new SubtitleDocument();
        string section = "";
        // Advanced SubStation column order, used until a Format line in [Events] replaces it.
        string[] format = ["Layer", "Start", "End", "Style", "Name", "MarginL", "MarginR", "MarginV", "Effect", "Text"];
        foreach (var line in SubtitleReader.Lines(text))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                // Section names are compared in lower case, so [Events] and [EVENTS] both match.
                section = trimmed.ToLowerInvariant();
                continue;
            }
            int colon = trimmed.IndexOf(':');
            if (colon < 0) continue;
            var key = trimmed[..colon].Trim();
            var value = trimmed[(colon + 1)..].TrimStart();
            // The title check comes before the [Events] filter because Title sits in [Script
            // Info].
            if (section == "[script info]" && key.Equals("Title", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                document.Title = value;
            if (section != "[events]") continue;
            if (key.Equals("Format", StringComparison.OrdinalIgnoreCase))
                format = value.Split(',', StringSplitOptions.TrimEntries);
            else if (key.Equals("Dialogue", StringComparison.OrdinalIgnoreCase))
            {
                // Splitting into at most one piece per column keeps commas inside the last column:
                // with the default order, 0,0:00:01.00,0:00:02.00,Default,,0,0,0,,Hello, world
                // gives Text as Hello, world.
                var fields = value.Split(',', format.Length);
                int Field(string name) => Array.FindIndex(format, f => f.Equals(name, StringComparison.OrdinalIgnoreCase));
                int start = Field("Start"), end = Field("End"), body = Field("Text");
                // Lines that lack a needed column or are too short for it are passed over, and so
                // are lines whose times don't parse.
                if (start < 0 || end < 0 || body < 0 || fields.Length <= Math.Max(body, Math.Max(start, end))) continue;
                if (Time(fields[start]) is not { } from || Time(fields[end]) is not { } to) continue;
                document.Add(from, to, Markup(fields[body]));
            }
        }
        return document;
    }

    /// <summary>
    /// Accepts h:mm:ss with an optional fraction after '.' or ':', as in 0:00:01.50; anything else
    /// gives null.
    /// </summary>
    private static TimeSpan? Time(string text)
        => Timing().Match(text.Trim()) is { Success: true } m
            ? SubtitleTime.From(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value)
            : null;

    /// <summary>Override blocks become tags: \i, \b, \u switch their style, \c and \1c the colour;
    /// \N and \n break the line, \h is a space; a drawing (\p1 on) is no text.</summary>
    internal static string Markup(string text)
    {
        // Copies the text between override blocks and turns each block's tags into markup in
        // order, so a later tag in a block wins.
        var sb = new StringBuilder();
        // Last state of each of i, b and u; a missing key counts as off.
        var on = new Dictionary<string, bool>();
        string? color = null;
        bool drawing = false;
        int last = 0;
        void Set(string tag, bool value)
        {
            // A tag is written only on a change, so \i0 while italic is off, or a second \i1, adds
            // nothing and tags stay paired.
            if (on.GetValueOrDefault(tag) == value) return;
            on[tag] = value;
            sb.Append(value ? "<" + tag + ">" : "</" + tag + ">");
        }
        foreach (Match block in Override().Matches(text))
        {
            // Text between blocks is dropped while a drawing is on.
            if (!drawing) sb.Append(Text(text[last..block.Index]));
            last = block.Index + block.Length;
            // The name takes every letter, so \bord2, \pos(…) and \clip(…) read as bord, pos and
            // clip and fall through the switch instead of being taken for \b, \p or \c.
            foreach (Match tag in OverrideTag().Matches(block.Value))
            {
                var name = tag.Groups["name"].Value.ToLowerInvariant();
                var argument = tag.Groups["argument"].Value;
                switch (name)
                {
                    case "i" or "b" or "u":
                        // An empty argument or 0 switches the style off; \i1 or any other value
                        // such as \b700 switches it on.
                        Set(name, argument.Length > 0 && argument != "0");
                        break;
                    case "c" or "1c":
                        // The open font is always closed first, so colours never nest.
                        if (color is not null) sb.Append("</font>");
                        // The digits run blue, green, red: &H0000FF& reads blue 00, green 00, red
                        // FF and becomes #FF0000. A leading alpha byte is skipped, and an argument
                        // that doesn't match leaves no colour.
                        color = AssColor().Match(argument) is { Success: true } hex
                            ? "#" + hex.Groups[3].Value.PadLeft(2, '0') + hex.Groups[2].Value.PadLeft(2, '0') + hex.Groups[1].Value.PadLeft(2, '0')
                            : null;
                        if (color is not null) sb.Append("<font color=\"").Append(color.ToUpperInvariant()).Append("\">");
                        break;
                    // \r closes the colour and every style tracked so far.
                    case "r":
                        if (color is not null) sb.Append("</font>");
                        color = null;
                        foreach (var style in on.Keys.ToList()) Set(style, false);
                        break;
                    case "p":
                        // Only on or off matters; \p0 ends the drawing, so text after this block
                        // shows again.
                        drawing = argument.Length > 0 && argument != "0";
                        break;
                }
            }
        }
        if (!drawing) sb.Append(Text(text[last..]));
        return sb.ToString();
    }

    /// <summary>
    /// The soft break \n is made a hard break like \N.
    /// </summary>
    private static string Text(string text) => text.Replace("\\N", "\n").Replace("\\n", "\n").Replace("\\h", " ");

    [GeneratedRegex(@"^(\d+):(\d{1,2}):(\d{1,2})(?:[.:](\d{1,3}))?$")]
    private static partial Regex Timing();

    [GeneratedRegex(@"\{[^}]*\}")]
    private static partial Regex Override();

    [GeneratedRegex(@"\\(?<name>1c|[a-z]+)(?<argument>[^\\}]*)", RegexOptions.IgnoreCase)]
    private static partial Regex OverrideTag();

    /// <summary>&amp;HBBGGRR&amp;, the colour bytes in reverse.</summary>
    [GeneratedRegex(@"&?H?(?:[0-9A-Fa-f]{2})?([0-9A-Fa-f]{1,2})([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})&?$")]
    private static partial Regex AssColor();
}

/// <summary>Timed lyrics: [mm:ss.xx] tags before each line, each shown until the next.</summary>
internal static partial class LrcReader
{
    /// <summary>
    /// Collects every time and text pair, sorts the pairs by time and ends each at the next one's
    /// start; the last one lasts DefaultDuration.
    /// </summary>
    public static SubtitleDocument Read(string text)
    {
        var document = new SubtitleDocument();
        var entries = new List<(TimeSpan At, string Text)>();
        // Each entry takes the offset as it stands when its line is read, so [offset:] applies
        // only to stamps on later lines.
        var offset = TimeSpan.Zero;
        foreach (var line in SubtitleReader.Lines(text))
        {
            if (Tag().Match(line) is { Success: true } tag && !Stamp().IsMatch(line))
            {
                var value = tag.Groups["value"].Value.Trim();
                // ti, la/lang and offset are read; other keys such as ar are ignored, but their
                // lines are still not lyrics.
                switch (tag.Groups["key"].Value.ToLowerInvariant())
                {
                    case "ti": document.Title = value; break;
                    case "la" or "lang": document.Language = value; break;
                    // Whole milliseconds: [offset:+500] moves every later stamp 500 ms earlier.
                    case "offset" when int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var ms):
                        // A positive offset shows the lyrics sooner.
                        offset = TimeSpan.FromMilliseconds(-ms);
                        break;
                }
                continue;
            }
            var stamps = new List<TimeSpan>();
            int position = 0;
            // Only stamps packed at the start of the line count: [00:01.00][00:05.00]Chorus gives
            // two entries with the same text, while a stamp later in the line stays in the text.
            for (Match m = Stamp().Match(line); m.Success && m.Index == position; m = m.NextMatch())
            {
                // Minutes take any number of digits, so a time past an hour is written as minutes,
                // as in [75:00.00].
                stamps.Add(SubtitleTime.From("", m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value));
                position = m.Index + m.Length;
            }
            // Word times of enhanced LRC are taken out of the text.
            var words = WordStamp().Replace(line[position..], "").Trim();
            // A line with no leading stamp adds nothing; an empty text after a stamp is kept, so
            // it still ends the line before it.
            entries.AddRange(stamps.Select(at => (at + offset, words)));
        }
        entries.Sort((a, b) => a.At.CompareTo(b.At));
        for (int i = 0; i < entries.Count; i++)
        {
            // Two entries at the same time give the first an end equal to its start.
            var end = i + 1 < entries.Count ? entries[i + 1].At : entries[i].At + SubtitleDocument.DefaultDuration;
            document.Add(entries[i].At, end, entries[i].Text);
        }
        return document;
    }

    [GeneratedRegex(@"\[(\d+):(\d{1,2})(?:[.:](\d{1,3}))?\]")]
    private static partial Regex Stamp();

    [GeneratedRegex(@"^\s*\[(?<key>[A-Za-z]+):(?<value>[^\]]*)\]\s*$")]
    private static partial Regex Tag();

    [GeneratedRegex(@"<\d+:\d{1,2}(?:[.:]\d{1,3})?>")]
    private static partial Regex WordStamp();
}

/// <summary>KuGou lyrics: "krc1", then XOR-masked zlib data holding lines of
/// [start,duration] and word timings.</summary>
internal static partial class KrcReader
{
    private static readonly byte[] Key = [64, 71, 97, 119, 94, 50, 116, 71, 81, 54, 49, 45, 206, 210, 110, 105];

    /// <summary>
    /// Checks the krc1 signature, unmasks the rest with XOR against Key, inflates it as zlib and
    /// reads its lines as UTF-8.
    /// </summary>
    public static SubtitleDocument Read(byte[] bytes)
    {
        if (bytes.Length < 4 || !bytes.AsSpan(0, 4).SequenceEqual("krc1"u8))
            throw new InvalidDataException("The file is not a KRC file: it does not start with krc1.");
        // Slicing with a range copies, so the caller's array is left unchanged.
        var masked = bytes[4..];
        // Key has 16 bytes, so byte i of the body uses Key[i % 16], counting from just after the
        // signature.
        for (int i = 0; i < masked.Length; i++)
            masked[i] ^= Key[i % Key.Length];
        string text;
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(masked), CompressionMode.Decompress);
            using var reader = new StreamReader(zlib, Encoding.UTF8);
            text = reader.ReadToEnd().TrimStart('\uFEFF');
        }
        catch (InvalidDataException exception)
        {
            // A damaged stream is rethrown with a message calling the file damaged, keeping the
            // zlib error as the inner exception.
            throw new InvalidDataException("The KRC file is damaged: " + exception.Message, exception);
        }
        var document = new SubtitleDocument();
        foreach (var line in SubtitleReader.Lines(text))
        {
            // A line is [start,length] in milliseconds followed by text: [1000,2500] plays from 1
            // s to 3.5 s.
            if (Line().Match(line) is { Success: true } m)
            {
                var start = TimeSpan.FromMilliseconds(long.Parse(m.Groups["start"].Value, CultureInfo.InvariantCulture));
                var length = TimeSpan.FromMilliseconds(long.Parse(m.Groups["length"].Value, CultureInfo.InvariantCulture));
                // The <a,b,c> word marks are removed, leaving the words joined as written.
                document.Add(start, start + length, Word().Replace(m.Groups["text"].Value, ""));
            }
            else if (line.StartsWith("[ti:", StringComparison.Ordinal) && line.EndsWith(']'))
                document.Title = line[4..^1].Trim();
        }
        return document;
    }

    [GeneratedRegex(@"^\[(?<start>\d+),(?<length>\d+)\](?<text>.*)$")]
    private static partial Regex Line();

    [GeneratedRegex(@"<\d+,\d+,\d+>")]
    private static partial Regex Word();
}

/// <summary>MicroDVD: {start frame}{end frame}text, '|' breaking lines; a first cue of
/// {1}{1} gives the frame rate.</summary>
internal static partial class MicroDvdReader
{
    /// <summary>
    /// Turns frame numbers into times by dividing by the frame rate, which is
    /// SubtitleWriter.MicroDvdFps unless the first cue line gives its own.
    /// </summary>
    public static SubtitleDocument Read(string text)
    {
        var document = new SubtitleDocument();
        double fps = SubtitleWriter.MicroDvdFps;
        bool first = true;
        foreach (var line in SubtitleReader.Lines(text))
        {
            if (Line().Match(line) is not { Success: true } m) continue;
            long start = long.Parse(m.Groups["start"].Value, CultureInfo.InvariantCulture);
            // An empty end brace gives -1, which becomes a cue of DefaultDuration below.
            long end = m.Groups["end"].Value.Length > 0 ? long.Parse(m.Groups["end"].Value, CultureInfo.InvariantCulture) : -1;
            var body = m.Groups["text"].Value;
            // Only the first cue line can set the rate, and only as {1}{1} with a positive number:
            // {1}{1}25 sets 25 fps, after which {250}{500} runs from 10 s to 20 s.
            if (first && start == 1 && end == 1 && double.TryParse(body.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) && rate > 0)
            {
                fps = rate;
                first = false;
                continue;
            }
            first = false;
            var from = TimeSpan.FromSeconds(start / fps);
            var to = end >= 0 ? TimeSpan.FromSeconds(end / fps) : from + SubtitleDocument.DefaultDuration;
            document.Add(from, to, Markup(body));
        }
        return document;
    }

    /// <summary>{y:i}/{Y:i} and their b and u italicise, embolden or underline (the lower-case
    /// form only the line it opens); {c:$BBGGRR} colours the cue; other codes are dropped.</summary>
    private static string Markup(string text)
    {
        // Each '|' line is handled on its own, then the lines are joined with '\n'.
        var lines = text.Split('|');
        var whole = new List<string>();
        string? color = null;
        for (int i = 0; i < lines.Length; i++)
        {
            var local = new List<string>();
            // Every control code is removed from the text, whether it is understood or not; a
            // lower-case y code opens styles for this line only.
            lines[i] = Control().Replace(lines[i], m =>
            {
                var code = m.Groups["code"].Value;
                var value = m.Groups["value"].Value;
                if (code is "y" or "Y")
                    foreach (var style in value.ToLowerInvariant().Where(c => c is 'i' or 'b' or 'u'))
                        (code == "Y" ? whole : local).Add(style.ToString());
                else if (code is "c" or "C" && ColorCode().Match(value) is { Success: true } bgr)
                    color = "#" + bgr.Groups[3].Value + bgr.Groups[2].Value + bgr.Groups[1].Value;
                return "";
            });
            // A line style that is already set for the whole cue is left out so it isn't opened
            // twice.
            local = local.Except(whole).Distinct().ToList();
            // Closing tags are written in reverse so they nest: i then b gives <i><b>…</b></i>.
            lines[i] = string.Concat(local.Select(s => "<" + s + ">")) + lines[i] + string.Concat(local.AsEnumerable().Reverse().Select(s => "</" + s + ">"));
        }
        var body = string.Join("\n", lines);
        // Each whole-cue style wraps what is already there, so the last one becomes the outermost
        // tag.
        foreach (var style in whole.Distinct())
            body = "<" + style + ">" + body + "</" + style + ">";
        // The colour goes outside every style tag.
        return color is null ? body : "<font color=\"" + color.ToUpperInvariant() + "\">" + body + "</font>";
    }

    /// <summary>
    /// Leading spaces are allowed, and the end frame may be empty.
    /// </summary>
    [GeneratedRegex(@"^\s*\{(?<start>\d+)\}\{(?<end>\d*)\}(?<text>.*)$")]
    private static partial Regex Line();

    [GeneratedRegex(@"\{(?<code>[A-Za-z]):(?<value>[^}]*)\}")]
    private static partial Regex Control();

    [GeneratedRegex(@"^\$?([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})$")]
    private static partial Regex ColorCode();
}
