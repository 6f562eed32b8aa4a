using System.IO;
using System.Numerics;
using System.Text;

namespace Pelritor.Engines.Gcode;

/// <summary>
/// Reads a text G-code program into the path its head moves along, for drawing from above
/// like a drawing's plan view: a printer's layers, a laser's cut paths, or a mill's path.
/// The machine is not the slicer: we never decide anything, we follow what the file says.
///
/// The state follows the RepRap dialect shared by Marlin, Prusa and other printers: the last
/// of G0, G1, G2 and G3 is a sticky modal command, a line of bare coordinates repeats it, and
/// missing X / Y / Z stay where the head was. G28 homes, G92 only sets the position, and the
/// units (G20/G21), the plane (G17/G18/G19), the coordinates (G90/G91) and M82/M83 are state
/// of the machine. Arcs take their centre from the active plane's I/J/K words, relative to the
/// starting point, or from an R radius. A line with a G command not modelled here is skipped.
///
/// An extruded move is work: it is what the file made. Without any extrusion, a rapid is a
/// travel and every other move is work.
/// </summary>
internal static class GcodeToolpath
{
    internal enum MoveKind { Travel, Work }

    internal sealed record Line(MoveKind Kind, List<Vector3> Points);

    /// <param name="IsPrinter">The file extruded: a printer. False for a laser or a mill, where
    ///     a rapid is a travel and any other move is work.</param>
    /// <param name="Layers">The layer-change comments of a slicer's output, else the distinct
    ///     heights extruded at. Zero when nothing was extruded.</param>
    /// <param name="NozzleDiameter">The nozzle size from Prusa's "nozzle_diameter" comment,
    ///     else null.</param>
    internal sealed record Toolpath(List<Line> Lines, bool IsPrinter, int Layers, float? NozzleDiameter)
    {
        /// <summary>The machine's work, travels dropped; what the picture is of.</summary>
        public IEnumerable<Line> Work => Lines.Where(l => l.Kind == MoveKind.Work);
    }

    /// <summary>No program is read past this size.</summary>
    internal const long MaxFileBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Past this many points the file is more detailed than one picture can hold, and it is
    /// refused.
    /// </summary>
    internal const int MaxPoints = 12_000_000;

    /// <summary>
    /// A last segment shorter than this is stretched to the next point rather than followed
    /// by a new one.
    /// </summary>
    private const float Tolerance = 0.02f;

    /// <summary>The longest line we keep. Past the cap the rest of the line is skipped to its end.</summary>
    internal const int MaxLineChars = 4096;

    /// <summary>An arc is walked in five degree steps: 72 points over a full circle.</summary>
    private const double ArcStepRadians = Math.PI / 36;

    /// <summary>Coordinates past this are sentinels or damage; no machine reaches them, so a
    /// move there stops the build rather than drawing a stray line.</summary>
    private const double MaxCoordinate = 1_000_000;

    /// <summary>Reads the program at <paramref name="path"/>.</summary>
    internal static Toolpath Read(string path, CancellationToken ct)
    {
        using var stream = Open(path);
        return Read(stream, ct);
    }

    /// <summary>Opens the program at <paramref name="path"/>, refusing a file past <see cref="MaxFileBytes"/>.</summary>
    internal static FileStream Open(string path)
    {
        var size = new FileInfo(path).Length;
        if (size > MaxFileBytes)
        {
            throw new InvalidDataException(
                $"The G-code file is {size / (1024 * 1024)} MB; Pelritor draws files up to {MaxFileBytes / (1024 * 1024)} MB.");
        }
        return File.OpenRead(path);
    }

    /// <summary>Replays the program: the machine's head travelled along the toolpath.</summary>
    internal static Toolpath Read(Stream stream, CancellationToken ct)
    {
        var machine = new Machine();
        var n = 0;
        foreach (var text in Lines(stream))
        {
            if (++n % 65536 == 0) { ct.ThrowIfCancellationRequested(); }
            machine.Run(text);
        }
        return machine.Finish();
    }

