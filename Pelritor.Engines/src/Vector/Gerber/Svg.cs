/*
 * Formats numbers and Skia path geometry as SVG path text. N rounds to five decimals with the
 * invariant culture, and AppendPathData walks the path's verbs and writes each as an SVG command
 * through N.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using SkiaSharp;

namespace Pelritor.Engines.Vector.Gerber;

internal static class Svg
{
	/// <summary>A compact decimal with no locale quirks and no artificial precision.</summary>
	public static string N(double value)
	{
		var rounded = Math.Round(value, 5);
		// Rounding first and mapping zero to 0d stops "-0" from printing: -0.000001 rounds to -0
		// and prints "0", while 1.234567 prints "1.23457".
		return (rounded == 0 ? 0d : rounded).ToString("0.#####", CultureInfo.InvariantCulture);
	}

	/// <summary>The path data for <paramref name="path"/> - conics are split into quadratic beziers (SVG has no conic command).</summary>
	public static void AppendPathData(StringBuilder d, SKPath path)
	{
		void Point(StringBuilder g, char command, SKPoint p) => g.Append(command).Append(N(p.X)).Append(' ').Append(N(p.Y));

		using var raw = path.CreateRawIterator();
		var points = new SKPoint[4];
		for (var verb = raw.Next(points); verb != SKPathVerb.Done; verb = raw.Next(points))
		{
			switch (verb)
			{
				case SKPathVerb.Move: Point(d, 'M', points[0]); break;
				case SKPathVerb.Line: Point(d, 'L', points[1]); break;
				case SKPathVerb.Quad: Point(d, 'Q', points[1]); Point(d, ' ', points[2]); break;
				case SKPathVerb.Conic:
					// A pow2 of 3 asks for 2^3 = 8 quadratics. The result starts with the shared
					// start point, followed by control and end pairs.
					var quads = SKPath.ConvertConicToQuads(points[0], points[1], points[2], raw.ConicWeight(), 3);
					for (var i = 1; i + 1 < quads.Length; i += 2) { Point(d, 'Q', quads[i]); Point(d, ' ', quads[i + 1]); }
					break;
				case SKPathVerb.Cubic: Point(d, 'C', points[1]); Point(d, ' ', points[2]); Point(d, ' ', points[3]); break;
				case SKPathVerb.Close: d.Append('Z'); break;
			}
		}
	}
}
