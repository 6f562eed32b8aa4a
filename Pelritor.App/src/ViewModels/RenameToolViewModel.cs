/*
 * The rename tool: the name pattern of the results and the find-and-replace steps run over it,
 * edited on copies; the caller takes NamePattern and Result once the window closes with OK.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.Core.Presets;

namespace Pelritor.App.ViewModels;

public sealed partial class RenameToolViewModel : ObservableObject
{
    public RenameToolViewModel(string namePattern, IEnumerable<RenameStep> renames)
    {
        NamePattern = namePattern;
        Steps = new ObservableCollection<RenameStep>(renames.Select(r => r.Clone()));
    }

    [ObservableProperty] public partial string NamePattern { get; set; }

    public ObservableCollection<RenameStep> Steps { get; }

    public IReadOnlyList<RenameKind> Kinds { get; } = Enum.GetValues<RenameKind>();

    /// <summary>The steps that find something, in order.</summary>
    public List<RenameStep> Result => Steps.Where(s => !s.IsBlank).ToList();

    [RelayCommand]
    private void AddStep() => Steps.Add(new RenameStep());

    [RelayCommand]
    private void RemoveStep(RenameStep step) => Steps.Remove(step);
}
