/*
 * Holds an aperture macro as whitespace-free statement strings and evaluates it into one Skia path
 * for a given list of modifiers. Evaluate binds the modifiers to $1, $2 and so on, then runs the
 * statements in order, so an assignment affects only the statements after it. Each primitive has
 * its comma fields computed by Expression and is built into a shape by Primitive. That shape is
 * then unioned into the running result, or subtracted from it. Constants cap statements, outline
 * points, moiré rings, expression size and variable numbers.
 */
using System.Globalization;
using SkiaSharp;

namespace Pelritor.Engines.Vector.Gerber;

/// <summary>An aperture macro - primitives evaluated against the modifiers given by its aperture definition.</summary>
internal sealed class GerberMacro
{
	private const int MaxStatements = 10_000;
	private const int MaxOutlinePoints = 100_000;
	private const int MaxMoireRings = 100;
	private const int MaxExpressionLength = 4_096;
	private const int MaxExpressionDepth = 64;
	private const int MaxVariable = 10_000;

	private readonly List<string> _statements;

	private GerberMacro(string name, List<string> statements)
	{
		Name = name;
		_statements = statements;
	}

	public int StatementCount => _statements.Count;

	public string Name { get; }

	public static GerberMacro Parse(IReadOnlyList<string> words)
	{
		var name = words[0][2..].Trim();
		if (name.Length == 0) throw new InvalidDataException("The Gerber file defines an aperture macro without a name.");

		var statements = new List<string>();
		foreach (var raw in words.Skip(1))
		{
			var statement = raw.Trim();
			// A leading 0 followed by nothing, a space or a comma marks a comment primitive, so "0
			// note" is skipped.
			if (statement.Length == 0 || statement[0] == '0' && (statement.Length == 1 || statement[1] is ' ' or ','))
				continue;  // empty statements and comment primitives

			// Whitespace inside the statement is removed too, so "1, 1, 0.5" is stored as
			// "1,1,0.5".
			statements.Add(string.Concat(statement.Where(c => !char.IsWhiteSpace(c))));
			if (statements.Count > MaxStatements) throw new InvalidDataException($"The Gerber aperture macro {name} has more than {MaxStatements} primitives.");
		}
		return new GerberMacro(name, statements);
	}

