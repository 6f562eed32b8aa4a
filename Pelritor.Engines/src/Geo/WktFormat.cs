/*
 * Parses Well-Known Text into geometry objects and writes geometry back out as WKT. Parse puts a
 * Parser cursor over the string, reads one geometry, then rejects any trailing text. ReadGeometry
 * skips an SRID prefix without keeping it, reads the type name and its Z/M suffix or tag, returns
 * null for EMPTY, and otherwise dispatches on the type; only GEOMETRYCOLLECTION recurses. Writing
 * goes the other way: the type name and an optional Z tag come first, then nested parenthesised
 * lists built by Join. Polygon rings pass through GeoRings.Oriented, with the first ring treated
 * as the shell.
 */
namespace Pelritor.Engines.Geo;

using System.Text;
using System.Globalization;
using System.Runtime.CompilerServices;

/// <summary>Well-Known Text, the ISO 19125 string form: <c>POINT (x y)</c>, the collection types, an optional <c>Z</c>/<c>M</c>/<c>ZM</c> suffix, and an
/// optional <c>SRID=n;</c> prefix. Parsed with the invariant culture, written that way too.</summary>
internal static class WktFormat
{
    /// <summary>How deep a GEOMETRYCOLLECTION may nest: geometry is trees, and a hand-edited string can't be allowed to recurse without bound.</summary>
    private const int MaxDepth = 16;

    /// <summary>WKT text to a geometry, <see langword="null"/> for <c>EMPTY</c>. Throws <see cref="FormatException"/> on anything that isn't WKT.</summary>
    public static GeoGeometry? Parse(string text)
    {
        // The parser keeps its read position as mutable state, so each Parse call gets a fresh
        // one.
        Parser parser = new(text);
        GeoGeometry? geometry = parser.ReadGeometry(0);
        // Without this check, "POINT (1 2) junk" would parse as the point and silently drop the
        // rest.
        parser.ExpectEnd();
        return geometry;
    }

    public static string Write(GeoGeometry geometry)
    {
        StringBuilder builder = new();
        Write(builder, geometry);
        return builder.ToString();
    }

    private static void Write(StringBuilder builder, GeoGeometry geometry)
    {
        bool z = geometry.HasZ;
        // The tag is written with a trailing space, for example "POINT Z (1 2 3)", and the
        // collection case below depends on that exact width.
        builder.Append(geometry.TypeName.ToUpperInvariant()).Append(z ? " Z " : " ");
        switch (geometry)
        {
            case GeoPoint point:
                builder.Append('(');
                Position(builder, point.Position, z);
                builder.Append(')');
                break;
            case GeoMultiPoint points:
                builder.Append('(');
                Join(builder, points.Points, c =>
                {
                    builder.Append('(');
                    Position(builder, c, z);
                    builder.Append(')');
                });
                builder.Append(')');
                break;
            case GeoLineString line:
                Line(builder, line.Points, z);
                break;
            case GeoMultiLineString lines:
                builder.Append('(');
                Join(builder, lines.Lines, l => Line(builder, l, z));
                builder.Append(')');
                break;
            case GeoPolygon polygon:
                Polygon(builder, polygon, z);
                break;
            case GeoMultiPolygon polygons:
                builder.Append('(');
                Join(builder, polygons.Polygons, p => Polygon(builder, p, z));
                builder.Append(')');
                break;
            case GeoCollection collection:
                // Strips the " Z " (3 characters) or " " (1 character) appended above, so
                // "GEOMETRYCOLLECTION Z " becomes "GEOMETRYCOLLECTION (". Each member then writes
                // its own Z tag.
                builder.Length -= z ? 3 : 1;
                builder.Append(" (");
                Join(builder, collection.Geometries, g => Write(builder, g));
                builder.Append(')');
                break;
        }
    }

    private static void Polygon(StringBuilder builder, GeoPolygon polygon, bool z)
    {
        builder.Append('(');
        int index = 0;
        // The lambda captures index, and Join calls it in ring order, so only the first ring is
        // passed true (the shell) and every later ring is passed false.
        Join(builder, polygon.Rings, ring => Line(builder, GeoRings.Oriented(ring, index++ == 0), z));
        builder.Append(')');
    }

    private static void Line(StringBuilder builder, IReadOnlyList<Coord> points, bool z)
    {
        builder.Append('(');
        Join(builder, points, c => Position(builder, c, z));
        builder.Append(')');
    }

    private static void Position(StringBuilder builder, Coord c, bool z)
    {
        builder.Append(GeoText.Degrees(c.X)).Append(' ').Append(GeoText.Degrees(c.Y));
        // Inside a Z geometry, a position without a height is written with 0, so every position
        // carries three numbers.
        if (z) builder.Append(' ').Append(GeoText.Height(c.HasZ ? c.Z : 0));
    }

