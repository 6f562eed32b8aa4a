/*
 * ConversionEdge — one conversion a converter offers, from one format id to another.
 *   Positional:  From, To, Cost (= 10)
 *   Named flags (init, all false/null by default), the special routes RoutePlanner keeps apart:
 *     FrameSequence, MotionPhoto, LivePhoto, Ocr, Caption, Translate, Upscale, Metadata,
 *     ImageSourcesOnly, NotForImageSources, Unshaped, DirectOnly, Sources (source ids the edge is for).
 *   e.g. new ConversionEdge("png", "pdf", 10) { Ocr = true }
 */
namespace Pelritor.Core.Conversion;

/// <summary>
/// A conversion a converter can do from format <see cref="From"/> to format <see cref="To"/>,
/// at <see cref="Cost"/> (the planner takes the cheapest route), and which special route it is.
/// </summary>
public sealed record ConversionEdge(string From, string To, int Cost = 10)
{
	/// <summary>Writes every frame of a video as a picture.</summary>
	public bool FrameSequence { get; init; }

	/// <summary>Takes the clip out of a motion photo.</summary>
	public bool MotionPhoto { get; init; }

	/// <summary>Makes a live photo out of a video.</summary>
	public bool LivePhoto { get; init; }

	/// <summary>Recognizes the text of the source.</summary>
	public bool Ocr { get; init; }

	/// <summary>Writes the spoken words as captions.</summary>
	public bool Caption { get; init; }

	/// <summary>Translates the text.</summary>
	public bool Translate { get; init; }

	/// <summary>Makes the picture larger.</summary>
	public bool Upscale { get; init; }

	/// <summary>Writes a file's metadata in place.</summary>
	public bool Metadata { get; init; }

	/// <summary>Only on a route whose first source is a picture.</summary>
	public bool ImageSourcesOnly { get; init; }

	/// <summary>Never on a route whose first source is a picture.</summary>
	public bool NotForImageSources { get; init; }

	/// <summary>Drops the shaping (crop, resize…) a preset asks for, so it is left out when shaping.</summary>
	public bool Unshaped { get; init; }

	/// <summary>Only as the one step straight from the source to the target.</summary>
	public bool DirectOnly { get; init; }

	/// <summary>The only first sources a route through this edge may start from; null = any.</summary>
	public IReadOnlyCollection<string>? Sources { get; init; }
}
