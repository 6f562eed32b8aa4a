namespace Pelritor.App.Controls;

using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Platform;

/// <summary>
/// One step of a What's New slideshow, authored in a release's slides.json. Media is ALWAYS one of the app's
/// plain AssetLoader-resolvable paths — the manifest names the shipped file, never a location.
/// </summary>
public sealed record Slide(string Id, Uri Media, string TitleKey, string TextKey, int PosterFrame = 0)
{
    /// <summary>
    /// A translation's own media under a BCP-47 tag — the English animation's body language lands on a
    /// translator's desk unusable when a Japanese release pairs it with Japanese copy, so the manifest names a
    /// different file/poster for that locale and falls back to the English media for every language it leaves out.
    /// </summary>
    public IReadOnlyDictionary<string, SlideMedia> LocalizedMedia { get; init; } =
        FrozenDictionary<string, SlideMedia>.Empty;

    /// <summary>
    /// The media for the active <paramref name="language"/> tag — an exact (case-insensitive) match first,
    /// then the slide's own.
    /// </summary>
    public SlideMedia MediaFor(string? language) =>
        language is not null && LocalizedMedia.TryGetValue(language, out var localized)
            ? localized
            : new(Media, PosterFrame);
}

/// <summary>An animated slide's source and the loop frame to freeze at when it stops animating.</summary>
public sealed record SlideMedia(Uri Source, int PosterFrame = 0);

/// <summary>
/// What changed in one release, exactly as the author wrote it: an ordered list of slides, each a short,
/// fixed animation with copy. Decks live as Assets/WhatsNew/&lt;version&gt;/slides.json.
/// </summary>
public sealed record SlideDeck(Version Version, IReadOnlyList<Slide> Slides)
{
    private const string WhatsNewFolder = "Assets/WhatsNew";

    /// <summary>The version as someone reads it: 2.0.11, and 2.0 when there is no build number.</summary>
    public string DisplayVersion => Version.Build > 0 ? Version.ToString(3) : Version.ToString(2);

    /// <summary>
    /// Every discoverable deck, oldest first. Discovery is the folder layout alone — the installed DLL set and
    /// the asset index both enumerate the folder, so a new release ships with no code or project change. An
    /// unreadable or malformed deck is skipped: one bad manifest must never take the others with it.
    /// </summary>
    public static IReadOnlyList<SlideDeck> LoadAll(string assembly)
    {
        var root = new Uri($"avares://{assembly}/{WhatsNewFolder}/");
        IEnumerable<Uri> assets;
        // The list is materialized inside the try, so an enumeration failure is caught here and
        // gives an empty result.
        try { assets = AssetLoader.GetAssets(root, null).ToList(); }
        catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException) { return []; }

        var decks = new List<SlideDeck>();
        // Only files named exactly slides.json count as decks; the media next to them is listed
        // too and is skipped here.
        foreach (var uri in assets.Where(u => u.AbsolutePath.EndsWith("/slides.json", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                using var reader = new StreamReader(AssetLoader.Open(uri, null));
                // The Uri "." resolves to the manifest's own folder, keeping its trailing slash,
                // so relative media lands next to slides.json.
                if (Parse(reader.ReadToEnd(), new Uri(uri, ".")) is { } deck) decks.Add(deck);
            }
            catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or ArgumentException)
            {
                // A damaged or half-written bundle entry costs this release's slides, not the whole list.
            }
        }

