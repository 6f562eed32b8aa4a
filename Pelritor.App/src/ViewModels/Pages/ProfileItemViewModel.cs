using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.Core.Localization;
using Pelritor.Core.Profiles;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>
/// One toolbar profile as a row in the list — its name (editable in place), the count of
/// attached presets, and the bits the page reads off it.
/// <paramref name="loc"/> feeds <see cref="Count"/> · <see cref="CountTip"/> so the label re-words when the locale switches.
/// </summary>
public sealed partial class ProfileItemViewModel(ToolbarProfile profile, ILocalizer loc) : ObservableObject
{
    private ILocalizer _loc = loc;

    /// <summary>The profile this row presents.</summary>
    public ToolbarProfile Profile { get; } = profile;

    /// <summary>The profile's name, editable in place.</summary>
    [ObservableProperty] public partial string Name { get; set; } = LocalizerExtensions.DisplayName(loc, profile);

    /// <summary>The count label — the front's count, or the front's and the back's joined.</summary>
    public string Count
    {
        get
        {
            List<string> back = Profile.BackPresetIds;
            return back is { Count: > 0 }
                ? $"{Profile.PresetIds.Count} · {back.Count}"
                : $"{Profile.PresetIds.Count}";
        }
    }

    /// <summary>The count's tooltip — the front and the back read out by word.</summary>
    public string CountTip => $"{_loc["toolbar.face_front"]} {Profile.PresetIds.Count} · {_loc["toolbar.face_back"]} {Profile.BackPresetIds?.Count ?? 0}";

    /// <summary>Whether this is the read-only Mixed row; tied to the profile's fallback flag.</summary>
    public bool IsMixed => Profile.IsFallback;

    /// <summary>The profile's extensions as bubbles.</summary>
    public IReadOnlyList<TermLook> TagLooks => Profile.Extensions.Select(e => new TermLook("." + e, App.AccentTie.Tie)).ToList();

    /// <summary>Re-words the row under a freshly swapped <paramref name="l"/>.</summary>
    public void Refresh(ILocalizer l)
    {
        _loc = l;
        Name = LocalizerExtensions.DisplayName(l, Profile);
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(CountTip));
        OnPropertyChanged(nameof(IsMixed));
        OnPropertyChanged(nameof(TagLooks));
    }
}
