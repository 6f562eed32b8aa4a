/*
 * Builds one fixed table of formats and two lookups over it, one by id and one by extension, both
 * ignoring case. The lookups are filled once when the class is first used, and nothing in the
 * class changes them afterwards. The F and R helpers build each entry, and R marks its entry as
 * not writable. FindById, Get, FindByExtension and Detect read the lookups. ExtensionOf and
 * NameWithoutExtension split a file name using the extension lookup, so a two-part extension such
 * as "tar.gz" is kept whole only when the table lists it. Detect is ExtensionOf followed by
 * FindByExtension.
 */
using static Pelritor.Core.Formats.FormatCategory;

namespace Pelritor.Core.Formats;

/// <summary>
/// Every file format Pelritor knows, by id and by extension. It holds every format
/// <see cref="FormatFields"/> grades, plus "folder" for a folder handed over whole.
/// </summary>
public static class FormatRegistry
{
	/// <summary>Every known format, in the order below.</summary>
	public static IReadOnlyList<FileFormat> Known { get; } =
	[
		// pictures
		F("png", Image, "PNG", "png"), F("jpg", Image, "JPEG", "jpg", "jpeg", "jpe", "jfif"), F("webp", Image, "WebP", "webp"),
		F("gif", Image, "GIF", "gif"), F("heic", Image, "HEIC", "heic", "heif", "hif"), F("tiff", Image, "TIFF", "tiff", "tif"),
		F("bmp", Image, "BMP", "bmp", "dib"), F("ico", Image, "Icon", "ico"), F("avif", Image, "AVIF", "avif"),
		F("jxl", Image, "JPEG XL", "jxl"), F("tga", Image, "TGA", "tga"), F("apng", Image, "APNG", "apng"),
		F("jxr", Image, "JPEG XR", "jxr", "wdp", "hdp"), R("livp", Image, "Live Photo", "livp"), R("exe", Image, "Program icon", "exe"),
		F("jp2", Image, "JPEG 2000", "jp2", "j2k", "jpf"), F("psd", Image, "Photoshop", "psd"), F("psb", Image, "Photoshop Big", "psb"),
		F("ppm", Image, "Netpbm", "ppm", "pgm", "pbm", "pnm"), F("icns", Image, "Apple Icon", "icns"), F("qoi", Image, "QOI", "qoi"),
		F("dds", Image, "DirectDraw Surface", "dds"), F("cur", Image, "Cursor", "cur"), F("xpm", Image, "X PixMap", "xpm"),
		F("xbm", Image, "X BitMap", "xbm"), F("pam", Image, "PAM", "pam"), F("pfm", Image, "PFM", "pfm"), F("miff", Image, "MIFF", "miff"),
		R("dcm", Image, "DICOM", "dcm", "dicom"), F("exr", Image, "OpenEXR", "exr"), F("hdr", Image, "Radiance HDR", "hdr"),
		R("fits", Image, "FITS", "fits", "fts"), F("xcf", Image, "GIMP", "xcf"), R("kra", Image, "Krita", "kra"),
		F("pdn", Image, "Paint.NET", "pdn"),
		R("raw", Image, "Camera RAW", "raw", "cr2", "cr3", "nef", "arw", "dng", "orf", "rw2", "raf", "pef", "srw"),
		F("mng", Image, "MNG", "mng"), F("pcx", Image, "PCX", "pcx"), F("wbmp", Image, "WBMP", "wbmp"), F("sgi", Image, "SGI", "sgi", "rgb"),
		F("ras", Image, "Sun Raster", "ras"), R("pcd", Image, "Photo CD", "pcd"), F("ani", Image, "Animated cursor", "ani"),
		F("vtf", Image, "Valve Texture", "vtf"),

		// drawings
		F("svg", Vector, "SVG", "svg"), F("svgz", Vector, "SVGZ", "svgz"), F("emf", Vector, "EMF", "emf"), F("wmf", Vector, "WMF", "wmf"),
		R("vsd", Vector, "Visio", "vsd", "vsdx"), F("odg", Vector, "OpenDocument Drawing", "odg"), R("canvas", Vector, "Canvas", "canvas"),
		F("eps", Vector, "EPS", "eps"), F("ps", Vector, "PostScript", "ps"), F("ai", Vector, "Illustrator", "ai"), R("cdr", Vector, "CorelDRAW", "cdr"),
		R("cgm", Vector, "CGM", "cgm"), F("plt", Vector, "HPGL", "plt", "hpgl"), F("dst", Vector, "Tajima embroidery", "dst"),
		F("fodg", Vector, "Flat OpenDocument Drawing", "fodg"), R("sda", Vector, "StarDraw", "sda"),

		F("pdf", Pdf, "PDF", "pdf"),

		// documents
		F("docx", Document, "Word", "docx"), F("hwpx", Document, "HWPX", "hwpx"), F("hwp", Document, "HWP", "hwp"),
		F("docm", Document, "Word (macros)", "docm"), F("dotx", Document, "Word template", "dotx"), F("dotm", Document, "Word template (macros)", "dotm"),
		F("doc", Document, "Word 97-2003", "doc"), F("odt", Document, "OpenDocument Text", "odt"), F("ott", Document, "OpenDocument Text template", "ott"),
		F("rtf", Document, "Rich Text", "rtf"), R("wps", Document, "WPS Writer", "wps"), R("ofd", Document, "OFD", "ofd"),
		R("abw", Document, "AbiWord", "abw"), R("pages", Document, "Pages", "pages"), R("pub", Document, "Publisher", "pub"),
		R("eml", Document, "E-mail", "eml"), R("msg", Document, "Outlook message", "msg"), R("p7m", Document, "Signed file", "p7m"),
		F("md", Document, "Markdown", "md", "markdown"), F("html", Document, "HTML", "html", "htm"), F("mhtml", Document, "MHTML", "mhtml", "mht"),
		F("opml", Document, "OPML", "opml"), F("txt", Document, "Text", "txt", "text"), F("fodt", Document, "Flat OpenDocument Text", "fodt"),
		F("rst", Document, "reStructuredText", "rst"), F("tex", Document, "LaTeX", "tex"), F("org", Document, "Org", "org"),
		F("adoc", Document, "AsciiDoc", "adoc", "asciidoc"), F("typ", Document, "Typst", "typ"), F("mediawiki", Document, "MediaWiki", "mediawiki", "wiki"),
		F("dbk", Document, "DocBook", "dbk"), F("ipynb", Document, "Jupyter notebook", "ipynb"), F("textile", Document, "Textile", "textile"),
		F("man", Document, "Man page", "man"), R("chm", Document, "Compiled HTML Help", "chm"),
		F("dot", Document, "Word 97-2003 template", "dot"), R("wpd", Document, "WordPerfect", "wpd"), R("lwp", Document, "Lotus Word Pro", "lwp"),
		R("sdw", Document, "StarWriter", "sdw"), R("cwk", Document, "ClarisWorks", "cwk"), R("mcw", Document, "MacWrite", "mcw"),
		R("602", Document, "T602", "602"), R("psw", Document, "Pocket Word", "psw"),

		// tables
		F("xlsx", Spreadsheet, "Excel", "xlsx"), F("csv", Spreadsheet, "CSV", "csv"), F("xlsm", Spreadsheet, "Excel (macros)", "xlsm"),
		F("xltx", Spreadsheet, "Excel template", "xltx"), F("xls", Spreadsheet, "Excel 97-2003", "xls"), F("ods", Spreadsheet, "OpenDocument Spreadsheet", "ods"),
		F("ots", Spreadsheet, "OpenDocument Spreadsheet template", "ots"), F("tsv", Spreadsheet, "TSV", "tsv", "tab"), R("et", Spreadsheet, "WPS Spreadsheets", "et"),
		R("numbers", Spreadsheet, "Numbers", "numbers"), F("fods", Spreadsheet, "Flat OpenDocument Spreadsheet", "fods"),
		F("xlt", Spreadsheet, "Excel 97-2003 template", "xlt"), R("sdc", Spreadsheet, "StarCalc", "sdc"),

		// slides
		F("pptx", Presentation, "PowerPoint", "pptx"), F("pptm", Presentation, "PowerPoint (macros)", "pptm"),
		F("potx", Presentation, "PowerPoint template", "potx"), F("potm", Presentation, "PowerPoint template (macros)", "potm"),
		F("ppsx", Presentation, "PowerPoint show", "ppsx"), F("ppt", Presentation, "PowerPoint 97-2003", "ppt"),
		F("odp", Presentation, "OpenDocument Presentation", "odp"), F("otp", Presentation, "OpenDocument Presentation template", "otp"),
		R("key", Presentation, "Keynote", "key"), R("dps", Presentation, "WPS Presentation", "dps"), F("fodp", Presentation, "Flat OpenDocument Presentation", "fodp"),

		// books
		F("epub", Ebook, "EPUB", "epub"), F("kepub", Ebook, "Kobo EPUB", "kepub"), F("azw3", Ebook, "Kindle AZW3", "azw3"),
		F("fb2", Ebook, "FictionBook", "fb2"), F("cbz", Ebook, "Comic (ZIP)", "cbz"), R("cbr", Ebook, "Comic (RAR)", "cbr"),
		F("cb7", Ebook, "Comic (7z)", "cb7"), F("cbt", Ebook, "Comic (TAR)", "cbt"), R("cbc", Ebook, "Comic collection", "cbc"),
		F("htmlz", Ebook, "HTMLZ", "htmlz"), F("txtz", Ebook, "TXTZ", "txtz"), F("mobi", Ebook, "Mobipocket", "mobi"),
		R("azw", Ebook, "Kindle AZW", "azw"), R("azw4", Ebook, "Kindle AZW4", "azw4"), R("prc", Ebook, "PRC", "prc"),
		R("lit", Ebook, "Microsoft Reader", "lit"), F("lrf", Ebook, "Sony Reader", "lrf"), F("pdb", Ebook, "Palm eBook", "pdb"),
		F("pml", Ebook, "Palm Markup", "pml"), F("rb", Ebook, "Rocket eBook", "rb"), F("snb", Ebook, "Shanda Bambook", "snb"),
		F("tcr", Ebook, "Psion eBook", "tcr"), F("oeb", Ebook, "Open eBook", "oeb"),

		// video
		F("mp4", Video, "MP4", "mp4"), F("mov", Video, "QuickTime", "mov", "qt"), F("m4v", Video, "M4V", "m4v"), F("mkv", Video, "Matroska", "mkv"),
		F("webm", Video, "WebM", "webm"), F("avi", Video, "AVI", "avi"), F("wmv", Video, "Windows Media Video", "wmv"),
		F("mpg", Video, "MPEG", "mpg", "mpeg"), F("ts", Video, "MPEG-TS", "ts", "mts"), F("m2ts", Video, "M2TS", "m2ts"), F("ogv", Video, "Ogg Video", "ogv"),
		F("dv", Video, "DV", "dv"), F("mxf", Video, "MXF", "mxf"), R("cavs", Video, "CAVS", "cavs"), R("usm", Video, "CRI Movie", "usm"),
		R("m4s", Video, "DASH segment", "m4s"), R("dav", Video, "DVR video", "dav"), R("nov", Video, "NOV recording", "nov"),
		R("bik", Video, "Bink", "bik"), F("h265", Video, "H.265 stream", "h265", "hevc"), F("h264", Video, "H.264 stream", "h264", "264"),
		F("flv", Video, "Flash Video", "flv"), F("3gp", Video, "3GP", "3gp"), F("3g2", Video, "3G2", "3g2"), F("vob", Video, "DVD Video", "vob"),
		R("mod", Video, "MOD", "mod"), R("rm", Video, "RealMedia", "rm", "rmvb"), R("swf", Video, "Flash", "swf"), R("wtv", Video, "Windows TV", "wtv"),
		F("flc", Animation, "FLIC", "flc", "fli"),

		// sound
		F("mp3", Audio, "MP3", "mp3"), F("m4a", Audio, "M4A", "m4a"), F("wav", Audio, "WAV", "wav"), F("m4b", Audio, "Audiobook", "m4b"),
		F("m4r", Audio, "iPhone ringtone", "m4r"), F("aac", Audio, "AAC", "aac"), F("flac", Audio, "FLAC", "flac"), F("ogg", Audio, "Ogg Vorbis", "ogg", "oga"),
		F("opus", Audio, "Opus", "opus"), F("wma", Audio, "Windows Media Audio", "wma"), F("aiff", Audio, "AIFF", "aiff", "aif"),
		F("weba", Audio, "WebM Audio", "weba"), F("mka", Audio, "Matroska Audio", "mka"), R("qta", Audio, "QuickTime Audio", "qta"),
		F("ac3", Audio, "AC-3", "ac3"), F("caf", Audio, "Core Audio", "caf"), F("mp2", Audio, "MPEG Layer II", "mp2"), R("dss", Audio, "DSS dictation", "dss"),
		F("wv", Audio, "WavPack", "wv"), F("tta", Audio, "True Audio", "tta"), F("w64", Audio, "Wave64", "w64"), F("eac3", Audio, "E-AC-3", "eac3"),
		R("ape", Audio, "Monkey's Audio", "ape"), R("tak", Audio, "TAK", "tak"), R("dsf", Audio, "DSD (DSF)", "dsf"), R("dff", Audio, "DSD (DFF)", "dff"),
		F("dts", Audio, "DTS", "dts"), F("amr", Audio, "AMR", "amr"), F("au", Audio, "Sun Audio", "au", "snd"), F("voc", Audio, "Creative Voice", "voc"),
		R("mpc", Audio, "Musepack", "mpc"), F("spx", Audio, "Speex", "spx"), R("xm", Audio, "FastTracker module", "xm"),
		R("it", Audio, "Impulse Tracker module", "it"), R("s3m", Audio, "Scream Tracker module", "s3m"),

		// archives
		F("zip", Archive, "ZIP", "zip"), F("7z", Archive, "7-Zip", "7z"), R("rar", Archive, "RAR", "rar"), R("dmg", Archive, "Disk image (Mac)", "dmg"),
		F("iso", Archive, "ISO disc image", "iso"), R("img", Archive, "Disk image", "img"), R("alz", Archive, "ALZip", "alz"), R("egg", Archive, "EGG", "egg"),
		R("split", Archive, "Split archive", "001"), F("tar", Archive, "TAR", "tar"), F("tgz", Archive, "TAR.GZ", "tgz", "tar.gz"),
		F("tbz2", Archive, "TAR.BZ2", "tbz2", "tar.bz2", "tbz"), F("txz", Archive, "TAR.XZ", "txz", "tar.xz"), F("tar7z", Archive, "TAR.7Z", "tar.7z"),
		F("tlz", Archive, "TAR.LZ", "tlz", "tar.lz", "tar.lzma"), F("gz", Archive, "GZip", "gz"), F("bz2", Archive, "BZip2", "bz2"),
		F("xz", Archive, "XZ", "xz"), F("lz", Archive, "LZip", "lz"), F("lzma", Archive, "LZMA", "lzma"), F("jar", Archive, "Java archive", "jar"),
		F("zxp", Archive, "Adobe extension", "zxp"), F("nupkg", Archive, "NuGet package", "nupkg"), R("apks", Archive, "Android app set", "apks"),
		R("aab", Archive, "Android App Bundle", "aab"), F("mcpack", Archive, "Minecraft pack", "mcpack"), F("mcaddon", Archive, "Minecraft add-on", "mcaddon"),
		F("mcworld", Archive, "Minecraft world", "mcworld"), F("mctemplate", Archive, "Minecraft template", "mctemplate"),
		F("mrpack", Archive, "Modrinth pack", "mrpack"), R("cab", Archive, "Cabinet", "cab"), F("cpio", Archive, "CPIO", "cpio"),
		R("deb", Archive, "Debian package", "deb"), R("rpm", Archive, "RPM package", "rpm"), R("tz", Archive, "TAR.Z", "tz", "tar.z"),
		R("z", Archive, "Unix compress", "z"), R("lha", Archive, "LHA", "lha", "lzh"), R("arj", Archive, "ARJ", "arj"),
		F("folder", Archive, "Folder"),

		// captions
		F("srt", Subtitle, "SubRip", "srt"), F("vtt", Subtitle, "WebVTT", "vtt"), F("smi", Subtitle, "SAMI", "smi", "sami"), F("lrc", Subtitle, "Lyrics", "lrc"),
		R("krc", Subtitle, "KuGou lyrics", "krc"), F("ass", Subtitle, "Advanced SubStation", "ass"), F("ssa", Subtitle, "SubStation Alpha", "ssa"),
		F("ttml", Subtitle, "TTML", "ttml", "dfxp"), F("scc", Subtitle, "Scenarist", "scc"), F("sub", Subtitle, "MicroDVD", "sub"),

		// fonts
		F("ttf", Font, "TrueType", "ttf"), F("otf", Font, "OpenType", "otf"), F("woff", Font, "WOFF", "woff"), F("woff2", Font, "WOFF2", "woff2"),
		F("eot", Font, "Embedded OpenType", "eot"), R("fon", Font, "Windows bitmap font", "fon"),

		// 3D, drawings to build, maps
		F("glb", Model3D, "glTF binary", "glb"), F("gltf", Model3D, "glTF", "gltf"), F("stl", Model3D, "STL", "stl"), F("obj", Model3D, "Wavefront OBJ", "obj"),
		F("3mf", Model3D, "3MF", "3mf"), F("ply", Model3D, "PLY", "ply"), R("fbx", Model3D, "FBX", "fbx"),
		F("dxf", Cad, "DXF", "dxf"), R("dwg", Cad, "DWG", "dwg"), R("gerber", Cad, "Gerber", "gbr", "ger"), R("gcode", Cad, "G-code", "gcode", "gco"),
		F("geojson", Geo, "GeoJSON", "geojson"), F("kml", Geo, "KML", "kml"), F("kmz", Geo, "KMZ", "kmz"), F("gpx", Geo, "GPX", "gpx"),
		F("shp", Geo, "Shapefile", "shp"), R("fit", Geo, "Garmin FIT", "fit"), F("osm", Geo, "OpenStreetMap", "osm"),

		// data
		F("json", Data, "JSON", "json"), F("xml", Data, "XML", "xml"), F("vcf", Data, "vCard", "vcf", "vcard"), F("ics", Data, "iCalendar", "ics"),
		F("jsonl", Data, "JSON Lines", "jsonl", "ndjson"), F("yaml", Data, "YAML", "yaml", "yml"), F("toml", Data, "TOML", "toml"),
		R("har", Data, "HTTP Archive", "har"), F("plist", Data, "Property list", "plist"),
	];

