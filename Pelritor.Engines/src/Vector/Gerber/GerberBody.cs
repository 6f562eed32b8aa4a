/*
 * Defines the drawable Gerber objects (a traced stroke, a filled region, an aperture flash, a
 * block flash and a cut-out), each supplying bounds, a weight, SVG markup and a Skia outline.
 * Strokes and regions cache bounds from their contours on first read. Flashes fix their bounds at
 * construction by transforming the source bounds with the placement matrix for the point. Every
 * Outline call returns a new path the caller owns.
 */
using System.Text;
using SkiaSharp;

namespace Pelritor.Engines.Vector.Gerber;

/// <summary>A traced track: a swept circle along a polyline.</summary>
internal sealed class GerberStroke(bool clear, double width) : GerberObject(clear) {
	private GerberBounds? _bounds;

	public double Width { get; } = width;
	public List<GerberContour> Contours { get; } = [];
	public int SegmentCount { get; set; }
	/// <summary>
	/// Filled once on first read, so Contours must be complete by then. Half the width is added on
	/// every side because the swept circle reaches that far past the centre line: contours spanning
	/// 0..1 with width 0.2 give -0.1..1.1.
	/// </summary>
	public override GerberBounds Bounds => _bounds ??= Contours.Aggregate(GerberBounds.Empty, (b, c) => b.Union(c.Bounds())).Inflate(Width / 2d);

	public override long Weight => SegmentCount + Contours.Count;

	public override void WriteSvg(StringBuilder svg) {
		svg.Append("<path d=\"");
		foreach (var contour in Contours) contour.AppendSvg(svg, false);
		svg.Append("\" fill=\"none\" stroke-width=\"").Append(Svg.N(Width)).Append("\"/>");
	}

	public override SKPath Outline() {
		using var stroke = new SKPath();
		foreach (var contour in Contours) contour.AddTo(stroke, false);
		using var paint = new SKPaint { IsStroke = true, StrokeWidth = (float)Width, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
		var result = new SKPath();
		// GetFillPath turns the centre line into its filled outline, and round caps and joins
		// match a circle swept along each segment. The temporary stroke path and paint are
		// disposed on return.
		paint.GetFillPath(stroke, result);
		return result;
	}
}

/// <summary>A filled copper area - every contour is turned to a positive signed area.</summary>
internal sealed class GerberRegion(bool clear, List<GerberContour> contours) : GerberObject(clear) {
	private GerberBounds? _bounds;

	/// <summary>
	/// Reversing every negative-area contour gives all of them one orientation, so under the
	/// Winding fill used by Outline, overlapping contours add to the area instead of cancelling.
	/// </summary>
	public List<GerberContour> Contours { get; } = [.. contours.Select(c => c.SignedArea() < 0 ? c.Reversed() : c)];
	public override GerberBounds Bounds => _bounds ??= Contours.Aggregate(GerberBounds.Empty, (b, c) => b.Union(c.Bounds()));

	public override long Weight => Contours.Sum(c => c.Segments.Count + 1);

	public override void WriteSvg(StringBuilder svg) {
		svg.Append("<path d=\"");
		foreach (var contour in Contours) contour.AppendSvg(svg, true);
		svg.Append("\" stroke=\"none\"/>");
	}

	public override SKPath Outline() {
		var path = new SKPath { FillType = SKPathFillType.Winding };
		foreach (var contour in Contours) contour.AddTo(path, true);
		return path;
	}
}

/// <summary>An aperture flashed at a point.</summary>
internal sealed class GerberFlash(bool clear, GerberAperture aperture, GerberPoint at, GerberPlacement placement) : GerberObject(clear) {
	private readonly GerberPoint _at = at;
	private readonly GerberPlacement _placement = placement;

	public GerberAperture Aperture { get; } = aperture;
	public override GerberBounds Bounds { get; } = aperture.Bounds.Transform(placement.Matrix(at));

	public override long Weight => Math.Max(4, Aperture.Outline.PointCount);

	/// <summary>
	/// Writes a reference to the id "a" plus the aperture code, moved by the placement's transform
	/// for the flash point.
	/// </summary>
	public override void WriteSvg(StringBuilder svg) =>
		svg.Append("<use xlink:href=\"#a").Append(Aperture.Code).Append("\" transform=\"").Append(_placement.SvgTransform(_at)).Append("\"/>");

	public override SKPath Outline() {
		// The aperture's outline is copied before the transform, so the aperture's own path stays
		// unchanged for later flashes.
		var path = new SKPath(Aperture.Outline);
		var matrix = _placement.Matrix(_at);
		path.Transform(ref matrix);
		return path;
	}
}

/// <summary>A block flashed at a point.</summary>
internal sealed class GerberBlockFlash(bool clear, GerberBlock.Run run, GerberPoint at, GerberPlacement placement) : GerberObject(clear) {
	private readonly GerberPoint _at = at;
	private readonly GerberPlacement _placement = placement;

	public GerberBlock.Run Run { get; } = run;
	public override GerberBounds Bounds { get; } = run.Bounds.Transform(placement.Matrix(at));

	public override long Weight => Run.Weight;

	public override void WriteSvg(StringBuilder svg) =>
		svg.Append("<use xlink:href=\"#").Append(Run.SvgId).Append("\" transform=\"").Append(_placement.SvgTransform(_at)).Append("\"/>");

	public override SKPath Outline() {
		// Copied before transforming, so whatever path Run.Outline returns is left as it was.
		var path = new SKPath(Run.Outline());
		var matrix = _placement.Matrix(_at);
		path.Transform(ref matrix);
		return path;
	}
}

/// <summary>A cut-out given by its outline.</summary>
internal sealed class GerberCutOut(SKPath outline) : GerberObject(clear: false) {
	private readonly SKPath _outline = outline;

	public override GerberBounds Bounds { get; } = GerberBounds.Of(outline.Bounds);
	public override long Weight => _outline.PointCount;

	public override void WriteSvg(StringBuilder svg) {
		svg.Append("<path d=\"");
		Svg.AppendPathData(svg, _outline);
		svg.Append("\" stroke=\"none\"");
		// Only even-odd fill types get an SVG fill-rule; every other type falls back to SVG's
		// default nonzero rule.
		if (_outline.FillType is SKPathFillType.EvenOdd or SKPathFillType.InverseEvenOdd) svg.Append(" fill-rule=\"evenodd\"");
		svg.Append("/>");
	}

	/// <summary>
	/// Returns a copy, so a caller can transform or dispose it without touching the stored outline.
	/// </summary>
	public override SKPath Outline() => new(_outline);
}
