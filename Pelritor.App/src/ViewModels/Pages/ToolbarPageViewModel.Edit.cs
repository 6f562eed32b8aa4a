/*
 * The toolbar page's work: the profiles from the store (added, renamed, moved, limited to
 * extensions or made the fallback for mixed files), the presets on the selected profile's front and
 * back picked from the palette, the groups of presets made or edited through the group editor, and
 * the ring's look. Profile edits are written at once; the look a short delay after its last change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels.Pages;

public partial class ToolbarPageViewModel
{
    private readonly UserDataStore _store;
    private readonly ILocalizer _loc;
    /// <summary>
    /// _profiles holds one row per profile in the same order as store.Profiles. AddProfile and
    /// MoveProfile change both together, because MoveProfile moves rows by the store's indices.
    /// </summary>
    private readonly ObservableCollection<ProfileItemViewModel> _profiles = [];
    /// <summary>
    /// While _loading is true, the property handlers do not write into the store or save. This lets
    /// values read from the settings or from a newly selected profile be shown without being
    /// written back.
    /// </summary>
    private bool _loading;

    /// <summary>The ways a slice can show its label, in picker order.</summary>
    public static IReadOnlyList<LabelShow> LabelShows { get; } = Enum.GetValues<LabelShow>();

    /// <summary>
    /// Text, Icon and IconAndText have their own keys; every other LabelShow value falls to
    /// "labels.show_either".
    /// </summary>
    public static string LabelShowKey(LabelShow show) => show switch
    {
        LabelShow.Text => "labels.show_text",
        LabelShow.Icon => "labels.show_icon",
        LabelShow.IconAndText => "labels.show_icon_and_text",
        _ => "labels.show_either",
    };

    public ToolbarPageViewModel(UserDataStore store, ILocalizer loc)
    {
        _store = store;
        _loc = loc;
        foreach (var profile in store.Profiles)
            _profiles.Add(new ProfileItemViewModel(profile, loc));
        // The list filters rows by their displayed name. OnProfileSearchChanged feeds the search
        // text in as the query.
        VisibleProfiles = new FilteredList<ProfileItemViewModel>(_profiles, p => [p.Name]);
        // Each move command can run only while the selected profile has a neighbour in that
        // direction. Their can-execute state is re-checked after every selection change and every
        // move.
        MoveProfileUpCommand = new RelayCommand(() => MoveProfile(-1), () => CanMoveProfile(-1));
        MoveProfileDownCommand = new RelayCommand(() => MoveProfile(1), () => CanMoveProfile(1));
        AddProfileCommand = new RelayCommand(AddProfile);
        CloseGroupCommand = new RelayCommand(() => IsEditingGroup = false);
        AdjustLookCommand = new RelayCommand(() => IsAdjustingLook = true);
        DoneAdjustingLookCommand = new RelayCommand(() => IsAdjustingLook = false);

        // While _loading is set, the look properties assigned below only raise their text
        // notifications through Look; no settings are written and no save is scheduled.
        _loading = true;
        var donut = store.Settings.Donut;
        OuterRadius = donut.OuterRadius;
        HoleRatio = donut.HoleRatio;
        SliceOpacity = donut.Opacity;
        ShowCaptions = donut.ShowCaptions;
        GroupRingSize = donut.GroupRingSize;
        GroupRingSpread = donut.GroupRingSpread;
        SliceLabelChoices = LabelShows.Select(v => new Choice<LabelShow>(v, loc[LabelShowKey(v)])).ToList();
        PaletteTabs = [new(PaletteTab.Presets, loc["toolbar.tab_presets"]), new(PaletteTab.Groups, loc["toolbar.tab_groups"])];
        // The tab is set through its field because the property setter calls RefreshFace, which
        // should run only once the selection is in place.
        _paletteTab = PaletteTabs[0];
        _loading = false;
        // When there are no profiles the selection stays null and no change handler runs, so the
        // RefreshFace below makes sure the face and the palette are still read.
        SelectedProfile = VisibleProfiles.FirstOrDefault();
        RefreshFace();
    }

    /// <summary>Opens the group editor for a group and says whether it was saved; the page sets it.</summary>
    public Func<GroupEditorViewModel, Task<bool>>? EditGroup { get; set; }

    /// <summary>Which extensions the selected profile is for.</summary>
    public MixedExtensionsViewModel? Extensions { get; private set; }

    /// <summary>The presets on the face being edited, in ring order.</summary>
    public ObservableCollection<PaletteChip> FaceChips { get; } = [];

    /// <summary>The presets or groups of the palette's tab that are not on the face yet.</summary>
    public ObservableCollection<PaletteChip> Palette { get; } = [];

    public IReadOnlyList<PaletteTabItem> PaletteTabs { get; }

    private PaletteTabItem _paletteTab;

    public PaletteTabItem SelectedPaletteTab
    {
        get => _paletteTab;
        set
        {
            // A null tab is ignored. The face and palette are re-read only when the tab actually
            // changes.
            if (value is not null && SetProperty(ref _paletteTab, value))
                RefreshFace();
        }
    }

    public bool HasProfile => SelectedProfile is not null;

    private IReadOnlyList<TermLook> MixedBubbleTies =>
        FaceChips.Select(c => new TermLook(c.Label, App.AccentTie.Tie)).ToList();

    private static string InitialNameForGroup(string name) => name;

    private string DefaultSampleLabels() => _loc[LabelShowKey(DefaultShow)];

    /// <summary>The ids on the face being edited (the back list is made when first edited).</summary>
    private List<string>? FaceIds => SelectedProfile?.Profile is { } p ? (EditingBack ? p.BackPresetIds ??= [] : p.PresetIds) : null;

    partial void OnProfileSearchChanged(string value) => VisibleProfiles.Query = value;

    partial void OnSelectedProfileChanged(ProfileItemViewModel? value)
    {
        // The selected profile's values are copied while _loading is set, so their handlers do not
        // write them back. Without it, OnProfileNameChanged would trim the name, store it and save
        // the library.
        _loading = true;
        ProfileName = value?.Name ?? "";
        IsMixed = value?.IsMixed ?? false;
        CanChangeMixed = value is not null;
        LabelScale = value?.Profile.LabelScale ?? 1;
        DefaultShow = value?.Profile.LabelShow ?? LabelShow.Text;
        // This picks the choice matching the profile's label style, or null if none matches. With
        // _loading set, OnSliceLabelsChanged leaves the profile alone.
        SliceLabels = SliceLabelChoices.FirstOrDefault(c => c.Value == DefaultShow);
        _loading = false;
        // A fresh extensions editor is built for each selection. Its callback saves the library
        // and refreshes the extension tags.
        Extensions = value is null ? null : new MixedExtensionsViewModel(value.Profile, _loc, () => { SaveProfiles(); OnPropertyChanged(nameof(ExtensionTags)); });
        OnPropertyChanged(nameof(Extensions));
        OnPropertyChanged(nameof(HasProfile));
        MoveProfileUpCommand.NotifyCanExecuteChanged();
        MoveProfileDownCommand.NotifyCanExecuteChanged();
        RefreshFace();
    }

    partial void OnEditingFrontChanged(bool value)
    {
        // Front and back are never both being edited. Choosing the front turns the back off, and
        // RefreshFace re-reads whichever face is left.
        if (value) EditingBack = false;
        RefreshFace();
    }

    partial void OnEditingBackChanged(bool value)
    {
        // If the back is turned off while the front is off too, the front is turned on, whose own
        // handler also re-reads the face.
        if (value) EditingFront = false;
        else if (!EditingFront) EditingFront = true;
        RefreshFace();
    }

    partial void OnProfileNameChanged(string value)
    {
        if (_loading || SelectedProfile is not { } item) return;
        // The profile stores the trimmed name, and the centre title is rebuilt from it.
        // SaveProfiles then refreshes the row from the profile.
        item.Profile.Name = value.Trim();
        item.Name = value;
        CenterTitle = _loc.DisplayName(item.Profile);
        SaveProfiles();
    }

    partial void OnIsMixedChanged(bool value)
    {
        if (_loading || SelectedProfile is not { } item) return;
        item.Profile.IsFallback = value;
        // The row is refreshed so its IsMixed reads the new fallback flag before the library is
        // saved.
        item.Refresh(_loc);
        SaveProfiles();
    }

    partial void OnLabelScaleChanged(double value)
    {
        // The scale text is notified before the _loading check, so it follows the value even while
        // a profile is being loaded.
        OnPropertyChanged(nameof(LabelScaleText));
        if (_loading || SelectedProfile is not { } item) return;
        item.Profile.LabelScale = value;
        SaveProfiles();
    }

    partial void OnSliceLabelsChanged(Choice<LabelShow>? value)
    {
        if (_loading || value is null || SelectedProfile is not { } item) return;
        // DefaultShow follows the picked choice, so the sample label and the profile's stored
        // label style agree.
        DefaultShow = value.Value;
        item.Profile.LabelShow = value.Value;
        SaveProfiles();
    }

    /// <summary>
    /// Each look change goes through Look. Opacity and the group ring's size and spread are held in
    /// range in the stored settings, while the bound property keeps the raw value.
    /// </summary>
    partial void OnOuterRadiusChanged(double value) => Look(d => d.OuterRadius = value, nameof(OuterRadiusText));
    partial void OnHoleRatioChanged(double value) => Look(d => d.HoleRatio = value, nameof(HoleRatioText));
    partial void OnSliceOpacityChanged(double value) => Look(d => d.Opacity = Math.Max(DonutSettings.MinOpacity, value), nameof(SliceOpacityText));
    partial void OnShowCaptionsChanged(bool value) => Look(d => d.ShowCaptions = value, null);
    partial void OnGroupRingSizeChanged(double value) => Look(d => d.GroupRingSize = DonutSettings.ClampGroupRingSize(value), nameof(GroupRingSizeText));
    partial void OnGroupRingSpreadChanged(double value) => Look(d => d.GroupRingSpread = DonutSettings.ClampGroupRingSpread(value), nameof(GroupRingSpreadText));

    private void Look(Action<DonutSettings> set, string? text)
    {
        // The display text is notified even while loading. The settings are written, and a delayed
        // save scheduled, only outside loading.
        if (text is not null) OnPropertyChanged(text);
        if (_loading) return;
        set(_store.Settings.Donut);
        DonutLookSave.Schedule(_store);
    }

    private void SaveProfiles()
    {
        // The whole library is written, then the selected row and the extension tags are refreshed
        // to match.
        _store.SaveLibrary();
        SelectedProfile?.Refresh(_loc);
        OnPropertyChanged(nameof(ExtensionTags));
    }

    private void AddProfile()
    {
        // The first profile added to an empty store becomes the fallback for mixed files.
        var profile = new ToolbarProfile { Name = _loc["toolbar.new_profile"], IsFallback = _store.Profiles.Count == 0 };
        _store.Profiles.Add(profile);
        _store.SaveLibrary();
        var item = new ProfileItemViewModel(profile, _loc);
        _profiles.Add(item);
        // The search is cleared so the new row passes the filter and is visible when it becomes
        // selected.
        ProfileSearch = "";
        SelectedProfile = item;
    }

    private bool CanMoveProfile(int direction) =>
        SelectedProfile is { } item && ProfileOrder.Neighbor(_store.Profiles, item.Profile, direction) is not null;

    private void MoveProfile(int direction)
    {
        // ProfileOrder.Move gives the old and new indices, or nothing at an edge or with no
        // selection. The same indices then move the row in _profiles.
        if (SelectedProfile is not { } item || ProfileOrder.Move(_store.Profiles, item.Profile, direction) is not { } moved)
            return;
        _profiles.Move(moved.From, moved.To);
        _store.SaveLibrary();
        MoveProfileUpCommand.NotifyCanExecuteChanged();
        MoveProfileDownCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void AddToFace(PaletteChip? chip)
    {
        // An id already on the face is ignored. Going through FaceIds creates the back list the
        // first time the back is edited.
        if (chip is null || FaceIds is not { } ids || ids.Contains(chip.PresetId)) return;
        ids.Add(chip.PresetId);
        SaveProfiles();
        RefreshFace();
    }

    [RelayCommand]
    private void RemoveFromFace(PaletteChip? chip)
    {
        if (chip is null || FaceIds is not { } ids) return;
        ids.Remove(chip.PresetId);
        SaveProfiles();
        RefreshFace();
    }

    [RelayCommand]
    private async Task NewGroup()
    {
        // The new group is only added to the store if the editor reports it was saved; on cancel,
        // or with no editor set, it is dropped.
        var group = new Preset { Kind = PresetKind.Group, TargetFormat = Preset.GroupTarget };
        if (EditGroup is null || !await EditGroup(new GroupEditorViewModel(group, _store, _loc, isNew: true)))
            return;
        _store.Presets.Add(group);
        _store.SaveLibrary();
        // The palette switches to the groups tab so the new group is in view. The setter re-reads
        // the face only when the tab changes, so RefreshFace follows anyway.
        SelectedPaletteTab = PaletteTabs[1];
        RefreshFace();
    }

    [RelayCommand]
    private async Task EditGroupChip(PaletteChip? chip)
    {
        // Only presets that are groups open in the editor; any other chip, or a missing editor,
        // does nothing.
        if (chip is null || _store.FindPreset(chip.PresetId) is not { IsGroup: true } group || EditGroup is null)
            return;
        if (!await EditGroup(new GroupEditorViewModel(group, _store, _loc)))
            return;
        _store.SaveLibrary();
        // The selected row is refreshed as well, since the edited group may be on this profile.
        SelectedProfile?.Refresh(_loc);
        RefreshFace();
    }

    /// <summary>Re-reads the face, the palette and the preview ring from the store.</summary>
    private void RefreshFace()
    {
        FaceChips.Clear();
        Palette.Clear();
        var profile = SelectedProfile?.Profile;
        // A back that has never been edited is null and reads as empty.
        var ids = profile is null ? [] : EditingBack ? profile.BackPresetIds ?? [] : profile.PresetIds;
        // Ids with no preset in the store are dropped, so the chips, the counts shown on them and
        // the ring may hold fewer items than the id list.
        var face = ids.Select(_store.FindPreset).OfType<Preset>().ToList();
        foreach (var preset in face)
            FaceChips.Add(Chip(preset));
        if (profile is not null)
            foreach (var preset in _store.Presets.Where(p => p.IsGroup == (SelectedPaletteTab.Id == PaletteTab.Groups) && !ids.Contains(p.Id)))
                Palette.Add(Chip(preset));
        FrontCount = profile?.PresetIds.Count ?? 0;
        BackCount = profile?.BackPresetIds?.Count ?? 0;
        FaceHint = _loc[EditingBack ? "toolbar.face_back" : "toolbar.face_front"];
        DonutItems = face.Select(Slice).ToList();
        CenterTitle = profile is null ? "" : _loc.DisplayName(profile);
        CenterSubtitle = FaceHint;
        OnPropertyChanged(nameof(ExtensionTags));
    }

    private PaletteChip Chip(Preset preset) =>
        new(preset.Id, _loc.DonutName(preset), preset.IsGroup ? _loc.Format("toolbar.group_count", preset.SubPresetIds.Count) : FormatLabels.NameOf(_loc, preset.TargetFormat))
        {
            IsGroup = preset.IsGroup,
        };

    /// <summary>
    /// Slices are built recursively: a group's children come from its sub-preset ids, with unknown
    /// ids skipped, and a group has no caption.
    /// </summary>
    private DonutItem Slice(Preset preset) => new()
    {
        Id = preset.Id,
        Label = _loc.DonutName(preset),
        Caption = preset.IsGroup ? null : FormatLabels.NameOf(_loc, preset.TargetFormat),
        FullName = _loc.DisplayName(preset),
        IconKey = preset.Icon,
        Show = preset.Show,
        Direction = preset.Direction,
        Children = preset.IsGroup ? preset.SubPresetIds.Select(_store.FindPreset).OfType<Preset>().Select(Slice).ToList() : null,
    };
}
