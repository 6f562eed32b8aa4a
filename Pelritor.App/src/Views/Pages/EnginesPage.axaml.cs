/*
 * Button handlers for the engines page. Each handler takes the clicked row's package from the
 * button's DataContext, calls the page view model, and shows the returned text in MessageText.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.Views.Pages;

public partial class EnginesPage : UserControl
{
    public EnginesPage()
    {
        InitializeComponent();
    }

    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        if (DataContext is EnginesPageViewModel page && (sender as Control)?.DataContext is EnginePackageState package)
            MessageText.Text = page.Remove(package);
    }

    private void OnOllamaModels(object? sender, RoutedEventArgs e)
    {
        // Each click makes a fresh view model, so every manager window starts with its own state;
        // it is owned by the page's window when the page sits in one.
        var window = new OllamaModelManagerWindow(new OllamaModelManagerViewModel());
        if (TopLevel.GetTopLevel(this) is Window owner) window.Show(owner);
        else window.Show();
    }

    private async void OnUseOwnCopy(object? sender, RoutedEventArgs e)
    {
        // Only a button whose Tag is a non-empty string counts; the folder is trimmed before use.
        if (DataContext is EnginesPageViewModel page && sender is Button { DataContext: EnginePackageState package, Tag: string { Length: > 0 } folder })
            MessageText.Text = await page.UseOtherCopyAsync(package, folder.Trim());
    }
}