    /// <summary>
    /// Items are separated by ", " and nothing is written before the first one, so an empty list
    /// produces just the caller's "()".
    /// </summary>
    private static void Join<T>(StringBuilder builder, IEnumerable<T> items, Action<T> write)
    {
        bool first = true;
        foreach (T item in items)
        {
            if (!first) builder.Append(", ");
            first = false;
            write(item);
        }
    }

    // ───────────────── reading ─────────────────

    /// <summary>Which ordinates follow X Y, as the type's suffix or tag names them.</summary>
    private readonly record struct Dimension(bool Z, bool M);

    /// <summary>A forward-only reader over the text.</summary>
    private sealed class Parser(string text)
    {
        private string _text = text;
        private int _position;

        public GeoGeometry? ReadGeometry(int depth)
        {
            // Parse starts at 0 and each nested collection adds 1, so a top-level collection may
            // contain 16 nested levels and the 17th throws.
            if (depth > MaxDepth) throw new FormatException("geometry nested too deeply");
            SkipSpace();
            // Only the prefix is consumed: "SRID=7;POINT(1 2)" resumes at "POINT" and the number 7
            // is discarded.
            if (_text.AsSpan(_position).StartsWith("SRID=", StringComparison.OrdinalIgnoreCase))
            {
                int semicolon = _text.IndexOf(';', _position);
                if (semicolon < 0) throw new FormatException("SRID prefix without ';'");
                _position = semicolon + 1;
                SkipSpace();
            }

            string name = ReadWord();
            if (name.Length == 0) throw new FormatException($"expected a geometry type at position {_position}");
            string type = name.ToUpperInvariant();
            bool z = false, m = false;
            // ZM is tried before Z and M so that "POINTZM" is not read as "POINTZ" followed by M.
            // The base-name check stops a suffix from being stripped off an unknown word.
            foreach (string suffix in new[] { "ZM", "Z", "M" })
            {
                if (type.Length > suffix.Length && type.EndsWith(suffix, StringComparison.Ordinal)
                    && type[..^suffix.Length] is "POINT" or "LINESTRING" or "MULTIPOINT" or "POLYGON" or "MULTILINESTRING" or "MULTIPOLYGON" or "GEOMETRYCOLLECTION")
                {
                    z = suffix.Contains('Z');
                    m = suffix.Contains('M');
                    type = type[..^suffix.Length];
                    break;
                }
            }
            SkipSpace();
            string tag = PeekWord();
            // A separate tag is matched only in all-upper or all-lower case. "Zm" is neither a tag
            // nor EMPTY, so it falls through and Open throws on it.
            if (tag is "Z" or "ZM" or "M" or "z" or "zm" or "m")
            {
                ReadWord();
                z = tag.Contains('Z', StringComparison.OrdinalIgnoreCase);
                m = tag.Contains('M', StringComparison.OrdinalIgnoreCase);
                SkipSpace();
            }
            Dimension dimension = new(z, m);

            // EMPTY is checked before the type switch, so "FOO EMPTY" returns null rather than
            // throwing on the unknown type.
            if (PeekWord().Equals("EMPTY", StringComparison.OrdinalIgnoreCase)) { ReadWord(); return null; }
            switch (type)
            {
                case "POINT":
                    Open();
                    Coord position = ReadPosition(dimension);
                    Close();
                    return new GeoPoint(position);
                case "LINESTRING":
                {
                    List<Coord> line = ReadLine(dimension);
                    // A top-level LINESTRING with fewer than two positions throws, while inside
                    // MULTILINESTRING such a line is dropped instead.
                    if (line.Count < 2) throw new FormatException("a LINESTRING needs two positions");
                    return new GeoLineString(line);
                }
                case "POLYGON":
                    return ReadPolygon(dimension);
                case "MULTIPOINT":
                {
                    Open();
                    List<Coord> points = [];
                    do
                    {
                        SkipSpace();
                        // Both the bracketed form "((1 2), (3 4))" and the bare form "(1 2, 3 4)"
                        // are accepted, and EMPTY members are skipped.
                        if (Peek() == '(') { Open(); points.Add(ReadPosition(dimension)); Close(); }
                        else if (PeekWord().Equals("EMPTY", StringComparison.OrdinalIgnoreCase)) ReadWord();
                        else points.Add(ReadPosition(dimension));
                    } while (Comma());
                    Close();
                    // A multipoint whose members are all EMPTY reads as null, the same as EMPTY
                    // itself.
                    return points.Count == 0 ? null : new GeoMultiPoint(points);
                }
                case "MULTILINESTRING":
                {
                    Open();
                    List<IReadOnlyList<Coord>> lines = [];
                    do { if (!TryEmpty()) { List<Coord> line = ReadLine(dimension); if (line.Count >= 2) lines.Add(line); } } while (Comma());
                    Close();
                    return lines.Count == 0 ? null : new GeoMultiLineString(lines);
                }
                case "MULTIPOLYGON":
                {
                    Open();
                    List<GeoPolygon> polygons = [];
                    do { if (!TryEmpty() && ReadPolygon(dimension) is { } polygon) polygons.Add(polygon); } while (Comma());
                    Close();
                    return polygons.Count == 0 ? null : new GeoMultiPolygon(polygons);
                }
                case "GEOMETRYCOLLECTION":
                    Open();
                    {
                        List<GeoGeometry> geometries = [];
                        do
                        {
                            // A member that reads as EMPTY comes back null and is left out, so a
                            // collection of only empty members is itself null.
                            GeoGeometry? geometry = ReadGeometry(depth + 1);
                            if (geometry != null) geometries.Add(geometry);
                        } while (Comma());
                        Close();
                        return geometries.Count == 0 ? null : new GeoCollection(geometries);
                    }
                default:
                    throw new FormatException("unknown geometry type \"" + name + "\"");
            }
        }

