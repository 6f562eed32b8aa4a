using System.Text;

namespace Pelritor.Engines.Gcode;

// Reassembles the standardized gcode thumbnail — the "; thumbnail begin <w>x<h> <len>"
// comment block written by slicers such as PrusaSlicer, OrcaSlicer and BambuStudio
// (format = thumbnail | thumbnail_PNG | thumbnail_JPG | thumbnail_JPEG | thumbnail_QOI),
// wrapped in runs of comment lines and terminated by a line reading "; thumbnail end".
// Several resolutions may appear; anything above MaxSide × MaxSide is ruled out up front
// (the header line knows the dimensions before a single payload byte is buffered) and,
// within that, the biggest survivor wins. Comments are inert in the pre-print section
// only: a line whose first code word is G0–G3 means the real toolpath has begun, and
// whatever follows is never considered. A bad record is a skip, never an error.
internal static class GcodeThumbnail
{
	// Largest accepted thumbnail side, in pixels.
	internal const int MaxSide = 4096;

	// Cap on the buffered payload, in base64 characters (32 MiB).
	internal const int MaxBase64Chars = 33554432;

	/// <summary>
	/// The biggest acceptable thumbnail of the job's pre-print comment header: its decoded
	/// payload with a format found off its own magic numbers (PNG, JPEG or QOI),
	/// or <c>null</c> when there is none.
	/// </summary>
	internal static Image? Largest(Stream stream, CancellationToken ct)
	{
		(int Width, int Height, StringBuilder Base64, int Length)? current = null;
		Image? best = null;
		var lines = 0;
		foreach (var raw in GcodeToolpath.Lines(stream))
		{
			if ((++lines & 0xFFFF) == 0) ct.ThrowIfCancellationRequested(); // hostile input can't run away
			var text = raw.AsSpan().TrimStart();
			if (text.Length == 0 || text[0] != ';')
			{
				// A comment is inert in the pre-print section only: a line whose first code
				// word is G0–G3 means the real toolpath has begun.
				var words = GcodeToolpath.Words(raw, out _);
				if (words is { Count: >= 1 } &&
				    words[0] is ('G', >= 0d and < 4d))
					break;
				current = null; // ordinary code interrupted the thumbnail block
				continue;
			}
			text = text[1..].Trim();
			if (current is null)
			{
				if (Begin(text) is not { } header) continue;
				// A thumbnail no better than the one already in hand can't win the
				// comparison below, so its payload is scanned past unbuffered.
				if (best is not null && (long)header.Width * header.Height <= (long)best.Width * best.Height) continue;
				current = (header.Width, header.Height, new StringBuilder(Math.Min(header.Length, 1 << 20)), header.Length);
				continue;
			}
			if (text.StartsWith("thumbnail".AsSpan(), StringComparison.OrdinalIgnoreCase) &&
			    text.EndsWith("end".AsSpan(), StringComparison.OrdinalIgnoreCase))
			{
				var done = current.Value;
				current = null;
				if (Decode(done.Base64) is { } data && Sniff(data) is { } format)
					best = new Image(done.Width, done.Height, format, data);
				continue;
			}
			// More payload than the header promised plus a slack of 16 characters is not
			// a thumbnail anyone would render; stop buffering.
			if (current.Value.Base64.Length + text.Length > Math.Min(MaxBase64Chars, current.Value.Length + 16))
			{
				current = null;
				continue;
			}
			current.Value.Base64.Append(text);
		}
		return best;
	}

	// A payload header: "thumbnail" possibly suffixed with its format (compared
	// case-insensitively), then "begin", the geometry as width x height and the
	// announced payload length.
	private static (int Width, int Height, int Length)? Begin(ReadOnlySpan<char> text)
	{
		if (!text.StartsWith("thumbnail".AsSpan(), StringComparison.OrdinalIgnoreCase)) return null;
		var parts = text.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length < 4 || !parts[1].Equals("begin", StringComparison.OrdinalIgnoreCase)) return null;
		var size = parts[2].Split('x');
		var known = parts[0].ToUpperInvariant() is "THUMBNAIL" or "THUMBNAIL_PNG" or "THUMBNAIL_JPG" or "THUMBNAIL_JPEG" or "THUMBNAIL_QOI";
		if (!known || size.Length != 2 ||
		    !int.TryParse(size[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var width) ||
		    !int.TryParse(size[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var height) ||
		    !int.TryParse(parts[3], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var length) ||
		    width is < 1 or > MaxSide || height is < 1 or > MaxSide || length is < 1 or > MaxBase64Chars)
			return null;
		return (width, height, length);
	}

	// A payload that isn't valid base64 is a skip, so a malformed tail cannot take
	// the rendering G-code with it.
	private static byte[]? Decode(StringBuilder base64)
	{
		try { return Convert.FromBase64String(base64.ToString()); }
		catch (FormatException) { return null; }
	}

	// PNG signature, JPEG SOI, "qoif" magic.
	private static string? Sniff(ReadOnlySpan<byte> data) => data switch
	{
		[0x89, (byte)'P', (byte)'N', (byte)'G', .. ] => "png",
		[0xFF, 0xD8, 0xFF, ..] => "jpg",
		[(byte)'q', (byte)'o', (byte)'i', (byte)'f', ..] => "qoi",
		_ => null
	};

	internal sealed record Image(int Width, int Height, string Format, byte[] Data);
}
