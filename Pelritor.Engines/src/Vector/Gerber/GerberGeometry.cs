using System.Globalization;
using System.Text;
using SkiaSharp;

namespace Pelritor.Engines.Vector.Gerber;

/// <summary>A point in the layer's millimetres, y up.</summary>
internal readonly record struct GerberPoint(double X, double Y);

/// <summary>An axis-aligned box; <see cref="Empty"/> holds nothing and unites with anything.</summary>
internal readonly record struct GerberBounds(double MinX, double MinY, double MaxX, double MaxY)
{
	public static readonly GerberBounds Empty = new(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity);

	public bool IsEmpty => MinX > MaxX || MinY > MaxY;

	public static GerberBounds Of(SKRect rect) =>
		rect.IsEmpty && rect.Width == 0 && rect.Height == 0 && rect.Left == 0 && rect.Top == 0 ? Empty : new(rect.Left, rect.Top, rect.Right, rect.Bottom);

	public GerberBounds Include(double x, double y) => new(Math.Min(MinX, x), Math.Min(MinY, y), Math.Max(MaxX, x), Math.Max(MaxY, y));

	public GerberBounds Union(GerberBounds other) =>
		IsEmpty ? other : other.IsEmpty ? this : new(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY), Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));

	public GerberBounds Inflate(double by) => IsEmpty ? this : new(MinX - by, MinY - by, MaxX + by, MaxY + by);

	public bool Intersects(GerberBounds other) =>
		!IsEmpty && !other.IsEmpty && MinX <= other.MaxX && other.MinX <= MaxX && MinY <= other.MaxY && other.MinY <= MaxY;

	/// <summary>The box around the four mapped corners.</summary>
	public GerberBounds Transform(SKMatrix matrix)
	{
		if (IsEmpty) return this;
		var result = Empty;
		foreach (var (x, y) in new[] { (MinX, MinY), (MaxX, MinY), (MaxX, MaxY), (MinX, MaxY) })
		{
			var p = matrix.MapPoint((float)x, (float)y);
			result = result.Include(p.X, p.Y);
		}
		return result;
	}
}

/// <summary>One step of a contour: a straight line or an arc around <see cref="Center"/> to <see cref="To"/>.
/// A full arc comes back to where it started.</summary>
internal readonly record struct GerberSegment(GerberPoint To, bool IsArc, GerberPoint Center, bool Clockwise, bool Full);

/// <summary>A chain of segments from a start point.</summary>
internal sealed class GerberContour(GerberPoint start)
{
	public GerberPoint Start { get; } = start;
	public List<GerberSegment> Segments { get; } = [];
	public GerberPoint End => Segments.Count > 0 ? Segments[^1].To : Start;

	/// <summary>The angle an arc turns from <paramref name="from"/>, in radians, always positive.</summary>
	public static double Sweep(GerberPoint from, GerberSegment arc)
	{
		if (arc.Full) return 2 * Math.PI;
		var a0 = Math.Atan2(from.Y - arc.Center.Y, from.X - arc.Center.X);
		var a1 = Math.Atan2(arc.To.Y - arc.Center.Y, arc.To.X - arc.Center.X);
		var sweep = arc.Clockwise ? a0 - a1 : a1 - a0;
		while (sweep < 0) sweep += 2 * Math.PI;
		while (sweep > 2 * Math.PI) sweep -= 2 * Math.PI;
		return sweep;
	}

	/// <summary>The start angle, signed sweep and radius of an arc leaving <paramref name="from"/>.</summary>
	private static (double Start, double Sweep, double Radius) Arc(GerberPoint from, GerberSegment arc)
	{
		var start = Math.Atan2(from.Y - arc.Center.Y, from.X - arc.Center.X);
		var radius = Math.Sqrt((from.X - arc.Center.X) * (from.X - arc.Center.X) + (from.Y - arc.Center.Y) * (from.Y - arc.Center.Y));
		var sweep = Sweep(from, arc);
		return (start, arc.Clockwise ? -sweep : sweep, radius);
	}

