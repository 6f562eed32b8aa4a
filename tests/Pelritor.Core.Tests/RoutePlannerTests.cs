/*
 * Checks the route planner over small fake converters. It must pick the cheapest chain of edges,
 * allow at most three steps, and use edges marked Ocr only when recognition is asked for.
 */
using Pelritor.Core.Conversion;

namespace Pelritor.Core.Tests;

public class RoutePlannerTests
{
	/// <summary>
	/// A converter that only declares edges; converting writes nothing, so only the planner's
	/// choices are under test.
	/// </summary>
	private sealed class Converter(string id, params ConversionEdge[] edges) : IConverter
	{
		public string Id => id;
		public string DisplayName => id;
		public IReadOnlyList<ConversionEdge> Edges => edges;
		public int MaxParallelism => 1;
		public EngineStatus GetStatus() => EngineStatus.Available(id, "1");
		public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double> progress, CancellationToken cancellationToken) =>
			Task.FromResult<IReadOnlyList<string>>([]);
	}

	[Fact]
	public void TakesTheCheapestRoute()
	{
		var direct = new Converter("direct", new ConversionEdge("heic", "pdf", 50));
		var magick = new Converter("magick", new ConversionEdge("heic", "png", 10), new ConversionEdge("png", "pdf", 10));

		// Two edges of cost 10 add up to 20, beating the direct edge's 50; the capitalised HEIC
		// still matches the heic edges.
		var route = new RoutePlanner([direct, magick]).Plan("HEIC", "pdf");

		Assert.NotNull(route);
		Assert.Equal(["png", "pdf"], route.Steps.Select(s => s.To));
		Assert.Equal(20, route.Cost);
	}

	[Fact]
	public void GoesNoFurtherThanThreeSteps()
	{
		var chain = new Converter("chain", new ConversionEdge("a", "b"), new ConversionEdge("b", "c"),
			new ConversionEdge("c", "d"), new ConversionEdge("d", "e"));
		var planner = new RoutePlanner([chain]);

		Assert.Equal(3, planner.Plan("a", "d")!.Steps.Count);
		// a to e needs four steps, one more than the limit.
		Assert.Null(planner.Plan("a", "e"));
	}

	[Fact]
	public void OcrRoutesThroughARecognizer()
	{
		var magick = new Converter("magick", new ConversionEdge("jpg", "png"), new ConversionEdge("jpg", "pdf"));
		var ocr = new Converter("tesseract", new ConversionEdge("png", "pdf") { Ocr = true });
		var planner = new RoutePlanner([magick, ocr]);

		var route = planner.Plan("jpg", "pdf", ocr: true);

		Assert.NotNull(route);
		Assert.Equal(["magick", "tesseract"], route.Steps.Select(s => s.Converter.Id));
		// A plain conversion never takes the recognizer's edge.
		Assert.Null(planner.Plan("png", "pdf"));
		// The only png-to-pdf edge is the Ocr one, so routing through pdf finds nothing either.
		Assert.Null(planner.PlanThrough("png", "pdf", "pdf"));
	}
}
