namespace Pelritor.Core.Formats;

/// <summary>
/// 형식뿌리 칸 표와 급별 등급표 — 각 종류·형식이 어느 칸과 급에 속하는지 정하는 곳.
///
/// 중복 표에 오른 형식은 그 표의 칸들에, 나머지 형식은 자기 종류 칸 하나에 속한다.
/// </summary>
public static class FormatFields
{
    private static readonly HashSet<string> TurnOffCategories =
        new(["cad", "model3d", "geo", "font"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 메뉴 칸 목록 — 종류마다 한 칸(끄기 칸은 꺼서 시작), 그 뒤에 선택 형식군 칸.
    /// </summary>
    public static IReadOnlyList<FormatField> All { get; } =
    [
        // 형식뿌리 칸 — 끄기 칸은 사용자가 뺄 수 있고 꺼서 시작한다.
        .. Enum.GetValues<FormatCategory>()
            .Select(category => category.ToString().ToLowerInvariant())
            .Select(id => TurnOffCategories.Contains(id)
                ? new FormatField(id, CanTurnOff: true, OnByDefault: false)
                : new FormatField(id, CanTurnOff: false, OnByDefault: true)),

        // 선택 형식군 칸.
        new("game", true, false),
        new("design", true, false),
        new("science", true, false),
        new("developer", true, true),
        new("writing", true, false),
        new("video-pro", true, false),
        new("audio-pro", true, false),
        new("legacy", true, false),
    ];

    private static readonly Dictionary<string, FormatField> FieldsById =
        All.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 급별 등급표 — 형식 id → 급. 이 표에 없는 형식은 급을 물으면 예외가 난다.
    /// </summary>
    private static readonly Dictionary<string, FormatGrade> Grades = BuildGrades(
    [
        (FormatGrade.Everyday, ["png", "jpg", "webp", "gif", "heic", "pdf", "docx", "hwpx", "hwp", "xlsx", "csv", "pptx", "txt", "mp4", "mov", "mp3", "m4a", "wav", "zip"]),
        (FormatGrade.General, ["tiff", "bmp", "ico", "avif", "jxl", "tga", "apng", "jxr", "livp", "exe", "svg", "svgz", "emf", "vsd", "odg", "canvas", "docm", "dotx", "dotm", "doc", "odt", "ott", "rtf", "wps", "ofd", "abw", "pages", "pub", "eml", "msg", "p7m", "xlsm", "xltx", "xls", "ods", "ots", "tsv", "et", "numbers", "pptm", "potx", "potm", "ppsx", "ppt", "odp", "otp", "key", "dps", "md", "html", "mhtml", "opml", "json", "xml", "vcf", "ics", "epub", "kepub", "azw3", "fb2", "cbz", "cbr", "cb7", "cbt", "cbc", "m4v", "mkv", "webm", "avi", "wmv", "mpg", "ts", "m2ts", "ogv", "m4b", "m4r", "aac", "flac", "ogg", "opus", "wma", "aiff", "weba", "mka", "qta", "7z", "rar", "dmg", "iso", "img", "alz", "egg", "split", "dxf", "srt", "vtt", "smi", "lrc", "krc"]),
        (FormatGrade.Specialist, ["jp2", "psd", "psb", "ppm", "icns", "qoi", "dds", "cur", "xpm", "xbm", "pam", "pfm", "miff", "dcm", "exr", "hdr", "fits", "xcf", "kra", "pdn", "raw", "eps", "ps", "ai", "cdr", "cgm", "plt", "dst", "fodg", "fodt", "fods", "fodp", "rst", "tex", "org", "adoc", "typ", "mediawiki", "dbk", "ipynb", "textile", "man", "jsonl", "yaml", "toml", "har", "plist", "htmlz", "txtz", "chm", "dv", "mxf", "cavs", "usm", "m4s", "dav", "nov", "bik", "h265", "h264", "ac3", "caf", "mp2", "dss", "wv", "tta", "w64", "eac3", "ape", "tak", "dsf", "dff", "dts", "tar", "tgz", "tbz2", "txz", "tar7z", "tlz", "gz", "bz2", "xz", "lz", "lzma", "jar", "zxp", "nupkg", "apks", "aab", "mcpack", "mcaddon", "mcworld", "mctemplate", "mrpack", "cab", "gerber", "cpio", "deb", "rpm", "dwg", "ttf", "otf", "woff", "woff2", "ass", "ssa", "ttml", "scc", "glb", "gltf", "stl", "obj", "3mf", "ply", "fbx", "gcode", "geojson", "kml", "kmz", "gpx", "shp", "fit", "osm", "xm", "it", "ani", "vtf"]),
        (FormatGrade.Legacy, ["mng", "pcx", "wbmp", "sgi", "ras", "pcd", "wmf", "dot", "wpd", "lwp", "sdw", "cwk", "mcw", "602", "psw", "xlt", "sdc", "sda", "mobi", "azw", "azw4", "prc", "lit", "lrf", "pdb", "pml", "rb", "snb", "tcr", "oeb", "flv", "3gp", "3g2", "vob", "mod", "rm", "swf", "wtv", "flc", "amr", "au", "voc", "mpc", "spx", "tz", "z", "lha", "arj", "eot", "fon", "sub", "s3m"]),
    ]);

    /// <summary>
    /// 중복 표 — 형식 id → 그 형식이 드는 칸 id들. 여기 없는 형식은 자기
    /// 종류 id의 칸 하나를 쓴다.
    /// </summary>
    private static readonly Dictionary<string, FormatField[]> Overlaps = BuildOverlaps(
    [
        (["psd", "psb", "exr", "hdr", "xcf", "kra", "pdn", "raw", "eps", "ps", "ai", "cdr", "plt", "dst"],
            ["design"]),
        (["dds", "vtf", "usm", "bik", "mcpack", "mcaddon", "mcworld", "mctemplate", "mrpack"], ["game"]),
        (["dcm", "fits"], ["science"]),
        (["ppm", "icns", "qoi", "cur", "ani", "xpm", "xbm", "pam", "pfm", "miff", "fodg", "fodt", "fods", "fodp",
          "man", "jsonl", "yaml", "toml", "har", "plist", "m4s", "tar", "tgz", "tbz2", "txz", "tar7z", "tlz",
          "gz", "bz2", "xz", "lz", "lzma", "jar", "zxp", "nupkg", "apks", "aab", "cab", "cpio", "deb", "rpm"],
            ["developer"]),
        (["cgm", "rst", "tex", "org", "adoc", "typ", "mediawiki", "dbk", "textile", "htmlz", "txtz"],
            ["writing"]),
        (["dv", "mxf", "cavs", "dav", "nov", "h265", "h264", "ac3", "mp2", "eac3", "dts", "ass", "ssa", "ttml", "scc"],
            ["video-pro"]),
        (["dss", "wv", "tta", "w64", "ape", "tak", "dsf", "dff"], ["audio-pro"]),
        (["stl", "obj", "3mf"], ["model3d", "cad"]),
        (["gcode"], ["model3d", "cad"]),
        (["jp2"], ["design", "science"]),
        (["ipynb"], ["developer", "science"]),
        (["caf"], ["developer", "audio-pro"]),
        (["chm"], ["writing", "developer"]),
        (["mng", "pcx", "wbmp", "sgi", "ras", "wmf", "dot", "wpd", "lwp", "sdw", "cwk", "mcw", "602", "psw", "xlt",
          "sdc", "sda", "mobi", "azw", "azw4", "prc", "lit", "lrf", "pdb", "pml", "rb", "snb", "tcr", "oeb", "flv",
          "3gp", "3g2", "vob", "mod", "rm", "swf", "wtv", "amr", "au", "voc", "spx", "tz", "z", "lha", "arj", "sub"],
            ["legacy"]),
        (["pcd"], ["legacy", "design"]),
        (["flc"], ["legacy", "game"]),
        (["mpc", "s3m"], ["legacy", "audio-pro"]),
        (["xm", "it"], ["audio-pro", "game"]),
        (["eot", "fon"], ["legacy", "font"]),
        (["tga"], ["image", "game"]),
        (["dxf"], ["cad", "vector"]),
        (["srt"], ["subtitle", "video", "audio"]),
    ]);

    /// <summary>
    /// 형식이 들어가는 칸들. 중복 항목은 그 칸들, 보통 형식은 자기 종류 칸 하나.
    /// </summary>
    public static IReadOnlyList<FormatField> Of(FileFormat format)
    {
        if (Overlaps.TryGetValue(format.Id, out var overlap))
        {
            return overlap;
        }

        return [FieldsById[format.Category.ToString().ToLowerInvariant()]];
    }

    /// <summary>형식의 급. 급표에 없는 형식이면 <see cref="KeyNotFoundException"/>을 던진다.</summary>
    public static FormatGrade GradeOf(FileFormat format) =>
        Grades.TryGetValue(format.Id, out var grade)
            ? grade
            : throw new KeyNotFoundException($"Format '{format.Id}' has no grade.");

    /// <summary>
    /// 형식이 켜 있는가 — 칸 하나라도 잠겨 있거나 꺼지지 않았으면 켜 있다.
    /// 카탈로그에 없는 형식과 폴더는 늘 켜 있다.
    /// </summary>
    public static bool IsShown(string formatId, IReadOnlySet<string> turnedOff)
    {
        var format = FormatRegistry.FindById(formatId);
        if (format is null || format.Id == "folder")
        {
            return true;
        }

        return Of(format).Any(field => !field.CanTurnOff || !turnedOff.Contains(field.Id, StringComparer.OrdinalIgnoreCase));
    }

    private static Dictionary<string, FormatGrade> BuildGrades(
        (FormatGrade Grade, string[] FormatIds)[] lists)
    {
        var map = new Dictionary<string, FormatGrade>(StringComparer.OrdinalIgnoreCase);
        foreach (var (grade, ids) in lists)
        {
            foreach (var id in ids)
            {
                // 카탈로그에 없는 id는 코드에서 알 수 없으니 오타로 보고 바로 드러낸다.
                map.Add(FormatRegistry.Get(id).Id, grade);
            }
        }

        return map;
    }

    private static Dictionary<string, FormatField[]> BuildOverlaps(
        (string[] FormatIds, string[] FieldIds)[] rows)
    {
        var map = new Dictionary<string, FormatField[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (formatIds, fieldIds) in rows)
        {
            foreach (var id in formatIds)
            {
                // 카탈로그에 없는 id는 코드에서 알 수 없으니 오타로 보고 바로 드러낸다.
                map.Add(
                    FormatRegistry.Get(id).Id,
                    fieldIds.Select(f => FieldsById[f]).ToArray());
            }
        }

        return map;
    }
}
