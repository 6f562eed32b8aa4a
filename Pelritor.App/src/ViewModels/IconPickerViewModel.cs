using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Controls;
using Pelritor.Core.Localization;

namespace Pelritor.App.ViewModels;

/// <summary>One selectable icon: its registry key plus its human name.</summary>
public sealed class IconChoice
{
    public IconChoice(string key, bool isCurrent)
    {
        Key = key;
        Name = IconPickerViewModel.NameOf(key);
        IsCurrent = isCurrent;
    }

    public string Key { get; }
    public string Name { get; }

    /// <summary>The geometry of this icon.</summary>
    public Geometry Data => SliceIcons.Geometry(Key);

    /// <summary>Whether this is the icon the row is currently set to, so the picker
    /// opens on it ticked and ready to replace.</summary>
    public bool IsCurrent { get; }
}

/// <summary>One curated section of the picker.</summary>
public sealed record IconSection(string Name, IReadOnlyList<IconChoice> Icons);

/// <summary>
/// A searchable, curated grid of every icon a listed row can show. Sections group
/// the icons by category, search filters across all of them at once, and
/// "default" and "none" choices sit alongside, always within reach.
/// </summary>
public sealed partial class IconPickerViewModel : ObservableObject
{
    private readonly ILocalizer _loc;
    private readonly string? _current;
    private readonly System.Action<string?> _picked;

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private IReadOnlyList<IconSection> _sections = [];

    public IconPickerViewModel(ILocalizer loc, string? current, System.Action<string?> picked)
    {
        _loc = loc;
        _current = SliceIcons.Exists(current) || current == "none" ? current : null;
        _picked = picked;
        Rebuild();
    }

    /// <summary>Whether the current search found nothing at all.</summary>
    public bool IsEmpty => Sections.Count == 0;

    /// <summary>Whether <c>default</c> is the current choice, so its card reads as active.</summary>
    public bool IsDefault => _current is null;

    /// <summary>Whether <c>none</c> - hide the icon - is the current choice.</summary>
    public bool IsNone => _current == "none";

    /// <summary>Recomputes the sections from the search once per change.</summary>
    partial void OnSearchChanged(string value) => Rebuild();

    private void Rebuild()
    {
        var found = SliceIcons.Search(Search).ToHashSet(System.StringComparer.Ordinal);
        Sections = SliceIcons.Categories
            .Select(c => new IconSection(
                _loc[CategoryKey(c.Category)],
                [.. c.Keys.Where(found.Contains).Select(key => new IconChoice(key, key == _current))]))
            .Where(s => s.Icons.Count > 0)
            .ToList();
    }

    partial void OnSectionsChanged(IReadOnlyList<IconSection> value)
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(First));
    }

    /// <summary>The first visible icon, so the caller can focus it - and with it the grid.</summary>
    public IconChoice? First => Sections.FirstOrDefault()?.Icons[0];

    [RelayCommand]
    private void Pick(IconChoice icon) => _picked(icon.Key);

    [RelayCommand]
    private void PickDefault() => _picked(null);

    [RelayCommand]
    private void PickNone() => _picked("none");

    internal static string CategoryKey(SliceIconCategory category) => category switch
    {
        SliceIconCategory.FilesAndFolders => "icons.cat.files_and_folders",
        SliceIconCategory.Pictures => "icons.cat.pictures",
        SliceIconCategory.CropAndTransform => "icons.cat.crop_and_transform",
        SliceIconCategory.PdfAndPages => "icons.cat.pdf_and_pages",
        SliceIconCategory.VideoAndAudio => "icons.cat.video_and_audio",
        SliceIconCategory.TextAndData => "icons.cat.text_and_data",
        SliceIconCategory.ShareAndMove => "icons.cat.share_and_move",
        _ => "icons.cat.general",
    };

    /// <summary>A readable name from the registry key: <c>pdf-export</c> -> <c>Pdf export</c>.</summary>
    internal static string NameOf(string key)
    {
        var spaced = key.Replace('-', ' ');
        return spaced.Length == 0 ? spaced : char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }
}
