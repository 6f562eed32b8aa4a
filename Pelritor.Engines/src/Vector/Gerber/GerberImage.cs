using System.IO.Compression;
using SkiaSharp;

namespace Pelritor.Engines.Vector.Gerber;

/// <summary>An RS-274-X image - its layer plus the objects of its single graphics state.</summary>
internal sealed class GerberImage
{
	public string? FileFunction { get; set; }
	public bool Negative { get; set; }
	public List<GerberObject> Objects { get; } = [];
	public List<GerberAperture> Apertures { get; } = [];
	public List<GerberBlock> Blocks { get; } = [];
}
