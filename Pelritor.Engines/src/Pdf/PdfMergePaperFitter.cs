/*
 * Refits the pages of a merge onto a chosen sheet size while keeping their printed geometry.
 * Snapshot reads a page's inherited boxes, rotation and UserUnit; Target picks the sheet; Fit
 * builds a centring matrix that Normalize wraps around the page content. Destination,
 * CollectAnnotations and Annotations then remap link targets and annotation geometry with the same
 * matrix, and CollectAnnotations must run on the source document before Annotations. The private
 * counters add up over every call on one instance. Annotation edits are staged in a Changes object
 * and committed only when the whole annotation succeeds.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System.Globalization;
using System.Text;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
namespace Pelritor.Engines.Pdf;

internal sealed class PdfMergePaperFitter
{
	/// <summary>
	/// Upper bound, in bytes, on the /DA string found for a widget or FreeText annotation before it
	/// is rescaled.
	/// </summary>
	private int _appearanceLength;
	private readonly PdfDocument output;
	private readonly Limits limits;
	/// <summary>
	/// Source annotation dictionaries that appear in the /Annots of more than one page, compared by
	/// reference; CollectAnnotations fills it.
	/// </summary>
	private readonly HashSet<PdfDictionary> _sharedAnnotations;
	/// <summary>
	/// Running totals over all annotations handled by this instance, checked against the matching
	/// Limits values: coordinates, new containers, container entries, generated appearance bytes
	/// and rescaled /DA bytes.
	/// </summary>
	private int _numbers;
	private int _objects;
	private int _items;
	private int _streamBytes;
	private int _daBytes;
	/// <summary>
	/// Caps on work and output size. Exceeding one throws LimitError, which refuses the whole
	/// conversion instead of skipping one item.
	/// </summary>
	internal sealed record Limits {
		public int ParentDepth { get; init; } = 64;
		public int ContentStreams { get; init; } = 100000;
		public int AnnotationSlots { get; init; } = 100000;
		public int AnnotationNumbers { get; init; } = 65536;
		public int SourceNumbers { get; init; } = 1000000;
		public int InkStrokes { get; init; } = 4096;
		public int AppearanceStates { get; init; } = 256;
		public int Objects { get; init; } = 1000000;
		public int StreamBytes { get; init; } = 4 * 1024 * 1024;
		public int Items { get; init; } = 1000000;
		public int DaLength { get; init; } = 4096;
		public int DaBytes { get; init; } = 1048576;
		public Action<int> BeforePage { get; init; }
	}
	private static bool Finite(params double[] values) => values.All(double.IsFinite);
	/// <summary>
	/// Resolves a reference and returns NaN for anything that is not a number, so later Finite
	/// checks reject it.
	/// </summary>
	private static double Number(PdfItem item)
		=> Value(item) switch
		{
			PdfInteger value => value.Value,
			PdfReal value => value.Value,
			PdfIntegerObject value => value.Value,
			PdfRealObject value => value.Value,
			_ => double.NaN
		};
	/// <summary>
	/// Accepts a rectangle or a four-element array; any other shape gets a NaN X1, so Valid is
	/// false.
	/// </summary>
	private static Box ReadBox(PdfItem item)
	{
		if (Value(item) is PdfRectangle r) return new Box(r.X1, r.Y1, r.X2, r.Y2);
		if (Array(item) is not { Elements.Count: 4 } box) return new(double.NaN, 0, 0, 0);
		return new(Number(box.Elements[0]), Number(box.Elements[1]), Number(box.Elements[2]), Number(box.Elements[3]));
	}
	/// <summary>
	/// Geometry and limit failures propagate to the caller as refusals; OptionalGeometryException,
	/// by contrast, only drops one annotation's rewrite.
	/// </summary>
	private static ConversionRefusedException GeometryError() => new("error.merge_paper_geometry");
	private static ConversionRefusedException LimitError() => new("error.merge_paper_limit");
	internal readonly record struct Box(double X1, double Y1, double X2, double Y2)
	{
		internal double Width => X2 - X1;
		internal double Height => Y2 - Y1;
		/// <summary>
		/// Requires positive width and height, so a box stored with swapped corners is rejected
		/// rather than normalised.
		/// </summary>
		internal bool Valid => Finite(X1, Y1, X2, Y2, Width, Height) && Width > 0 && Height > 0;
		internal Box Intersect(Box other) => new(Math.Max(X1, other.X1), Math.Max(Y1, other.Y1), Math.Min(X2, other.X2), Math.Min(Y2, other.Y2));
		internal double[] Values => [X1, Y1, X2, Y2];
	}
	/// <summary>
	/// PDF-style affine matrix [a b c d e f], mapping a point to (a·x + c·y + e, b·x + d·y + f).
	/// </summary>
	internal readonly record struct Matrix(double ScaleX, double ShearY, double ShearX, double ScaleY, double TranslateX, double TranslateY)
	{
		internal double[] Values => [ScaleX, ShearY, ShearX, ScaleY, TranslateX, TranslateY];
		internal (double X, double Y) Point(double x, double y) => (ScaleX * x + ShearX * y + TranslateX, ShearY * x + ScaleY * y + TranslateY);
		/// <summary>
		/// Axis-aligned box around the four mapped corners; under a 90° or 270° matrix the width
		/// and height swap.
		/// </summary>
		internal Box Bounds(Box box)
		{
			var points = new[] { Point(box.X1, box.Y1), Point(box.X2, box.Y1), Point(box.X1, box.Y2), Point(box.X2, box.Y2) };
			return new(
				points.Min(p => p.X), points.Min(p => p.Y),
				points.Max(p => p.X), points.Max(p => p.Y));
		}
		/// <summary>
		/// Composes this matrix followed by next, so Then(next).Point(p) equals next applied to
		/// Point(p); Appearance relies on this order.
		/// </summary>
		internal Matrix Then(Matrix next) => new(
			next.ScaleX * ScaleX + next.ShearX * ShearY, next.ShearY * ScaleX + next.ScaleY * ShearY,
			next.ScaleX * ShearX + next.ShearX * ScaleY, next.ShearY * ShearX + next.ScaleY * ScaleY,
			next.ScaleX * TranslateX + next.ShearX * TranslateY + next.TranslateX, next.ShearY * TranslateX + next.ScaleY * TranslateY + next.TranslateY);
	}
	/// <summary>
	/// Visible is the media box already clipped by the crop box, in source units; Width and Height
	/// are the displayed size after rotation and UserUnit.
	/// </summary>
	internal sealed record Geometry(Box Visible, int Rotate, double Unit, double Width, double Height);
	/// <summary>
	/// Scale is the factor from source user space to output points, meaning the fit scale times
	/// UserUnit.
	/// </summary>
	internal sealed record Transform(Geometry Source, double Width, double Height, double Scale, Matrix Matrix);
	public PdfMergePaperFitter(PdfDocument document, Limits settings, int appearanceLength)
	{
		_appearanceLength = appearanceLength;
		output = document;
		limits = settings;
		_sharedAnnotations = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
	}
	/// <summary>
	/// Walks from the page up the /Parent chain. The nearest node that sets MediaBox, CropBox or
	/// Rotate wins, as with page-tree inheritance.
	/// </summary>
	internal Geometry Snapshot(PdfPage page)
	{
		PdfItem? media = null, crop = null, rotate = null;
		var parents = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
		for (PdfDictionary? node = page; node != null; node = Dictionary(node.Elements["/Parent"]))
		{
			// A node seen twice means a cycle in /Parent, which would otherwise loop forever.
			if (!parents.Add(node)) throw GeometryError();
			if (parents.Count > limits.ParentDepth) throw LimitError();
			media ??= node.Elements["/MediaBox"];
			crop ??= node.Elements["/CropBox"];
			rotate ??= node.Elements["/Rotate"];
		}
		var mediaBox = ReadBox(media);
		if (!mediaBox.Valid) throw GeometryError();
		// A crop box that is present but non-finite is an error. A finite one that does not
		// overlap the media box is ignored, and the full media box is kept.
		if (crop != null)
		{
			var cropBox = ReadBox(crop);
			if (!Finite(cropBox.Values)) throw GeometryError();
			var visible = mediaBox.Intersect(cropBox);
			if (cropBox.Valid && visible.Valid) mediaBox = visible;
		}
		var rot = rotate == null ? 0 : Number(rotate);
		// UserUnit is read from the page dictionary only, not from its parents.
		var unit = page.Elements.ContainsKey("/UserUnit") ? Number(page.Elements["/UserUnit"]) : 1;
		if (!double.IsFinite(rot) || rot % 90 != 0) rot = 0;
		if (!double.IsFinite(unit) || unit <= 0) unit = 1;
		// Folds any multiple of 90 into 0..270, for example -90 gives ((-90 % 360) + 360) % 360 =
		// 270.
		var rotation = (int)((rot % 360 + 360) % 360);
		// Quarter turns swap the sides, so media 0 0 612 792 with Rotate 90 and unit 1 gives width
		// 792 and height 612.
		var width = (rotation is 90 or 270 ? mediaBox.Height : mediaBox.Width) * unit;
		var height = (rotation is 90 or 270 ? mediaBox.Width : mediaBox.Height) * unit;
		if (!Finite(width, height) || width <= 0 || height <= 0) throw GeometryError();
		return new(mediaBox, rotation, unit, width, height);
	}
	internal static (double Width, double Height) Target(Geometry first, PdfMergePaper paper)
	{
		// Sizes are in points. Every paper value that is not listed, A4 included, falls to the
		// 595.28 by 841.89 default.
		var (width, height) = paper.Paper switch
		{
			PdfSheetPaper.Letter => (612d, 792d),
			PdfSheetPaper.A3 => (841.89, 1190.55),
			PdfSheetPaper.CurrentPage => (first.Width, first.Height),
			_ => (595.28, 841.89)
		};
		// Only CurrentPage with Auto keeps the first page's own shape; every other case is first
		// put in portrait and may then be turned.
		if (paper.Paper == PdfSheetPaper.CurrentPage && paper.Orientation == PdfSheetOrientation.Auto) return (width, height);
		var short_side = Math.Min(width, height);
		var long_side = Math.Max(width, height);
		width = short_side;
		height = long_side;
		// Auto turns the sheet when landscape gives the larger fit. A 792 by 612 first page on A4
		// scores 0.752 in portrait against 0.973 in landscape, giving 841.89 by 595.28.
		var turned = paper.Orientation == PdfSheetOrientation.Landscape || paper.Orientation == PdfSheetOrientation.Auto &&
			Math.Min(height / first.Width, width / first.Height) > Math.Min(width / first.Width, height / first.Height);
		return turned ? (height, width) : (width, height);
	}
	internal static Transform Fit(Geometry source, (double Width, double Height) target)
	{
		// Uniform scale limited by the tighter side. Letter 612 by 792 onto A4 gives min(0.9727,
		// 1.0630) = 0.9727, so x = 0 and y is about 35.8 points of centring margin.
		var scale = Math.Min(target.Width / source.Width, target.Height / source.Height);
		var pdf = scale * source.Unit;
		var x = (target.Width - scale * source.Width) / 2;
		var y = (target.Height - scale * source.Height) / 2;
		var v = source.Visible;
		// Each case maps the visible box onto the centred target area. For rotation 0 the corner
		// (v.X1, v.Y1) lands on (x, y); for 90 it is (v.X2, v.Y1) that lands there.
		var matrix = source.Rotate switch
		{
			90 => new Matrix(0, -pdf, pdf, 0, x - pdf * v.Y1, y + pdf * v.X2),
			180 => new Matrix(-pdf, 0, 0, -pdf, x + pdf * v.X2, y + pdf * v.Y2),
			270 => new Matrix(0, pdf, -pdf, 0, x + pdf * v.Y2, y - pdf * v.X1),
			var _ => new Matrix(pdf, 0, 0, pdf, x - pdf * v.X1, y - pdf * v.Y1)
		};
		// Rejects zero, infinite or NaN results, for example from a tiny UserUnit or from huge
		// boxes that overflow.
		if (!Finite(scale, pdf, x, y) || scale <= 0 || pdf <= 0 || !Finite(matrix.Values) || !matrix.Bounds(v).Valid) throw GeometryError();
		return new(source, target.Width, target.Height, pdf, matrix);
	}
	private PdfArray Numbers(IEnumerable<double> numbers)
	{
		var a = new PdfArray(output);
		foreach (var n in numbers) a.Elements.Add(new PdfReal(n));
		return a;
	}
	/// <summary>
	/// Fixed-point digits only, because PDF number syntax has no exponent form, which the default
	/// double formatting can produce.
	/// </summary>
	private static readonly string DecimalFormat = "0." + new string('#', 340);
	internal static string NumberText(double number) => number.ToString(DecimalFormat, CultureInfo.InvariantCulture);
	private static string N(double number) => NumberText(number);
	private static string Cm(Matrix matrix) => string.Join(" ", matrix.Values.Select(N)) + " cm\n";
	private PdfDictionary Stream(string text)
	{
		var dictionary = new PdfDictionary(output);
		dictionary.CreateStream(Encoding.ASCII.GetBytes(text));
		return dictionary;
	}
	/// <summary>
	/// Adds new content streams around the page's existing ones, then rewrites the page boxes for
	/// the target sheet; page is the output copy, and original is where Trim, Bleed and Art boxes
	/// are read from.
	/// </summary>
	internal void Normalize(PdfPage original, PdfPage page, Transform transform)
	{
		var old = page.Elements["/Contents"];
		var old_array = Array(old);
		// A single stream counts as one; the limit applies before any objects are created.
		if ((old_array?.Elements.Count ?? (old == null ? 0 : 1)) > limits.ContentStreams) throw LimitError();
		var array = new PdfArray(output);
		var v = transform.Source.Visible;
		// The cm comes first, so the clip rectangle is given in source coordinates and cuts away
		// anything outside the visible box.
		var begin = Stream($"q\n{Cm(transform.Matrix)}{N(v.X1)} {N(v.Y1)} {N(v.Width)} {N(v.Height)} re W n\n");
		// The leading newline separates Q from a source stream that ends without whitespace.
		var end = Stream("\nQ\n");
		// Every old entry must resolve to a stream. This is checked before AddObject so that a
		// failure leaves no new objects in the document.
		if (old_array != null) foreach (var item in old_array.Elements) _ = (Dictionary(item)?.Stream ?? throw GeometryError());
		else if (old != null) _ = Dictionary(old)?.Stream ?? throw GeometryError();
		output.Internals.AddObject(begin);
		output.Internals.AddObject(end);
		array.Elements.Add(begin.Reference);
		if (old_array != null) foreach (var item in old_array.Elements) array.Elements.Add(item);
		else if (old != null) array.Elements.Add(old);
		array.Elements.Add(end.Reference);
		page.Elements["/Contents"] = array;
		var target = new Box(0, 0, transform.Width, transform.Height);
		page.MediaBox = new(new XPoint(0, 0), new XPoint(target.X2, target.Y2));
		page.CropBox = page.MediaBox;
		// Rotation and UserUnit are now folded into the matrix, so leaving them set would apply
		// them a second time.
		page.Rotate = 0;
		page.Elements.SetInteger("/UserUnit", 1);
		foreach (var name in new[] { "/TrimBox", "/BleedBox", "/ArtBox" })
			if (original.Elements.ContainsKey(name))
			{
				var raw = ReadBox(original.Elements[name]);
				// Boxes are mapped through the content matrix and clipped to the new sheet. A
				// default Box is all zeros, so it is invalid and the box key is removed.
				var clipped = raw.Valid ? transform.Matrix.Bounds(raw).Intersect(target) : default;
				if (clipped.Valid) page.Elements[name] = Numbers(clipped.Values);
				else page.Elements.Remove(name);
			}
	}
	/// <summary>
	/// Rewrites an explicit destination array in place and returns false when any operand from
	/// index 2 on is neither null nor finite. It expects a name at index 1 and the operands that
	/// mode needs.
	/// </summary>
	internal static bool Destination(PdfArray destination, Transform transform)
	{
		var mode = ((PdfName)destination.Elements[1]).Value;
		var m = transform.Matrix;
		double? Read(int index) => Value(destination.Elements[index]) is PdfNull ? null : Number(destination.Elements[index]);
		// Maps one coordinate when the other axis is unknown, using only the matrix coefficient of
		// the input axis; x chooses the output axis and inputX the input axis. Null stays null.
		PdfItem Coordinate(double? value, bool x, bool inputX) =>
			value is { } number
				? new PdfReal(x ? (inputX ? m.ScaleX : m.ShearX) * number + m.TranslateX : (inputX ? m.ShearY : m.ScaleY) * number + m.TranslateY)
				: PdfNull.Value;
		var turned = transform.Source.Rotate is 90 or 270;
		if (mode == "/XYZ")
		{
			var left = Read(2);
			var top = Read(3);
			// On a quarter-turned page the new left comes from the old top and the new top from
			// the old left. The zoom entry is left unchanged.
			destination.Elements[2] = Coordinate(turned ? top : left, true, !turned);
			destination.Elements[3] = Coordinate(turned ? left : top, false, turned);
		}
		else if (mode == "/FitR")
		{
			// A null corner becomes NaN, so the check below rejects FitR with any missing value.
			var box = m.Bounds(new(Read(2) ?? double.NaN, Read(3) ?? double.NaN, Read(4) ?? double.NaN, Read(5) ?? double.NaN));
			if (!Finite(box.Values)) return false;
			for (var i = 0; i < 4; i++) destination.Elements[i + 2] = new PdfReal(box.Values[i]);
		}
		else if (mode is "/FitH" or "/FitBH" or "/FitV" or "/FitBV")
		{
			var vertical = mode is "/FitV" or "/FitBV";
			// A turned page swaps the axis, so FitH's top turns into a left and the mode name is
			// swapped to match below.
			destination.Elements[2] = Coordinate(Read(2), turned ? !vertical : vertical, vertical);
			if (turned)
				destination.Elements[1] = new PdfName(mode switch
				{
					"/FitH" => "/FitV",
					"/FitBH" => "/FitBV",
					"/FitV" => "/FitH",
					_ => "/FitBH"
				});
		}
		return destination.Elements.Skip(2).All(item => Value(item) is PdfNull || double.IsFinite(Number(item)));
	}
	/// <summary>
	/// Finds annotation dictionaries listed on two or more pages. The first owning page is kept,
	/// and a repeat on the same page is not counted as sharing.
	/// </summary>
	internal void CollectAnnotations(PdfDocument source)
	{
		var owners = new Dictionary<PdfDictionary, PdfPage>(ReferenceEqualityComparer.Instance);
		var count = 0;
		foreach (var page in source.Pages)
		{
			var annotations = Array(page.Elements["/Annots"]);
			if (annotations == null) continue;
			// Comparing against the remaining allowance instead of adding to count avoids integer
			// overflow.
			if (annotations.Elements.Count > limits.AnnotationSlots - count) throw LimitError();
			count += annotations.Elements.Count;
			foreach (var item in annotations.Elements)
			{
				var annotation = Dictionary(item);
				if (annotation == null) continue;
				if (owners.TryGetValue(annotation, out var owner) && owner != page) _sharedAnnotations.Add(annotation);
				else owners[annotation] = page;
			}
		}
	}
	/// <summary>
	/// Pairs original and output /Annots entries by index. Each annotation is rewritten on its own,
	/// and one that throws OptionalGeometryException stays as it was.
	/// </summary>
	internal void Annotations(PdfPage original, PdfPage page, Transform transform)
	{
		var old = Array(original.Elements["/Annots"]);
		if (old == null) return;
		if (Array(page.Elements["/Annots"]) is not { } before) return;
		// The throwaway Changes only charges the new array against the global item and object
		// budgets.
		var after = new Changes(this).Array(before.Elements.Count);
		foreach (var item in before.Elements) after.Elements.Add(item);
		var transformed = new Dictionary<PdfDictionary, PdfItem>(ReferenceEqualityComparer.Instance);
		for (var i = 0; i < old.Elements.Count && i < after.Elements.Count; i++)
		{
			if (Dictionary(old.Elements[i]) is not { } source) continue;
			if (Dictionary(before.Elements[i]) is not { } annotation) continue;
			// The same dictionary listed twice on one page is transformed once, and its result is
			// reused.
			if (transformed.TryGetValue(annotation, out var cached)) { after.Elements[i] = cached; continue; }
			var widget = Value(annotation.Elements["/Subtype"]) is PdfName { Value: "/Widget" };
			var shared = _sharedAnnotations.Contains(source);
			// A widget shared between pages is left untouched, because a single field widget can
			// hold only one set of page coordinates.
			if (widget && shared) continue;
			try
			{
				var changes = new Changes(this);
				var replacement = TransformAnnotation(annotation, page, transform, changes, widget);
				changes.Commit();
				if (!shared)
				{
					// Writes the staged keys back into the existing dictionary so that every
					// reference to it sees the new geometry. The copy already holds every original
					// key, so nothing has to be removed.
					foreach (var key in replacement.Elements.Keys) annotation.Elements[key] = replacement.Elements[key];
					transformed[annotation] = after.Elements[i];
				}
				else
				{
					// A shared annotation gets a fresh indirect object for this page only; the
					// other pages keep the original.
					output.Internals.AddObject(replacement);
					after.Elements[i] = replacement.Reference;
					transformed[annotation] = replacement.Reference;
				}
			}
			catch (OptionalGeometryException) { }
		}
		// /Annots is replaced only when at least one annotation was rewritten. Budget already
		// charged by a failed annotation stays charged.
		if (transformed.Count > 0) page.Elements["/Annots"] = after;
	}
	/// <summary>
	/// Builds a transformed copy without touching annotation. Invalid parts throw
	/// OptionalGeometryException, while budget overruns throw LimitError and abort the conversion.
	/// </summary>
	private PdfDictionary TransformAnnotation(PdfDictionary annotation, PdfPage page, Transform transform, Changes changes, bool widget)
	{
		changes.Coordinates(4);
		var rectangle = ReadBox(annotation.Elements["/Rect"]);
		var bounds = transform.Matrix.Bounds(rectangle);
		if (!rectangle.Valid || !bounds.Valid)
			throw new OptionalGeometryException();
		// The extra 2 reserves entries for /Rect and /P.
		var copy = changes.Dictionary(annotation, 2);
		copy.Elements["/Rect"] = changes.NumbersArray(bounds.Values);
		copy.Elements["/P"] = page.Reference;
		foreach (var key in new[] { "/QuadPoints", "/Vertices", "/L" })
		{
			if (!annotation.Elements.ContainsKey(key)) continue;
			// QuadPoints need groups of 8 numbers and /L exactly 4; Points also requires an even
			// count for /Vertices.
			if (Array(annotation.Elements[key]) is not { } points || key == "/QuadPoints" && points.Elements.Count % 8 != 0 ||
				key == "/L" && points.Elements.Count != 4)
				throw new OptionalGeometryException();
			copy.Elements[key] = Points(points, transform.Matrix, changes);
		}
		if (annotation.Elements.ContainsKey("/InkList"))
		{
			if (Array(annotation.Elements["/InkList"]) is not { } ink)
				throw new OptionalGeometryException();
			if (ink.Elements.Count > limits.InkStrokes) throw LimitError();
			var strokes = changes.Array(ink.Elements.Count);
			foreach (var item in ink.Elements)
			{
				if (Array(item) is not { } stroke)
					throw new OptionalGeometryException();
				strokes.Elements.Add(Points(stroke, transform.Matrix, changes));
			}
			copy.Elements["/InkList"] = strokes;
		}
		if (annotation.Elements.ContainsKey("/AP"))
		{
			// /AP must be a plain dictionary. Each of /N, /R and /D is either a single stream or a
			// dictionary of state streams.
			if (Dictionary(annotation.Elements["/AP"]) is not { Stream: null } appearance)
				throw new OptionalGeometryException();
			var newAppearance = changes.Dictionary(appearance);
			foreach (var key in new[] { "/N", "/R", "/D" })
			{
				if (!appearance.Elements.ContainsKey(key)) continue;
				if (Dictionary(appearance.Elements[key]) is not { } value)
					throw new OptionalGeometryException();
				if (value.Stream != null) newAppearance.Elements[key] = Appearance(value, rectangle, bounds, transform.Matrix, changes);
				else
				{
					// Checked before the states are visited, so a huge state dictionary fails
					// before any work is done; Appearance checks again for each stream.
					if (value.Elements.Count > limits.AppearanceStates - changes.States) throw LimitError();
					var copyState = changes.Dictionary(value);
					foreach (var state in value.Elements)
					{
						if (Dictionary(state.Value) is not { Stream: not null } stream)
							throw new OptionalGeometryException();
						copyState.Elements[state.Key] = Appearance(stream, rectangle, bounds, transform.Matrix, changes);
					}
					newAppearance.Elements[key] = copyState;
				}
			}
			copy.Elements["/AP"] = newAppearance;
		}
		if (widget)
		{
			if (annotation.Elements.ContainsKey("/MK"))
			{
				if (Dictionary(annotation.Elements["/MK"]) is not { } mk) throw new OptionalGeometryException();
				var r = mk.Elements.ContainsKey("/R") ? Number(mk.Elements["/R"]) : 0;
				// /R must be a whole number of degrees.
				if (!double.IsFinite(r) || r % 1 != 0) throw new OptionalGeometryException();
				var newMk = changes.Dictionary(mk, 1);
				// Subtracts the page rotation that Normalize clears, modulo 360, for example /R 0
				// on a Rotate 90 page becomes 270.
				newMk.Elements.SetInteger("/R", (int)(((r % 360 - transform.Source.Rotate) % 360 + 360) % 360));
				copy.Elements["/MK"] = newMk;
			}
			else if (transform.Source.Rotate != 0)
			{
				// Without /MK this gives the same result as /R 0, for example Rotate 90 yields
				// 270.
				var newMk = changes.Dictionary(extra: 1);
				newMk.Elements.SetInteger("/R", 360 - transform.Source.Rotate);
				copy.Elements["/MK"] = newMk;
			}
		}
		if (widget || Value(annotation.Elements["/Subtype"]) is PdfName { Value: "/FreeText" })
		{
			PdfString? raw = null;
			var source = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
			// A widget may inherit /DA through its field's /Parent chain, while FreeText uses only
			// its own entry. Whichever value is found is stored on the copy.
			for (PdfDictionary? dictionary = annotation; dictionary != null; dictionary = widget ? Dictionary(dictionary.Elements["/Parent"]) : null)
			{
				if (!source.Add(dictionary)) throw new OptionalGeometryException();
				if (source.Count > limits.ParentDepth) throw LimitError();
				if (Value(dictionary.Elements["/DA"]) is PdfString found) { raw = found; break; }
			}
			if (raw != null)
			{
				if (raw.Value.Length > limits.DaLength) throw LimitError();
				// Byte size as stored: one byte per character for a non-Unicode string whose
				// characters all fit in a byte, otherwise UTF-16BE plus a 2-byte marker.
				var bytes = raw.Encoding != PdfStringEncoding.Unicode && !raw.Value.Any(c => c > 255)
					? raw.Value.Length
					: 2 + Encoding.BigEndianUnicode.GetByteCount(raw.Value);
				if (bytes > _appearanceLength) throw LimitError();
				PdfString value;
				try { value = PdfMergeStructure.ScaleAppearance(raw, transform.Scale); }
				catch (InvalidDataException) { throw new OptionalGeometryException(); }
				var replacementBytes = value.Encoding != PdfStringEncoding.Unicode && !value.Value.Any(c => c > 255)
					? value.Value.Length
					: 2 + Encoding.BigEndianUnicode.GetByteCount(value.Value);
				// Rescaled /DA strings share one running byte budget across the instance.
				if (replacementBytes > limits.DaBytes - _daBytes) throw LimitError();
				_daBytes += replacementBytes;
				copy.Elements["/DA"] = value;
			}
		}
		return copy;
	}
	/// <summary>
	/// Maps a flat x, y list through the matrix, charging every number against the coordinate
	/// budgets.
	/// </summary>
	private PdfArray Points(PdfArray array, Matrix matrix, Changes changes)
	{
		if (array.Elements.Count % 2 != 0) throw new OptionalGeometryException();
		changes.Coordinates(array.Elements.Count);
		var copy = changes.Array(array.Elements.Count);
		for (var i = 0; i < array.Elements.Count; i += 2)
		{
			var point = matrix.Point(Number(array.Elements[i]), Number(array.Elements[i + 1]));
			if (!Finite(point.X, point.Y)) throw new OptionalGeometryException();
			copy.Elements.Add(new PdfReal(point.X));
			copy.Elements.Add(new PdfReal(point.Y));
		}
		return copy;
	}
	/// <summary>
	/// Wraps an existing appearance stream in a new form that draws it, unchanged, at the
	/// transformed annotation position. The original stream is kept, not rewritten.
	/// </summary>
	private PdfDictionary Appearance(PdfDictionary original, Box rect, Box changedRect, Matrix transform, Changes changes)
	{
		// Every generated form counts as one appearance state for this annotation.
		changes.States++;
		changes.Check();
		// Four numbers for the BBox, plus six when a /Matrix is present.
		changes.Coordinates(original.Elements.ContainsKey("/Matrix") ? 10 : 4);
		var bbox = ReadBox(original.Elements["/BBox"]);
		var source = new Matrix(1, 0, 0, 1, 0, 0);
		if (original.Elements.ContainsKey("/Matrix"))
		{
			if (Array(original.Elements["/Matrix"]) is not { Elements.Count: 6 } array)
				throw new OptionalGeometryException();
			source = new(Number(array.Elements[0]), Number(array.Elements[1]), Number(array.Elements[2]),
				Number(array.Elements[3]), Number(array.Elements[4]), Number(array.Elements[5]));
		}
		var transformed = source.Bounds(bbox);
		if (!bbox.Valid || !Finite(source.Values) || !transformed.Valid) throw new OptionalGeometryException();
		var scaleX = rect.Width / transformed.Width;
		var scaleY = rect.Height / transformed.Height;
		// Follows the PDF appearance rule that the form's BBox, after its own /Matrix, is
		// stretched onto /Rect. For a BBox 0 0 100 20 and a Rect 50 700 150 720, both scales are 1
		// and the shift is (50, 700).
		var before = new Matrix(scaleX, 0, 0, scaleY, rect.X1 - scaleX * transformed.X1, rect.Y1 - scaleY * transformed.Y1);
		// Then places that /Rect position onto the new page, so a single cm positions the original
		// form.
		var final = before.Then(transform);
		if (!Finite(final.Values) || !Finite(scaleX, scaleY) || scaleX <= 0 || scaleY <= 0) throw new OptionalGeometryException();
		var form = changes.Dictionary(extra: 6);
		form.Elements["/Type"] = new PdfName("/XObject");
		form.Elements["/Subtype"] = new PdfName("/Form");
		form.Elements["/BBox"] = changes.NumbersArray(changedRect.Values);
		form.Elements["/Matrix"] = changes.NumbersArray([1, 0, 0, 1, 0, 0]);
		var resources = changes.Dictionary(extra: 1);
		var xobjects = changes.Dictionary(extra: 1);
		// The original must be an indirect object, because the new form names it as an XObject
		// resource.
		if (original.Reference == null) throw new OptionalGeometryException();
		xobjects.Elements["/Original"] = original.Reference;
		resources.Elements["/XObject"] = xobjects;
		form.Elements["/Resources"] = resources;
		var text = ("q\n" + Cm(final) + "/Original Do\nQ\n");
		var bytes = Encoding.ASCII.GetByteCount(text);
		// Generated content bytes share one budget across the instance, checked before any are
		// added.
		if (bytes > limits.StreamBytes - _streamBytes) throw LimitError();
		_streamBytes += bytes;
		form.CreateStream(Encoding.ASCII.GetBytes(text));
		// The form stays a direct dictionary until Commit gives it a reference.
		changes.Streams.Add(form);
		return form;
	}
	internal static PdfItem Value(PdfItem item) => item is PdfReference reference ? reference.Value : item;
	private static PdfDictionary? Dictionary(PdfItem item) => Value(item) as PdfDictionary;
	private static PdfArray? Array(PdfItem item) => Value(item) as PdfArray;
	/// <summary>
	/// Signals that one annotation cannot be rewritten; only Annotations catches it.
	/// </summary>
	private sealed class OptionalGeometryException : Exception;
	/// <summary>
	/// Staging area for one annotation's new objects. Numbers and States are per-annotation counts,
	/// while Reserve and Coordinates also advance the owner's totals.
	/// </summary>
	private sealed class Changes
	{
		private PdfMergePaperFitter _owner;
		internal int Numbers;
		internal int States;
		public Changes(PdfMergePaperFitter owner)
		{
			_owner = owner;
			Streams = [];
			Dictionaries = [];
		}
		internal List<PdfDictionary> Streams { get; }
		internal List<PdfDictionary> Dictionaries { get; }
		internal void Check()
		{
			if (States > _owner.limits.AppearanceStates) throw LimitError();
		}
		internal void Coordinates(int count)
		{
			if (count > _owner.limits.AnnotationNumbers - Numbers || count > _owner.limits.SourceNumbers - _owner._numbers)
				throw LimitError();
			Numbers += count;
			_owner._numbers += count;
		}
		internal void Reserve(int count)
		{
			// Items counts container entries and Objects counts containers. The object check tests
			// the count before it is increased.
			if (count > _owner.limits.Items - _owner._items || _owner._objects >= _owner.limits.Objects) throw LimitError();
			_owner._items += count;
			_owner._objects++;
		}
		internal PdfArray Array(int count)
		{
			Reserve(count);
			return new(_owner.output);
		}
		internal PdfArray NumbersArray(IEnumerable<double> values)
		{
			var numbers = values.ToArray();
			if (!Finite(numbers)) throw new OptionalGeometryException();
			var array = Array(numbers.Length);
			foreach (var number in numbers) array.Elements.Add(new PdfReal(number));
			return array;
		}
		/// <summary>
		/// Shallow copy: values are shared with the original, and only the top-level entries are
		/// new.
		/// </summary>
		internal PdfDictionary Dictionary(PdfDictionary? original = null, int extra = 0)
		{
			var count = original?.Elements.Count ?? 0;
			Reserve(count + extra);
			var copy = new PdfDictionary(_owner.output);
			if (original != null) foreach (var item in original.Elements) copy.Elements[item.Key] = item.Value;
			Dictionaries.Add(copy);
			return copy;
		}
		/// <summary>
		/// Adds every staged stream as an indirect object, then swaps direct stream values in
		/// staged dictionaries for references. Values held inside arrays are not scanned.
		/// </summary>
		internal void Commit()
		{
			foreach (var stream in Streams) _owner.output.Internals.AddObject(stream);
			foreach (var dictionary in Dictionaries)
				foreach (var key in dictionary.Elements.Keys.ToArray())
					if (dictionary.Elements[key] is PdfDictionary child && Streams.Contains(child))
						dictionary.Elements[key] = child.Reference;
		}
	}
}
