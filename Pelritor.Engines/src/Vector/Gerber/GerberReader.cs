using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace Pelritor.Engines.Vector.Gerber;

/// <summary>
/// RS-274X Gerber reader. Handles what real boards and stencils use: format and unit statements,
/// standard apertures (C, R, O, P), aperture macros (the AM language), macros flashed through an
/// aperture definition, D01 D02 D03 draws and flashes, G36/G37 regions, single and multi quadrant
/// arcs (G74/G75), aperture blocks (AB), step and repeat (SR), the load polarity, and the legacy
/// load mirror, rotation and scale (LM, LR, LS).
///
/// RS-274-D (no extended commands) additionally needs a separate aperture file, which this reader
/// refuses.
///
/// Guards: the file is capped at 256 MB; each coordinate has at most 18 digits; the 2000000-object,
/// 10000000-segment, 50000000-drawn-segment, 100000-aperture, 500000-macro-statement and
/// 3000000-placed-shape budgets are enforced (shapes counted as if placed), segments per stroke are
/// capped at 256, blocks nest at most 8 deep, and the work runs with the caller's cancellation token.
/// </summary>
internal sealed partial class GerberReader
{
    public const long MaxFileBytes = 256L * 1024 * 1024;
    private const int MaxObjects = 2_000_000;
    private const long MaxSegments = 10_000_000;
    private const int MaxApertures = 100_000;
    // A block flashed from within a block can nest on itself
    private const int MaxBlockDepth = 8;
    private const int MaxRepeats = 10_000;
    // A stroke still open after this many drawn segments is finished
    private const int MaxSegmentsPerStroke = 256;
    // A step and repeat with many copies and a block inside is a great many objects; the caps
    // apply to what the copies draw together (segments) and to the shapes actually placed
    private const long MaxDrawnSegments = 50_000_000;
    // A million primitives in AM statements makes every flash that macro appears in stall
    private const long MaxMacroPrimitives = 500_000;
    private const long MaxPlacedShapes = 3_000_000;
    // A scale and a coordinate this far are beyond any plate
    private const double MaxScale = 1_000;
    private const double MaxCoordinate = 100_000;

    // Counts the segments drawn directly
    private long _segmentCount;
    // Counts the segments the copies and blocks draw once placed
    private long _drawnSegments;
    private long _macroPrimitives;
    // Counts the shapes the blocks contain once the blocks and copies are placed
    private long _placedShapes;

    private readonly CancellationToken _ct;
    private readonly GerberImage _image = new();
    private readonly Dictionary<int, GerberAperture> _apertures = new();
    // The defined blocks, reachable as apertures until a real aperture reuses the code
    private readonly Dictionary<int, GerberBlock> _blockApertures = new();
    private readonly Dictionary<string, GerberMacro> _macros = new(StringComparer.Ordinal);
    // What is being built now: the image, or a block or step and repeat still open
    private readonly Stack<Frame> _frames = new();

    private int _decimals = 4;
    private int _integers = 2;
    private double _unit = 25.4;
    private bool _trailingZeros;
    private bool _incremental;
    private bool _sawGerber;

    private int _interpolation = 1;
    private GerberPlacement _placement = GerberPlacement.Identity;

    // Off: arcs are single quadrant (G74); on: multi quadrant (G75)
    private bool _multiQuadrant;
    private int _lastOperation;
    private GerberPoint _current;
    private GerberAperture? _aperture;
    private GerberBlock? _blockAperture;
    private bool _clear;
    private bool _inRegion;
    private List<GerberContour> _regionContours = [];
    private GerberContour? _regionContour;
    private GerberStroke? _openStroke;
    private bool _ended;
    private int _objectCount;
    private int _definitions;
    private int _nextBlockId;

    private GerberReader(CancellationToken ct)
    {
        _ct = ct;
    }

    /// <summary>The list the current scope is written into: the image, or the open block.</summary>
    private List<GerberObject> Target =>
        _frames.Count > 0 ? _frames.Peek().Block.Objects : _image.Objects;

