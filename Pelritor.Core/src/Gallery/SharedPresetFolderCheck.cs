/*
 * Validates a folder submitted as a shared gallery preset and collects every problem it finds into
 * one PresetCheckResult, rather than stopping at the first. Check walks the top level of the
 * folder and passes preset.json to SharedBundleCheck. The derived facts from that check (kinds,
 * formats, warnings and minimum version) are what CheckMeta then holds meta.json to. Finally Check
 * walks images/ through CheckImages, CheckImageSet and CheckImage. The bundle must be read before
 * meta.json, because the meta cross-checks read result.Derived; while that is null, only
 * meta.json's own field rules and language checks run.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelritor.Core.Gallery;

public static partial class SharedPresetFolderCheck
{
    public const string MetaName = "meta.json";
    public const string ImagesFolder = "images";
    public const int MinImages = 1;
    public const int MaxImages = 4;
    /// <summary>
    /// Each byte limit is checked against the file's length before the file is read, so an
    /// oversized picture, thumbnail or meta.json is never loaded.
    /// </summary>
    public const int MaxImageBytes = 2 * 1024 * 1024;
    public const int MinLongEdge = 640;
    public const int MaxLongEdge = 2560;
    public const int MaxThumbEdge = 480;
    public const int MaxThumbBytes = 512 * 1024;
    public const int MaxMetaBytes = 16 * 1024;
    public const string License = "CC0-1.0";
    /// <summary>
    /// These ids would collide with the site's own page names. IsSlug and the id field rule both
    /// refuse them, comparing the whole string exactly.
    /// </summary>
    public static readonly IReadOnlyList<string> ReservedSlugs = ["files", "download", "index"];

    /// <summary>
    /// This limit applies to every file under the folder, subfolders included and links skipped. It
    /// is summed at the end of Check, whatever else failed.
    /// </summary>
    public const long MaxFolderBytes = 40L * 1024 * 1024;

    /// <summary>
    /// These language codes are accepted for the main and listed languages in meta.json, for the
    /// keys of titleByLang and descriptionByLang, and as the names of per-language picture folders
    /// under images/. The map and list rules for those fields are given Languages.Count.
    /// </summary>
    public static readonly IReadOnlyList<string> Languages =
        ["ar", "bn-BD", "de", "en", "es", "fa", "fr", "hi", "id", "it", "ja", "ko",
         "mn", "ne", "pl", "pt-BR", "pt-PT", "ru", "th", "tr", "vi", "zh-CN", "zh-TW"];
    public static readonly IReadOnlyList<string> Kinds = ["convert", "tool", "toolbar"];

    /// <summary>
    /// The lambda rejects only text shorter than 3 characters once trimmed; the upper figure in its
    /// message is the number handed to StringRule. Title and Description serve both the main fields
    /// and every entry of titleByLang and descriptionByLang.
    /// </summary>
    static readonly StringRule Title = new(60, text => text.Trim().Length < 3
        ? "must be 3 to 60 characters long" : null);
    static readonly StringRule Description = new(600, text => text.Trim().Length < 10
        ? "must be 10 to 600 characters long" : null);

    static readonly ObjectRule MetaFields = new(new Dictionary<string, ValueRule>(StringComparer.Ordinal)
    {
        ["id"] = new StringRule(48, text => Slug().IsMatch(text)
            ? ReservedSlugs.Contains(text) ? "is reserved for the site's own pages" : null
            : "must be 3 to 48 of a-z, 0-9 and '-'"),

        ["title"] = Title,
        ["description"] = Description,
        ["language"] = new StringRule(16, AppLanguage),
        ["titleByLang"] = new MapRule(Languages.Count, AppLanguage, _ => Title),
        ["descriptionByLang"] = new MapRule(Languages.Count, AppLanguage, _ => Description),

        // A GitHub login.
        ["author"] = new StringRule(39, text => Login().IsMatch(text) ? null : "is not a GitHub login"),
        ["tags"] = new ListRule(new StringRule(24, text => Tag().IsMatch(text)
            ? null : "must be lowercase a-z, 0-9 and '-'"), 6),

        ["languages"] = new ListRule(new StringRule(16, AppLanguage), Languages.Count),
        ["kinds"] = new ListRule(new EnumRule(Kinds), Kinds.Count),
        ["formats"] = new ObjectRule(new Dictionary<string, ValueRule>(StringComparer.Ordinal)
        {
            ["from"] = new ListRule(new StringRule(32, SharedText.Id), 1000),
            ["to"] = new ListRule(new StringRule(32, SharedText.Id), 1000)
        }),
        ["minVersion"] = new StringRule(20, text =>
            Version.TryParse(text, out var v) && v.Build >= 0 && v.Revision < 0 ? null : "must be a version like 2.5.0"),

        ["created"] = new StringRule(40, Timestamp),
        ["updated"] = new StringRule(40, Timestamp),

        ["discussion"] = new IntRule(1, int.MaxValue) { Nullable = true },

        ["license"] = new StringRule(16, text => text == License ? null : $"must be {License}"),

        ["warnings"] = new ListRule(new ObjectRule(new Dictionary<string, ValueRule>(StringComparer.Ordinal)
        {
            ["code"] = new EnumRule(SharedPresetWarnings.All.Select(w => w.Code).ToList()),
            ["severity"] = new EnumRule(["high", "medium", "info"])
        }), SharedPresetWarnings.All.Count)
    });

    /// <summary>
    /// Returns true for an unreserved slug: "a-b" passes, while "ab", "-ab" and "index" fail.
    /// </summary>
    public static bool IsSlug(string text) => Slug().IsMatch(text) && !ReservedSlugs.Contains(text);

    public static PresetCheckResult Check(string folder, IGalleryImageDecoder? decoder = null)
    {
        var result = new PresetCheckResult();
        var directory = new DirectoryInfo(folder);

        // A missing folder is the only case that returns before anything else is checked.
        if (!directory.Exists)
        {
            result.Add("folder.missing", folder, "", "is not a folder");
            return result;
        }

        bool hasImages = false;

        // Only the top level is walked here; everything inside images/ is left to CheckImages.
        // Links are reported and skipped, so a link named images or preset.json never counts as
        // the real entry.
        foreach (var entry in directory.EnumerateFileSystemInfos())
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                result.Add("folder.link", entry.Name, "", "is a link; the folder may only hold real files");
                continue;
            }

            // Only files named preset.json or meta.json and a directory named images pass.
            // Anything else, such as a file called images or a folder called meta.json, falls
            // through to the unexpected-entry error.
            if (entry is FileInfo)
            {
                switch (entry.Name)
                {
                    case "preset.json":
                    case MetaName:
                        continue;
                }
            }
            else if (entry is DirectoryInfo sub)
            {
                if (sub.Name == ImagesFolder)
                {
                    hasImages = true;
                    continue;
                }
            }

            result.Add("folder.unexpected_file", entry.Name, "",
                "doesn't belong in a shared preset's folder (only preset.json, meta.json and images/)");
        }

        string bundlePath = Path.Combine(directory.FullName, "preset.json");
        var bundle = new FileInfo(bundlePath);

        // A preset.json that is a link was already reported above; it is reported here as missing
        // too, and its bytes are never read.
        if (!bundle.Exists || bundle.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            result.Add("folder.no_preset", "preset.json", "", "is missing");
        }
        else if (bundle.Length > 256 * 1024)
        {
            result.Add("bundle.too_large", "preset.json", "",
                $"is {bundle.Length:N0} bytes; a shared preset.json may have at most {256 * 1024:N0}");
        }
        else
        {
            // The bundle's errors join this result, and its derived facts become result.Derived
            // for the meta cross-checks below.
            var checked_ = SharedBundleCheck.Check(File.ReadAllBytes(bundle.FullName));
            result.AddRange(checked_);
            result.Derived = checked_.Derived;
        }

        var meta = new FileInfo(Path.Combine(directory.FullName, MetaName));

        if (!meta.Exists || meta.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            result.Add("folder.no_meta", MetaName, "", "is missing");
        }
        else if (CheckMeta(meta, result.Derived, result) is { } langs && result.Derived is { } derivedM)
        {
            result.Derived = derivedM with { Languages = langs };
        }

        string imagesPath = Path.Combine(directory.FullName, ImagesFolder);

        // hasImages comes from the top-level walk, so an images entry that is a link or a plain
        // file leaves it false and also yields images.missing here.
        if (!hasImages)
        {
            result.Add("images.missing", "images/", "", $"is missing: a shared preset needs {MinImages} to {MaxImages} pictures (1 is the cover)");
        }
        else
        {
            CheckImages(new DirectoryInfo(imagesPath), decoder, result);
        }

        long total = directory.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint }).Sum(f => f.Length);

        if (total > MaxFolderBytes)
        {
            result.Add("folder.too_large", "", "",
                $"holds {total:N0} bytes; a shared preset's folder may hold at most {MaxFolderBytes:N0}");
        }

        return result;
    }

    // images/ holds the default set of pictures, and a folder per language beside it holds that
    // language's own set. Pictures are numbered 1 to N; 1 is the cover.
    static void CheckImages(DirectoryInfo folder, IGalleryImageDecoder? decoder, PresetCheckResult result)
    {
        // CheckImageSet collects language folders from the default set into this list. They are
        // checked afterwards because their picture numbers are compared with the default set's.
        var languages = new List<DirectoryInfo>();
        var numbers = CheckImageSet(folder, ImagesFolder, decoder, result, languages);

        if (numbers.Count < MinImages)
        {
            result.Add("images.missing", "images/", "",
                $"has no pictures: a shared preset needs {MinImages} to {MaxImages} (1 is the cover)");
        }
        else if (numbers.Max != numbers.Count)
        {
            result.Add("images.name", "images/", "", "the pictures must be numbered from 1 without gaps (1 is the cover)");
        }

        foreach (var lang in languages)
        {
            string prefix = "images/" + lang.Name;

            if (!Languages.Contains(lang.Name))
            {
                result.Add("images.language", prefix + "/", "", "is not a language of Pelritor's (" + string.Join(", ", Languages) + ")");
                continue;
            }

            // Passing null for languages makes any folder inside a language folder an unexpected
            // entry, so language sets are only one level deep.
            var localized = CheckImageSet(lang, prefix, decoder, result, languages: null);

            if (localized.Count == 0)
            {
                result.Add("images.missing", prefix + "/", "", "has no pictures; leave the folder out instead");
            }

            // A language set may hold fewer pictures than the default set, but no number that the
            // default set lacks: with images/ holding 1 and 2, images/fr/3.png is reported.
            foreach (int n in localized.Where(n => !numbers.Contains(n)))
            {
                result.Add("images.name", prefix + "/", "", $"has a picture {n}, which the default set (images/) doesn't have");
            }
        }
    }

    /// <summary>
    /// Returns the picture numbers found in one folder and checks each picture as it is met. When a
    /// languages list is given, subfolders are collected into it instead of being reported.
    /// </summary>
    static SortedSet<int> CheckImageSet(DirectoryInfo folder, string prefix, IGalleryImageDecoder? decoder,
        PresetCheckResult result, List<DirectoryInfo>? languages)
    {
        var numbers = new SortedSet<int>();
        var thumbs = new List<(int Number, FileInfo File)>();

        foreach (var entry in folder.EnumerateFileSystemInfos())
        {
            string name = prefix + "/" + entry.Name;

            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                result.Add("folder.link", name, "", "is a link; the folder may only hold real files");
                continue;
            }

            if (entry is DirectoryInfo subfolder && languages != null)
            {
                languages.Add(subfolder);
                continue;
            }

            // A directory reaches this point only when languages is null, that is, inside a
            // language folder.
            if (entry is not FileInfo file)
            {
                result.Add("images.unexpected_file", name, "", "doesn't belong here (only 1.png … 4.webp, and a folder per language in images/)");
                continue;
            }

            // Group 1 is the digit 1 to 4, group 2 is set only for "-thumb.webp", and group 3 is a
            // full picture's extension. Matching is case-sensitive, so "1.PNG" fails, while
            // "3-thumb.webp" gives number 3 with group 2 set.
            var match = ImageName().Match(file.Name);

            if (!match.Success)
            {
                result.Add("images.name", name, "", "must be named 1 to 4 with .png, .jpg, .jpeg or .webp (1 is the cover)");
                continue;
            }

            int number = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);

            if (match.Groups[2].Success)
            {
                thumbs.Add((number, file));
                continue;
            }

            // A second file with the same number, such as 1.jpg beside 1.png, is reported;
            // whichever was enumerated first is the one that gets checked.
            if (!numbers.Add(number))
            {
                result.Add("images.name", name, "", $"is a second picture {number}");
                continue;
            }

            CheckImage(file, name, match.Groups[3].Value.ToLowerInvariant(), thumb: false, decoder, result);
        }

        // Thumbnails are checked after the loop because enumeration order isn't fixed, so a
        // thumbnail may come before its picture. A thumbnail whose number has no picture in this
        // folder is reported without being read.
        foreach (var (number, file) in thumbs)
        {
            string name = prefix + "/" + file.Name;

            if (!numbers.Contains(number))
            {
                result.Add("images.name", name, "", $"is a thumbnail of picture {number}, which isn't there");
                continue;
            }

            CheckImage(file, name, "webp", thumb: true, decoder, result);
        }

        return numbers;
    }

    // What the header says is confirmed against what the decoder gets out of the bytes, when
    // there is a decoder.
    static void CheckImage(FileInfo file, string name, string extension, bool thumb,
        IGalleryImageDecoder? decoder, PresetCheckResult result)
    {
        // The byte limit is checked before reading, and the checks stop at the first failure, so
        // each picture gets at most one error from the header checks.
        int maxBytes = thumb ? MaxThumbBytes : MaxImageBytes;

        if (file.Length > maxBytes)
        {
            result.Add("images.too_large", name, "", $"is {file.Length:N0} bytes; at most {maxBytes:N0}");
            return;
        }

        byte[] data = File.ReadAllBytes(file.FullName);

        if (GalleryImageHeader.Read(data) is not { } info)
        {
            result.Add("images.format", name, "", "is not a PNG, JPEG or WebP picture");
            return;
        }

        // Both "jpg" and "jpeg" map to "jpeg" before being compared with the format read from the
        // header. A thumbnail always arrives here as "webp".
        if (info.Format != ((extension == "jpg" || extension == "jpeg") ? "jpeg" : extension))
        {
            result.Add("images.format", name, "", "is a " + info.Format.ToUpperInvariant() + " picture with the extension ." + extension);
            return;
        }

        if (info.Animated)
        {
            result.Add("images.animated", name, "", "is animated; only still pictures are allowed");
            return;
        }

        // For a thumbnail only the upper limit applies, because the conditional binds as thumb ? a
        // : (b || c). For example, 3000 x 1000 fails the 2560 limit, 600 x 400 fails the 640
        // minimum, and a 480 x 270 thumbnail passes.
        int longEdge = Math.Max(info.Width, info.Height);

        if (thumb ? longEdge > MaxThumbEdge : longEdge < MinLongEdge || longEdge > MaxLongEdge)
        {
            result.Add("images.size", name, "", thumb
                ? $"is {info.Width} x {info.Height} pixels; a thumbnail's long edge is at most {MaxThumbEdge}"
                : $"is {info.Width} x {info.Height} pixels; the long edge must be {MinLongEdge} to {MaxLongEdge}");
            return;
        }

        // Without a decoder, the header checks above are the last ones run.
        if (decoder == null)
        {
            return;
        }

        // The decoder can reveal animation that the header didn't show, or dimensions that
        // disagree with it.
        var decoded = decoder.Decode(data);

        if (!decoded.Ok)
        {
            result.Add("images.decode", name, "", "can't be decoded: " + decoded.Error);
        }
        else if (decoded.Frames > 1)
        {
            result.Add("images.animated", name, "", "is animated; only still pictures are allowed");
        }
        else if (decoded.Width != info.Width || decoded.Height != info.Height)
        {
            result.Add("images.decode", name, "", $"decodes as {decoded.Width} x {decoded.Height}, not the {info.Width} x {info.Height} its header says");
        }
    }

    /// <summary>
    /// Returns null for a listed code, else a message naming every code. The match is exact and
    /// ordinal, so "pt" and "EN" both fail.
    /// </summary>
    static string? AppLanguage(string code) => Languages.Contains(code)
        ? null : "is not a language of Pelritor's (" + string.Join(", ", Languages) + ")";

    /// <summary>
    /// Text without an offset is taken as UTC. Any form that TryParse accepts passes, not only the
    /// form shown in the message.
    /// </summary>
    static string? Timestamp(string text) => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal, out _) ? null : "is not a date and time like 2026-11-15T00:00:00Z";

    /// <summary>
    /// Matches 3 to 48 characters whose first and last are a lowercase letter or digit.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9\\-]{1,46}[a-z0-9]$", RegexOptions.CultureInvariant)]
    private static partial Regex Slug();

    /// <summary>
    /// Matches 1 to 39 characters starting with a letter or digit, where each hyphen must be
    /// followed by one; "a-b" passes, while "a--b" and "ab-" fail.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9](?:[A-Za-z0-9]|-(?=[A-Za-z0-9])){0,38}$", RegexOptions.CultureInvariant)]
    private static partial Regex Login();

    /// <summary>
    /// Matches 1 to 24 characters starting with a lowercase letter or digit; hyphens may follow
    /// anywhere, including at the end.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9\\-]{0,23}$", RegexOptions.CultureInvariant)]
    private static partial Regex Tag();

    [GeneratedRegex("^([1-4])(?:(-thumb)\\.webp|\\.(png|jpg|jpeg|webp))$", RegexOptions.CultureInvariant)]
    private static partial Regex ImageName();

    /// <summary>
    /// Returns the languages from WrittenIn, or null once meta.json fails its size, parsing, shape
    /// or field rules. Its cross-checks add errors but still return the languages.
    /// </summary>
    static List<string>? CheckMeta(FileInfo file, PresetCheckDerived? derived, PresetCheckResult result)
    {
        if (file.Length > MaxMetaBytes)
        {
            result.Add("meta.too_large", MetaName, "", $"is {file.Length:N0} bytes; at most {MaxMetaBytes:N0}");
            return null;
        }

        System.Text.Json.JsonDocument document;

        try
        {
            // Nesting deeper than 8 raises a JsonException, which is reported like any other
            // invalid JSON.
            document = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(file.FullName),
                new System.Text.Json.JsonDocumentOptions { MaxDepth = 8 });
        }
        catch (System.Text.Json.JsonException e)
        {
            result.Add("meta.invalid_json", MetaName, "", "is not valid JSON: " + e.Message.Split('\n')[0]);
            return null;
        }

        using (document)
        {
            var root = document.RootElement;

            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                result.Add("meta.invalid_json", MetaName, "", "must be a JSON object");
                return null;
            }

            // Counting errors before the walk shows whether the walk added any. If it did, the
            // later steps are skipped, since they read fields with GetString and EnumerateArray
            // without checking their kinds.
            int before = result.Errors.Count;
            new SharedBundleCheck.Walker(result, MetaName).Check(root, MetaFields, "");

            if (result.Errors.Count != before)
            {
                return null;
            }

            var langs = WrittenIn(root, result);

            // Without the bundle's derived facts, only the language checks have run.
            if (derived == null)
            {
                return langs;
            }

            // Each cross-check runs only when its field is present, and compares as a set, so
            // order and duplicates don't matter.
            if (root.TryGetProperty("kinds", out var kinds) && !SameSet(kinds, derived.Kinds))
            {
                result.Add("meta.derived_mismatch", MetaName, "kinds",
                    "must be [" + string.Join(", ", derived.Kinds) + "], as preset.json is");
            }

            if (root.TryGetProperty("formats", out var formats))
            {
                if (formats.TryGetProperty("from", out var from) && !SameSet(from, derived.From))
                {
                    result.Add("meta.derived_mismatch", MetaName, "formats.from",
                        "must be [" + string.Join(", ", derived.From) + "], as preset.json is");
                }

                if (formats.TryGetProperty("to", out var to) && !SameSet(to, derived.To))
                {
                    result.Add("meta.derived_mismatch", MetaName, "formats.to",
                        "must be [" + string.Join(", ", derived.To) + "], as preset.json is");
                }
            }

            // Warnings are compared by code alone; severity isn't checked against the bundle.
            if (root.TryGetProperty("warnings", out var warnings) &&
                !warnings.EnumerateArray().Select(w => w.TryGetProperty("code", out var c) ? c.GetString() : null)
                    .ToHashSet(StringComparer.Ordinal).SetEquals(derived.Warnings.Select(w => w.Code)))
            {
                result.Add("meta.derived_mismatch", MetaName, "warnings",
                    "must be [" + string.Join(", ", derived.Warnings.Select(w => w.Code)) + "], as preset.json is");
            }

            // Versions are compared part by part, so "2.4.0" below a derived "2.5.0" is reported,
            // while any higher version passes.
            if (root.TryGetProperty("minVersion", out var minVersion) &&
                Version.Parse(minVersion.GetString()!) < Version.Parse(derived.MinVersion))
            {
                result.Add("meta.derived_mismatch", MetaName, "minVersion",
                    "must be at least " + derived.MinVersion + ", the first Pelritor that can install it");
            }

            return langs;
        }
    }

    // The languages it's titled in, main language first, the rest alphabetical.
    static List<string>? WrittenIn(System.Text.Json.JsonElement root, PresetCheckResult result)
    {
        // The main language is "language" if present, otherwise the first entry of "languages".
        // For example, language "en" with titleByLang keys fr and de gives [en, de, fr].
        var listed = root.TryGetProperty("languages", out var array)
            ? array.EnumerateArray().Select(e => e.GetString()!).ToList() : null;

        string? main = root.TryGetProperty("language", out var one) ? one.GetString()
            : listed?.FirstOrDefault();

        if (main == null)
        {
            result.Add("meta.language_missing", MetaName, "language",
                "is missing: the language the title and description are written in");
            return null;
        }

        var titled = root.TryGetProperty("titleByLang", out var names)
            ? names.EnumerateObject().Select(p => p.Name).ToList() : [];

        // The main language's title belongs in "title", so listing it in titleByLang is reported;
        // it still appears only once in the result.
        if (titled.Contains(main))
        {
            result.Add("field.value", MetaName, "titleByLang." + main,
                "is the main language; its title is \"title\"");
        }

        // A description in a language with neither a title nor main status is reported, because
        // the preset is shown only in the languages it has titles for.
        if (root.TryGetProperty("descriptionByLang", out var descriptions))
        {
            foreach (string d in descriptions.EnumerateObject().Select(p => p.Name)
                .Where(n => n != main && !titled.Contains(n)))
            {
                result.Add("field.value", MetaName, "descriptionByLang." + d,
                    "has no title in titleByLang, so the preset isn't shown in that language");
            }
        }

        var langs = new List<string> { main };
        langs.AddRange(titled.Where(c => c != main).Order(StringComparer.Ordinal));

        // The languages list is compared only when "language" is given; when the main language
        // came from the list itself, no comparison is made.
        if (root.TryGetProperty("language", out _) && listed != null &&
            !listed.ToHashSet(StringComparer.Ordinal).SetEquals(langs))
        {
            result.Add("meta.derived_mismatch", MetaName, "languages",
                "must be [" + string.Join(", ", langs) + "]: language and every language titleByLang has");
        }

        return langs;
    }

    /// <summary>
    /// Compares ordinally as sets, ignoring order and duplicates, so ["a", "a", "b"] matches ["b",
    /// "a"].
    /// </summary>
    static bool SameSet(System.Text.Json.JsonElement list, IReadOnlyList<string> expected) =>
        list.EnumerateArray().Select(e => e.GetString()!).ToHashSet(StringComparer.Ordinal)
            .SetEquals(expected);
}