	/// <summary>Every primitive of the macro instantiated with the aperture modifiers, unioned into one exposure region.</summary>
	public SKPath Evaluate(IReadOnlyList<double> parameters, CancellationToken ct = default)
	{
		var variables = new Dictionary<int, double>();
		for (var i = 0; i < parameters.Count; i++) variables[i + 1] = parameters[i];

		var result = new SKPath();
		var points = 0;
		var work = 0;
		foreach (var statement in _statements)
		{
			if (++work % 256 == 0) ct.ThrowIfCancellationRequested();

			// an assignment sets a variable for the following statements
			if (statement[0] == '$')
			{
				var equals = statement.IndexOf('=');
				// An equals index below 2 rejects both a missing '=' (index -1) and "$=" with no
				// number. NumberStyles.None also rejects signs and spaces, and numbers above
				// MaxVariable are refused.
				if (equals < 2 || !int.TryParse(statement.AsSpan(1, equals - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number > MaxVariable)
					throw new InvalidDataException($"The Gerber aperture macro {Name} has a malformed assignment \"{statement}\".");

				// The right side can read the modifiers and earlier assignments; assigning an
				// existing number overwrites it.
				variables[number] = new Expression(statement[(equals + 1)..], variables, Name).Evaluate();
				continue;
			}

			// An empty field evaluates to 0, and the code is the first value truncated to int, so
			// "1.9" selects primitive 1.
			var values = statement.Split(',').Select(w => new Expression(w, variables, Name).Evaluate()).ToArray();
			var code = (int)values[0];
			// The points count is shared by every outline primitive in this evaluation, so the
			// outline-point cap applies to the macro as a whole.
			using var shape = Primitive(code, values, ref points);
			if (shape is null) continue;

			// a non-zero exposure adds the primitive, a zero exposure erases it
			if (Math.Abs(values.ElementAtOrDefault(1)) > .5d || code is 6 or 7) // moiré/thermal are unconditionally exposed
			{
				// Op writes the union back into result; if Skia reports failure, the shape is
				// appended instead so it is not lost.
				if (!result.Op(shape, SKPathOp.Union, result)) result.AddPath(shape);
			}
			else if (!result.IsEmpty) result.Op(shape, SKPathOp.Difference, result);
		}
		return result;
	}

	private SKPath? Primitive(int code, double[] v, ref int points)
	{
		double At(int i) => i < v.Length ? v[i] : 0d;
		SKPath path;
		double rotation;
		switch (code)
		{
			case 1: // circle, code - exposure - diameter - centre x - centre y - rotation
				// Shapes with no size return null, and the statement is skipped without changing
				// the result.
				if (At(2) <= 0) return null;
				path = new SKPath();
				path.AddCircle((float)At(3), (float)At(4), (float)(At(2) / 2), SKPathDirection.Clockwise);
				rotation = At(5);
				break;
			case 2 or 20: // vector line - width - start x - start y - end x - end y - rotation
				var width = At(2);
				var dx = At(5) - At(3);
				var dy = At(6) - At(4);
				var length = Math.Sqrt(dx * dx + dy * dy);
				if (width <= 0 || length <= 0) return null;
				// (nx, ny) is the unit normal times half the width. A line from (0,0) to (2,0) of
				// width 1 gives (0, 0.5) and the corners (0,0.5), (2,0.5), (2,-0.5) and (0,-0.5).
				var nx = -dy / length * width / 2;
				var ny = dx / length * width / 2;
				path = Polygon([(At(3) + nx, At(4) + ny), (At(5) + nx, At(6) + ny), (At(5) - nx, At(6) - ny), (At(3) - nx, At(4) - ny)]);
				rotation = At(7);
				break;
			case 21: // center line - width - height - centre x - centre y - rotation
				if (At(2) <= 0 || At(3) <= 0) return null;
				path = Rectangle(At(4) - At(2) / 2, At(5) - At(3) / 2, At(2), At(3));
				rotation = At(6);
				break;
			case 22: // lower left line - width - height - x - y - rotation
				if (At(2) <= 0 || At(3) <= 0) return null;
				path = Rectangle(At(4), At(5), At(2), At(3));
				rotation = At(6);
				break;
			case 4: // outline - exposure - point count - start x - start y - point xs - point ys - rotation
				var n = At(2);
				// The running total adds n + 1 points per outline and fails once it passes
				// MaxOutlinePoints.
				if (n < 1 || n > MaxOutlinePoints || (points += (int)n + 1) > MaxOutlinePoints)
					throw new InvalidDataException($"The Gerber aperture macro {Name} has an outline with too many points.");

				var count = (int)n;
				// An outline has n + 1 vertices (the start plus n more), with the rotation at
				// index 5 + 2n. With n = 3, fields 3 to 10 are coordinates and field 11 is the
				// rotation.
				if (v.Length < 5 + 2 * count)
					throw new InvalidDataException($"The Gerber aperture macro {Name} has a malformed outline primitive.");

				var vertices = new List<(double X, double Y)>(count + 1);
				for (var i = 0; i <= count; i++) vertices.Add((v[3 + 2 * i], v[4 + 2 * i]));
				path = Polygon(vertices);
				rotation = At(5 + 2 * count);
				break;
			case 5: // polygon - exposure - vertex count - centre x - centre y - diameter - rotation
				// Sides are clamped into 3..12, so 20 becomes 12 and 1 becomes 3; the first vertex
				// lies on the positive x axis before rotation.
				var sides = Math.Clamp((int)At(2), 3, 12);
				if (At(5) <= 0) return null;
				path = Polygon(RegularPolygon(At(3), At(4), At(5), sides, 0));
				rotation = At(6);
				break;
			case 6: // moiré - centre x - centre y - outer diameter - ring thickness - gap - max rings - x-hair thickness - x-hair length - rotation
				path = Moire(At(1), At(2), At(3), At(4), At(5), (int)Math.Min(At(6), MaxMoireRings), At(7), At(8));
				rotation = At(9);
				break;
			case 7: // thermal - centre x - centre y - outer diameter - inner diameter - gap - rotation
				path = Thermal(At(1), At(2), At(3), At(4), At(5));
				rotation = At(6);
				break;
			default:
				throw new InvalidDataException($"The Gerber aperture macro {Name} uses an unknown primitive {code}.");
		}
		// The rotation matrix turns about the origin, not about the primitive's centre.
		if (rotation != 0) path.Transform(SKMatrix.CreateRotationDegrees((float)rotation));
		return path;
	}

	private static SKPath Rectangle(double x, double y, double width, double height)
	{
		var path = new SKPath();
		path.AddRect(new SKRect((float)x, (float)y, (float)(x + width), (float)(y + height)));
		return path;
	}

	internal static SKPath Polygon(IReadOnlyList<(double X, double Y)> vertices)
	{
		var path = new SKPath();
		path.MoveTo((float)vertices[0].X, (float)vertices[0].Y);
		for (var i = 1; i < vertices.Count; i++) path.LineTo((float)vertices[i].X, (float)vertices[i].Y);
		path.Close();
		return path;
	}

	/// <summary>A regular polygon inscribed in the circle of <paramref name="diameter"/>, first vertex at <paramref name="degrees"/>.</summary>
	internal static List<(double X, double Y)> RegularPolygon(double cx, double cy, double diameter, int count, double degrees)
	{
		var vertices = new List<(double X, double Y)>(count);
		for (var i = 0; i < count; i++)
		{
			// Vertices are spaced 360 / count degrees apart. A count of 4 and a diameter of 2 at
			// (0,0), starting from 0 degrees, gives (1,0), (0,1), (-1,0) and (0,-1) up to
			// rounding.
			var angle = (degrees + 360d * i / count) * Math.PI / 180d;
			vertices.Add((cx + diameter / 2 * Math.Cos(angle), cy + diameter / 2 * Math.Sin(angle)));
		}
		return vertices;
	}

	/// <summary>Concentric ring bands and a cross hair - always exposed.</summary>
	private static SKPath Moire(double cx, double cy, double outer, double thickness, double gap, int rings, double crossThickness, double crossLength)
	{
		var path = new SKPath();
		for (var i = 0; i < rings; i++)
		{
			// Each ring shrinks the diameter by two thicknesses plus two gaps. Outer 10, thickness
			// 1 and gap 1 give 10, 6 and 2, then the loop stops at -2.
			var diameter = outer - 2 * i * (thickness + gap);
			if (diameter <= 0 || thickness <= 0) break;

			using var ring = new SKPath();
			ring.AddCircle((float)cx, (float)cy, (float)(diameter / 2), SKPathDirection.Clockwise);
			var inner = diameter / 2 - thickness;
			if (inner > 0)
			{
				using var hole = new SKPath();
				hole.AddCircle((float)cx, (float)cy, (float)inner, SKPathDirection.Clockwise);
				ring.Op(hole, SKPathOp.Difference, ring);
			}
			path.Op(ring, SKPathOp.Union, path);
		}

		if (crossThickness > 0 && crossLength > 0)
		{
			using var bar = Rectangle(cx - crossLength / 2, cy - crossThickness / 2, crossLength, crossThickness);
			using var post = Rectangle(cx - crossThickness / 2, cy - crossLength / 2, crossThickness, crossLength);
			path.Op(bar, SKPathOp.Union, path);
			path.Op(post, SKPathOp.Union, path);
		}
		return path;
	}

	/// <summary>A four-spoke thermal - a ring broken by a + of the gap width.</summary>
	private static SKPath Thermal(double cx, double cy, double outer, double inner, double gap)
	{
		var path = new SKPath();
		// Returns an empty path when the inner diameter leaves no ring between the two circles.
		if (outer <= 0 || inner >= outer) return path;

		path.AddCircle((float)cx, (float)cy, (float)(outer / 2), SKPathDirection.Clockwise);
		if (inner > 0)
		{
			using var hole = new SKPath();
			hole.AddCircle((float)cx, (float)cy, (float)(inner / 2), SKPathDirection.Clockwise);
			path.Op(hole, SKPathOp.Difference, path);
		}
		if (gap > 0)
		{
			// The bars are twice the outer diameter long, so they cross the whole disc and cut it
			// into four quarter segments.
			using var h = Rectangle(cx - outer, cy - gap / 2, 2 * outer, gap);
			using var v = Rectangle(cx - gap / 2, cy - outer, gap, 2 * outer);
			path.Op(h, SKPathOp.Difference, path);
			path.Op(v, SKPathOp.Difference, path);
		}
		return path;
	}

	/// <summary>
	/// Computes one field with a cursor into the text. Sum handles + and -, Product handles x, X
	/// and /, and Factor handles signs, parentheses, $n variables and unsigned decimals. For
	/// example, "$1x2+1" with $1 = 3 gives 7.
	/// </summary>
	private ref struct Expression
	{
		private readonly string _text;
		private readonly Dictionary<int, double> _variables;
		private readonly string _macro;
		private int _at;
		private int _depth;

		public Expression(string text, Dictionary<int, double> variables, string macro)
		{
			_text = text;
			_variables = variables;
			_macro = macro;
		}

		public double Evaluate()
		{
			if (_text.Length > MaxExpressionLength) throw Malformed();  // ceiling before the recursive descent over it
			if (_text.Length == 0) return 0;

			var value = Sum();
			if (_at != _text.Length) throw Malformed();
			// Text left unread after a full sum is an error, and an infinite or NaN result becomes
			// 0.
			return double.IsFinite(value) ? value : 0;
		}

		private double Sum()
		{
			var value = Product();
			while (_at < _text.Length && _text[_at] is '+' or '-')
				value = _text[_at++] is '+' ? value + Product() : value - Product();
			return value;
		}

		private double Product()
		{
			var value = Factor();
			while (_at < _text.Length && _text[_at] is '/' or 'X' or 'x')
			{
				var op = _text[_at++];
				var right = Factor();
				// Division by zero yields 0 rather than infinity.
				value = op is '/' ? right == 0 ? 0 : value / right : value * right;
			}
			return value;
		}

		private double Factor()
		{
			// Depth counts nested factors, which limits recursion from stacked signs or
			// parentheses to MaxExpressionDepth.
			if (++_depth > MaxExpressionDepth || _at >= _text.Length) throw Malformed();

			var c = _text[_at];
			double value;
			if (c is '+' or '-')
			{
				_at++;
				value = c is '-' ? -Factor() : Factor();
			}
			else if (c is '(')
			{
				_at++;
				value = Sum();
				if (_at >= _text.Length || _text[_at] != ')') throw Malformed();
				_at++;
			}
			else if (c is '$')
			{
				_at++;
				var start = _at;
				while (_at < _text.Length && char.IsAsciiDigit(_text[_at])) _at++;
				if (!int.TryParse(_text.AsSpan(start, _at - start), NumberStyles.None, CultureInfo.InvariantCulture, out var number)) throw Malformed();

				// An unset variable reads as 0.
				value = _variables.GetValueOrDefault(number);
			}
			else
			{
				var start = _at;
				while (_at < _text.Length && (char.IsAsciiDigit(_text[_at]) || _text[_at] == '.')) _at++;
				// Only digits and points are read, so exponents fail, and repeated points such as
				// "1.2.3" fail the parse.
				if (!double.TryParse(_text.AsSpan(start, _at - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) throw Malformed();
			}
			_depth--;
			return value;
		}

		private readonly InvalidDataException Malformed() => new($"The Gerber aperture macro {_macro} has a malformed expression \"{(_text.Length > 80 ? _text[..80] + "…" : _text)}\".");
	}
}
