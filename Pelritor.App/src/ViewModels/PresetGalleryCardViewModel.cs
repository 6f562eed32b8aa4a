using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.App.Services;
using Pelritor.Core.Gallery;
using Pelritor.Core.Localization;

namespace Pelritor.App.ViewModels;

/// <summary>One gallery item — a card in the directory, or a column of the comparison, or the
/// preset's full page — JSON up front, the thumbnail once lazily.
///
/// The item's title, description, and badge follow the Pelritor language when the gallery has that
/// language; otherwise they fall back to the preset's own writing. <see cref="GalleryText"/>
/// holds the text for one language, and <see cref="ShowLanguage"/> rewrites it when the language
/// changes.</summary>
public sealed partial class PresetGalleryCardViewModel : ObservableObject, IDisposable
{
    /// <summary>The longest edge the thumbnail is decoded to.</summary>
    public const int ThumbEdge = 480;

    private readonly ILocalizer _loc;
    private bool _loading;
    private string? _thumbPath;

    public PresetGalleryCardViewModel(GalleryEntry entry, ILocalizer loc)
    {
        Entry = entry;
        _loc = loc;
        Byline = entry.Author.Length == 0 ? "" : loc.Format("gallery.by", entry.Author);
        Likes = loc.Format("gallery.likes", entry.Stats.Likes.ToString("N0", CultureInfo.CurrentCulture));
        Downloads = loc.Format("gallery.downloads", entry.Stats.Downloads.ToString("N0", CultureInfo.CurrentCulture));
        _text = GalleryText.Of(entry, loc);
    }

    public GalleryEntry Entry { get; }

    /// <summary>The heading the card and the page show, in the language the switcher is set to.</summary>
    public string Title => Text.Title;

    /// <summary>Rewrites the text for the current language.</summary>
    public void ShowLanguage() => Text = GalleryText.Of(Entry, _loc);

    /// <summary>"by Someone", or nothing when the entry carries no author.</summary>
    public string Byline { get; }

    public IReadOnlyList<string> Tags => Entry.Tags;

    public bool HasStats => Entry.HasStats;
    public string Likes { get; }
    public string Downloads { get; }

    /// <summary>Everything the card says about itself as one reading, spoken once instead of element
    /// by element.</summary>
    public string AutomationName =>
        string.Join(", ", new[] { Text.Title, Text.BadgeText ?? "", Byline, Entry.HasStats ? Likes : "", Entry.HasStats ? Downloads : "" }
            .Where(s => s.Length > 0));

    /// <summary>Matched against the text the user reads, whichever language that is, as well as the
    /// entry's own title, description, author, and tags.</summary>
    public bool Matches(string query) =>
        Text.Title.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)
        || Text.Description.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)
        || Entry.Title.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)
        || Entry.Description.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)
        || Entry.Author.Contains(query, System.StringComparison.CurrentCultureIgnoreCase)
        || Entry.Tags.Any(t => t.Contains(query, System.StringComparison.CurrentCultureIgnoreCase));

    /// <summary>Fetches the thumbnail (or, failing one, the first image) for the card the user can see
    /// — and again when they change language, because the entry may have a picture of its effect in
    /// the language they are reading and not the English one the catalog arrived in.</summary>
    public async Task LoadThumbAsync(PresetGalleryClient client, CancellationToken cancellationToken)
    {
        if (_loading) return;
        var language = _loc.Language;
        string? path = Entry.ThumbFor(language) ?? Entry.ImagesFor(language).FirstOrDefault();
        if (path is null || (Thumb is not null && path == _thumbPath)) return;
        _loading = true;
        try
        {
            byte[] bytes = await client.GetImageAsync(Entry, path, cancellationToken);
            Bitmap? decoded = await Task.Run(() => GalleryBitmaps.Decode(bytes, ThumbEdge), cancellationToken);
            if (cancellationToken.IsCancellationRequested || decoded is null)
            {
                decoded?.Dispose();
                return;
            }

            var previous = Thumb;
            Thumb = decoded;
            _thumbPath = path;
            previous?.Dispose();
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
            or IOException or InvalidDataException or ArgumentException) { }
        finally { _loading = false; }
    }

    public void Dispose()
    {
        Thumb?.Dispose();
        Thumb = null;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(AutomationName))]
    private GalleryText _text;

    [ObservableProperty] private Bitmap? _thumb;
}

/// <summary>What the gallery says about an entry in one language: its reading, its badge, and the
/// way the page should be laid out around it.</summary>
/// <remarks>The badge appears only when the gallery has no translation in the language being read;
/// it then names the language the preset's own writing is in.</remarks>
public sealed partial record GalleryText(string Title, string Description, string? Badge,
    string? BadgeText, FlowDirection Direction)
{
    public bool HasBadge => Badge is not null;

    /// <summary>What the gallery says about one entry in one language — its own translation where
    /// there is one, and otherwise the preset's writing, with the badge saying in what language
    /// that writing is.</summary>
    public static GalleryText Of(GalleryEntry entry, ILocalizer loc)
    {
        if (entry.TitleIn(loc.Language) is { } title)
            return new GalleryText(title,
                entry.DescriptionIn(loc.Language) ?? entry.Description, null, null, DirectionOf(loc.Language));

        string? label = LocalizationService.Languages.FirstOrDefault(l => l.Code == entry.Language).Label;
        return new GalleryText(entry.Title, entry.Description, label,
            label is null ? null : loc.Format("gallery.written_in", label),
            entry.Language.Length == 0 ? DirectionOf(loc.Language) : DirectionOf(entry.Language));
    }

    private static FlowDirection DirectionOf(string language) =>
        SoftPalette.IsRightToLeft(language) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
}

/// <summary>One image on a preset's page, fetched when shown.</summary>
public sealed partial class PresetGalleryImageViewModel(string name) : ObservableObject
{
    public string Name { get; } = name;
    [ObservableProperty] public partial Bitmap? Bitmap { get; set; }
}

/// <summary>A warning on a preset's full page, with whether it is a high one.</summary>
public sealed record PresetGalleryWarning(string Code, string Text, bool IsHigh);

/// <summary>A preset's name, what it does, and what its options add.</summary>
public sealed record PresetGallerySummary(string Name, string What, string Options)
{
    public bool HasOptions => Options.Length > 0;
}