	/// <summary>
	/// Static initialisers run in textual order, so this dictionary and ByExtension can read Known
	/// only because Known is declared above them; moved below, Known would still be null here. Ids
	/// must be unique when case is ignored: a second "PNG" entry would make ToDictionary throw, the
	/// class would fail to initialise, and every lookup through it would then fail.
	/// </summary>
	private static readonly Dictionary<string, FileFormat> ById =
		Known.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);

	// An extension two formats share goes to the first one listed.
	private static readonly Dictionary<string, FileFormat> ByExtension = Known
		.SelectMany(f => f.Extensions.Select(e => (Extension: e, Format: f)))
		.DistinctBy(p => p.Extension, StringComparer.OrdinalIgnoreCase)
		.ToDictionary(p => p.Extension, p => p.Format, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// F passes no Writable argument, so the entry takes FileFormat's own default, whereas R passes
	/// false. The extension list may be empty: the "folder" entry lists none, so it never enters
	/// ByExtension and can be found only by id, never by Detect.
	/// </summary>
	private static FileFormat F(string id, FormatCategory category, string name, params string[] extensions) =>
		new(id, name, category, extensions);

	// Read, never written.
	private static FileFormat R(string id, FormatCategory category, string name, params string[] extensions) =>
		new(id, name, category, extensions, Writable: false);

	/// <summary>The format with this id, or null.</summary>
	public static FileFormat? FindById(string? id) =>
		id is not null && ById.TryGetValue(id, out var format) ? format : null;

	/// <summary>The format with this id; a <see cref="KeyNotFoundException"/> when there is none.</summary>
	public static FileFormat Get(string id) =>
		FindById(id) ?? throw new KeyNotFoundException($"Unknown format '{id}'.");

	/// <summary>The format a file with this extension (with or without its dot) is, or null.</summary>
	public static FileFormat? FindByExtension(string? extension) =>
		extension is not null && ByExtension.TryGetValue(extension.TrimStart('.'), out var format) ? format : null;

	/// <summary>The format of the file at <paramref name="path"/>, from its extension, or null.</summary>
	public static FileFormat? Detect(string? path)
	{
		// A null path becomes "", and a name without a usable extension also yields "", so both
		// end in null without a lookup. "report.PDF" gives "PDF", which FindByExtension matches to
		// the "pdf" format because the lookup ignores case.
		var extension = path is null ? "" : ExtensionOf(path);
		// Only a non-empty extension reaches FindByExtension. An extension the table does not
		// list, such as "xyz", still gives null there.
		return extension.Length == 0 ? null : FindByExtension(extension);
	}

	/// <summary>
	/// The extension of a path, without its dot: a known two-part one such as "tar.gz" whole,
	/// else the last one; "" when there is none.
	/// </summary>
	public static string ExtensionOf(string path)
	{
		// Only the last path segment is examined, so a dot in a folder name does not count:
		// "/data.v2/notes" gives the name "notes" and therefore no extension.
		var name = Path.GetFileName(path);
		// The final dot marks where a one-part extension starts.
		var last = name.LastIndexOf('.');
		// last is -1 when there is no dot and 0 when the only dot starts the name, so ".gitignore"
		// counts as having no extension. A name ending in a dot, such as "draft.", passes this
		// test and yields "" from the last line.
		if (last <= 0)
			return "";
		// Searching backward from the character before the last dot finds the dot before it; last
		// is at least 1 here, so the start index is never negative. For "photos.tar.gz", last is
		// 10 and before is 6.
		var before = name.LastIndexOf('.', last - 1);
		// The two-part form wins only if the table lists it: "photos.tar.gz" gives "tar.gz", while
		// "my.report.pdf" tests "report.pdf", which is not listed, and falls through to "pdf".
		// before must be above 0, so ".tar.gz" keeps only "gz". The match ignores case, but the
		// returned text keeps the file's own casing, so "A.TAR.GZ" gives "TAR.GZ".
		if (before > 0 && ByExtension.ContainsKey(name[(before + 1)..]))
			return name[(before + 1)..];
		// Only the text after the last dot is kept here, so "notes.backup.txt" ends with "txt". No
		// chain longer than two parts is ever tried.
		return name[(last + 1)..];
	}

	/// <summary>The file name of a path without its extension (see <see cref="ExtensionOf"/>).</summary>
	public static string NameWithoutExtension(string path)
	{
		// The directory part is dropped first, so it is never part of the returned name.
		var name = Path.GetFileName(path);
		// ExtensionOf decides how much to cut, so a listed two-part extension is removed whole
		// rather than only its last part.
		var extension = ExtensionOf(name);
		// The cut is the extension plus its dot: "photos.tar.gz" has an extension of length 6, so
		// ^7 leaves "photos". With no extension the whole name comes back, so ".gitignore" stays
		// ".gitignore" and "draft." keeps its trailing dot, since its extension is "".
		return extension.Length == 0 ? name : name[..^(extension.Length + 1)];
	}
}