        // The order is by version, not by folder name, so "2.0.10" sorts after "2.0.9".
        return decks.OrderBy(static d => d.Version).ToList();
    }

    /// <summary>
    /// Parses a slides.json at <paramref name="json"/>, resolving relative media against <paramref name="folder"/>
    /// (the deck's own folder — media is only ever its sibling). Null for a wrong/missing version or an entirely
    /// unusable deck; parse errors surface as JsonException and are the caller's to tolerate.
    /// </summary>
    public static SlideDeck? Parse(string json, Uri folder)
    {
        using var document = JsonDocument.Parse(json, new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("version", out var versionElement) ||
            versionElement.ValueKind != JsonValueKind.String ||
            TryParseVersion(versionElement.GetString()) is not { } version ||
            !root.TryGetProperty("slides", out var slidesElement) ||
            slidesElement.ValueKind != JsonValueKind.Array)
            return null;

        var slides = new List<Slide>();
        foreach (var item in slidesElement.EnumerateArray())
        {
            // A slide missing any required string, or whose media is not a plain relative path, is
            // dropped on its own and the rest of the deck is kept.
            if (Text(item, "id") is not { } id ||
                Text(item, "media") is not { } media ||
                Text(item, "title") is not { } title ||
                Text(item, "text") is not { } text ||
                !IsPlainRelative(media))
                continue;

            // Language tags match without regard to case, so "ja-JP" and "ja-jp" find the same
            // entry; a later duplicate tag overwrites an earlier one.
            var localized = new Dictionary<string, SlideMedia>(StringComparer.OrdinalIgnoreCase);
            if (item.TryGetProperty("localizedMedia", out var mediaByLanguage) && mediaByLanguage.ValueKind == JsonValueKind.Object)
                foreach (var entry in mediaByLanguage.EnumerateObject())
                    if (Text(entry.Value, "media") is { } localizedMedia && IsPlainRelative(localizedMedia))
                        localized[entry.Name] = new(new(folder, localizedMedia), Poster(entry.Value));

            slides.Add(new(id, new(folder, media), title, text, Poster(item)) { LocalizedMedia =
                localized.Count > 0 ? localized.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase) : FrozenDictionary<string, SlideMedia>.Empty });
        }

        // A deck whose slides were all dropped counts as unusable, so it returns null instead of
        // an empty deck.
        return slides.Count > 0 ? new(version, slides) : null;
    }

    /// <summary>The deck a user has not seen yet: the newest version in (<paramref name="seen"/>, <paramref name="current"/>].</summary>
    public static SlideDeck? Newest(IEnumerable<SlideDeck> decks, Version? seen, Version current) =>
        decks.Where(d => (seen is null || d.Version > seen) && d.Version <= current).MaxBy(static d => d.Version);

    /// <summary>
    /// "v2.0.11-beta" -> 2.0.11. Null on anything unusable, so a cursor or deck manifest with trailing junk
    /// degrades to "nothing to show" rather than an exception in the welcome path.
    /// </summary>
    public static Version? TryParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the part before the first '-' or '+' is kept, so "v2.0.11-beta+7" gives "2.0.11".
        var core = text.Trim().TrimStart('v', 'V').Split(['-', '+'])[0];
        // Version.TryParse rejects a bare major number, so "2" becomes "2.0". A missing build (-1)
        // becomes 0, so 2.0 and 2.0.0 compare equal; the revision is always dropped.
        return !Version.TryParse(core.Contains('.') ? core : core + ".0", out var parsed)
            ? null
            : new(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
    }

    /// <summary>Media is the deck folder's sibling asset: a plain relative path, never a URI, root, or traversal.</summary>
    private static bool IsPlainRelative(string media) => !media.Contains("..", StringComparison.Ordinal) && !media.Contains(':') && media[0] is not ('/' or '\\');

    /// <summary>The authored loop frame to freeze at, or 0 (frame 1) when absent or invalid.</summary>
    private static int Poster(JsonElement item) =>
        item.TryGetProperty("poster", out var element) && element.ValueKind == JsonValueKind.Number &&
        element.TryGetInt32(out var frame) && frame > 0
            ? frame
            : 0;

    /// <summary>
    /// A string value counts only when it is not empty, so "" is treated as missing. A non-object
    /// element yields null instead of throwing.
    /// </summary>
    private static string? Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String &&
        element.GetString() is { Length: > 0 } text
            ? text
            : null;
}
