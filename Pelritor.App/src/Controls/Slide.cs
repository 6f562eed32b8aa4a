using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Platform;
namespace Pelritor.App.Controls;

/// <summary>
/// One moment in the What's new slideshow: a headline and a short lead keyed for
/// localization, shown with a media asset. Relative media paths resolve against the
/// release's manifest.
/// </summary>
public sealed record Slide(
    string Id,
    Uri Media,
    string TitleKey,
    string TextKey,
    /// <summary>Which frame of <see cref="Media" /> shows when motion is reduced.</summary>
    int PosterFrame = 0)
{
    /// <summary>
    /// Alternate media keyed by UI language ("nb", "fr", …) where the slide is
    /// language-specific — e.g. a screenshot recorded with the app in that language.
    /// Falls back to <see cref="Media" />.
    /// </summary>
    public IReadOnlyDictionary<string, SlideMedia> LocalizedMedia { get; init; } =
        FrozenDictionary<string, SlideMedia>.Empty;

    /// <summary>
    /// The media to show for the given UI language, falling back to <see cref="Media" />.
    /// </summary>
    public SlideMedia MediaFor(string language) =>
        language is not null && LocalizedMedia.TryGetValue(language, out SlideMedia localized)
            ? localized
            : new SlideMedia(Media, PosterFrame);
}

/// <summary>One media asset for a slide, resolved against the release manifest.</summary>
public sealed record SlideMedia(
    Uri Source,
    /// <summary>Which frame of <see cref="Source" /> shows when motion is reduced.</summary>
    int PosterFrame = 0);

/// <summary>
/// A What's-new narrative, one per release, read from a JSON manifest shipped as an asset
/// of the shell assembly.
/// </summary>
public sealed record SlideDeck(
    /// <summary>The release this deck presents.</summary>
    Version Version,
    IReadOnlyList<Slide> Slides)
{
    /// <summary>The folder, inside the shell assembly, holding one sub-folder per release.</summary>
    public const string Folder = "Assets/WhatsNew";

    /// <summary>The version as users read it: X.Y, or X.Y.Z when a patch number is set.</summary>
    public string DisplayVersion => Version.Build > 0 ? Version.ToString(3) : Version.ToString(2);

    /// <summary>
    /// Finds every shipped deck by enumerating the assembly's assets, so adding a release needs
    /// no registration. An unreadable or malformed deck is skipped rather than failing.
    /// </summary>
    public static IReadOnlyList<SlideDeck> LoadAll(string assembly)
    {
        Uri root = new($"avares://{assembly}/{Folder}/");
        List<Uri> assets;
        try
        {
            assets = [.. AssetLoader.GetAssets(root, null)];
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException)
        {
            // Missing or unresolvable in this assembly: no narrative, not a startup failure.
            return [];
        }

        // Assets at or below the root include other files and folder entries; only manifests are parsed.
        List<SlideDeck> decks = [];
        foreach (Uri manifest in assets.Where(u => u.AbsolutePath.EndsWith("/slides.json", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                using StreamReader reader = new(AssetLoader.Open(manifest, null));
                SlideDeck? deck = Parse(reader.ReadToEnd(), new Uri(manifest, "."));
                if (deck is not null)
                    decks.Add(deck);
            }
            catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException or ArgumentException)
            {
                // A broken manifest loses only its own narrative.
            }
        }

        return [.. decks.OrderBy(d => d.Version)];
    }

    /// <summary>
    /// Parses a manifest, resolving media beside it. Returns null when the manifest lacks a
    /// readable version or any usable slide.
    /// </summary>
    public static SlideDeck? Parse(string json, Uri folder)
    {
        using JsonDocument document = JsonDocument.Parse(json,
            new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        JsonElement root = document.RootElement;
        if (root.ValueKind is not JsonValueKind.Object
            || !root.TryGetProperty("version", out JsonElement version)
            || version.ValueKind is not JsonValueKind.String
            || TryParseVersion(version.GetString()) is not Version releaseVersion
            || !root.TryGetProperty("slides", out JsonElement items)
            || items.ValueKind is not JsonValueKind.Array)
        {
            return null;
        }

        List<Slide> slides = [];
        foreach (JsonElement item in items.EnumerateArray())
        {
            if (Text(item, "id") is not { } id
                || Text(item, "media") is not { } media || !IsPlainRelative(media)
                || Text(item, "title") is not { } title
                || Text(item, "text") is not { } text)
            {
                continue;
            }

            // Per-language alternates, keyed by UI language.
            Dictionary<string, SlideMedia> localized = new(StringComparer.OrdinalIgnoreCase);
            if (item.TryGetProperty("localizedMedia", out JsonElement shots) && shots.ValueKind is JsonValueKind.Object)
            {
                foreach (JsonProperty shot in shots.EnumerateObject())
                {
                    if (Text(shot.Value, "media") is { } shotMedia && IsPlainRelative(shotMedia))
                        localized[shot.Name] = new SlideMedia(new Uri(folder, shotMedia), Poster(shot.Value));
                }
            }

            slides.Add(new Slide(id, new Uri(folder, media), title, text, Poster(item))
            {
                LocalizedMedia = localized.Count == 0
                    ? FrozenDictionary<string, SlideMedia>.Empty
                    : localized.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase),
            });
        }

        return slides.Count == 0 ? null : new SlideDeck(releaseVersion, slides);
    }

    /// <summary>
    /// The newest shipped deck not yet seen and not newer than the running version. A missing
    /// seen value means never seen.
    /// </summary>
    public static SlideDeck? Newest(IEnumerable<SlideDeck> decks, Version? seen, Version current) =>
        decks.Where(d => (seen is null || d.Version > seen) && d.Version <= current).MaxBy(d => d.Version);

    /// <summary>
    /// Parses a persisted or announced version. A leading "v" and any prerelease suffix are
    /// tolerated, and missing numeric parts default to zero — "0.73" reads as 0.73.0 rather
    /// than failing the comparison.
    /// </summary>
    public static Version? TryParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        string cleaned = text.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        if (!Version.TryParse(cleaned.Contains('.') ? cleaned : cleaned + ".0", out Version? parsed))
            return null;
        return new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
    }

    /// <summary>
    /// A plain file name kept beside its manifest — no traversal, URI form, or system path.
    /// </summary>
    private static bool IsPlainRelative(string media) =>
        !media.Contains("..", StringComparison.Ordinal) && !media.Contains(':')
        && media[0] is not ('/' or '\\');

    private static int Poster(JsonElement item) =>
        item.TryGetProperty("poster", out JsonElement poster)
        && poster.ValueKind is JsonValueKind.Number
        && poster.TryGetInt32(out int frame)
        && frame > 0
            ? frame
            : 0;

    private static string? Text(JsonElement item, string name) =>
        item.ValueKind is JsonValueKind.Object
        && item.TryGetProperty(name, out JsonElement value)
        && value.ValueKind is JsonValueKind.String
        && value.GetString() is { Length: > 0 } text
            ? text
            : null;
}
