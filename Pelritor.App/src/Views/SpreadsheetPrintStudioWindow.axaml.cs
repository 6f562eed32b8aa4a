/*
 * Hosts the spreadsheet print studio window. Export asks the user where to save and passes the
 * chosen local path to the view model's ExportAsync. Closing the window cancels any export that is
 * running, and the window's Closed handler disposes the DataContext when it is disposable.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Pelritor.App.Services;

namespace Pelritor.App.Views;

public partial class SpreadsheetPrintStudioWindow : Window
{
    public SpreadsheetPrintStudioWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        Closed += (_, _) => (DataContext as IDisposable)?.Dispose();
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.SpreadsheetPrintStudioViewModel vm) return;
        // With OnePdfPerSheet off, "Budget.xlsx" suggests "Budget_prepared.pdf"; with it on, it
        // suggests "Budget.pdf".
        var suggested = System.IO.Path.GetFileNameWithoutExtension(vm.FileName)
                        + (vm.OnePdfPerSheet ? ".pdf" : "_prepared.pdf");
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = this.TryFindResource("sheet_studio.export_pdf", out var r) ? r?.ToString() : "PDF",
            SuggestedFileName = suggested,
            DefaultExtension = "pdf",
            FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } }
        });
        // A cancelled picker gives a null file, and a storage item without a local path also gives
        // null; in either case nothing is exported.
        var path = file?.TryGetLocalPath();
        if (path is not null) await vm.ExportAsync(path);
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        (DataContext as ViewModels.SpreadsheetPrintStudioViewModel)?.CancelExport();
        Close();
    }
}
