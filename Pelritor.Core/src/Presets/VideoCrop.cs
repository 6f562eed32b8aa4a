using System.Globalization;
using Pelritor.Core.Formats;

namespace Pelritor.Core.Presets;

/// <summary>
/// The frame a video is cropped to: "auto" (the black bars cut off), an aspect such as 16:9,
/// or fractions of the picture "x,y,width,height". Empty keeps the whole picture.
/// </summary>
public static class VideoCrop
{
	/// <summary>Whether the frame crops anything.</summary>
	public static bool Crops(string? frame)
	{
		var text = frame?.Trim() ?? "";
		if (text.Length == 0)
			return false;
		if (text.Equals("auto", StringComparison.OrdinalIgnoreCase))
			return true;
		var ratio = text.Split(':');
		if (ratio.Length == 2)
			return Number(ratio[0]) is > 0 and var w && Number(ratio[1]) is > 0 and var h && double.IsFinite(w / h);
		var parts = text.Split(',').Select(Number).ToArray();
		if (parts.Length != 4 || parts.Any(p => p is null or < 0 or > 1))
			return false;
		var (x, y, width, height) = (parts[0]!.Value, parts[1]!.Value, parts[2]!.Value, parts[3]!.Value);
		return width > 0 && height > 0 && x + width <= 1 && y + height <= 1 && (width < 1 || height < 1);
	}

	/// <summary>The format a cropped video of this format is written as: its own when it can be written, else mp4.</summary>
	public static string TargetFor(string formatId) =>
		FormatRegistry.FindById(formatId) is { Category: FormatCategory.Video, Writable: true } ? formatId : "mp4";

	private static double? Number(string text) =>
		double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
}
