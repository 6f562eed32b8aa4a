using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.Input;
using Pelritor.Core.Localization;
using Pelritor.Engines;
using Pelritor.Engines.Metadata;

namespace Pelritor.App.ViewModels;

public sealed partial class MetadataGroupViewModel
{
    public MetadataGroupViewModel(string title, string raw, string family, IReadOnlyList<MetadataRowViewModel> rows, string? warning, IReadOnlyList<string> addable, Action<MetadataGroupViewModel, string> add)
    {
        _add = add;
        Title = title;
        Raw = raw;
        Origin = raw == title ? family : raw;
        Rows = rows;
        Warning = warning;
        Addable = addable;
    }
    public string Title { get; }
    public string Raw { get; }
    public string Origin { get; }
    public IReadOnlyList<MetadataRowViewModel> Rows { get; }
    public string? Warning { get; }
    public bool HasWarning => Warning is not null;
    // The fields this group can be given a row for — empty for groups nothing is written to, so they
    // are not offered the button at all.
    public IReadOnlyList<string> Addable { get; }
    public bool CanAdd => Addable.Count > 0;
    private Action<MetadataGroupViewModel, string> _add;
    [RelayCommand]
    private void Add(string tag) => _add(this, tag);
}

public static class MetadataConverters
{
    // A field's tag as its label, for the markup to name.
    public static IValueConverter Label { get; } = new FuncValueConverter<string, string>(tag => MetadataViewModel.LabelOf(tag ?? ""));
}