    /// <summary>
    /// The program's non-empty lines, decoded as UTF-8 unless a byte order mark says otherwise,
    /// with invalid bytes replaced rather than thrown on. Binary G-code is refused by its magic
    /// number, and a NUL byte early in the file refuses it as binary data rather than reading it
    /// as moves.
    /// </summary>
    internal static IEnumerable<string> Lines(Stream stream)
    {
        var leader = new byte[4];
        if (stream.ReadAtLeast(leader, 4, throwOnEndOfStream: false) == 4 &&
            leader.AsSpan().SequenceEqual("GCDE"u8))
        {
            throw new InvalidDataException("This is binary G-code (.bgcode), not text G-code: rename it to .bgcode.");
        }
        stream.Position = 0;

        using var reader = new StreamReader(stream, new UTF8Encoding(false, throwOnInvalidBytes: false), detectEncodingFromByteOrderMarks: true, bufferSize: 65536, leaveOpen: true);
        var block = new char[65536];
        var line = new StringBuilder(256);
        var overflow = false;
        long start = 0;
        int count;
        while ((count = reader.Read(block, 0, block.Length)) > 0)
        {
            for (var i = 0; i < count; i++)
            {
                var c = block[i];
                if (c is '\n' or '\r')
                {
                    if (line.Length > 0)
                    {
                        yield return line.ToString();
                        line.Clear();
                        overflow = false;
                    }
                    continue;
                }
                if (c == '\0' && start + i < 65536)
                {
                    throw new InvalidDataException("The file is not text G-code: it holds binary data.");
                }
                if (overflow) { continue; }
                if (line.Length >= MaxLineChars) { overflow = true; continue; }
                line.Append(c);
            }
            start += count;
        }
        if (line.Length > 0) { yield return line.ToString(); }
    }

    /// <summary>
    /// The program's words, from one line: a letter, then the number after it. Everything after
    /// the first ';' is the comment, as is the text of the first '( ... )'; a '*' checksum ends
    /// the line. A line with no words of its own (a pure-comment line) yields an empty list; a
    /// line whose first letter has no number after it is not G-code: null.
    /// </summary>
    internal static List<(char Letter, double Value)>? Words(string line, out string? comment)
    {
        comment = null;
        var words = new List<(char, double)>();
        var i = 0;
        while (i < line.Length)
        {
            var c = line[i];
            if (c == ';')
            {
                comment = line[(i + 1)..];
                break;
            }
            if (c == '(')
            {
                var end = line.IndexOf(')', i + 1);
                comment ??= end < 0 ? line[(i + 1)..] : line[(i + 1)..end];
                if (end < 0) { break; }
                i = end + 1;
            }
            else if (c is ' ' or '\t' or '%')
            { // '%' is RS274's program start marker
                i++;
            }
            else if (c == '*')
            { // a checksum: everything after it is ignored
                break;
            }
            else if (char.IsAsciiLetter(c))
            {
                i++;
                // a space between the letter and its number is skipped
                while (i + 1 < line.Length && line[i] == ' ' && IsNumberChar(line[i + 1])) { i++; }
                var start = i;
                while (i < line.Length && IsNumberChar(line[i])) { i++; }
                if (i == start)
                {
                    // a letter with no number after it
                    if (words.Count == 0) { return null; } // not G-code
                    if (i < line.Length && line[i] == '{')
                    { // a "{...}" block after the letter is skipped
                        var close = line.IndexOf('}', i);
                        i = close < 0 ? line.Length : close + 1;
                        continue;
                    }
                    break;
                }
                if (double.TryParse(line.AsSpan(start, i - start), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value))
                { // a number that can't be read, "1.2.3" or one out of range, is skipped
                    words.Add((char.ToUpperInvariant(c), value));
                }
            }
            else
            {
                break;
            }
        }
        return words;
    }

    private static bool IsNumberChar(char c) => char.IsAsciiDigit(c) || c is '+' or '-' or '.';

    /// <summary>
    /// The machine: its state as the file sets it, and the path the head travels along.
    /// </summary>
    private sealed class Machine
    {
        /// <summary>Most distinct heights we tally.</summary>
        private const int MaxHeights = 100_000;
        private readonly List<Line> _lines = new();
        private readonly HashSet<int> _extrudedHeights = new(); // hundredths: floats print slightly differently run to run
        private Line? _current;
        private int _points;
        private double _unit = 1;          // mm per unit: G21/G20 (mm default)
        private bool _relative;            // G90/G91 for X Y Z
        private bool _relativeE;           // M82/M83 for the extruder
        private bool _extruderModeSet;     // an M82/M83 has been seen: G90/G91 then no longer switches the extruder's axis
        private int _motion = -1;          // the last G0/G1/G2/G3: the sticky command; -1 until one is given
        private int _plane = 17;           // G17 XY (default), G18 ZX, G19 YZ: the plane an arc is drawn in
        private bool _extruded;
        private int _layerComments;
        private float? _nozzle;            // the "nozzle_diameter" comment: a slicer's own statement of the head
        private Vector3 _at;               // mm, the model's own axes
        private double _e;                 // E as the file counts it, relative or absolute
        private readonly List<Raw> _raw = new(); // the kind of move each of _lines was drawn with
        private enum Raw { Rapid, Feed, Extrude }
        private bool _knownX, _knownY;     // the head's X / Y have been given, so a move can be drawn from where it is
        private int _firstLayerLine = -1;  // the _lines index of the first layer-change comment

