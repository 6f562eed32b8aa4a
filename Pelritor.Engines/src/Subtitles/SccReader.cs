using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelritor.Engines.Subtitles;

// Scenarist Closed Caption (SCC): timed lines of CEA-608 byte pairs, decoded here into
// timed cues for caption channel one.

internal static partial class SccReader
{
    // One NTSC frame: 1001/30000 of a second.
    private const double FrameSeconds = 1.001 / 30;

    private static readonly byte[] PreambleRows = [17, 18, 21, 22, 23, 16, 19, 20];
    private static readonly int[] PreambleFirstRow = [1, 3, 5, 7, 9, 11, 12, 14];
    // Indexed by (byte - 48), bytes 48-63.
    private const string Special = "®°½¿™¢£♪à èâêîôû";
    // Indexed by (byte - 32), bytes 32-63.
    private const string Extended1 = "ÁÉÓÚÜü‘¡*’—©℠•“”ÀÂÇÈÊËëÎÏïÔÙùÛ«»";
    private const string Extended2 = "ÃãÍÌìÒòÕõ{}\\^_|~ÄäÖöß¥¤│ÅåØø┌┐└┘";

    /// <summary>Decodes one channel's closed captions into timed cues.</summary>
    public static SubtitleDocument Read(string text)
    {
        if (!text.TrimStart('\uFEFF', ' ', '\n').StartsWith("Scenarist_SCC", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("This is not an SCC file (it must start with \"Scenarist_SCC V1.0\").");

        var document = new SubtitleDocument();
        var decoder = new Decoder(document);
        var end = TimeSpan.Zero;
        foreach (var raw in text.Split('\n'))
        {
            var match = TimedLine().Match(raw.Trim());
            if (match is not { Success: true }) continue;
            var start = TimeCode(match);
            var words = match.Groups["data"].Value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i].Length != 4 || !int.TryParse(words[i], NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out var pair)) continue;
                end = start + TimeSpan.FromSeconds(i * FrameSeconds);
                decoder.Pair(end, (byte)((pair >> 8) & 0x7F), (byte)(pair & 0x7F));
            }
        }
        decoder.Finish(end);
        return document;
    }

    private static TimeSpan TimeCode(System.Text.RegularExpressions.Match match)
    {
        int Part(string name) => int.Parse(match.Groups[name].Value, CultureInfo.InvariantCulture);
        var frames = ((Part("h") * 60L + Part("m")) * 60L + Part("s")) * 30L + Part("f");
        if (match.Groups["sep"].Value is ";" or ".")
        {
            // Drop-frame timecode skips two frame numbers every minute except each tenth.
            var minutes = Part("h") * 60L + Part("m");
            frames -= 2 * (minutes - minutes / 10);
        }
        return TimeSpan.FromSeconds(frames * FrameSeconds);
    }

    [GeneratedRegex(@"^(?<h>\d{2}):(?<m>\d{2}):(?<s>\d{2})(?<sep>[:;.,])(?<f>\d{2})\s+(?<data>.+)$")]
    private static partial Regex TimedLine();

    /// <summary>
    /// Turns the command codes a caption channel carries into captions: pop-on captions
    /// are composed in the non-displayed memory and shown on EOC; paint-on and roll-up
    /// captions write straight to the displayed memory.
    /// </summary>
    private sealed class Decoder(SubtitleDocument document)
    {
        private enum Mode { PopOn, PaintOn, RollUp }

        // Memory is one display memory: the live one (what a viewer is reading) or the
        // non-displayed one (what pop-on is composing). Each holds what is written (rows
        // 1-15, anchored from the top) and where the next character goes.
        private Mode _mode = Mode.RollUp;
        private int _rollUpRows = 2;
        private Memory _displayed = new();
        private Memory _hidden = new();
        private TimeSpan? _shownSince;
        // Control codes are sent twice; a pair identical to the one just executed is
        // dropped.
        private bool _channelOne = true;
        private (byte, byte)? _lastControl;

        private Memory Target => _mode == Mode.PopOn ? _hidden : _displayed;

        public void Pair(TimeSpan time, byte hi, byte lo)
        {
            if (hi < 16) { _lastControl = null; return; }               // not a caption byte
            if (hi is >= 0x10 and <= 0x1F)
            {
                if (_lastControl == (hi, lo)) { _lastControl = null; return; }  // the repeated copy
                _lastControl = (hi, lo);
                Control(time, hi, lo);
                return;
            }
            _lastControl = null;
            if (!_channelOne) return;
            Character(time, hi);
            if (lo >= 0x20) Character(time, lo);
        }

        private void Control(TimeSpan time, byte hi, byte lo)
        {
            var channel = hi >= 0x18 ? 2 : 1;
            // Bit 3 of the first byte selects the data channel; masking it leaves the command.
            var code = (byte)(hi & 0xF7);
            if (code is 0x14 or 0x15 && lo is >= 0x20 and <= 0x2F)
            {
                _channelOne = channel == 1 && code == 0x14;
                if (_channelOne) Misc(time, lo);
            }
            else
            {
                _channelOne = channel == 1;
                if (!_channelOne) return;
                if (lo >= 0x40) Preamble(code, lo);
                else if (code == 0x11 && lo is >= 0x20 and <= 0x2F)
                {
                    Target.Append(time, " ");                           // midrow: a space, then the attribute
                    Target.SetItalic((lo & 0b0111_0) == 0b0111_0);
                }
                else if (code == 0x11 && lo is >= 0x30 and <= 0x3F)
                    Target.Append(time, Special[lo - 0x30].ToString());
                else if (code is 0x12 or 0x13 && lo is >= 0x20 and <= 0x3F)
                {
                    // An extended character replaces the basic one sent before it as a fallback.
                    Target.Backspace();
                    Target.Append(time, (code == 0x12 ? Extended1 : Extended2)[lo - 0x20].ToString());
                }
            }
        }

        private void Misc(TimeSpan time, byte code)
        {
            switch (code)
            {
                case 0x20:                                              // RCL: a caption is coming
                    _mode = Mode.PopOn;
                    break;
                case 0x21:                                              // BS
                    Target.Backspace();
                    break;
                case 0x24:                                              // DER
                    Target.ClearRow();
                    break;
                case >= 0x25 and <= 0x27:                               // RU2-RU4
                    if (_mode != Mode.RollUp) Show(time, new());
                    _mode = Mode.RollUp;
                    _rollUpRows = code - 0x23;
                    break;
                case 0x29:                                              // RDC
                    _mode = Mode.PaintOn;
                    break;
                case 0x2C:                                              // EDM
                    Show(time, new());
                    break;
                case 0x2D:                                              // CR
                    if (_mode == Mode.RollUp)
                    {
                        Show(time, _displayed.RolledUp(_rollUpRows));
                        _shownSince = null;                             // onset comes with the first word
                    }
                    break;
                case 0x2E:                                              // ENM: blank the memory a pop-on caption builds in
                    _hidden = new();
                    break;
                case 0x2F:                                              // EOC: the waiting caption goes up
                    (_hidden, var popped) = (new Memory(), _hidden);
                    Show(time, popped);
                    _mode = Mode.PopOn;
                    break;
            }
        }

        private void Preamble(byte basic, byte lo)
        {
            int row;
            var column = (lo & 0b0001_1110) == 0b0000_1110;             // white italics
            if (basic == 0x10) row = 11;                                // 10 addresses row 11 only
            else
            {
                var index = Array.IndexOf(PreambleRows, basic);        // unknown: the bottom row
                row = index < 0 ? 15
                    : PreambleFirstRow[index] + (lo >= 0x60 ? 1 : 0);   // 60-7F is the second row
            }
            // Roll-up captions always build on the bottom row, whatever the preamble
            // addresses.
            if (_mode == Mode.RollUp) row = 15;
            Target.MoveTo(row, column);
        }

        private void Character(TimeSpan time, byte code)
        {
            if (code < 0x20) return;                                    // 00-1F are not caption characters
            Target.Append(time, Basic(code).ToString());
            // The display clock starts when letters appear; a caption cleared before its
            // first letter never happened and is dropped.
            if (_mode != Mode.PopOn) _shownSince ??= _displayed.FirstWrite;
        }

        private void Show(TimeSpan time, Memory next)
        {
            if ((_shownSince ?? _displayed.FirstWrite) is { } shownSince &&
                _displayed.Text is { Length: > 0 } text)
                document.Add(shownSince, time, text);
            (_displayed, _shownSince) = (next, next.IsEmpty ? null : time);
        }

        public void Finish(TimeSpan time)
        {
            if ((_shownSince ?? _displayed.FirstWrite) is { } shownSince)
                Show(time > shownSince + SubtitleDocument.DefaultDuration ? time : shownSince + SubtitleDocument.DefaultDuration,
                    new());
        }

        /// <remarks>
        /// The basic character set is ASCII with a few codes given to accented letters and
        /// symbols.
        /// </remarks>
        private static char Basic(byte code) => code switch
        {
            0x2A => 'á', 0x5C => 'é', 0x5E => 'í', 0x5F => 'ó', 0x60 => 'ú',
            0x7B => 'ç', 0x7C => '÷', 0x7D => 'Ñ', 0x7E => 'ñ', 0x7F => '█',
            _ => (char)code                                             // the rest is ASCII
        };
    }

    /// <summary>One display memory: the rows it holds and where the next character lands.</summary>
    private sealed class Memory
    {
        private readonly SortedDictionary<int, StringBuilder> _rows = [];
        private int _row = 15;
        private bool _italic;
        // The cursor stands at the row's start until a character is written after a preamble.
        private bool _atRowStart;

        public TimeSpan? FirstWrite { get; private set; }

        public bool IsEmpty => _rows.Values.All(r => SubtitleMarkup.PlainText(r.ToString()).Trim().Length == 0);

        /// <remarks>
        /// A row that opened italics gets a closing tag at its end.
        /// </remarks>
        public string Text =>
            string.Join('\n', _rows.Values.Select(r => r + (r.ToString().LastIndexOf("<i>", StringComparison.Ordinal) > r.ToString().LastIndexOf("</i>", StringComparison.Ordinal) ? "</i>" : "")));

        private StringBuilder Row => _rows.TryGetValue(_row, out var row) ? row : _rows[_row] = new();

        public void MoveTo(int row, bool italic)
        {
            if (_italic) Row.Append("</i>");
            _row = row;
            _atRowStart = true;
            _italic = false;
            SetItalic(italic);
        }

        public void SetItalic(bool italic)
        {
            if (italic != _italic) Row.Append(italic ? "<i>" : "</i>");
            _italic = italic;
        }

        public void Append(TimeSpan time, string text)
        {
            FirstWrite ??= time;
            _atRowStart = false;
            Row.Append(text);
        }

        // A backspace never eats into a markup tag.
        public void Backspace()
        {
            var row = Row;
            if (row.Length > 0 && row[^1] != '>') row.Length--;
        }

        // Delete to end of row: what follows the cursor, which stands after what was written.
        public void ClearRow()
        {
            if (_atRowStart) _rows.Remove(_row);
        }

        /// <remarks>
        /// Scrolls a roll-up caption: the last non-empty rows move up to end just above
        /// the bottom row, leaving it free for the next line.
        /// </remarks>
        public Memory RolledUp(int rows)
        {
            var next = new Memory();
            var kept = _rows.Where(r => SubtitleMarkup.PlainText(r.Value.ToString()).Trim().Length > 0)
                .TakeLast(rows - 1).ToList();
            for (int i = 0; i < kept.Count; i++)
                next._rows[15 - kept.Count + i] = new(kept[i].Value.ToString());
            return next;
        }
    }
}
