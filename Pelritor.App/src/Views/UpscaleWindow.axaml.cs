/*
 * Code-behind for the upscale dialog: it closes the window when the view model asks, disposes the
 * data context when the window closes, and confirms with the user before uninstalling the selected
 * model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.Core.Localization;
using Pelritor.Engines.Upscale;

namespace Pelritor.App.Views;

public partial class UpscaleWindow : Window
{
    public UpscaleWindow()
    {
        InitializeComponent();
        Closing += (_, _) =>
        {
            // Runs on every close, including one started by CloseRequested or the cancel button.
            if (DataContext is IDisposable disposable) disposable.Dispose();
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is UpscaleViewModel vm) vm.CloseRequested += Close;
        };
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        // Processing is cancelled only if running; the window closes either way.
        if (DataContext is UpscaleViewModel vm && vm.IsProcessing) vm.Cancel();
        Close();
    }

    private async void OnDeleteModel(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not UpscaleViewModel vm || vm.SelectedModel is null) return;
        var loc = AppHost.Get<ILocalizer>();
        var windows = AppHost.Get<WindowService>();
        var message = loc.Format("engines.model.delete_confirm", vm.SelectedModel.Name);
        try
        {
            // The model is uninstalled only after the user confirms; any exception here is shown
            // in a message box.
            if (await windows.ConfirmAsync(this, message, true))
            {
                UpscaleModels.Uninstall(vm.SelectedModel.Id);
                // Tells the view model that the model's install status changed.
                vm.NotifyModelStatusChanged();
            }
        }
        catch (Exception ex)
        {
            await windows.MessageAsync(this, ex.Message);
        }
    }
}
