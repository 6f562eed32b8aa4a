using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.Views.Pages;

/// <summary>
/// The "Watch Folders" page. Each rule is shown as a card bound to a <see cref="WatchRuleViewModel"/>.
///
/// Folder and output fields are plain text boxes with a Browse button beside them, and rename
/// patterns are edited through the same rename tool a single job uses
/// (via <see cref="WatchRuleViewModel.CreateRenameTool"/>).
/// </summary>
public partial class WatchFoldersPage : UserControl
{
    public WatchFoldersPage()
    {
        InitializeComponent();
    }

    /// <summary>Browse (next to Folder) — a folder picker, writing the chosen path back into the rule's Folder.</summary>
    private async void OnBrowseFolder(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: WatchRuleViewModel rule } && await PickFolderAsync() is { } folder)
            rule.Folder = folder;
    }

    /// <summary>Browse (next to Output) — a folder picker, writing the chosen path back into the rule's OutputFolder.</summary>
    private async void OnBrowseOutput(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: WatchRuleViewModel rule } && await PickFolderAsync() is { } folder)
            rule.OutputFolder = folder;
    }

    /// <summary>
    /// Open the rename tool with this rule's rename patterns loaded — same <see cref="RenameToolWindow"/> a
    /// single job uses. Writes the tool's resolved rule back via
    /// <see cref="WatchRuleViewModel.SetNaming"/> on OK; does nothing on Cancel.
    /// </summary>
    private async void OnEditRenames(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: WatchRuleViewModel rule } || TopLevel.GetTopLevel(this) is not Window owner)
            return;

        var tool = rule.CreateRenameTool();
        var result = await new RenameToolWindow { DataContext = tool }.ShowDialog<bool>(owner);
        if (result)
            rule.SetNaming(tool.NamePattern, tool.Result);
    }

    private async System.Threading.Tasks.Task<string?> PickFolderAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return null;
        var picked = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
        return picked.FirstOrDefault()?.TryGetLocalPath();
    }
}
