using System.Globalization;
using System.IO;
using System.Text;

namespace Pelritor.Engines.Vector;

/// <summary>
/// A HP-GL or HP-GL/2 plot file turned into a drawing, for converting engineering plots
/// to images and PDFs: a stream of pen commands moving the pen or drawing.
/// </summary>
internal static class HpglPlot
{
    // One HP-GL unit is 0.025 mm, 40 to the millimetre on the page.
    private const double UnitsPerMm = 40;

    /// <summary>The strokes of a plot file, in plotter units.</summary>
    internal static List<Stroke> Read(byte[] data)
    {
        var plotter = new Plotter();
        foreach (var (name, args) in Commands(data)) plotter.Run(name, args);
        plotter.EndLine();
        if (plotter.Strokes.Count == 0)
            throw new InvalidDataException(
                "No HP-GL drawing found: the plot file has no pen moves (it may be PostScript or PCL raster output).");
        return plotter.Strokes;
    }

    /// <summary>An SVG of the plot, fitted to the drawing itself with a small margin.</summary>
    internal static string ToSvg(byte[] data)
    {
        var strokes = Read(data);
        var points = strokes.SelectMany(s => s.Points).ToList();
        const double margin = 80;   // two millimetres, in plotter units
        var (left, top) = (points.Min(p => p.X) - margin, points.Max(p => p.Y) + margin);
        var (right, bottom) = (points.Max(p => p.X) + margin, points.Min(p => p.Y) - margin);
        var width = right - left;
        var height = top - bottom;
        var svg = new StringBuilder();
        svg.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{FormatNumber(width / UnitsPerMm)}mm\" height=\"{FormatNumber(height / UnitsPerMm)}mm\" viewBox=\"0 0 {FormatNumber(width)} {FormatNumber(height)}\">");
        svg.Append(CultureInfo.InvariantCulture, $"<rect width=\"{FormatNumber(width)}\" height=\"{FormatNumber(height)}\" fill=\"#FFFFFF\"/>");
        foreach (var stroke in strokes)
        {
            var path = string.Join(' ', stroke.Points.Select(p => $"{FormatNumber(p.X - left)},{FormatNumber(top - p.Y)}"));
            svg.Append(stroke.Filled
                ? $"<polygon points=\"{path}\" fill=\"{stroke.Color}\"/>"
                : $"<polyline points=\"{path}\" fill=\"none\" stroke=\"{stroke.Color}\" stroke-width=\"{FormatNumber(stroke.Width)}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");
        }
        svg.Append("</svg>");
        return svg.ToString();
    }

    /// <summary>The plot commands in the file, each a two-letter name and its argument text.</summary>
    internal static IEnumerable<(string Name, string Args)> Commands(byte[] s)
    {
        var i = 0;
        while (i < s.Length)
        {
            var b = s[i];
            if (b == 27)
            {
                if (i + 1 < s.Length && s[i + 1] == '.') i = DeviceControlEnd(s, i);
                else i = EntryPoint(s, i);
                continue;
            }
            if (b <= 32 || b == ';' || !char.IsAsciiLetterUpper((char)b) && !char.IsAsciiLetterLower((char)b)) { i++; continue; }
            if (i + 1 >= s.Length) yield break;
            var name = Encoding.ASCII.GetString(s, i, 2).ToUpperInvariant();
            var begin = i + 2;
            var end = begin;
            if (name == "PE")
            {
                // Encoded polyline, read apart below.
                while (end < s.Length && s[end] != ';' && s[end] != 27) end++;
            }
            else if (name == "LB")
            {
                // The label text runs to ETX, which is not graphic and cannot be part of it.
                while (end < s.Length && s[end] != 3) end++;
            }
            else
            {
                // A quoted argument is skipped whole, so the letters inside it start no command.
                while (end < s.Length && s[end] != ';' && s[end] != 27
                       && !char.IsAsciiLetter((char)s[end]))
                {
                    if (s[end] != '"') end++;
                    else end = Math.Min(s.Length, Array.IndexOf(s, (byte)'"', end + 1) is var q && q >= 0 ? q + 1 : s.Length);
                }
            }
            var args = Encoding.Latin1.GetString(s, begin, end - begin);
            yield return (name, args);
            // A terminating ETX (after a label) or `;` is consumed.
            i = end < s.Length && (s[end] == 3 || s[end] == ';') ? end + 1 : end;
        }
    }

    /// <summary>
    /// Where an `ESC .` device control sequence ends: its numeric parameters and the
    /// closing `:` are skipped; without the colon, only the escape itself.
    /// </summary>
    private static int DeviceControlEnd(byte[] s, int at)
    {
        var i = at + 3;
        if (i > s.Length) return s.Length;
        var end = i;
        while (end < s.Length && (char.IsAsciiDigit((char)s[end]) || s[end] is (byte)'-' or (byte)'.' or (byte)';')) end++;
        return end < s.Length && s[end] == ':' ? end + 1 : i;
    }

    /// <summary>
    /// Where the plot resumes after an escape: just past the next `ESC %` (or `ESC %-`)
    /// followed by a digit 0 to 3 and `B`; the end of the file if there is none.
    /// </summary>
    private static int EntryPoint(byte[] s, int from)
    {
        for (var i = from; i + 3 < s.Length; i++)
            if (s[i] == 27 && s[i + 1] == '%')
            {
                var format = s[i + 2] == '-' ? i + 3 : i + 2;
                if (format + 1 < s.Length && s[format] is >= (byte)'0' and <= (byte)'3' && s[format + 1] == 'B')
                    return format + 2;
            }
        return s.Length;
    }

    /// <summary>Runs of numbers, split on commas and spaces; what is not a number is dropped.</summary>
    private static List<double> Numbers(string args) => args.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(a => double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN)
        .Where(v => !double.IsNaN(v)).ToList();

    /// <summary>
    /// Reads the encoded numbers of a PE command from the given character on. Data
    /// characters start at `?` (63) and add a digit in the given base; a terminator
    /// character (from 191 in base 64, from 95 in base 32) finishes a number, whose
    /// lowest bit is its sign. Numbers are scaled down by the fraction bits. Leaves the
    /// cursor on the first character that is not data.
    /// </summary>
    internal static List<double> DecodeNumbers(string data, ref int start, int fractionBits, int numberBase)
    {
        int wrap = numberBase == 64 ? 191 : 95;
        var numbers = new List<double>();
        long value = 0;
        long multiplier = 1;
        while (start < data.Length)
        {
            int c = data[start];
            if (c < 63) break;
            if (c >= wrap)
            {
                value += (c - wrap) * multiplier;
                long signed = (value & 1) == 1 ? -(value >> 1) : value >> 1;
                numbers.Add((double)signed / (1L << fractionBits));
                value = 0; multiplier = 1;
            }
            else { value += (c - 63) * multiplier; multiplier *= numberBase; }
            start++;
        }
        return numbers;
    }

    private static readonly string[] DefaultColors =
        ["#FFFFFF", "#000000", "#FF0000", "#00A000", "#E0C000", "#0000FF", "#FF00FF", "#00B0B0"];

    /// <summary>A number the way an SVG wants it: invariant, rounded, no trailing zeros.</summary>
    internal static string FormatNumber(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>One polyline in the plot, or a polygon when it was filled.</summary>
    internal sealed record Stroke(string Color, double Width, List<(double X, double Y)> Points, bool Filled);

    private sealed class Plotter
    {
        internal List<Stroke> Strokes { get; } = [];
        private readonly Dictionary<int, string> _colors = new();
        private readonly Dictionary<int, double> _widths = new();
        private int _pen = 1;
        private List<(double X, double Y)>? _line;
        private bool _penDown, _relative;
        private (double X, double Y) _at;
        private List<List<(double X, double Y)>>? _polygon;
        private bool _inPolygon;

        private string Color => _colors.TryGetValue(_pen, out var c) ? c : DefaultColors[_pen is > 0 and < 8 ? _pen : 1];
        private double Width => _widths.TryGetValue(_pen, out var w) ? w : 0.35 * UnitsPerMm;

        public void Run(string name, string args)
        {
            switch (name)
            {
                case "IN":
                    EndLine();
                    _penDown = _relative = false;
                    _pen = 1;
                    _at = (0, 0);
                    break;
                case "SP":
                    EndLine();
                    _pen = Numbers(args) is [var n, ..] ? (int)n : 0;
                    break;
                case "PC":
                    EndLine();
                    if (Numbers(args) is [var pen, var red, var green, var blue, ..])
                        _colors[(int)pen] = "#" + Channel(red) + Channel(green) + Channel(blue);
                    break;
                case "PW":
                    EndLine();
                    if (Numbers(args) is [var thickness, var penW, ..]) _widths[(int)penW] = Math.Max(0.05, thickness) * UnitsPerMm;
                    else if (Numbers(args) is [var size]) foreach (var p in Enumerable.Range(0, 256)) _widths[p] = Math.Max(0.05, size) * UnitsPerMm;
                    break;
                case "PU": case "PD":
                    EndLine(true);
                    _penDown = name == "PD";
                    MoveAll(Numbers(args));
                    break;
                case "PA": case "PR":
                    _relative = name == "PR";
                    MoveAll(Numbers(args));
                    break;
                case "CI":
                    if (Numbers(args) is [var r, ..]) Circle(r);
                    break;
                case "AA" or "AR":
                    if (Numbers(args) is [var ax, var ay, var sweep, ..])
                        Arc(name == "AR" ? (_at.X + ax, _at.Y + ay) : (ax, ay), sweep);
                    break;
                case "PE":
                    Encoded(args);
                    break;
                case "PM":
                    EndLine(true);
                    var mode = Numbers(args) is [var first, ..] ? (int)first : 0;
                    _polygon = mode == 0 ? [] : _polygon ?? [];
                    _inPolygon = mode != 2;
                    break;
                case "EP" or "FP":
                    EndLine();
                    foreach (var loop in _polygon ?? [])
                        if (loop.Count > 1 && _pen != 0) Strokes.Add(new Stroke(Color, Width, loop, name == "FP"));
                    break;
            }
        }

        private static string Channel(double value) => ((int)Math.Clamp(value, 0, 255)).ToString("X2", CultureInfo.InvariantCulture);

        private void MoveAll(List<double> coordinates)
        {
            for (var i = 0; i + 1 < coordinates.Count; i += 2)
                MoveTo(_relative ? (_at.X + coordinates[i], _at.Y + coordinates[i + 1]) : (coordinates[i], coordinates[i + 1]), _penDown);
        }

        private void MoveTo((double X, double Y) to, bool draw)
        {
            if (draw) { _line ??= [_at]; _line.Add(to); }
            else EndLine(true);
            _at = to;
        }

        public void EndLine(bool keepPolygon = false)
        {
            if (_line is { Count: > 1 } line)
            {
                if (_inPolygon && keepPolygon) _polygon!.Add(line);
                else if (_pen != 0) Strokes.Add(new Stroke(Color, Width, line, false));
            }
            _line = null;
        }

        private void Circle(double radius)
        {
            EndLine(true);
            var center = _at;
            var points = Enumerable.Range(0, 73)
                .Select(i => (center.X + radius * Math.Cos(i * Math.PI / 36), center.Y + radius * Math.Sin(i * Math.PI / 36)))
                .ToList();
            if (_inPolygon) _polygon!.Add(points);
            else if (_pen != 0) Strokes.Add(new Stroke(Color, Width, points, false));
        }

        private void Arc((double X, double Y) center, double sweepDegrees)
        {
            // The arc from where the pen stands: its radius the distance to the centre,
            // swept in steps of at most five degrees.
            var radius = Math.Sqrt(Math.Pow(_at.X - center.X, 2) + Math.Pow(_at.Y - center.Y, 2));
            var start = Math.Atan2(_at.Y - center.Y, _at.X - center.X);
            // Beyond a full turn the arc only retraces the circle: one turn and the rest
            // draw the same and leave the pen at the same angle.
            if (!double.IsFinite(sweepDegrees)) sweepDegrees = Math.CopySign(360, sweepDegrees);
            else if (Math.Abs(sweepDegrees) > 360)
                sweepDegrees = Math.CopySign(360 + Math.Abs(sweepDegrees) % 360, sweepDegrees);
            var parts = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweepDegrees) / 5));
            for (var k = 1; k <= parts; k++)
            {
                var angle = start + sweepDegrees * Math.PI / 180 * k / parts;
                MoveTo((center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)), _penDown);
            }
        }

        private void Encoded(string data)
        {
            bool absolute = false, polygon = false;
            int bits = 0;
            int numberBase = 64;
            var pending = new List<double>();
            int i = 0;
            while (i < data.Length)
            {
                char c = data[i];
                if (c is '7' or ':' or '<' or '=' or '>')
                {
                    i++;
                    switch (c)
                    {
                        case ':':
                            if (DecodeNumbers(data, ref i, 0, numberBase) is [var p, .. var rest] && p is var pen1)
                            {
                                EndLine();
                                _pen = (int)pen1;
                                pending.AddRange(rest);
                            }
                            break;
                        case '<': absolute = true; break;
                        case '>':
                            if (DecodeNumbers(data, ref i, 0, numberBase) is [var n, .. var left])
                            {
                                bits = (int)n;
                                pending.AddRange(left);
                            }
                            break;
                        case '=': polygon = true; break;
                        case '7': numberBase = 32; break;
                    }
                }
                else if (data[i] >= '?')
                    pending.AddRange(DecodeNumbers(data, ref i, bits, numberBase));
                else i++;   // a separator between points
                for (var k = 0; k + 1 < pending.Count; k += 2)
                {
                    var to = polygon ? (pending[k], pending[k + 1]) : (_at.X + pending[k], _at.Y + pending[k + 1]);
                    MoveTo(to, !absolute);
                    absolute = polygon = false;
                }
                if (pending.Count % 2 == 0) pending.Clear();
                else pending.RemoveRange(0, pending.Count - 1);
            }
            _penDown = true;
        }
    }
}
