/*
 * Code-behind that passes the window's button clicks to PdfPageEditorViewModel and ties the view
 * model's lifetime to the window: thumbnails start loading once the window opens, and a disposable
 * data context is disposed while the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

/// <summary>The pages of one or more PDFs in a list: reorder, rotate, delete, then save them as one PDF.</summary>
public partial class PdfPageEditorWindow : Window
{
    public PdfPageEditorWindow()
    {
        InitializeComponent();
        // Thumbnails load after the window has opened, and only when the data context is a
        // PdfPageEditorViewModel.
        Opened += async (_, _) =>
        {
            if (DataContext is PdfPageEditorViewModel vm) await vm.LoadThumbnailsAsync();
        };
        // Any disposable data context is disposed when closing starts, whatever its type.
        Closing += (_, _) =>
        {
            if (DataContext is IDisposable disposable) disposable.Dispose();
        };
    }

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PdfPageEditorViewModel vm) return;
        // Several PDFs can be picked at once. Entries without a local path are dropped before
        // AddFilesAsync, and a cancelled picker leaves an empty list.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = true,
            FileTypeFilter = [FilePickerFileTypes.Pdf],
        });
        await vm.AddFilesAsync(files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList());
    }

    private async void OnExtract(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PdfPageEditorViewModel vm) await vm.ExtractSelectedAsync();
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        // The window closes only when SaveAsync returns true; otherwise it stays open with the
        // edits.
        if (DataContext is PdfPageEditorViewModel vm && await vm.SaveAsync()) Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
