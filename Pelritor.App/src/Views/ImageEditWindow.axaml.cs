/*
 * The picture edit dialog: Convert hands the chosen edits to the view model, which starts the
 * jobs, and closes; Cancel (or Escape) closes without starting anything.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class ImageEditWindow : Window
{
    public ImageEditWindow() => InitializeComponent();

    public ImageEditWindow(ImageEditViewModel vm) : this()
    {
        DataContext = vm;
        Motion.Track(this);
        UiZoom.Track(this);
    }

    private void OnConvert(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ImageEditViewModel vm || !vm.CanConvert) return;
        vm.Convert();
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
