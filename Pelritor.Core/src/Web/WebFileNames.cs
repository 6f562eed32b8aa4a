namespace Pelritor.Core.Web;

/// <summary>The file names things dragged from a browser are saved under.</summary>
public static class WebFileNames
{
	// Names that would run something when opened; such a file is never taken from a browser.
	private static readonly HashSet<string> Blocked = new(StringComparer.OrdinalIgnoreCase)
	{
		"exe", "com", "bat", "cmd", "scr", "pif", "msi", "msp", "lnk", "url", "hta", "cpl", "reg", "vbs", "vbe",
		"js", "jse", "wsf", "wsh", "ps1", "psm1", "sh", "command", "app", "desktop", "appimage", "dll", "sys",
	};

	// What a link to a page rather than a file ends in.
	private static readonly HashSet<string> Pages = new(StringComparer.OrdinalIgnoreCase)
	{
		"html", "htm", "xhtml", "php", "asp", "aspx", "jsp", "cgi", "shtml",
	};

	/// <summary>The file name the address's path ends in, or null when it ends in none.</summary>
	public static string? FromUrl(Uri url)
	{
		var last = url.AbsolutePath.Split('/').LastOrDefault(s => s.Length > 0);
		return last is null ? null : Uri.UnescapeDataString(last);
	}

	/// <summary>Whether a file of this name is one never taken from a browser.</summary>
	public static bool IsBlocked(string name) => Blocked.Contains(Extension(name));

	/// <summary>Whether the name is that of a web page.</summary>
	public static bool IsPage(string name) => Pages.Contains(Extension(name));

	/// <summary>The name made safe to save under; <paramref name="fallback"/> when nothing of it is left.</summary>
	public static string Sanitize(string? name, string fallback)
	{
		var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
		var clean = new string((name ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
			.Trim().TrimEnd('.').Trim();
		if (clean.Length > 120)
			clean = clean[..(120 - Path.GetExtension(clean).Length)] + Path.GetExtension(clean);
		return clean.Trim('.').Length == 0 ? fallback : clean;
	}

	/// <summary>The name with its extension replaced by (or given) <paramref name="extension"/>.</summary>
	public static string WithExtension(string name, string extension) =>
		Path.GetFileNameWithoutExtension(name) + "." + extension.TrimStart('.');

	private static string Extension(string name) => Path.GetExtension(name).TrimStart('.');
}
