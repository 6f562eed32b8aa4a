using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;
using Pelritor.Engines.Archives;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Metadata;

/// <summary>
/// Reads and edits the metadata of the formats ExifTool edits and deletes it in every format it reads.
/// </summary>
public static partial class ExifTool
{
    /// <summary>
    /// How long ExifTool may take over one file.
    /// </summary>
    private static readonly TimeSpan ReadLimit = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The most ExifTool may print when reading one file's fields.
    /// </summary>
    private const long ReadOutputLimit = 64 * 1024 * 1024;

    /// <summary>
    /// How far ExifTool's memory may grow reading one file's fields.
    /// </summary>
    private const long ReadMemoryLimit = 2L << 30;

    /// <summary>The families whose fields may be edited.</summary>
    private static readonly HashSet<string> EditableFamilies = ["XMP", "EXIF", "IPTC", "File", "PNG", "PDF"];

    /// <summary>
    /// The groups ExifTool does not write back.
    /// </summary>
    private static readonly HashSet<string> ReadOnlyGroups = ["ExifTool", "Composite", "File", "ICC_Profile", "ICC-header", "PNG", "JFIF", "Photoshop"];

    /// <summary>
    /// The fields ExifTool computes for itself.
    /// </summary>
    private static readonly HashSet<string> ReadOnlyTags = ["ShutterSpeed", "Aperture", "ExposureCompensation"];

    /// <summary>
    /// The fields of an IFD that may be edited.
    /// </summary>
    private static readonly HashSet<string> IfdFields = ["Orientation", "ProcessingSoftware", "ImageDescription", "ColorTransfer", "ColorPrimaries", "YCbCrPositioning", "PageName", "ImageFullWidth", "ImageFullHeight", "HostComputer"];

    /// <summary>
    /// The fields of the PDF's document dictionary ExifTool knows to set.
    /// </summary>
    private static readonly HashSet<string> PdfFields = ["Title", "Author", "Subject", "Keywords", "Creator", "Producer", "CreationDate", "ModDate", "Trapped", "PDFVersion"];

    /// <summary>
    /// The fields ExifTool knows to set in a PNG.
    /// </summary>
    private static readonly HashSet<string> PngFields = ["Title", "Author", "Description", "Disclaimer", "Warning", "Source", "Comment", "CreatorTool", "CreationTime", "ModifyDate", "UpdateTime", "XmpMetadata", "Gamma", "PNGVersion"];

    /// <summary>
    /// The fields that are lists even where ExifTool prints a single value.
    /// </summary>
    public static readonly IReadOnlySet<string> ListFields = new HashSet<string>(StringComparer.Ordinal)
    {
        "PDF:Subject",
        "XMP-PDF:Title",
        "XMP-PDF:Creator",
        "XMP-PDF:Subject",
        "XMP-PDF:Keywords",
        "XMP-dc:Title",
        "XMP-dc:Creator",
        "XMP-dc:Description",
        "XMP-dc:Subject",
        "XMP-dc:Rights",
        "XMP-landscape:Authors",
    };

    /// <summary>
    /// The fields that say where a file is made.
    /// </summary>
    private static readonly string[] LocationTags =
    [
        "-GPS*=", "-XMP:GPSLatitude=", "-XMP:GPSLongitude=", "-EXIF:XPComment=",
        "-UserComment=", "-XMP-exif:GPSLatitude=", "-XMP-exif:GPSLongitude=",
    ];

    /// <summary>Metadata that is about the whole file rather than stored in it.</summary>
    public static readonly IReadOnlySet<string> NotInTheFile = new HashSet<string> { "File", "JFIF", "Composite" };

