/*
 * Dialog asking what closing should do: its buttons close it with a CloseAction result (tray or
 * quit), or null on cancel; DontAskAgain reads the checkbox.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Pelritor.App.Services;
using Pelritor.Core.Settings;

namespace Pelritor.App.Views;

public partial class CloseAskWindow : Window
{
    public CloseAskWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        UiZoom.Track(this);
    }

    /// <summary>
    /// An indeterminate (null) checkbox counts as false.
    /// </summary>
    public bool DontAskAgain => DontAsk.IsChecked ?? false;

    private void OnTray(object sender, RoutedEventArgs e) => Close(CloseAction.Tray);
    private void OnQuit(object sender, RoutedEventArgs e) => Close(CloseAction.Quit);
    private void OnCancel(object sender, RoutedEventArgs e) => Close(null);
}