	public GerberBounds Bounds()
	{
		var bounds = GerberBounds.Empty.Include(Start.X, Start.Y);
		var from = Start;
		foreach (var segment in Segments)
		{
			bounds = bounds.Include(segment.To.X, segment.To.Y);
			if (segment.IsArc)
			{
				// The arc's extremes are where it crosses the axes through its centre.
				var (start, sweep, radius) = Arc(from, segment);
				for (var quarter = -8; quarter <= 8; quarter++)
				{
					var angle = quarter * Math.PI / 2;
					var along = sweep >= 0 ? angle - start : start - angle;
					if (along >= 0 && along <= Math.Abs(sweep))
						bounds = bounds.Include(segment.Center.X + radius * Math.Cos(angle), segment.Center.Y + radius * Math.Sin(angle));
				}
			}
			from = segment.To;
		}
		return bounds;
	}

	/// <summary>The enclosed area, positive when the contour runs anticlockwise (y up).</summary>
	public double SignedArea()
	{
		double area = 0;
		var from = Start;
		foreach (var segment in Segments)
		{
			area += (from.X * segment.To.Y - segment.To.X * from.Y) / 2;
			if (segment.IsArc)
			{
				// The circular piece between the chord and the arc.
				var (_, sweep, radius) = Arc(from, segment);
				area += radius * radius / 2 * (sweep - Math.Sin(sweep));
			}
			from = segment.To;
		}
		return area;
	}

	/// <summary>The same contour run the other way.</summary>
	public GerberContour Reversed()
	{
		var reversed = new GerberContour(End);
		for (var i = Segments.Count - 1; i >= 0; i--)
		{
			var segment = Segments[i];
			var to = i > 0 ? Segments[i - 1].To : Start;
			reversed.Segments.Add(segment with { To = to, Clockwise = !segment.Clockwise });
		}
		return reversed;
	}

	public void AppendSvg(StringBuilder svg, bool close)
	{
		svg.Append('M').Append(Svg.N(Start.X)).Append(' ').Append(Svg.N(Start.Y));
		var from = Start;
		foreach (var segment in Segments)
		{
			if (!segment.IsArc)
			{
				svg.Append('L').Append(Svg.N(segment.To.X)).Append(' ').Append(Svg.N(segment.To.Y));
			}
			else
			{
				var (start, sweep, radius) = Arc(from, segment);
				// A full circle is two half arcs: an SVG arc can't end where it starts.
				var pieces = Math.Abs(sweep) > Math.PI * 1.5 ? 2 : 1;
				for (var piece = 1; piece <= pieces; piece++)
				{
					var angle = start + sweep * piece / pieces;
					var x = piece == pieces ? segment.To.X : segment.Center.X + radius * Math.Cos(angle);
					var y = piece == pieces ? segment.To.Y : segment.Center.Y + radius * Math.Sin(angle);
					svg.Append('A').Append(Svg.N(radius)).Append(' ').Append(Svg.N(radius)).Append(" 0 ")
						.Append(Math.Abs(sweep / pieces) > Math.PI ? '1' : '0').Append(' ')
						.Append(sweep > 0 ? '1' : '0').Append(' ')
						.Append(Svg.N(x)).Append(' ').Append(Svg.N(y));
				}
			}
			from = segment.To;
		}
		if (close) svg.Append('Z');
	}

	public void AddTo(SKPath path, bool close)
	{
		path.MoveTo((float)Start.X, (float)Start.Y);
		var from = Start;
		foreach (var segment in Segments)
		{
			if (!segment.IsArc)
			{
				path.LineTo((float)segment.To.X, (float)segment.To.Y);
			}
			else
			{
				var (start, sweep, radius) = Arc(from, segment);
				var oval = new SKRect((float)(segment.Center.X - radius), (float)(segment.Center.Y - radius),
					(float)(segment.Center.X + radius), (float)(segment.Center.Y + radius));
				// Two halves, so a full circle is not taken for no arc at all.
				var degrees = sweep * 180 / Math.PI;
				path.ArcTo(oval, (float)(start * 180 / Math.PI), (float)(degrees / 2), false);
				path.ArcTo(oval, (float)(start * 180 / Math.PI + degrees / 2), (float)(degrees / 2), false);
			}
			from = segment.To;
		}
		if (close) path.Close();
	}
}

/// <summary>A defined aperture: its shape at the origin, the SVG element that defines it, and for a
/// circle its diameter; <see cref="ConvexOutline"/> is the polygon a draw sweeps, where there is one.</summary>
internal sealed class GerberAperture(int code, SKPath outline, string svgElement, double circleDiameter, List<(double X, double Y)>? convexOutline)
{
	public int Code { get; } = code;
	public SKPath Outline { get; } = outline;
	public string SvgElement { get; } = svgElement;
	public double CircleDiameter { get; } = circleDiameter;
	public List<(double X, double Y)>? ConvexOutline { get; } = convexOutline;
	public bool IsEmpty => Outline.IsEmpty;
	public GerberBounds Bounds { get; } = outline.IsEmpty ? GerberBounds.Empty : GerberBounds.Of(outline.Bounds);
}

