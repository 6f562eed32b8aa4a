using Avalonia.Controls;
using Avalonia.Interactivity;
using Pelritor.App.ViewModels;
using Pelritor.App.Services;

namespace Pelritor.App.Views;

public partial class AskPagesWindow : Window
{
    public AskPagesWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        UiZoom.Track(this, mainWindow: false);
        // Typing the range is how you'd use this dialog, so focus it as it opens.
        Opened += (_, _) => { RangeBox.Focus(); RangeBox.SelectAll(); };
    }

    public PageChoice? Result { get; private set; }

    private void OnStart(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AskPagesViewModel vm) return;
        var c = vm.Result();
        if (c is null) return; // invalid range — the status line says why
        Result = c;
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
