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
    public const int MaxEntries = 5000;

    /// Read the register. Throws <see cref="JsonException"/> when its shape
    /// is not recognized at all; a single malformed entry is skipped instead.
    public static GalleryIndex Parse(ReadOnlySpan<byte> json)
    {
        if (json.Length > MaxBytes)
            throw new JsonException("index.json is too large.");

        using var document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("presets", out var presets) || presets.ValueKind != JsonValueKind.Array)
            throw new JsonException("index.json has no presets list.");

        var version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
        var entries = new List<GalleryEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in presets.EnumerateArray())
        {
            if (entries.Count >= MaxEntries)
                break;

            var entry = Entry(item);
            if (entry is not null && seen.Add(entry.Id))
                entries.Add(entry);
        }

        return new GalleryIndex(version, Date(root, "generated"), entries);
    }

    private static GalleryStats Stats(JsonElement stats)
    {
        var best = new Dictionary<string, double>(StringComparer.Ordinal);
        if (stats.TryGetProperty("best", out var b) && b.ValueKind == JsonValueKind.Object)
            foreach (var period in GalleryStats.Periods)
                best[period] = Number(b, period);

        return new GalleryStats((int)Number(stats, "likes"), (int)Number(stats, "comments"), (int)Number(stats, "downloads"), Number(stats, "hot"), best);
    }

    /// A path inside one preset's folder, never another or an .html.
    /// Up to three leading folders may come first, so a register published
    /// below a subfolder matches too.
    private static string? InFolder(string path, string id)
    {
        var match = RelativePath().Match(path);
        return match.Success && match.Groups["id"].Value == id ? match.Groups["file"].Value : null;
    }

    [GeneratedRegex(@"^(?:[a-z0-9][a-z0-9_\-]*/){0,3}presets/(?<id>[a-z0-9\-]{3,48})/(?<file>preset\.json|images/(?:[A-Za-z]{2,3}(?:-[A-Za-z]{2,4})?/)?[1-4](?:-thumb)?\.[a-z]{3,4})$", RegexOptions.CultureInvariant)]
    private static partial Regex RelativePath();

    [GeneratedRegex(@"^images/(?:(?<lang>[A-Za-z]{2,3}(?:-[A-Za-z]{2,4})?)/)?[1-4]\.(webp|png|jpg|jpeg)$", RegexOptions.CultureInvariant)]
    private static partial Regex ImageName();

    [GeneratedRegex(@"^images/(?:(?<lang>[A-Za-z]{2,3}(?:-[A-Za-z]{2,4})?)/)?[1-4]-thumb\.webp$", RegexOptions.CultureInvariant)]
    private static partial Regex ThumbName();

    /// An image without a language folder, or one in a language the app exports.
    private static bool KnownLanguage(Match match) =>
        match.Success && (!match.Groups["lang"].Success || SharedPresetFolderCheck.Languages.Contains(match.Groups["lang"].Value));

    private static bool IsLanguage(string code) =>
        SharedPresetFolderCheck.Languages.Any(l => l == code || l.Split('-')[0] == code);

    /// Where `install.url` must point: this preset's download page, on the
    /// gallery's site or under a matching download path.
    private static bool IsDownload(string link, string id) =>
        link == $"https://presets-gallery.example/presets/download/{id}" || DownloadPath().Match(link) is { Success: true } match && match.Groups["id"].Value == id;

    [GeneratedRegex(@"^(?:[a-z0-9][a-z0-9_\-]*/){0,3}download/(?<id>[a-z0-9\-]{3,48})$", RegexOptions.CultureInvariant)]
    private static partial Regex DownloadPath();

    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    private static string Text(JsonElement item, string name, int max)
    {
        if (!item.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.String)
            return "";

        var text = e.GetString() ?? "";
        text = new string([.. text.Where(c => !char.IsControl(c) || c == '\n').Where(c => c is not ('\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069'))]);

        return text.Length > max ? text[..max] : text;
    }

    private static List<string> List(JsonElement item, string name, int maxCount, int maxLength)
    {
        if (!item.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Array)
            return [];

        return e.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "")
            .Where(text => text is { Length: > 0 } && text.Length <= maxLength && !text.Any(char.IsControl))
            .Distinct(StringComparer.Ordinal).Take(maxCount).ToList();
    }

    private static Dictionary<string, string> Texts(JsonElement item, string name, int max)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!item.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Object)
            return result;

        // Only the languages the app exports: a code can be any string.
        foreach (var set in e.EnumerateObject().Where(set => SharedPresetFolderCheck.Languages.Contains(set.Name)).Take(SharedPresetFolderCheck.Languages.Count))
        {
            var text = Text(e, set.Name, max).Trim();
            if (text is not null && text.Length > 0)
                result[set.Name] = text;
        }

        return result;
    }

    private static double Number(JsonElement item, string name)
    {
        return item.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var n) && double.IsFinite(n) && n >= 0 ? Math.Min(n, int.MaxValue) : 0;
    }

    private static DateTimeOffset Date(JsonElement item, string name)
    {
        return item.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var date)
            ? date : DateTimeOffset.MinValue;
    }
}
