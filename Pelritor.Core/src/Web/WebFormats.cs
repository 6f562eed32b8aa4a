/*
 * Picks the extension to save web content under, either from the content type the browser reported
 * or from the content's first bytes, and tells whether those bytes begin an HTML page. The type
 * map is fixed and read-only, and the byte checks need only a short head of the content, so every
 * member is static and keeps no state between calls.
 */
namespace Pelritor.Core.Web;

/// <summary>The formats web content comes in, by its type name or by its first bytes.</summary>
public static class WebFormats
{
	/// <summary>
	/// Keys compare case-insensitively, so "IMAGE/PNG" finds "png"; several aliases can lead to one
	/// extension, such as the three JPEG spellings.
	/// </summary>
	private static readonly Dictionary<string, string> ByMime = new(StringComparer.OrdinalIgnoreCase)
	{
		["image/png"] = "png", ["image/jpeg"] = "jpg", ["image/jpg"] = "jpg", ["image/pjpeg"] = "jpg", ["image/gif"] = "gif",
		["image/webp"] = "webp", ["image/avif"] = "avif", ["image/heic"] = "heic", ["image/heif"] = "heic", ["image/bmp"] = "bmp",
		["image/tiff"] = "tiff", ["image/svg+xml"] = "svg", ["image/x-icon"] = "ico", ["image/vnd.microsoft.icon"] = "ico",
		["image/jxl"] = "jxl", ["image/apng"] = "apng",
		["application/pdf"] = "pdf", ["text/plain"] = "txt", ["text/html"] = "html", ["text/csv"] = "csv",
		["application/json"] = "json", ["application/xml"] = "xml", ["text/xml"] = "xml", ["text/markdown"] = "md",
		["application/zip"] = "zip", ["application/epub+zip"] = "epub", ["application/rtf"] = "rtf",
		["application/vnd.openxmlformats-officedocument.wordprocessingml.document"] = "docx",
		["application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"] = "xlsx",
		["application/vnd.openxmlformats-officedocument.presentationml.presentation"] = "pptx",
		["video/mp4"] = "mp4", ["video/webm"] = "webm", ["video/quicktime"] = "mov", ["video/x-matroska"] = "mkv",
		["audio/mpeg"] = "mp3", ["audio/mp4"] = "m4a", ["audio/wav"] = "wav", ["audio/x-wav"] = "wav", ["audio/ogg"] = "ogg",
		["audio/flac"] = "flac", ["audio/webm"] = "weba", ["audio/aac"] = "aac",
	};

	/// <summary>The extension content of this type is saved with (parameters after ';' ignored), or null.</summary>
	public static string? ExtensionForMime(string? mime) =>
		mime is not null && ByMime.TryGetValue(mime.Split(';')[0].Trim(), out var extension) ? extension : null;

	/// <summary>Whether the type is a picture's.</summary>
	public static bool IsImage(string? mime) => mime?.TrimStart().StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true;

	/// <summary>The extension the first bytes show the content to be (a picture, PDF, or media), or null.</summary>
	public static string? Sniff(ReadOnlySpan<byte> head)
	{
		// The checks run in order and the first match wins; each names its own result, and a head
		// too short for a signature just fails StartsWith.
		if (head.StartsWith("\x89PNG\r\n\x1a\n"u8)) return "png";
		if (head.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return "jpg";
		if (head.StartsWith("GIF87a"u8) || head.StartsWith("GIF89a"u8)) return "gif";
		// Both RIFF checks need at least 12 bytes before slicing 8..12, because slicing a shorter
		// span throws; the form name at those bytes tells WebP from WAVE.
		if (head.Length >= 12 && head.StartsWith("RIFF"u8) && head[8..12].SequenceEqual("WEBP"u8)) return "webp";
		if (head.Length >= 12 && head.StartsWith("RIFF"u8) && head[8..12].SequenceEqual("WAVE"u8)) return "wav";
		if (head.StartsWith("%PDF-"u8)) return "pdf";
		// BMP also needs a 14-byte head, so two stray bytes alone are not taken for a bitmap.
		if (head.StartsWith("BM"u8) && head.Length >= 14) return "bmp";
		if (head.StartsWith("II*\0"u8) || head.StartsWith("MM\0*"u8)) return "tiff";
		if (head.StartsWith((ReadOnlySpan<byte>)[0x00, 0x00, 0x01, 0x00])) return "ico";
		if (head.StartsWith("fLaC"u8)) return "flac";
		if (head.StartsWith("OggS"u8)) return "ogg";
		if (head.StartsWith("ID3"u8)) return "mp3";
		if (head.StartsWith((ReadOnlySpan<byte>)[0x1A, 0x45, 0xDF, 0xA3])) return "mkv";
		// Files built from boxes carry "ftyp" at bytes 4..8 and a brand at 8..12; the length test
		// guards both slices.
		if (head.Length >= 12 && head[4..8].SequenceEqual("ftyp"u8))
		{
			var brand = head[8..12];
			if (brand.SequenceEqual("avif"u8) || brand.SequenceEqual("avis"u8)) return "avif";
			if (brand.SequenceEqual("heic"u8) || brand.SequenceEqual("heix"u8) || brand.SequenceEqual("mif1"u8)) return "heic";
			if (brand.SequenceEqual("qt  "u8)) return "mov";
			if (brand.SequenceEqual("M4A "u8)) return "m4a";
			// Any brand not listed above is taken as MP4.
			return "mp4";
		}
		return null;
	}

	/// <summary>Whether the first bytes are those of an HTML page.</summary>
	public static bool LooksLikePage(ReadOnlySpan<byte> head)
	{
		var text = System.Text.Encoding.UTF8.GetString(head[..Math.Min(head.Length, 1024)]).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
		return text.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase)
			|| text.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
			|| text.StartsWith("<head", StringComparison.OrdinalIgnoreCase)
			|| text.StartsWith("<body", StringComparison.OrdinalIgnoreCase);
	}
}