/// <summary>The load mirroring, rotation (degrees, anticlockwise) and scale a flash is placed with,
/// applied in that order before the move to the flash point.</summary>
internal sealed record GerberPlacement(bool MirrorX, bool MirrorY, double Rotation, double Scale)
{
	public static readonly GerberPlacement Identity = new(false, false, 0, 1);

	private (double A, double B, double C, double D) Linear()
	{
		var radians = Rotation * Math.PI / 180;
		double cos = Math.Cos(radians), sin = Math.Sin(radians);
		double mx = MirrorX ? -1 : 1, my = MirrorY ? -1 : 1;
		// x' = A x + B y, y' = C x + D y
		return (Scale * cos * mx, -Scale * sin * my, Scale * sin * mx, Scale * cos * my);
	}

	public GerberPoint Apply(double x, double y)
	{
		var (a, b, c, d) = Linear();
		return new GerberPoint(a * x + b * y, c * x + d * y);
	}

	public SKMatrix Matrix(GerberPoint at)
	{
		var (a, b, c, d) = Linear();
		return new SKMatrix((float)a, (float)b, (float)at.X, (float)c, (float)d, (float)at.Y, 0, 0, 1);
	}

	public string SvgTransform(GerberPoint at)
	{
		if (this == Identity) return $"translate({Svg.N(at.X)} {Svg.N(at.Y)})";
		var (a, b, c, d) = Linear();
		return $"matrix({Svg.N(a)} {Svg.N(c)} {Svg.N(b)} {Svg.N(d)} {Svg.N(at.X)} {Svg.N(at.Y)})";
	}
}

/// <summary>Something the layer draws, dark or clear.</summary>
internal abstract class GerberObject(bool clear)
{
	public bool Clear { get; set; } = clear;
	public abstract GerberBounds Bounds { get; }
	/// <summary>How much work the object is for the cut-out pass, roughly its segments.</summary>
	public abstract long Weight { get; }
	public abstract void WriteSvg(StringBuilder svg);
	/// <summary>The area it covers, as a new path the caller disposes.</summary>
	public abstract SKPath Outline();
}

/// <summary>An aperture block or a step and repeat: the objects drawn inside it, split into runs of one polarity.</summary>
internal sealed class GerberBlock(int id)
{
	private readonly List<Run> _runs = [];

	public int Id { get; } = id;
	public List<GerberObject> Objects { get; } = [];
	public IReadOnlyList<Run> Runs => _runs;
	/// <summary>How many blocks nest inside it, itself counted.</summary>
	public int Depth { get; set; } = 1;

	/// <summary>Closes the block: consecutive objects of one polarity become one run.</summary>
	public void Seal()
	{
		_runs.Clear();
		foreach (var o in Objects)
		{
			if (_runs.Count == 0 || _runs[^1].Clear != o.Clear) _runs.Add(new Run(this, o.Clear, _runs.Count));
			_runs[^1].Objects.Add(o);
		}
	}

	/// <summary>Objects of one polarity, flashed together as one SVG group.</summary>
	internal sealed class Run(GerberBlock block, bool clear, int index)
	{
		public GerberBlock Block { get; } = block;
		public bool Clear { get; } = clear;
		public List<GerberObject> Objects { get; } = [];
		public string SvgId => string.Create(CultureInfo.InvariantCulture, $"b{Block.Id}r{index}");
		public GerberBounds Bounds => Objects.Aggregate(GerberBounds.Empty, (b, o) => b.Union(o.Bounds));
		public long Weight => Objects.Sum(o => o.Weight);
		/// <summary>The shapes it places, the runs of flashed blocks counted in full.</summary>
		public long Instances => Objects.Sum(o => o is GerberBlockFlash flash ? flash.Run.Instances : 1);

		public SKPath Outline()
		{
			using var builder = new SKPath.OpBuilder();
			var all = new SKPath();
			foreach (var o in Objects)
			{
				using var shape = o.Outline();
				builder.Add(shape, SKPathOp.Union);
				all.AddPath(shape);
			}
			var result = new SKPath();
			if (builder.Resolve(result))
			{
				all.Dispose();
				return result;
			}
			result.Dispose();
			return all;
		}
	}
}
