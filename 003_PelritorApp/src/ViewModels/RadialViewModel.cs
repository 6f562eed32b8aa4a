/*
 * The donut's content: one slice per preset, the centre's title and the ring's size.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.App.Controls;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels;

public sealed partial class RadialViewModel(UserDataStore store) : ObservableObject
{
    [ObservableProperty] private IReadOnlyList<DonutItem> _items = [];
    [ObservableProperty] private string _centerTitle = "";
    [ObservableProperty] private double _outerRadius = 150;
    [ObservableProperty] private double _holeRatio = 0.38;

    /// <summary>Fills the slices with the user's presets for <paramref name="fileCount"/> files.</summary>
    public void Load(int fileCount)
    {
        Items = store.Presets.Select(p => new DonutItem { Id = p.Id, Label = p.Name, Caption = p.TargetFormat.ToUpperInvariant(), FullName = p.Name }).ToList();
        CenterTitle = fileCount == 1 ? "1 file" : $"{fileCount} files";
    }

    public Preset? PresetOf(DonutItem item) => store.Presets.FirstOrDefault(p => p.Id == item.Id);
}