        internal void Run(string text)
        {
            var words = GcodeToolpath.Words(text, out var comment);
            if (comment is not null) { Comment(comment.Trim()); }
            if (words is null or { Count: 0 }) { return; }

            var motion = -1;
            var arcData = false;
            var aux = false; // an M or T word: the line commands the machine, it doesn't repeat the last move
            foreach (var (Letter, Value) in words)
            {
                switch (Letter)
                {
                    case 'G':
                        if (Math.Round(Value * 10) is 0 or 10 or 20 or 30) { motion = (int)Math.Round(Value); }
                        break;
                    case 'M':
                        aux = true;
                        if ((int)Value is 82 or 83) { _relativeE = (int)Value == 83; _extruderModeSet = true; }
                        break;
                    case 'T': aux = true; break;
                    case 'I' or 'J' or 'K' or 'R' or 'X' or 'Y' or 'Z': arcData = true; break;
                    case 'H' or 'L' or 'S' or 'U' or 'V' or 'W': break;
                }
            }

            foreach (var (Letter, Value) in words)
            {
                if (Letter != 'G') { continue; }
                var code = (int)Math.Round(Value * 10);
                switch (code)
                {
                    case 0 or 10 or 20 or 30: break;                                  // G0 / G1 / G2 / G3
                    case >= 540 and <= 599: break;                                    // G54 - G59.9: work offsets
                    case 400 or 410 or 420 or 430 or 490: break;                      // G40 - G43, G49: compensation
                    case 610 or 611 or 640: break;                                    // G61 / G61.1 / G64: path control
                    case 930 or 940: break;                                           // G93 / G94: feed rate mode
                    case 170 or 180 or 190: _plane = code / 10; break;                // G17 / G18 / G19
                    case 200: _unit = 25.4; break;                                    // G20
                    case 210: _unit = 1; break;                                       // G21
                    case 900 or 910: _relative = code == 910;
                        if (!_extruderModeSet) { _relativeE = _relative; }            // no M82/M83 yet: G90/G91 switch the extruder's axis too
                        break;
                    case 920: SetPosition(words); return;
                    case 280: Home(words); return;
                    case 800: _motion = -1; return;                                   // G80: cancels the sticky command
                    default: return;                                                  // a command not modelled: the line is skipped
                }
            }

            if (motion < 0 & arcData && !aux)
            { // a coordinates-only line repeats the current command
                motion = _motion;
            }
            if (motion < 0) { return; }
            _motion = motion;
            Move(motion, words);
        }

