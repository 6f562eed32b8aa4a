using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelritor.Core.Gallery;

/// <summary>
/// One community gallery entry: a user's saved style, plus the metadata the
/// community wraps around it — what it is, who made it, what it converts
/// from/to, how it's licensed — and the preset payload itself.
/// Plain data on purpose: no XDocument, no service references — the discussion
/// form, an importer, and a test can all build one without touching the XML.
/// </summary>
public sealed record GalleryEntry
{
    /// <summary>Stable identifier — an URL slug.</summary>
    public required string Id { get; init; }

    public required string Title { get; init; }
    public string Description { get; init; } = "";
    public string Author { get; init; } = "";
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>
    /// The languages the <see cref="Title"/> and <see cref="Description"/> are
    /// written in. More than one when the same entry carries its text in
    /// several languages; <see cref="Language"/> names the one used as the
    /// primary — and the fallback — text.
    /// </summary>
    public IReadOnlyList<string> Languages { get; init; } = [];

    /// <summary>
    /// The language the <see cref="Title"/> and <see cref="Description"/> are
    /// written in — one of <see cref="Languages"/>.
    /// </summary>
    public string Language { get; init; } = "";

    /// <summary>
    /// Translations of <see cref="Title"/>, keyed by language
    /// (<c>&lt;title lang="es"&gt;</c>). <see cref="TitleIn"/> asks for one.
    /// </summary>
    public IReadOnlyDictionary<string, string> TitleByLang { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    /// Translations of <see cref="Description"/>, keyed by language.
    /// Same shape as <see cref="TitleByLang"/>.
    /// </summary>
    public IReadOnlyDictionary<string, string> DescriptionByLang { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    /// Whether the entry's own text (original or a translation) is available
    /// in <paramref name="language"/>.
    /// </summary>
    public bool Supports(string language)
        => TitleIn(language) != null;

    /// <summary>
    /// The entry's <see cref="Title"/> in <paramref name="language"/>, or
    /// <c>null</c> when the entry hasn't one for it.
    /// </summary>
    public string? TitleIn(string language)
        => Language == language ? Title
        : TitleByLang.GetValueOrDefault(language)
          ?? (Language == Base(language) ? Title : TitleByLang.GetValueOrDefault(Base(language)));

    /// <summary>
    /// The entry's <see cref="Description"/> in <paramref name="language"/>;
    /// <c>null</c> when the entry hasn't a title for it, and the description
    /// falls back to the original when there isn't one.
    /// </summary>
    public string? DescriptionIn(string language)
        => TitleIn(language) == null ? null
           : Language == language ? Description
           : DescriptionByLang.GetValueOrDefault(language)
             ?? (Language == Base(language) ? Description : DescriptionByLang.GetValueOrDefault(Base(language)))
             ?? Description;

    /// <summary>
    /// The primary language subtag (<c>en</c> out of <c>en-GB</c>) — the part the
    /// entry's own text and translations are keyed by, so a reader's locale and an
    /// entry's language match up across regions.
    /// </summary>
    private static string Base(string language) => language.Split('-')[0];

    /// <summary>
    /// What the preset is <b>for</b> — open-ended values such as
    /// <c>dark-theme</c>, <c>print</c>, <c>default-format</c>,
    /// <c>translation-heavy</c>, … The vocabulary isn't fixed here.
    /// </summary>
    public IReadOnlyList<string> Kinds { get; init; } = [];

    /// <summary>Source formats it applies to — <c>all</c> or MIME types.</summary>
    public IReadOnlyList<string> FormatsFrom { get; init; } = [];

    /// <summary>Target formats it styles towards — <c>all</c> or MIME types.</summary>
    public IReadOnlyList<string> FormatsTo { get; init; } = [];

    /// <summary>The lowest program version the entry works with.</summary>
    public Version MinVersion { get; init; } = new(0, 0, 0);

    /// <summary>When the entry was first added.</summary>
    public DateTimeOffset Created { get; init; }

    /// <summary>When the entry last changed — the "newest" sort.</summary>
    public DateTimeOffset Updated { get; init; }

    /// <summary>The Discussions thread number of the entry, if any.</summary>
    public int? Discussion { get; init; }

    /// <summary>An SPDX license id, default "CC0-1.0".</summary>
    public string License { get; init; } = "CC0-1.0";

    /// <summary>
    /// Screenshots of the style (relative paths, like <see cref="Preset"/>).
    /// Empty on an entry without pictures.
    /// </summary>
    public IReadOnlyList<string> Images { get; init; } = [];

    /// <summary>The picture the gallery cards show — one of the
    /// <see cref="Images"/>, or its own file. <c>null</c> on an entry
    /// without a thumbnail.</summary>
    public string? Thumb { get; init; }

    /// <summary>
    /// Pictures per translation of the text. The default set (the entry's
    /// language's own) is <see cref="Images"/>; a language missing here falls
    /// back to the default pictures.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ImagesByLang { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>
    /// The gallery-card thumbnail per translation of the text (keyed by
    /// language, as for <c>TitleByLang</c>); a language without one falls
    /// back to <see cref="Thumb"/>.
    /// </summary>
    public IReadOnlyDictionary<string, string> ThumbByLang { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    /// The pictures of this entry's text in <paramref name="language"/>,
    /// mirroring <see cref="TitleIn"/>: a translation's set when there is a
    /// non-empty one, otherwise the default set.
    /// </summary>
    public IReadOnlyList<string> ImagesFor(string language)
    {
        var set = ByLanguage(ImagesByLang, language);
        return set is { Count: > 0 } ? set : Images;
    }

    /// <summary>
    /// The gallery-card thumbnail for this entry's text in
    /// <paramref name="language"/> — mirroring <see cref="ImagesFor"/>; a
    /// language without a thumbnail of its own falls back to <see cref="Thumb"/>.
    /// </summary>
    public string? ThumbFor(string language)
        => ByLanguage(ThumbByLang, language) ?? Thumb;

    // A translation's pictures/thumbnail for the exact language, else for
    // its primary subtag.
    private static T? ByLanguage<T>(IReadOnlyDictionary<string, T> sets, string language)
        where T : class
        => sets.GetValueOrDefault(language) ?? sets.GetValueOrDefault(language.Split('-')[0]);

    /// <summary>
    /// Whether <paramref name="path"/> is one of this entry's pictures — any
    /// language's set or any of its thumbnails.
    /// </summary>
    public bool HasPicture(string path)
        => path == Thumb
           || Images.Contains(path)
           || ThumbByLang.Values.Contains(path)
           || ImagesByLang.Values.Any(set => set.Contains(path));

    /// <summary>The preset file of the entry.</summary>
    public required string Preset { get; init; }

    /// <summary>An extra download of the entry; <c>null</c> when there is none.</summary>
    public string? Download { get; init; }

    /// <summary>SHA-256 digest of the preset file (the 64-hex alphabet).</summary>
    public required string Sha256 { get; init; }

    public GalleryStats Stats { get; init; } = GalleryStats.None;
    public bool HasStats { get; init; }
}