        /// <summary>Nothing but whitespace left.</summary>
        public void ExpectEnd()
        {
            SkipSpace();
            // The position in the message is where the unexpected text begins, after whitespace
            // has been skipped.
            if (_position < _text.Length) throw new FormatException($"unexpected text at position {_position}");
        }

        /// <summary>A ring past the shell is a hole; an all-empty polygon is null.</summary>
        private GeoPolygon? ReadPolygon(Dimension dimension)
        {
            Open();
            List<IReadOnlyList<Coord>> rings = [];
            do
            {
                if (TryEmpty()) continue;
                // A ring that GeoRings.Close returns as null is dropped rather than causing a
                // throw.
                IReadOnlyList<Coord>? ring = GeoRings.Close(ReadLine(dimension));
                if (ring != null) rings.Add(ring);
            } while (Comma());
            Close();
            return rings.Count == 0 ? null : new GeoPolygon(rings);
        }

        /// <summary>A parenthesised run of positions.</summary>
        private List<Coord> ReadLine(Dimension dimension)
        {
            Open();
            List<Coord> points = [];
            // At least one position is required, because ReadPosition throws when it finds fewer
            // than two numbers before a comma or ')'.
            do { points.Add(ReadPosition(dimension)); } while (Comma());
            Close();
            return points;
        }

        /// <summary>Two or more numbers; the third is the height unless the tag says it is a measure.</summary>
        private Coord ReadPosition(Dimension dimension)
        {
            List<double> numbers = new(4);
            while (true)
            {
                SkipSpace();
                // The scan takes digits, signs, dots and exponent letters as one token, so "1e5"
                // reads as a single number, while "1-2" becomes one token that fails to parse and
                // throws.
                int start = _position;
                while (_position < _text.Length && (char.IsAsciiDigit(_text[_position]) || _text[_position] is '-' or '+' or '.' or 'e' or 'E')) _position++;
                // No number characters here means the position has ended, for example at ',' or
                // ')'.
                if (_position == start) break;
                // IsFinite rejects values that overflow, such as "1e999", which TryParse would
                // turn into infinity.
                if (!double.TryParse(_text.AsSpan(start, _position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || !double.IsFinite(number))
                    throw new FormatException($"bad number at position {start}");
                numbers.Add(number);
            }
            if (numbers.Count < 2) throw new FormatException($"a position needs two numbers (position {_position})");
            // Worked cases: with no tag, "1 2 5" gives height 5; with "M", "1 2 5" gives height
            // NaN; with "ZM", "1 2 3 4" gives height 3. Any fourth number is always dropped.
            double height = numbers.Count >= 3 && (dimension.Z || !dimension.M) ? numbers[2] : double.NaN;
            return new Coord(numbers[0], numbers[1], height);
        }

        private bool TryEmpty()
        {
            SkipSpace();
            if (!PeekWord().Equals("EMPTY", StringComparison.OrdinalIgnoreCase)) return false;
            ReadWord();
            return true;
        }

        private void Open()
        {
            SkipSpace();
            if (Peek() != '(') throw new FormatException($"expected '(' at position {_position}");
            _position++;
        }

        private void Close()
        {
            SkipSpace();
            if (Peek() != ')') throw new FormatException($"expected ')' at position {_position}");
            _position++;
        }

        private bool Comma()
        {
            SkipSpace();
            if (Peek() != ',') return false;
            _position++;
            return true;
        }

        /// <summary>The next character, NUL at the end.</summary>
        private char Peek() => _position < _text.Length ? _text[_position] : '\0';

        private void SkipSpace()
        {
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position])) _position++;
        }

        /// <summary>The next run of letters.</summary>
        private string ReadWord()
        {
            int start = _position;
            while (_position < _text.Length && char.IsAsciiLetter(_text[_position])) _position++;
            // Returns "" when the next character is not a letter, and the type check and the EMPTY
            // peeks rely on that.
            return _text[start.._position];
        }

        private string PeekWord()
        {
            int start = _position;
            string word = ReadWord();
            // The position is restored so a peek never consumes input.
            _position = start;
            return word;
        }
    }
}