        private void Comment(string comment)
        {
            // a slicer's own mark of a new layer: "LAYER_CHANGE", "LAYER:<n>", or "layer <n>, Z = <h>"
            if (comment.StartsWith("LAYER_CHANGE", StringComparison.Ordinal) ||
                comment.StartsWith("LAYER:", StringComparison.Ordinal) ||
                (comment.StartsWith("layer ", StringComparison.Ordinal) && comment.Contains("Z =", StringComparison.Ordinal)))
            {
                if (_layerComments++ == 0)
                {
                    // the print proper starts at the first layer change
                    EndLine();
                    _firstLayerLine = _lines.Count;
                }
                return;
            }
            if (_nozzle is null && comment.StartsWith("nozzle_diameter = ", StringComparison.Ordinal))
            { // Prusa's config comment, "nozzle_diameter = 0.4,0.4": the first tool's nozzle
                if (float.TryParse(comment["nozzle_diameter = ".Length..].TrimEnd().Split(',')[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var nozzle) && nozzle is > 0.05f and < 5)
                {
                    _nozzle = nozzle;
                }
            }
            // anything else (the slicer's own settings and notes): the machine did none of this
        }

        private double Number(List<(char, double)> words, char letter, double fallback)
        {
            foreach (var (l, v) in words) { if (l == letter) { return v; } }
            return fallback;
        }

        private static bool Has(List<(char, double)> words, char letter) => words.Any(w => w.Item1 == letter);

        private void SetPosition(List<(char, double)> words)
        {
            EndLine();
            var polling = words.Any(w => w.Item1 is 'E' or 'X' or 'Y' or 'Z');
            _at = new Vector3(
                (float)(polling ? Number(words, 'X', _at.X / _unit) * _unit : 0),
                (float)(polling ? Number(words, 'Y', _at.Y / _unit) * _unit : 0),
                (float)(polling ? Number(words, 'Z', _at.Z / _unit) * _unit : 0));
            _e = polling ? Number(words, 'E', _e) : 0;
            _knownX |= !polling || Has(words, 'X');
            _knownY |= !polling || Has(words, 'Y');
        }

        private void Home(List<(char, double)> words)
        {
            EndLine();
            var axes = words.Where(w => w.Item1 is 'X' or 'Y' or 'Z').Select(w => w.Item1).ToHashSet();
            var all = axes.Count == 0;
            _at = new Vector3(all || axes.Contains('X') ? 0 : _at.X, all || axes.Contains('Y') ? 0 : _at.Y, all || axes.Contains('Z') ? 0 : _at.Z);
            _knownX &= !all && !axes.Contains('X');
            _knownY &= !all && !axes.Contains('Y');
        }

        private Vector3 Target(List<(char, double)> words)
        {
            double Axis(char letter, float current)
            {
                if (!Has(words, letter)) { return current; }
                var v = Number(words, letter, 0) * _unit;
                return _relative ? current + v : v;
            }

            var target = new Vector3((float)Axis('X', _at.X), (float)Axis('Y', _at.Y), (float)Axis('Z', _at.Z));
            if (Math.Abs(target.X) > MaxCoordinate || Math.Abs(target.Y) > MaxCoordinate || Math.Abs(target.Z) > MaxCoordinate)
            {
                throw new InvalidDataException("The G-code moves to a coordinate no machine reaches; the file is damaged.");
            }
            return target;
        }

        private void Move(int motion, List<(char Letter, double Value)> words)
        {
            var to = Target(words);
            var extruded = false;
            Raw raw;
            if (Has(words, 'E'))
            {
                var v = Number(words, 'E', 0);
                var delta = _relativeE ? v : v - _e;
                _e = _relativeE ? _e + v : v;
                extruded = delta > 1e-6;
            }
            raw = motion == 0 ? Raw.Rapid : extruded ? Raw.Extrude : Raw.Feed;
            if (extruded) { _extruded = true; }

            var known = _knownX && _knownY;
            _knownX |= !_relative && Has(words, 'X');
            _knownY |= !_relative && Has(words, 'Y');
            if (!known)
            { // the head's start is not known yet: it is placed, not drawn from a guessed point
                EndLine();
                _at = to;
                return;
            }

            if (motion is 2 or 3)
            {
                Arc(clockwise: motion == 2, words, to, raw);
            }
            else
            {
                LineTo(to, raw);
            }
            if (raw == Raw.Extrude && to.Z == _at.Z && _extrudedHeights.Count < MaxHeights)
            { // Z at hundredths: floats written to three decimals would otherwise make two reads of one file disagree on its count
                _extrudedHeights.Add((int)MathF.Round(to.Z * 100));
            }
            _at = to;
        }

        private void LineTo(Vector3 to, Raw raw)
        {
            if (_current is null || _raw[^1] != raw)
            {
                EndLine();
                _current = new Line(MoveKind.Work, new List<Vector3> { _at }); // every move starts where the last ended
                _lines.Add(_current);
                _raw.Add(raw);
                _points++;
            }
            var pts = _current.Points;
            if (pts[^1] == to) { return; }
            if (pts.Count >= 2 && Vector3.DistanceSquared(pts[^2], pts[^1]) < Tolerance * Tolerance)
            {
                pts[^1] = to; // a segment too short to see is stretched to the new point
                return;
            }
            if (++_points > MaxPoints)
            {
                throw new InvalidDataException($"The G-code file has more than {MaxPoints:N0} moves to draw; it is too detailed to draw as one picture.");
            }
            pts.Add(to);
        }

        /// <summary>
        /// An arc between the last point and <paramref name="target"/>, swept by <paramref name="clockwise"/>,
        /// centred where the I / J / K words say relative to the start, or on its R word's radius with the
        /// centre chosen on either side of the chord by the direction and R's sign.
        /// </summary>
        private void Arc(bool clockwise, List<(char, double)> words, Vector3 target, Raw raw)
        {
            double Get(Vector3 v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

            // the plane's two axes, the axis across it, and the centre's offset words
            var (a, b, c, dc, ec) = _plane switch
            {
                18 => (2, 0, 1, 'K', 'I'),
                19 => (1, 2, 0, 'J', 'K'),
                _ => (0, 1, 2, 'I', 'J'),
            };
            var ax = Get(_at, a);
            var ay = Get(_at, b);
            var bx = Get(target, a);
            var by = Get(target, b);

            double cx, cy;
            if (Has(words, 'R') && !Has(words, dc) && !Has(words, ec))
            {
                var r = Number(words, 'R', 0) * _unit;
                var dx = bx - ax;
                var dy = by - ay;
                var chord = Math.Sqrt(dx * dx + dy * dy);
                if (chord < 1e-9 || Math.Abs(r) < chord / 2 - 1e-6) { LineTo(target, raw); return; }
                // a negative R means the arc is longer than half a circle
                var offset = Math.Sqrt(Math.Max(0, r * r - chord * chord / 4)) * ((clockwise ^ (r < 0)) ? -1 : 1);
                cx = ax + dx / 2 - offset * dy / chord;
                cy = ay + dy / 2 + offset * dx / chord;
            }
            else
            {
                cx = ax + Number(words, dc, 0) * _unit;
                cy = ay + Number(words, ec, 0) * _unit;
            }

            var radius = Math.Sqrt((ax - cx) * (ax - cx) + (ay - cy) * (ay - cy));
            if (!(radius >= 1e-6) || !(radius <= MaxCoordinate)) { LineTo(target, raw); return; }

            var startAngle = Math.Atan2(ay - cy, ax - cx);
            var sweep = Math.Atan2(by - cy, bx - cx) - startAngle;
            // negative clockwise and positive counterclockwise; an arc back to its start is a full circle
            if (clockwise && sweep >= -1e-9) { sweep -= 2 * Math.PI; }
            else if (!clockwise && sweep <= 1e-9) { sweep += 2 * Math.PI; }
            var steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / ArcStepRadians));
            var depth = Get(_at, c);
            var toDepth = Get(target, c);
            for (var s = 1; s <= steps; s++)
            {
                var f = (double)s / steps;
                var angle = startAngle + sweep * f;
                var p = new double[3];
                p[a] = cx + radius * Math.Cos(angle);
                p[b] = cy + radius * Math.Sin(angle);
                p[c] = depth + (toDepth - depth) * f;
                var step = new Vector3((float)p[0], (float)p[1], (float)p[2]);
                LineTo(s == steps ? target : step, raw); // the end exactly where the file said
            }
        }