    public static GerberImage Read(byte[] data, CancellationToken ct = default)
    {
        if (data.Length > MaxFileBytes)
            throw new InvalidDataException($"The Gerber file is larger than {MaxFileBytes / (1024 * 1024)} MB.");
        if (data.AsSpan(0, Math.Min(data.Length, 64 * 1024)).IndexOf((byte) 0) >= 0)
            throw new InvalidDataException("The file isn't a Gerber file (it holds binary data; GIMP brushes also use .gbr).");

        var reader = new GerberReader(ct);
        var text = Encoding.UTF8.GetString(data);
        reader.Run(text.StartsWith('\uFEFF') ? text[1..] : text);
        return reader.Finish();
    }

    private void Run(string text)
    {
        var i = 0;
        var iterations = 0;
        while (i < text.Length && !_ended)
        {
            if (((++iterations) & 0xfff) == 0) _ct.ThrowIfCancellationRequested();
            var c = text[i];
            if (c == '%')
            {
                // Extended commands are %...%, blocks of words each ending in '*'
                var end = text.IndexOf('%', i + 1);
                if (end < 0) break;
                Extended(text.AsSpan(i + 1, end - i - 1));
                i = end + 1;
            }
            else if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else
            {
                // A word is everything up to its '*'; name and number stay interleaved (M02, G04)
                var end = text.IndexOf('*', i);
                if (end < 0) break;
                Word(Clean(text.AsSpan(i, end - i)));
                i = end + 1;
            }
        }
    }

    /// <summary>Removes the line feeds the file can be wrapped at; spaces stay, comments may carry them.</summary>
    private static string Clean(ReadOnlySpan<char> s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            if (c is not '\n' and not '\r')
                sb.Append(c);
        return sb.ToString();
    }

    private GerberImage Finish()
    {
        if (_inRegion) EndRegion();
        while (_frames.Count > 0) CloseFrame();
        if (_image.Objects.Count == 0)
            throw new InvalidDataException(_sawGerber
                ? "The Gerber file has no drawing (no flashes, draws or regions)."
                : "The file isn't a Gerber file (no format, unit or aperture commands).");
        _image.Apertures.AddRange(_apertures.Values);
        return _image;
    }

    private void Extended(ReadOnlySpan<char> block)
    {
        var words = Clean(block).Split('*')
            .Select(w => w.Trim())
            .Where(w => w.Length > 0)
            .ToList();
        if (words.Count == 0) return;
        if (words[0].StartsWith("AM", StringComparison.Ordinal))
        {
            // The macro is its own block of words: its name, then its primitives
            var macro = GerberMacro.Parse(words);
            _macros[macro.Name] = macro;
            _sawGerber = true;
            return;
        }
        for (var i = 0; i < words.Count; i++)
        {
            if ((i & 0xff) == 0xff) _ct.ThrowIfCancellationRequested();
            ExtendedWord(words[i]);
        }
    }

    private void ExtendedWord(string w)
    {
        if (w.Length < 2) return;
        switch (w[..2])
        {
            case "FS":
                // %FSLAX24Y24*%: leading zeros omitted, absolute coordinates, 2 integer and 4 decimal digits
                var m = FormatDigits().Match(w);
                if (!m.Success) throw new InvalidDataException($"The Gerber file has a malformed format statement \"{w}\".");
                _integers = m.Groups[1].Value[0] - '0';
                _decimals = m.Groups[2].Value[0] - '0';
                var zeros = w[2..m.Index];
                _trailingZeros = zeros.Contains('T');   // T keeps trailing, L (or nothing) leading
                _incremental = zeros.Contains('I');    // otherwise coordinates are absolute
                _sawGerber = true;
                break;
            case "MO":
                if (w == "MOMM") _unit = 1;
                else if (w == "MOIN") _unit = 25.4;
                _sawGerber = true;
                break;
            case "AD":
                DefineAperture(w);
                _sawGerber = true;
                break;
            case "LP":
                _clear = w.Length > 2 && w[2] == 'C';
                _openStroke = null;
                break;
            case "LM":
                var mirror = w[2..];
                _placement = _placement with {MirrorX = mirror.Contains('X'), MirrorY = mirror.Contains('Y')};
                _openStroke = null;
                break;
            case "LR":
                _placement = _placement with {Rotation = Number(w[2..], w)};
                _openStroke = null;
                break;
            case "LS":
                var scale = Number(w[2..], w);
                if (scale <= 0 || scale > MaxScale) throw new InvalidDataException($"The Gerber file has an invalid aperture scale \"{w}\".");
                _placement = _placement with {Scale = scale};
                _openStroke = null;
                break;
            case "AB":
                ApertureBlock(w);
                break;
            case "SR":
                StepAndRepeat(w);
                break;
            case "TF":
                FileAttribute(w[2..]);
                break;
            case "IP":
                _image.Negative = w == "IPNEG";
                break;
        }
    }

