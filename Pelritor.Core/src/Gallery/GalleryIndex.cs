/*
 * Turns a gallery register's JSON bytes into a GalleryIndex holding only entries the app can show.
 * Parse checks the size and the top-level shape, then passes each item of "presets" to Entry.
 * Entry rejects an item when its id, title, preset path or digest is missing or malformed, and
 * Parse keeps only the first item with each id, up to MaxEntries. Entry reads every field through
 * small helpers (Text, List, Texts, Number, Date) that cap lengths and counts and fall back to
 * empty or default values instead of throwing. Paths survive only when the regexes place them
 * inside presets/<id>/, and language-keyed data is limited to SharedPresetFolderCheck.Languages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pelritor.Core.Settings;

namespace Pelritor.Core.Gallery;

/// The whole published register (`index.json`).
public sealed partial record GalleryIndex(int Version, DateTimeOffset Generated, IReadOnlyList<GalleryEntry> Entries)
{
    /// Sanity limits held by every reader.
    public const int MaxBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Counts accepted entries; once reached, the remaining items are not even parsed.
    /// </summary>
    public const int MaxEntries = 5000;

    /// Read the register. Throws <see cref="JsonException"/> when its shape
    /// is not recognized at all; a single malformed entry is skipped instead.
    public static GalleryIndex Parse(ReadOnlySpan<byte> json)
    {
        if (json.Length > MaxBytes)
            throw new JsonException("index.json is too large.");

        // The span is copied to an array for JsonDocument, and nesting deeper than 16 levels makes
        // Parse throw a JsonException.
        using var document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("presets", out var presets) || presets.ValueKind != JsonValueKind.Array)
            throw new JsonException("index.json has no presets list.");

        // A missing version, a non-number or one that does not fit an int, such as 1.5, yields 0.
        var version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
        var entries = new List<GalleryEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in presets.EnumerateArray())
        {
            // Checked before Entry runs, so at most 5000 entries are returned and later items cost
            // nothing.
            if (entries.Count >= MaxEntries)
                break;

            var entry = Entry(item);
            // Ids are compared ordinally, so the first entry with an id wins and later duplicates
            // are dropped silently.
            if (entry is not null && seen.Add(entry.Id))
                entries.Add(entry);
        }

        // A missing or unparseable "generated" becomes DateTimeOffset.MinValue.
        return new GalleryIndex(version, Date(root, "generated"), entries);
    }

    /// One entry of the register, or null when it is not one the app can show: its id, title,
    /// preset file and digest must be there and well-formed; a picture outside its own folder or
    /// in a language the app does not export is left out.
    private static GalleryEntry? Entry(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
            return null;

        // Text only truncates; the id's real format check is the RelativePath match below, whose
        // id group must equal it.
        var id = Text(item, "id", 48);
        var title = Text(item, "title", 120).Trim();
        var install = item.TryGetProperty("install", out var i) && i.ValueKind == JsonValueKind.Object ? i : default;
        // The top-level sha256 wins, and install.sha256 is used only when that one is absent or
        // empty.
        var sha256 = Text(item, "sha256", 64);
        if (sha256.Length == 0 && install.ValueKind == JsonValueKind.Object)
            sha256 = Text(install, "sha256", 64);
        // For id "abc", "site/presets/abc/preset.json" is accepted, while
        // "presets/abd/preset.json" or an images path leaves preset null.
        var preset = InFolder(Text(item, "preset", 200), id) == "preset.json" ? Text(item, "preset", 200) : null;
        // The digest must be exactly 64 lowercase hex characters, so an uppercase digest rejects
        // the whole entry.
        if (id.Length == 0 || title.Length == 0 || preset is null || !Sha256Pattern().IsMatch(sha256))
            return null;

        // With no install object this stays empty, and IsDownload then rejects it, leaving
        // Download null.
        var download = install.ValueKind == JsonValueKind.Object ? Text(install, "url", 300) : "";

        // A picture only when it lies in this preset's folder and is named as a picture (or a thumbnail) is.
        string? Picture(string path, Regex name) =>
            InFolder(path, id) is { } file && KnownLanguage(name.Match(file)) ? path : null;

        // Take(4) in List runs before this filter, so an invalid path among the first four is not
        // replaced by a later valid one.
        var images = List(item, "images", 4, 200).Select(p => Picture(p, ImageName())).OfType<string>().ToList();
        var imagesByLang = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        // Keys outside the exported languages are skipped, and a language with no valid picture is
        // left out entirely.
        if (item.TryGetProperty("imagesByLang", out var byLang) && byLang.ValueKind == JsonValueKind.Object)
            foreach (var set in byLang.EnumerateObject().Where(set => SharedPresetFolderCheck.Languages.Contains(set.Name)))
            {
                var pictures = List(byLang, set.Name, 4, 200).Select(p => Picture(p, ImageName())).OfType<string>().ToList();
                if (pictures.Count > 0)
                    imagesByLang[set.Name] = pictures;
            }

        var thumbByLang = Texts(item, "thumbByLang", 200)
            .Where(t => Picture(t.Value, ThumbName()) is not null)
            .ToDictionary(t => t.Key, t => t.Value, StringComparer.Ordinal);

        var language = Text(item, "language", 16);
        var formats = item.TryGetProperty("formats", out var f) && f.ValueKind == JsonValueKind.Object ? f : default;
        // Only a positive integer counts; 0, negatives and fractions give null.
        var discussion = item.TryGetProperty("discussion", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out var number) && number > 0 ? number : (int?)null;
        // Kept separately so a missing stats object can be told apart from stats that are all
        // zero.
        var hasStats = item.TryGetProperty("stats", out var stats) && stats.ValueKind == JsonValueKind.Object;

        // Fallbacks: a MinVersion that does not parse becomes 0.0.0, an empty license becomes
        // CC0-1.0, and a language passes IsLanguage or is emptied.
        return new GalleryEntry
        {
            Id = id,
            Title = title,
            Description = Text(item, "description", 2000).Trim(),
            Author = Text(item, "author", 39),
            Tags = List(item, "tags", 12, 24),
            Languages = List(item, "languages", SharedPresetFolderCheck.Languages.Count, 16).Where(IsLanguage).ToList(),
            Language = IsLanguage(language) ? language : "",
            TitleByLang = Texts(item, "titleByLang", 120),
            DescriptionByLang = Texts(item, "descriptionByLang", 2000),
            Kinds = List(item, "kinds", SharedPresetFolderCheck.Kinds.Count, 16),
            FormatsFrom = formats.ValueKind == JsonValueKind.Object ? List(formats, "from", 1000, 32) : [],
            FormatsTo = formats.ValueKind == JsonValueKind.Object ? List(formats, "to", 1000, 32) : [],
            MinVersion = System.Version.TryParse(Text(item, "minVersion", 20), out var version) ? version : new System.Version(0, 0, 0),
            Created = Date(item, "created"),
            Updated = Date(item, "updated"),
            Discussion = discussion,
            License = Text(item, "license", 16) is { Length: > 0 } license ? license : "CC0-1.0",
            Images = images,
            Thumb = Picture(Text(item, "thumb", 200), ThumbName()),
            ImagesByLang = imagesByLang,
            ThumbByLang = thumbByLang,
            Preset = preset,
            Download = IsDownload(download, id) ? download : null,
            Sha256 = sha256,
            Stats = hasStats ? Stats(stats) : GalleryStats.None,
            HasStats = hasStats,
        };
    }

    private static GalleryStats Stats(JsonElement stats)
    {
        // Without a "best" object the dictionary stays empty; otherwise every period in
        // GalleryStats.Periods gets a value, 0 when absent.
        var best = new Dictionary<string, double>(StringComparer.Ordinal);
        if (stats.TryGetProperty("best", out var b) && b.ValueKind == JsonValueKind.Object)
            foreach (var period in GalleryStats.Periods)
                best[period] = Number(b, period);

        // Number already clamps to 0..int.MaxValue, so the casts cannot overflow; fractions are
        // cut, so 3.9 likes become 3.
        return new GalleryStats((int)Number(stats, "likes"), (int)Number(stats, "comments"), (int)Number(stats, "downloads"), Number(stats, "hot"), best);
    }

    /// A path inside one preset's folder, never another or an .html.
    /// Up to three leading folders may come first, so a register published
    /// below a subfolder matches too.
    private static string? InFolder(string path, string id)
    {
        var match = RelativePath().Match(path);
        // Returns only the part after the id folder, e.g. "images/en/2.webp" or "preset.json".
        return match.Success && match.Groups["id"].Value == id ? match.Groups["file"].Value : null;
    }

    /// <summary>
    /// The file group admits preset.json or a numbered picture 1 to 4, optionally "-thumb" and in a
    /// language folder; ImageName and ThumbName then narrow the extension.
    /// </summary>
    [GeneratedRegex(@"^(?:[a-z0-9][a-z0-9_\-]*/){0,3}presets/(?<id>[a-z0-9\-]{3,48})/(?<file>preset\.json|images/(?:[A-Za-z]{2,3}(?:-[A-Za-z]{2,4})?/)?[1-4](?:-thumb)?\.[a-z]{3,4})$", RegexOptions.CultureInvariant)]
    private static partial Regex RelativePath();

    /// <summary>
    /// Full pictures may be webp, png, jpg or jpeg.
    /// </summary>
    [GeneratedRegex(@"^images/(?:(?<lang>[A-Za-z]{2,3}(?:-[A-Za-z]{2,4})?)/)?[1-4]\.(webp|png|jpg|jpeg)$", RegexOptions.CultureInvariant)]
    private static partial Regex ImageName();

    /// <summary>
    /// Thumbnails must be webp.
    /// </summary>
    [GeneratedRegex(@"^images/(?:(?<lang>[A-Za-z]{2,3}(?:-[A-Za-z]{2,4})?)/)?[1-4]-thumb\.webp$", RegexOptions.CultureInvariant)]
    private static partial Regex ThumbName();

    /// An image without a language folder, or one in a language the app exports.
    private static bool KnownLanguage(Match match) =>
        match.Success && (!match.Groups["lang"].Success || SharedPresetFolderCheck.Languages.Contains(match.Groups["lang"].Value));

    /// <summary>
    /// Equals an exported code or the part of one before its first hyphen.
    /// </summary>
    private static bool IsLanguage(string code) =>
        SharedPresetFolderCheck.Languages.Any(l => l == code || l.Split('-')[0] == code);

    /// Where `install.url` must point: this preset's download page, on the
    /// gallery's site or under a matching download path.
    private static bool IsDownload(string link, string id) =>
        link == $"https://presets-gallery.example/presets/download/{id}" || DownloadPath().Match(link) is { Success: true } match && match.Groups["id"].Value == id;

    /// <summary>
    /// Up to three lowercase folders, then download/&lt;id&gt;, where the id must equal the entry's
    /// own.
    /// </summary>
    [GeneratedRegex(@"^(?:[a-z0-9][a-z0-9_\-]*/){0,3}download/(?<id>[a-z0-9\-]{3,48})$", RegexOptions.CultureInvariant)]
    private static partial Regex DownloadPath();

    /// <summary>
    /// Lowercase only, matching how the installer compares digests ignoring case after this check.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    private static string Text(JsonElement item, string name, int max)
    {
        // A missing or non-string property yields "", never null.
        if (!item.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.String)
            return "";

        var text = e.GetString() ?? "";
        // Drops control characters except newline, and drops bidirectional embedding, override and
        // isolate characters that could reorder displayed text.
        text = new string([.. text.Where(c => !char.IsControl(c) || c == '\n').Where(c => c is not ('\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069'))]);

        // Truncation happens after stripping, so max counts the cleaned characters.
        return text.Length > max ? text[..max] : text;
    }

    private static List<string> List(JsonElement item, string name, int maxCount, int maxLength)
    {
        if (!item.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Array)
            return [];

        // Non-strings are skipped, and strings that are empty, too long or contain any control
        // character, even a newline, are dropped rather than cut.
        return e.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "")
            .Where(text => text is { Length: > 0 } && text.Length <= maxLength && !text.Any(char.IsControl))
            .Distinct(StringComparer.Ordinal).Take(maxCount).ToList();
    }

    private static Dictionary<string, string> Texts(JsonElement item, string name, int max)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing or non-object property yields an empty dictionary.
        if (!item.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Object)
            return result;

        // Only the languages the app exports: a code can be any string.
        foreach (var set in e.EnumerateObject().Where(set => SharedPresetFolderCheck.Languages.Contains(set.Name)).Take(SharedPresetFolderCheck.Languages.Count))
        {
            // If the JSON repeats a key, the later value overwrites the earlier one; values empty
            // after trimming are skipped.
            var text = Text(e, set.Name, max).Trim();
            if (text is not null && text.Length > 0)
                result[set.Name] = text;
        }

        return result;
    }

    private static double Number(JsonElement item, string name)
    {
        // Negatives, NaN, infinities and non-numbers give 0; 1e12 is clamped to 2147483647.
        return item.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var n) && double.IsFinite(n) && n >= 0 ? Math.Min(n, int.MaxValue) : 0;
    }

    private static DateTimeOffset Date(JsonElement item, string name)
    {
        // A string without an offset is read as UTC, and a failed parse gives
        // DateTimeOffset.MinValue.
        return item.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var date)
            ? date : DateTimeOffset.MinValue;
    }
}