    /// <summary>The extensions of the files ExifTool can be asked to edit.</summary>
    private static readonly HashSet<string> WritableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "jpe", "jxl", "png", "tif", "tiff", "webp", "gif", "heic", "heif", "avif", "psd", "pdf", "ai", "eps",
        "mp4", "m4v", "m4a", "mov", "3gp", "3g2", "xmp", "dng", "cr2", "cr3", "crw", "nef", "nrw", "arw", "srw", "orf",
        "rw2", "raf", "pef", "erf", "mrw", "x3f", "iiq", "dcp",
    };

    /// <summary>The extensions of the files whose metadata cannot all be deleted.</summary>
    private static readonly HashSet<string> RawExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "dng", "cr2", "cr3", "crw", "nef", "nrw", "arw", "srw", "orf", "rw2", "raf", "pef", "erf", "mrw", "x3f", "iiq",
    };

    /// <summary>The extensions of TIFF files.</summary>
    private static readonly HashSet<string> TiffExtensions = new(StringComparer.OrdinalIgnoreCase) { "tif", "tiff" };

    public static bool IsLocation(MetadataField field) =>
        field.Group == "GPS" || field.Tag.StartsWith("GPS", StringComparison.OrdinalIgnoreCase) ||
        field.Tag.Contains("Location", StringComparison.Ordinal) || field.Tag.Contains("Altitude", StringComparison.Ordinal) ||
        field.Tag is "City" or "State" or "Country" or "CountryCode" or "Sub-location" or "Province-State";

    /// <summary>
    /// The fields that say where a file is made but that no edit here can take out.
    /// </summary>
    public static IReadOnlyList<string> LocationOutOfReach(IEnumerable<MetadataField> fields) => [.. fields
        .Where(f => !NotInTheFile.Contains(f.Group) && f.Value.Trim() is not ("" or "---")
            && (f.Family == "GeoTiff" || ((!EditableFamilies.Contains(f.Family)
                || f is { Editable: false, Family: "PNG" or "PDF" })
                && SaysAPlace().IsMatch(f.Tag) && !NoPlace().IsMatch(f.Tag))))
        .Select(f => f.Family == "GeoTiff" ? "GeoTiffDirectory" : f.Tag)
        .Distinct()];

    /// <summary>
    /// The fields that name where a file is made.
    /// </summary>
    [GeneratedRegex("GPS|Location|^(Altitude|City[0-9]?|State|Country|CountryCode|Landmark|Province-State)$", RegexOptions.IgnoreCase)]
    private static partial Regex SaysAPlace();

    /// <summary>
    /// The names with a location in them that do not place the file.
    /// </summary>
    [GeneratedRegex(@"(Focus|AF|Subject|WorldTime|Face|Point|Area|Thumbnail|Preview|Offset|Schema|Border|Block|XY|Tick|Data|Profile)[A-Za-z]*Location|LocationOffset|LocationInfoVersion|FromLocation|(?-i:Allocation)", RegexOptions.IgnoreCase)]
    private static partial Regex NoPlace();

    /// <summary>
    /// The formats ExifTool can be told to edit, by id.
    /// </summary>
    public static IReadOnlyList<string> WritableFormats { get; } =
        [.. FormatRegistry.Known.Where(f => f.Extensions.Any(WritableExtensions.Contains)).Select(f => f.Id)];

    /// <summary>Whether a format id can be edited by ExifTool.</summary>
    public static bool Writes(string? formatId) => formatId is not null && WritableFormats.Contains(formatId);

    /// <summary>Whether a path is a file ExifTool can be asked to edit.</summary>
    public static bool WritesFile(string path) => WritableExtensions.Contains(Path.GetExtension(path).TrimStart('.'));

    /// <summary>
    /// Whether a file holds embedded pictures, videos or maker data besides its fields.
    /// </summary>
    public static bool HoldsMore(IEnumerable<MetadataField> fields) => fields.Any(f =>
        f.Family is "MPF" or "Trailer" ||
        f.Group is "XMP-Container" or "XMP-GContainer" or "XMP-hdrgm" ||
        (f.Group == "XMP-GCamera" && f.Tag is "MicroVideo" or "MotionPhoto" && f.Value != "0") ||
        (f.Group == "Samsung" && (f.Tag.StartsWith("EmbeddedVideo", StringComparison.Ordinal) ||
            f.Tag is "MCCData" or "TimeStamp" or "SurroundShotVideo" or "DepthMapData")));

    /// <summary>
    /// Whether deleting its metadata takes everything out.
    /// </summary>
    public static bool RemovesEverythingFrom(string path) => !RawExtensions.Contains(Path.GetExtension(path).TrimStart('.'));

    /// <summary>Whether the file's path is handed to ExifTool in the argument file rather than on the command line.</summary>
    internal static bool PathsInArgumentFile { get; set; }

    /// <summary>
    /// Finds ExifTool's entry point, else null.
    /// </summary>
    public static string? Locate() =>
        EngineEnvironment.OwnProgram("exiftool", "exiftool.exe") ??
        EngineEnvironment.BundledProgram("exiftool", "exiftool.exe") ??
        EngineEnvironment.SystemProgram("exiftool", "exiftool.exe");

    /// <summary>
    /// Whether the ExifTool found is the Perl script rather than a packaged program, with no Perl to run it.
    /// </summary>
    public static bool NeedsPerl(string executable) =>
        OperatingSystem.IsWindows()
        && !Path.GetExtension(executable).Equals(".exe", StringComparison.OrdinalIgnoreCase)
        && !OnPath("perl.exe");

    private static bool OnPath(string program) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator,
            StringSplitOptions.RemoveEmptyEntries).Any(folder => File.Exists(Path.Combine(folder, program)));

    /// <summary>
    /// Reads every field of a file, each under its own family, group and tag.
    /// </summary>
    /// <remarks>
    /// <c>-a -s -G0:1</c> gives the family, the group and the tag every time: a name is not unique,
    /// and the writer has to be told which group a field is meant for.
    /// </remarks>
    public static async Task<IReadOnlyList<MetadataField>> ReadAsync(string exifTool, string path, CancellationToken cancellationToken = default)
    {
        path = Path.GetFullPath(path);
        var work = Directory.CreateTempSubdirectory("pelritor-exiftool-").FullName;
        try
        {
            await using var output = new MemoryStream();
            var result = await ProcessRunner.RunWithOutputAsync(exifTool, await CommandAsync(work, ["-j", "-G0:1", "-a", "-s"], [],
                path, cancellationToken), (from, token) => ArchiveFiles.CopyLimited(
                    from, output, ReadOutputLimit, token,
                    fail: () => new MetadataTooLargeException("ExifTool printed more than a file's fields.")),
                ReadLimit, cancellationToken, work, ReadMemoryLimit);
            if (result.StoppedForMemory)
            {
                throw new MetadataTooLargeException("ExifTool needed more memory than a file's fields take.");
            }

            // The buffer is read by count, since its array may be bigger than what was printed.
            var fields = await Task.Run(() =>
            {
                var printed = Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
                if (string.IsNullOrWhiteSpace(printed))
                {
                    throw new IOException(ErrorOf(result) ?? "ExifTool could not read the file.");
                }
                try
                {
                    return Parse(printed);
                }
                catch (JsonException e)
                {
                    throw new IOException("ExifTool stopped part way through the file's fields.", e);
                }
            }, CancellationToken.None);

            var note = fields.FirstOrDefault(f => f?.Family == "ExifTool" && f.Tag == "Error");
            return note is null ? fields : throw new IOException(note.Value);
        }
        finally
        {
            TryDeleteFolder(work);
        }
    }

    /// <summary>
    /// Reads ExifTool's JSON.
    /// </summary>
    internal static IReadOnlyList<MetadataField> Parse(string json)
    {
        static string Text(JsonElement value) =>
            value.ValueKind != JsonValueKind.String ? value.GetRawText() : value.GetString() ?? "";

        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() == 0)
        {
            return [];
        }

        var fields = new List<MetadataField>();
        foreach (var property in document.RootElement[0].EnumerateObject())
        {
            var parts = property.Name.Split(':');
            if (parts.Length < 2 || parts.Length > 3)
            {
                continue;
            }
            var family = parts.Length == 3 ? parts[0] : parts[0];
            var (group, tag) = parts.Length == 3 ? (parts[1], parts[2]) : (parts[0], parts[1]);

            var isList = property.Value.ValueKind == JsonValueKind.Array || ListFields.Contains($"{group}:{tag}");

            IReadOnlyList<string> items = property.Value.ValueKind == JsonValueKind.Array
                ? [.. property.Value.EnumerateArray().Select(Text)]
                : [Text(property.Value)];

            fields.Add(new MetadataField(family, group, tag, items, isList, IsEditable(family, group, tag, items)));
        }
        return MarkCutShort(fields);
    }

    /// <summary>
    /// Says which lists ExifTool printed shorter than they are.
    /// </summary>
    /// <remarks>A list is named by ExifTool's warning about it, or by an XMP field that holds as many
    /// items as ExifTool prints at most.</remarks>
    private static List<MetadataField> MarkCutShort(List<MetadataField> fields)
    {
        var lists = new List<(string Group, string Tag)>();
        foreach (var field in fields)
        {
            if (field?.Family is "ExifTool" && field.Tag is "Warning" &&
                CutShortWarning().Match(field.Value) is { Success: true } match)
            {
                lists.Add(("XMP-" + match.Groups[1].Value, char.ToUpperInvariant(match.Groups[2].Value[0]) + match.Groups[2].Value[1..]));
            }
            else if (field.Family is "XMP" && field.Items.Count >= ListLimit)
            {
                var first = FirstWord().Match(field.Tag);
                lists.Add((field.Group, first.Length > 0 ? first.Value : field.Tag));
            }
        }
        if (lists.Count == 0)
        {
            return fields;
        }

        return [.. fields.Select(f => f.Family == "XMP" &&
            lists.FindIndex(l => l.Group == f.Group && f.Tag.StartsWith(l.Tag, StringComparison.OrdinalIgnoreCase)) is var at && at >= 0
            ? f with { CutShortList = lists[at].Group + ":" + lists[at].Tag }
            : f)];
    }

    /// <summary>
    /// The number of items ExifTool printed of a list, and the list's name.
    /// </summary>
    [GeneratedRegex(@"Extracted only \d+ ([\w-]+):([\w-]+) items")]
    private static partial Regex CutShortWarning();

    /// <summary>
    /// The first word of a tag name.
    /// </summary>
    [GeneratedRegex("^(?:[A-Z]+(?=[A-Z][a-z])|[A-Z]?[a-z0-9]+|[A-Z0-9]+)")]
    private static partial Regex FirstWord();

    /// <summary>
    /// The XMP lists ExifTool printed shorter than they are.
    /// </summary>
    public static IReadOnlyList<string> CutShortLists(IEnumerable<MetadataField> fields) =>
        [.. fields.Select(f => f.CutShortList).OfType<string>().Distinct()];

    /// <summary>
    /// Whether a field may be given a new value.
    /// </summary>
    internal static bool IsEditable(string family, string group, string tag, IReadOnlyList<string> items)
    {
        var editable = EditableFamilies.Contains(family) && !ReadOnlyGroups.Contains(group)
            && !group.StartsWith("Track", StringComparison.Ordinal)
            && !group.StartsWith("SubIFD", StringComparison.Ordinal) && !ReadOnlyTags.Contains(tag);
        if (editable)
        {
            editable = family switch
            {
                "PDF" => PdfFields.Contains(tag),
                "PNG" => PngFields.Contains(tag),
                "File" => tag == "Comment",
                _ when IsIfd(group) => IfdFields.Contains(tag),
                _ => true,
            };
        }
        return editable && MetadataEdits.IsFieldKey(group + ":" + tag) && !items.Any(item =>
            item.StartsWith("(Binary data", StringComparison.Ordinal) || item.StartsWith("base64:", StringComparison.Ordinal));
    }

    private static bool IsIfd(string group) =>
        group.Length > 3 && group.StartsWith("IFD", StringComparison.Ordinal) && group[3..].All(char.IsAsciiDigit);

    /// <summary>
    /// Removes and sets the fields the edits name, writes the result to the target and returns ExifTool's warnings.
    /// </summary>
    /// <remarks>
    /// The file is worked on as a copy, so the target is replaced only with a complete result.
    /// </remarks>
    public static async Task<string?> WriteAsync(string exifTool, string source, string target, MetadataEdits edits,
        CancellationToken cancellationToken = default, IProgress<double>? progress = null)
    {
        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);

        // The result is written into this folder first, and moved over the target after.
        var work = Path.Combine(Path.GetDirectoryName(target)!, FolderCopy.WorkName("exiftool"));
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(work);
        }
        else
        {
            Directory.CreateDirectory(work, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        try
        {
            // An IPTC value with a character beyond Latin-1 needs the file's IPTC written as UTF-8.
            var needsIptcUtf8 = edits.Set.Where(e => IsIptc(e.Key))
                .SelectMany(e => e.Value).Any(NeedsUtf8);
            var copy = "copy" + Path.GetExtension(source);
            var fields = edits.RemoveAll || edits.RemoveLocation || needsIptcUtf8
                ? await ReadAsync(exifTool, source, cancellationToken)
                : [];
            await CopyAsync(source, Path.Combine(work, copy), cancellationToken);
            progress?.Report(0.4);

            var args = new List<string> { "-overwrite_original" };
            var byName = new List<string>();
            var kept = new List<string>();
            if (edits.RemoveAll)
            {
                args.AddRange(["-all=", "--Trailer:all"]);
                var tiff = TiffExtensions.Contains(Path.GetExtension(source).TrimStart('.'));
                byName.AddRange(fields.Where(f => f.Editable && !KeptByRemoveAll(f) &&
                        (tiff && IsIfd(f.Group) || f.Key == "File:Comment"))
                    .Select(f => f.Key));
                kept.AddRange(fields.Where(f => f.Key is "IFD0:Orientation" or "XMP-tiff:Orientation" ||
                        (tiff && IsIfd(f.Group) && KeptByRemoveAll(f)))
                    .Select(f => f.Key));
                args.AddRange(byName.Select(key => $"-{key}="));
                args.AddRange(["-tagsFromFile", "@", "-IFD0:Orientation", "-XMP-tiff:Orientation",
                    "-ICC_Profile", "-PNG:Gamma", "-PNG:SRGBRendering"]);
            }
            else if (edits.RemoveLocation)
            {
                args.AddRange(LocationTags);
                byName.AddRange(fields.Where(f => f.Editable && IsLocation(f)).Select(f => f.Key));
                args.AddRange(byName.Select(key => $"-{key}="));
            }
            foreach (var key in edits.Remove)
            {
                args.Add($"-{CheckedKey(key)}=");
            }
            var index = 0;
            foreach (var (key, items) in needsIptcUtf8 ? edits.Set.Concat(IptcToUtf8(fields, edits)) : edits.Set)
            {
                if (items.Count == 0)
                {
                    args.Add($"-{CheckedKey(key)}=");
                    continue;
                }
                foreach (var item in items)
                {
                    // A plain value goes on the argument line; any other is read from a file of its own,
                    // since the argument file ends each argument at a line break.
                    if (IsPlain(item))
                    {
                        args.Add($"-{CheckedKey(key)}={item}");
                    }
                    else
                    {
                        var file = $"value{index++}.txt";
                        // The UTF-8 mark is left off.
                        await File.WriteAllTextAsync(Path.Combine(work, file), item, new UTF8Encoding(false),
                            cancellationToken);
                        args.Add($"-{CheckedKey(key)}<={file}");
                    }
                }
            }

            // The configuration makes the XMP GPS reference fields writable.
            await File.WriteAllTextAsync(Path.Combine(work, Config), GpsRefsConfig, new UTF8Encoding(false), cancellationToken);
            var result = await RunAsync(exifTool, work,
                ["-config", Config, "-m"], args, copy, WriteLimit(source), cancellationToken);
            var written = Path.Combine(work, copy);
            if (Refusals(result, edits) is { } refused)
            {
                throw new MetadataRefusedException(refused);
            }
            if (result.ExitCode != 0 || !File.Exists(written))
            {
                throw new IOException(ErrorOf(result) ?? "ExifTool could not write the file.");
            }

            // The result is read back, since ExifTool's success does not say every field is as asked.
            if (await NotWrittenAsync(exifTool, written, edits, byName, kept, cancellationToken) is { } ignored)
            {
                throw new MetadataRefusedException(ignored);
            }

            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(written, File.GetUnixFileMode(source));
            }
            File.Move(written, target, overwrite: true);
            return Warnings(result);
        }
        finally
        {
            TryDeleteFolder(work);
        }
    }

    /// <summary>
    /// Copies the source to the work copy.
    /// </summary>
    private static async Task CopyAsync(string source, string copy, CancellationToken cancellationToken)
    {
        await using var from = File.OpenRead(source);
        await using var to = File.Create(copy);
        await from.CopyToAsync(to, cancellationToken);
    }

    /// <summary>
    /// Whether a field is one that deleting all metadata keeps: the orientation.
    /// </summary>
    public static bool KeptByRemoveAll(MetadataField field) => field.Tag == "Orientation" && (IsIfd(field.Group) || field.Group == "XMP-tiff");

    /// <summary>
    /// How long ExifTool may take to write a file: two minutes, and a minute more for every 500 MB.
    /// </summary>
    internal static TimeSpan WriteLimit(string source) => TimeSpan.FromMinutes(2 + (File.Exists(source) ? new FileInfo(source).Length / 500_000_000.0 : 0));

    /// <summary>
    /// Whether a field key names an IPTC field.
    /// </summary>
    private static bool IsIptc(string key) => key.StartsWith("IPTC:", StringComparison.Ordinal);

    /// <summary>
    /// Whether text holds a character Latin-1 does not.
    /// </summary>
    internal static bool NeedsUtf8(string text) => text.Any(c => c > 255);

    /// <summary>
    /// The IPTC fields the file already holds, rewritten with the character set switched to UTF-8.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, List<string>>> IptcToUtf8(IReadOnlyList<MetadataField> fields, MetadataEdits edits)
    {
        if (!edits.RemoveAll && fields.Any(f => f is not null && f.Group == "IPTC" && f.Tag == "CodedCharacterSet" && f.Value.Contains("UTF8", StringComparison.OrdinalIgnoreCase)))
        {
            return [];
        }

        var rewrite = edits.RemoveAll ? [] : fields
            .Where(f => f.Family == "IPTC" && f.Editable && !edits.Set.ContainsKey(f.Key) && !edits.Remove.Contains(f.Key)
                && (!edits.RemoveLocation || !IsLocation(f)))
            .Select(f => new KeyValuePair<string, List<string>>(f.Key, [.. f.Items]));
        return [.. rewrite, new KeyValuePair<string, List<string>>("IPTC:CodedCharacterSet", ["UTF8"])];
    }

    /// <summary>
    /// ExifTool's names for the edited fields that are not as asked once the write is done.
    /// </summary>
    /// <remarks>The written file is read back and the names are checked against what it now holds.</remarks>
    private static async Task<string?> NotWrittenAsync(string exifTool, string copy, MetadataEdits edits, IReadOnlyList<string> byName, IReadOnlyList<string> kept, CancellationToken cancellationToken)
    {
        var read = await ReadAsync(exifTool, copy, cancellationToken);
        var written = read.GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var ignored = read
            .Where(f => f.Editable && !edits.Set.ContainsKey(f.Key) && (edits.RemoveLocation && IsLocation(f) || edits.RemoveAll && !KeptByRemoveAll(f))
                // ExifTool adds a record's version to the IPTC it writes, and the character set is added for UTF-8.
                && !(f.Group == "IPTC" && edits.Set.Any(e => IsIptc(e.Key) && e.Value.Count > 0)
                    && (f.Tag is "EnvelopeRecordVersion" or "ApplicationRecordVersion"
                        || f.Tag == "CodedCharacterSet" && f.Value.Contains("UTF8", StringComparison.OrdinalIgnoreCase)
                            && edits.Set.Where(e => IsIptc(e.Key)).SelectMany(e => e.Value).Any(NeedsUtf8))))
            .ToList();
        var lost = edits.Set.Where(e => e.Value.Count > 0 && (written.TryGetValue(e.Key, out var got)
                ? IsIptc(e.Key) && e.Value.Any(item => !item.All(char.IsAscii)) && !got.Items.SequenceEqual(e.Value)
                : true))
            .Select(e => e.Key)
            .Concat(edits.Remove.Concat(byName).Concat(edits.Set.Where(e => e.Value.Count == 0).Select(e => e.Key)).Where(written.ContainsKey))
            .Concat(ignored.Select(f => f.Key))
            .Concat(kept.Where(key => !written.ContainsKey(key) && !edits.Remove.Contains(key)))
            .Distinct().ToList();
        return lost.Count == 0 ? null : string.Join(", ", lost);
    }

    /// <summary>
    /// Checks a name handed to ExifTool as a prefix.
    /// </summary>
    /// <remarks>A name that is not a field key is refused, so it can never be read as a switch such as
    /// <c>-config</c>.</remarks>
    internal static string CheckedKey(string key) => MetadataEdits.IsFieldKey(key) ? key : throw new ArgumentException("Not a metadata field name: " + key, nameof(key));

    /// <summary>
    /// Whether a value can be handed on an argument line as it is.
    /// </summary>
    internal static bool IsPlain(string value) => value.IndexOfAny(['\n', '\r', '\t']) < 0 && value.Trim() == value;

    /// <summary>
    /// The text of an argument file, one argument to a line.
    /// </summary>
    internal static string ArgumentFile(IEnumerable<string> args)
    {
        var file = new StringBuilder();
        foreach (var argument in args)
        {
            file.Append(argument).Append('\n');
        }
        return file.ToString();
    }

    /// <summary>
    /// ExifTool's reason for not editing the fields named, if its output says why.
    /// </summary>
    internal static string? Refusals(ProcessResult result, MetadataEdits edits)
    {
        string[] loss = ["not defined", "not writable", "could not be encoded", "Sorry", "Error opening"];
        var named = edits.Set.Keys.Concat(edits.Remove).ToList();
        return WarningLines(result).Where(l => loss.Any(word => l.Contains(word, StringComparison.OrdinalIgnoreCase)) || named.Any(key => l.Contains(key, StringComparison.OrdinalIgnoreCase))).ToList() is { Count: > 0 } refusals ? string.Join(Environment.NewLine, refusals) : null;
    }

    private static IEnumerable<string> WarningLines(ProcessResult result) => result.StandardError.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Warning", StringComparison.Ordinal));

    private static async Task<ProcessResult> RunAsync(string exifTool, string work, IEnumerable<string> options,
        IEnumerable<string> lines, string path, TimeSpan limit, CancellationToken cancellationToken) =>
        await ProcessRunner.RunAsync(exifTool, await CommandAsync(work, options, lines, path, cancellationToken),
            limit, cancellationToken, work);

    /// <summary>
    /// The arguments of an ExifTool run.
    /// </summary>
    /// <remarks>The lines go into an argument file rather than on the command line; the path goes there too
    /// where <see cref="PathsInArgumentFile"/> says so, and on the command line otherwise.</remarks>
    private static async Task<string[]> CommandAsync(string work, IEnumerable<string> options,
        IEnumerable<string> lines, string path, CancellationToken cancellationToken)
    {
        var arguments = Path.Combine(work, "args.txt");
        await File.WriteAllTextAsync(arguments, ArgumentFile(PathsInArgumentFile ? [.. lines, path] : lines),
            new UTF8Encoding(false), cancellationToken);
        string[] command = [.. options, "-charset", "filename=utf8", "-api", "LargeFileSupport=1", "-@", "args.txt"];
        return PathsInArgumentFile ? command : [.. command, path];
    }

    /// <summary>ExifTool's own reason for failing, if its output says.</summary>
    private static string? ErrorOf(ProcessResult result) =>
        result.StandardError.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Error", StringComparison.Ordinal))
        ?? (string.IsNullOrWhiteSpace(result.StandardError) ? null : result.StandardError.Trim());

    /// <summary>
    /// ExifTool's own warnings, if it gave any.
    /// </summary>
    private static string? Warnings(ProcessResult result) =>
        WarningLines(result).ToList() is { Count: > 0 } lines ? string.Join(Environment.NewLine, lines) : null;

    private static void TryDeleteFolder(string path)
    {
        try { Directory.Delete(path, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The number of items of a list at which ExifTool may have printed it short.</summary>
    internal const int ListLimit = 1000;

    /// <summary>
    /// The file ExifTool finds its per-run configuration at, beside the argument file in the work folder.
    /// </summary>
    private const string Config = "pelritor.config";

    /// <summary>
    /// The per-run configuration's contents: the XMP GPS reference fields made writable as text.
    /// </summary>
    internal const string GpsRefsConfig =
        "%Image::ExifTool::UserDefined = (\r\n" +
        "    'Image::ExifTool::XMP::exif' => {\r\n" +
        "        GPSLatitudeRef => { Writable => 'string' },\r\n" +
        "        GPSLongitudeRef => { Writable => 'string' },\r\n" +
        "        GPSDestLatitudeRef => { Writable => 'string' },\r\n" +
        "        GPSDestLongitudeRef => { Writable => 'string' },\r\n" +
        "    },\r\n" +
        ");\r\n" +
        "1;\r\n";
}