    private void FileAttribute(string attribute)
    {
        if (attribute.StartsWith(".FileFunction,", StringComparison.Ordinal))
            _image.FileFunction = attribute[".FileFunction,".Length..];
    }

    private void DefineAperture(string w)
    {
        var m = ApertureDefinition().Match(w);
        if (!m.Success) throw new InvalidDataException($"The Gerber file has a malformed aperture definition \"{w}\".");
        CountDefinition();
        var code = Count(m.Groups[1].Value, w);
        var template = m.Groups[2].Value;
        var p = m.Groups[3].Success && m.Groups[3].Value.Length > 0
            ? m.Groups[3].Value.Split('X').Select(v => Number(v, w)).ToArray()
            : [];
        var unit = _unit;
        double ParameterOrZero(int i)
        {
            // Not enough parameters is zero, not an error
            if (i >= p.Length) return 0;
            return p[i];
        }
        double ParameterLength(int i) => Length(ParameterOrZero(i), w);
        var name = $"a{code}";
        SKPath path;
        string element;
        double diameter = 0;
        double minimumX = 0, minimumY = 0;
        List<(double X, double Y)>? convex = null;
        switch (template)
        {
            case "C":
                diameter = Math.Max(0, ParameterLength(0));
                minimumX = ParameterLength(1);
                minimumY = ParameterLength(2);
                path = new SKPath();
                if (diameter > 0) path.AddCircle(0, 0, (float) (diameter / 2), SKPathDirection.Clockwise);
                element = $"<circle id=\"{name}\" r=\"{Svg.N(diameter / 2)}\" stroke=\"none\"/>";
                break;
            case "R" or "O":
                var width = Math.Max(0, ParameterLength(0));
                var height = Math.Max(0, ParameterLength(1));
                minimumX = ParameterLength(2);
                minimumY = ParameterLength(3);
                path = new SKPath();
                var rect = new SKRect((float) (-width / 2), (float) (-height / 2), (float) (width / 2), (float) (height / 2));
                // An obround is its stadium: the two semicircles on the short sides and no
                // corners at all, however narrow the rectangle between them
                var radius = template == "O" ? Math.Min(width, height) / 2 : 0;
                if (width > 0 && height > 0)
                {
                    if (radius > 0) path.AddRoundRect(rect, (float) radius, (float) radius, SKPathDirection.Clockwise);
                    else path.AddRect(rect, SKPathDirection.Clockwise);
                }
                var corner = radius > 0 ? $" rx=\"{Svg.N(radius)}\"" : "";
                element = $"<rect id=\"{name}\" x=\"{Svg.N(-width / 2)}\" y=\"{Svg.N(-height / 2)}\" width=\"{Svg.N(width)}\" height=\"{Svg.N(height)}\"{corner} stroke=\"none\"/>";
                convex = template == "R"
                    ? [(-width / 2, -height / 2), (width / 2, -height / 2), (width / 2, height / 2), (-width / 2, height / 2)]
                    : Obround(width, height);
                break;
            case "P":
                var outer = Math.Max(0, ParameterLength(0));
                var sides = ParameterOrZero(1);
                var vertices = sides is >= 3 and <= 12 ? (int) ParameterOrZero(1) : 0;
                // A polygon is 3 to 12 sides
                if (vertices is < 3 or > 12)
                    throw new InvalidDataException($"The Gerber polygon aperture D{code} has {ParameterOrZero(1).ToString(CultureInfo.InvariantCulture)} vertices (3 to 12 are allowed).");
                minimumX = ParameterLength(3);
                minimumY = ParameterLength(4);
                convex = GerberMacro.RegularPolygon(0, 0, outer, vertices, ParameterOrZero(2));
                path = outer > 0 ? GerberMacro.Polygon(convex) : new SKPath();
                element = "";
                break;
            default:
                // A macro aperture: the macro's primitives evaluated with the definition's parameters
                if (!_macros.TryGetValue(template, out var macro))
                    throw new InvalidDataException($"The Gerber aperture D{code} uses an undefined aperture macro \"{template}\".");
                // A macro in a header and fifty thousand flashes of it is fifty billion points
                _macroPrimitives += macro.StatementCount;
                if (_macroPrimitives > MaxMacroPrimitives)
                    throw new InvalidDataException($"The Gerber file's aperture macros have more than {MaxMacroPrimitives} primitives in all.");
                path = macro.Evaluate(p, _ct);
                path.Transform(SKMatrix.CreateScale((float) unit, (float) unit));
                var rendered = path.Bounds;
                if (!float.IsFinite(rendered.Left) || !float.IsFinite(rendered.Right) ||
                    !float.IsFinite(rendered.Top) || !float.IsFinite(rendered.Bottom) ||
                    Math.Max(Math.Max(Math.Abs(rendered.Left), Math.Abs(rendered.Right)),
                        Math.Max(Math.Abs(rendered.Top), Math.Abs(rendered.Bottom))) > MaxCoordinate)
                    throw new InvalidDataException($"The Gerber aperture D{code} made from macro \"{template}\" is out of range.");
                minimumX = 0;
                minimumY = 0;
                element = "";
                break;
        }
        // The aperture's hole (a circle, or a rectangle when a second size is given) is cut out
        // of the path itself, which is then written as path data.
        if (minimumX > 0 && !path.IsEmpty)
        {
            using var hole = new SKPath();
            if (minimumY > 0) hole.AddRect(new SKRect((float) (-minimumX / 2), (float) (-minimumY / 2), (float) (minimumX / 2), (float) (minimumY / 2)), SKPathDirection.Clockwise);
            else hole.AddCircle(0, 0, (float) (minimumX / 2), SKPathDirection.Clockwise);
            path.Op(hole, SKPathOp.Difference, path);
            element = "";
        }
        if (element.Length == 0)
        {
            var data = new StringBuilder();
            Svg.AppendPathData(data, path);
            element = $"<path id=\"{name}\" d=\"{data}\" stroke=\"none\"{(path.FillType == SKPathFillType.EvenOdd ? " fill-rule=\"evenodd\"" : "")}/>";
        }
        // A real aperture takes the code, which removes a block already using it
        _blockApertures.Remove(code);
        _apertures[code] = new GerberAperture(code, path, element, diameter, convex);
    }

    /// <summary>
    /// An obround as its stadium: nine points along each semicircle, the straight sides joining
    /// them, enough for the polygon to follow the rounded shape closely.
    /// </summary>
    private static List<(double X, double Y)> Obround(double width, double height)
    {
        var short_ = Math.Min(width, height) / 2;
        var dx = width / 2 - short_;
        var dy = height / 2 - short_;
        var points = new List<(double X, double Y)>();
        for (var end = 0; end < 2; end++)
        {
            var x = end == 0 ? dx : -dx;
            var y = end == 0 ? dy : -dy;
            var start = width >= height ? (end == 0 ? -90 : 90) : (end == 0 ? 0 : 180);
            for (var step = 0; step <= 8; step++)
            {
                var angle = (start + 180.0 * step / 8) * Math.PI / 180;
                points.Add((x + short_ * Math.Cos(angle), y + short_ * Math.Sin(angle)));
            }
        }
        return points;
    }

    private void ApertureBlock(string w)
    {
        _openStroke = null;
        // %ABD<code>*% opens one; %AB*% closes it. A step and repeat sits in the frame stack with
        // an aperture code of -1, so AB can't close an SR frame.
        if (w == "AB")
        {
            if (_frames.Count == 0 || _frames.Peek().ApertureCode < 0)
                throw new InvalidDataException("The Gerber file closes an aperture block that was never opened.");
            CloseFrame();
            return;
        }
        var m = BlockStart().Match(w);
        if (!m.Success) throw new InvalidDataException($"The Gerber file has a malformed aperture block \"{w}\".");
        CountDefinition();
        OpenFrame(new Frame(new GerberBlock(_nextBlockId++), Count(m.Groups[1].Value, w), 1, 1, 0, 0));
    }

    private void StepAndRepeat(string w)
    {
        _openStroke = null;
        // An open step and repeat is closed by the next SR (blank or a new repeat)
        if (_frames.Count > 0 && _frames.Peek().ApertureCode < 0)
            CloseFrame();
        if (w == "SR") return;
        var m = StepRepeat().Match(w);
        if (!m.Success) throw new InvalidDataException($"The Gerber file has a malformed step and repeat \"{w}\".");
        var x = Count(m.Groups[1].Value, w);
        var y = Count(m.Groups[2].Value, w);
        if (x < 1 || y < 1 || (long) x * y > MaxRepeats)
            throw new InvalidDataException($"The Gerber step and repeat \"{w}\" makes more than {MaxRepeats} copies.");
        if (x == 1 && y == 1) return;
        var dx = m.Groups[3].Success ? Length(Number(m.Groups[3].Value, w), w) : 0;
        var dy = m.Groups[4].Success ? Length(Number(m.Groups[4].Value, w), w) : 0;
        CountDefinition();
        OpenFrame(new Frame(new GerberBlock(_nextBlockId++), -1, x, y, dx, dy));
    }

    private void OpenFrame(Frame frame)
    {
        if (_frames.Count >= MaxBlockDepth)
            throw new InvalidDataException($"The Gerber file nests blocks more than {MaxBlockDepth} deep.");
        _frames.Push(frame);
    }

    private void CloseFrame()
    {
        _openStroke = null;
        var frame = _frames.Pop();
        frame.Block.Seal();
        _image.Blocks.Add(frame.Block);
        if (frame.ApertureCode >= 0)
        {
            _apertures.Remove(frame.ApertureCode);
            _blockApertures[frame.ApertureCode] = frame.Block;
        }
        else
        {
            for (var x = 0; x < frame.RepeatX; x++)
                for (var y = 0; y < frame.RepeatY; y++)
                    foreach (var run in frame.Block.Runs)
                        Add(new GerberBlockFlash(run.Clear, run, new GerberPoint(x * frame.StepX, y * frame.StepY), GerberPlacement.Identity));
        }
    }

    private void Word(string w)
    {
        // Comments, which may carry file attributes (G04 #@! TF...)
        if (w.StartsWith("G04", StringComparison.Ordinal) || w.StartsWith("G4 ", StringComparison.Ordinal))
        {
            var comment = w[3..].Trim();
            if (comment.StartsWith("#@! TF", StringComparison.Ordinal))
                FileAttribute(comment[6..]);
            return;
        }
        string? x = null, y = null, i = null, j = null;
        var operation = 0;
        var pos = 0;
        while (pos < w.Length)
        {
            var letter = w[pos++];
            var start = pos;
            while (pos < w.Length && (char.IsAsciiDigit(w[pos]) || w[pos] is '+' or '-' or '.')) pos++;
            var value = w[start..pos];
            switch (letter)
            {
                case ' ': break;
                case 'G': GCode(Code(value, w)); break;
                case 'M':
                    // M02/M00 end the file; any other M word isn't drawing
                    var m = Code(value, w);
                    if (m is 0 or 2) _ended = true;
                    break;
                case 'D':
                    var d = Code(value, w);
                    if (d >= 10) SelectAperture(d);
                    else if (d is 1 or 2 or 3) operation = d;
                    // D0 and apertures below 10 aren't drawing commands
                    break;
                case 'X': x = value; break;
                case 'Y': y = value; break;
                case 'I': i = value; break;
                case 'J': j = value; break;
                case 'N': break;    // sequence numbers carry no meaning
                default: return;    // any other letter ends the word
            }
        }
        if (x == null && y == null && operation == 0)
            return;
        if (operation == 0)
            operation = _lastOperation;
        if (operation == 0)
            return;             // coordinates before any drawing command; nothing to draw yet
        _lastOperation = operation;
        var to = new GerberPoint(
            x == null ? _current.X : Coordinate(x, _incremental ? _current.X : 0, w),
            y == null ? _current.Y : Coordinate(y, _incremental ? _current.Y : 0, w));
        var offset = new GerberPoint(
            i == null ? 0 : Coordinate(i, 0, w),
            j == null ? 0 : Coordinate(j, 0, w));
        switch (operation)
        {
            case 1: Interpolate(to, offset); break;
            case 2: Move(to); break;
            case 3: _current = to; Flash(); break;
        }
    }

    private void GCode(int g)
    {
        switch (g)
        {
            case 1 or 10 or 11 or 12:
                _interpolation = 1;    // G01, and the legacy G10 to G12
                break;
            case 2: _interpolation = 2; break;
            case 3: _interpolation = 3; break;
            case 36:
                _inRegion = true;
                _regionContours = [];
                _regionContour = null;
                _openStroke = null;
                break;
            case 37: EndRegion(); break;
            case 74: _multiQuadrant = false; break;
            case 75: _multiQuadrant = true; break;
            case 70: _unit = 25.4; break;
            case 71: _unit = 1; break;
            case 90: _incremental = false; break;
            case 91: _incremental = true; break;
        }
    }

    private void SelectAperture(int code)
    {
        _openStroke = null;
        _aperture = _apertures.GetValueOrDefault(code);
        _blockAperture = _aperture == null ? _blockApertures.GetValueOrDefault(code) : null;
        if (_aperture == null && _blockAperture == null)
            throw new InvalidDataException(_apertures.Count + _blockApertures.Count == 0
                ? "The Gerber file has no aperture definitions: it is RS-274-D, which needs a separate aperture list."
                : $"The Gerber file uses aperture D{code}, which it never defines.");
    }

    private void Move(GerberPoint to)
    {
        if (_inRegion)
        {
            CloseContour();
            _regionContour = new GerberContour(to);
        }
        _current = to;
    }

    private void Interpolate(GerberPoint to, GerberPoint offset)
    {
        var segment = _interpolation == 1
            ? new GerberSegment(to, false, new GerberPoint(0, 0), false, false)
            : Arc(_current, to, offset);
        var from = _current;
        _current = to;
        if (_inRegion)
        {
            _regionContour ??= new GerberContour(from);
            _regionContour.Segments.Add(segment);
            CountSegments();
            return;
        }
        if (_aperture == null)
        {
            // Drawing with a block selected draws nothing
            if (_blockAperture != null) return;
            throw new InvalidDataException("The Gerber file draws before selecting an aperture.");
        }
        if (_aperture.IsEmpty) return;
        // A circular aperture draws a band of its diameter. Another aperture is swept as its
        // convex outline, or, for arcs and outlines it lacks, drawn as a band of its narrower extent.
        var width = _aperture.CircleDiameter * _placement.Scale;
        if (width <= 0)
        {
            if (segment.IsArc || _aperture.ConvexOutline == null)
                width = Math.Min(_aperture.Bounds.MaxX - _aperture.Bounds.MinX, _aperture.Bounds.MaxY - _aperture.Bounds.MinY) * _placement.Scale;
            else
            {
                Add(Swept(from, to));
                return;
            }
        }
        if (!segment.IsArc && from == to)
        {
            Add(Dot(from, width / 2));
            return;
        }
        if (_openStroke is { } stroke && stroke.Width == width && stroke.Clear == _clear &&
            stroke.SegmentCount < MaxSegmentsPerStroke && Target.Count > 0 && ReferenceEquals(Target[^1], stroke))
        {
            // The D02 that separated it moved the start; the stroke draws continuously from there
            if (stroke.Contours[^1].End != from)
                stroke.Contours.Add(new GerberContour(from));
            stroke.Contours[^1].Segments.Add(segment);
            stroke.SegmentCount++;
            CountSegments();
        }
        else
        {
            var newStroke = new GerberStroke(_clear, width) {SegmentCount = 1};
            newStroke.Contours.Add(new GerberContour(from));
            newStroke.Contours[0].Segments.Add(segment);
            Add(newStroke);
            _openStroke = newStroke;
        }
    }

    /// <summary>The aperture's convex outline carried from <paramref name="from"/> to <paramref name="to"/>, as the hull of its two copies.</summary>
    private GerberRegion Swept(GerberPoint from, GerberPoint to)
    {
        var points = _aperture!.ConvexOutline!.Select(p => _placement.Apply(p.X, p.Y)).ToList();
        // The convex hull of the copies at each end: exact for a convex aperture.
        var corners = new List<GerberPoint>();
        corners.AddRange(points.Select(p => new GerberPoint(from.X + p.X, from.Y + p.Y)));
        corners.AddRange(points.Select(p => new GerberPoint(to.X + p.X, to.Y + p.Y)));
        var outline = ConvexHull(corners);
        var contour = new GerberContour(outline[0]);
        foreach (var corner in outline.Skip(1))
            contour.Segments.Add(new GerberSegment(corner, false, new GerberPoint(0, 0), false, false));
        contour.Segments.Add(new GerberSegment(outline[0], false, new GerberPoint(0, 0), false, false));
        return new GerberRegion(_clear, [contour]);
    }

    private static List<GerberPoint> ConvexHull(List<GerberPoint> points)
    {
        var sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (sorted.Count < 3) return sorted;
        double Cross(GerberPoint o, GerberPoint a, GerberPoint b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var hull = new List<GerberPoint>();
        foreach (var chain in new[] {sorted, sorted.AsEnumerable().Reverse().ToList()})
        {
            var lower = hull.Count;
            foreach (var p in chain)
            {
                while (hull.Count >= lower + 2 && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    private GerberRegion Dot(GerberPoint at, double r)
    {
        var contour = new GerberContour(new GerberPoint(at.X + r, at.Y));
        contour.Segments.Add(new GerberSegment(contour.Start, true, at, true, true));
        return new GerberRegion(_clear, [contour]);
    }

    private GerberSegment Arc(GerberPoint from, GerberPoint to, GerberPoint offset)
    {
        var clockwise = _interpolation == 3;
        if (_multiQuadrant)
        {
            // The offset is the signed vector from the start to the centre
            var c = new GerberPoint(from.X + offset.X, from.Y + offset.Y);
            var full = Math.Abs(from.X - to.X) < 1e-9 && Math.Abs(from.Y - to.Y) < 1e-9;
            return new GerberSegment(to, true, c, clockwise, full);
        }
        // A single quadrant arc: the offset carries no signs, so four centres are possible; the
        // one with the radii closest together is the one the format means
        var best = default(GerberSegment);
        var bestDiff = double.MaxValue;
        foreach (var (sx, sy) in new[] {(1, 1), (1, -1), (-1, 1), (-1, -1)})
        {
            var candidate = new GerberSegment(to, true,
                new GerberPoint(from.X + sx * Math.Abs(offset.X), from.Y + sy * Math.Abs(offset.Y)),
                clockwise, false);
            var startRadius = Math.Sqrt((from.X - candidate.Center.X) * (from.X - candidate.Center.X) + (from.Y - candidate.Center.Y) * (from.Y - candidate.Center.Y));
            var endRadius = Math.Sqrt((to.X - candidate.Center.X) * (to.X - candidate.Center.X) + (to.Y - candidate.Center.Y) * (to.Y - candidate.Center.Y));
            var diff = Math.Abs(startRadius - endRadius);
            // A single quadrant arc spans at most 90 degrees
            var span = GerberContour.Sweep(from, candidate);
            if (span > Math.PI / 2 + 1e-6) diff += 1e9;
            if (diff < bestDiff) { bestDiff = diff; best = candidate; }
        }
        return best;
    }

    private void Flash()
    {
        if (_inRegion) return;
        _openStroke = null;
        if (_blockAperture is { } block)
        {
            // The load polarity inverts each of the block's runs
            foreach (var run in block.Runs)
                Add(new GerberBlockFlash(run.Clear ^ _clear, run, _current, _placement));
            return;
        }
        if (_aperture == null)
            throw new InvalidDataException("The Gerber file flashes before selecting an aperture.");
        if (!_aperture.IsEmpty)
            Add(new GerberFlash(_clear, _aperture, _current, _placement));
    }

    private void CloseContour()
    {
        if (_regionContour is not { Segments.Count: > 0 } contour)
            return;
        // An open contour is closed with a straight edge back to its start
        if (contour.End != contour.Start)
            contour.Segments.Add(new GerberSegment(contour.Start, false, new GerberPoint(0, 0), false, false));
        _regionContours.Add(contour);
        _regionContour = null;
    }

    private void EndRegion()
    {
        CloseContour();
        _inRegion = false;
        _openStroke = null;
        if (_regionContours.Count > 0)
            Add(new GerberRegion(_clear, _regionContours));
        _regionContours = [];
    }

    private void Add(GerberObject o)
    {
        if (++_objectCount > MaxObjects)
            throw new InvalidDataException($"The Gerber file has more than {MaxObjects} objects.");
        if (o is GerberBlockFlash block && _frames.Count > 0)
        {
            // A block flashed inside a block makes the outer one at least one level deeper
            // than the inner one, however deep the stack was when it was filled
            var frame = _frames.Peek().Block;
            frame.Depth = Math.Max(frame.Depth, block.Run.Block.Depth + 1);
            if (frame.Depth > MaxBlockDepth)
                throw new InvalidDataException($"The Gerber file nests blocks more than {MaxBlockDepth} deep.");
        }
        _placedShapes += o is GerberBlockFlash flash ? flash.Run.Instances : 1;
        if (_placedShapes > MaxPlacedShapes)
            throw new InvalidDataException($"The Gerber file places more than {MaxPlacedShapes} shapes once its blocks and copies are placed.");
        // A flashed block counts as one segment directly; what it draws counts towards the
        // drawn-segment budget
        _segmentCount += o is GerberBlockFlash ? 1 : 0;
        CountSegments(o is GerberBlockFlash ? 0 : o.Weight);
        _drawnSegments += o is GerberBlockFlash ? o.Weight : 0;
        if (_drawnSegments > MaxDrawnSegments)
            throw new InvalidDataException($"The Gerber file draws more than {MaxDrawnSegments} segments once its blocks and copies are placed.");
        Target.Add(o);
        _openStroke = null;
    }

    /// <summary>Counts drawn segments against the segment budgets.</summary>
    private void CountSegments(long count = 1)
    {
        _segmentCount += count;
        _drawnSegments += count;
        if (_segmentCount > MaxSegments)
            throw new InvalidDataException($"The Gerber file has more than {MaxSegments} segments.");
    }

    /// <summary>
    /// Reads a coordinate word. A decimal point wins; otherwise the digits follow the format
    /// statement and are scaled by the fixed decimal count, padded first when trailing zeros are kept.
    /// The origin is already in the document's millimetres, the word always in its units.
    /// </summary>
    private double Coordinate(string s, double origin, string word)
    {
        double value;
        if (s.Contains('.'))
        {
            value = Number(s, word);
        }
        else
        {
            var negative = s.StartsWith('-');
            var digits = s.TrimStart('+', '-');
            if (digits.Length == 0 || digits.Length > 18 || !digits.All(char.IsAsciiDigit))
                // 18 digits keep the value within a long
                throw new InvalidDataException($"The Gerber file has a malformed coordinate in \"{word}\".");
            if (_trailingZeros) digits = digits.PadRight(_integers + _decimals, '0');
            value = long.Parse(digits, CultureInfo.InvariantCulture) / Math.Pow(10, _decimals);
            if (negative) value = -value;
        }
        value = origin + value * _unit;
        if (!double.IsFinite(value) || Math.Abs(value) > MaxCoordinate)
            throw new InvalidDataException($"The Gerber file has a coordinate out of range in \"{word}\".");
        return value;
    }

    private static double Number(string s, string word)
    {
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v))
            throw new InvalidDataException($"The Gerber file has a malformed number in \"{word}\".");
        return v;
    }

    private void CountDefinition()
    {
        if (++_definitions > MaxApertures)
            throw new InvalidDataException($"The Gerber file defines more than {MaxApertures} apertures and blocks.");
    }

    private double Length(double value, string word)
    {
        var v = value * _unit;
        if (!double.IsFinite(v) || Math.Abs(v) > MaxCoordinate)
            throw new InvalidDataException($"The Gerber file has a size out of range in \"{word}\".");
        return v;
    }

    private static int Count(string s, string word)
    {
        if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            throw new InvalidDataException($"The Gerber file has a number out of range in \"{word}\".");
        return n;
    }

    private static int Code(string s, string word)
    {
        if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            throw new InvalidDataException($"The Gerber file has a malformed command \"{word}\".");
        return n;
    }

    [GeneratedRegex("X(\\d)(\\d)Y(\\d)(\\d)")]
    private static partial Regex FormatDigits();

    [GeneratedRegex("^ADD(\\d+)([^,]+)(?:,(.*))?$")]
    private static partial Regex ApertureDefinition();

    [GeneratedRegex("^ABD(\\d+)$")]
    private static partial Regex BlockStart();

    [GeneratedRegex(@"^SRX(\d+)Y(\d+)(?:I([-+\d.]+))?(?:J([-+\d.]+))?$")]
    private static partial Regex StepRepeat();

    /// <summary>
    /// A block or step and repeat still open. A step and repeat carries the aperture code -1,
    /// which D codes never reach, so AB can't close an open SR.
    /// </summary>
    private sealed record Frame(GerberBlock Block, int ApertureCode, int RepeatX, int RepeatY, double StepX, double StepY);
}