        /// <summary>Ends the current polyline; the next move starts a new one at the head's position.</summary>
        private void EndLine()
        {
            _current = null;
        }

        internal Toolpath Finish()
        {
            // A print with layer comments starts at its first layer's first extruded line.
            var firstWork = Math.Max(0, _firstLayerLine);
            while (_extruded && _firstLayerLine >= 0 && firstWork < _lines.Count && _raw[firstWork] != Raw.Extrude) { firstWork++; }
            // Moves after the last extruded line (parking the head at the end) are not drawn.
            // It only applies when the file extruded at all: a laser or a mill keeps every move.
            var lastWork = _lines.Count;
            while (_extruded && lastWork > firstWork && _raw[lastWork - 1] != Raw.Extrude) { lastWork--; }
            var kept = new List<Line>(_lines.Count);
            for (var i = firstWork; i < lastWork; i++)
            {
                if (_lines[i].Points.Count < 2) { continue; } // a point with no motion
                var kind = _extruded
                    ? (_raw[i] == Raw.Extrude ? MoveKind.Work : MoveKind.Travel)
                    : (_raw[i] == Raw.Rapid ? MoveKind.Travel : MoveKind.Work);
                kept.Add(_lines[i] with { Kind = kind });
            }
            if (!kept.Any(l => l.Kind == MoveKind.Work))
            {
                throw new InvalidDataException(kept.Count == 0
                    ? "No G-code moves found: the file has no G0 / G1 / G2 / G3 moves (it may not be G-code)."
                    : "The G-code file only moves, it neither extrudes nor cuts: nothing to draw.");
            }
            return new Toolpath(kept, _extruded, _extruded ? (_layerComments > 0 ? _layerComments : _extrudedHeights.Count) : 0, _nozzle);
        }
    }
}
