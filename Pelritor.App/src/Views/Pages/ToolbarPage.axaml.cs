using Avalonia.Controls;
using Pelritor.App.ViewModels;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.Views.Pages;

/// <summary>The toolbar profiles, the presets on their rings and the ring's look; groups open in the group editor.</summary>
public partial class ToolbarPage : UserControl
{
    public ToolbarPage()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ToolbarPageViewModel model)
                model.EditGroup = EditGroupAsync;
        };
    }

    private async Task<bool> EditGroupAsync(GroupEditorViewModel group)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return false;
        var window = new GroupEditorWindow { DataContext = group };
        return await window.ShowDialog<bool?>(owner) == true;
    }
}
