/*
 * The donut's content: one slice per preset, the centre's title and the ring's size.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.App.Controls;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels;

public sealed partial class RadialViewModel(UserDataStore store) : ObservableObject
{
    [ObservableProperty] private IReadOnlyList<DonutItem> _items = [];
    [ObservableProperty] private string _centerTitle = "";
    [ObservableProperty] private double _outerRadius = 150;
    [ObservableProperty] private double _holeRatio = 0.38;

    /// <summary>Fills the slices with the presets of the toolbar profile the files belong to (all the
    /// user's presets while there is no profile); a group's slice holds its members.</summary>
    public void Load(IReadOnlyList<string> paths)
    {
        var presets = ProfileSelector.Select(store.Profiles, paths) is { } profile
            ? profile.PresetIds.Select(store.FindPreset).OfType<Preset>()
            : store.Presets;
        Items = presets.Select(Slice).ToList();
        CenterTitle = paths.Count == 1 ? "1 file" : $"{paths.Count} files";
    }

    private DonutItem Slice(Preset p) => new()
    {
        Id = p.Id, Label = p.Name, Caption = p.IsGroup ? null : p.TargetFormat.ToUpperInvariant(), FullName = p.Name,
        Children = p.IsGroup ? p.SubPresetIds.Select(store.FindPreset).OfType<Preset>().Select(Slice).ToList() : null,
    };

    public Preset? PresetOf(DonutItem item) => store.Presets.FirstOrDefault(p => p.Id == item.Id);
}
