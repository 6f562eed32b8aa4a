/*
 * The donut's content: one slice per preset on the face shown (the toolbar profile's front, or its
 * back once flipped), the centre's title and the ring's look (size, hole, opacity, captions, label
 * size and kind, the flip key and wheel), read from the settings and the profile each time it opens.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.App.Controls;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels;

public sealed partial class RadialViewModel(UserDataStore store, ILocalizer loc) : ObservableObject
{
    [ObservableProperty] private IReadOnlyList<DonutItem> _items = [];
    [ObservableProperty] private string _centerTitle = "";
    [ObservableProperty] private string _centerSubtitle = "";
    [ObservableProperty] private double _outerRadius = 150;
    [ObservableProperty] private double _holeRatio = 0.38;
    [ObservableProperty] private double _sliceOpacity = 1;
    [ObservableProperty] private bool _showCaptions = true;
    [ObservableProperty] private double _labelScale = 1;
    [ObservableProperty] private LabelShow _defaultShow;
    [ObservableProperty] private bool _canFlip;
    [ObservableProperty] private string? _flipKey;
    [ObservableProperty] private bool _flipWithWheel = true;

    private ToolbarProfile? _profile;
    private bool _back;

    /// <summary>Fills the slices with the front presets of the toolbar profile the files belong to (all the
    /// user's presets while there is no profile); a group's slice holds its members.</summary>
    public void Load(IReadOnlyList<string> paths)
    {
        var look = store.Settings.Donut;
        OuterRadius = look.OuterRadius;
        HoleRatio = look.HoleRatio;
        SliceOpacity = look.Opacity;
        ShowCaptions = look.ShowCaptions;
        FlipKey = look.EffectiveFlipKey(store.Settings.Triggers);
        FlipWithWheel = look.FlipWithWheel;
        _profile = ProfileSelector.Select(store.Profiles, paths);
        LabelScale = _profile?.LabelScale ?? 1;
        DefaultShow = _profile?.LabelShow ?? LabelShow.Text;
        CanFlip = _profile?.BackPresetIds is { Count: > 0 };
        _back = false;
        Fill();
        CenterTitle = paths.Count == 1 ? "1 file" : $"{paths.Count} files";
    }

    /// <summary>Turns the ring to its other face, when the profile has a back.</summary>
    public void ToggleFace()
    {
        if (!CanFlip) return;
        _back = !_back;
        Fill();
    }

    private void Fill()
    {
        var presets = _profile is null
            ? store.Presets
            : (_back ? _profile.BackPresetIds ?? [] : _profile.PresetIds).Select(store.FindPreset).OfType<Preset>();
        Items = presets.Select(Slice).ToList();
        CenterSubtitle = CanFlip ? loc[_back ? "toolbar.face_back" : "toolbar.face_front"] : "";
    }

    private DonutItem Slice(Preset p) => new()
    {
        Id = p.Id, Label = loc.DonutName(p), Caption = p.IsGroup ? null : p.TargetFormat.ToUpperInvariant(), FullName = p.Name,
        // A preset that names no icon shows its kind's; "none" shows none.
        IconKey = p.Icon == Preset.NoIcon ? null : SliceIcons.Exists(p.Icon) ? p.Icon : SliceIcons.DefaultFor(p),
        Show = p.Show, Direction = p.Direction,
        Children = p.IsGroup ? p.SubPresetIds.Select(store.FindPreset).OfType<Preset>().Select(Slice).ToList() : null,
    };

    public Preset? PresetOf(DonutItem item) => store.Presets.FirstOrDefault(p => p.Id == item.Id);
}
