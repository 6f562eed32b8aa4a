/*
 * Code-behind for the post-transfer popup. Every button either just closes the window or calls
 * HideCurrentFile, which changes state on the app's MainWindow, found through the classic desktop
 * lifetime. Nothing happens to the main window if that lookup does not yield a MainWindow. "Never
 * Ask Again" first shows a modal Yes/No dialog built in code. Only a Yes turns prompts off, saves
 * settings, hides the file and closes the popup.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Pelritor.App.Views;

public partial class HideWindow : Window
{
    public HideWindow()
    {
        AvaloniaXamlLoader.Load(this);

        KeyDown += OnKeyDown;

        // Mark as local/session-only so global server message broadcasts can't forward this to the partner.
        Tag = ClipboardSyncService.NotificationPopupLocalTag;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape behaves like "Do Not Hide"; marking it handled stops the key from bubbling
            // further.
            ClosePopupAsNoAction();
            e.Handled = true;
        }
    }

    private void HideButton_Click(object? sender, RoutedEventArgs e)
    {
        HideCurrentFile();
        Close();
    }

    private void DoNotHideButton_Click(object? sender, RoutedEventArgs e)
    {
        ClosePopupAsNoAction();
    }

    private async void NeverAskButton_Click(object? sender, RoutedEventArgs e)
    {
        var result = await MessageBoxLike(
            "Disable hide prompts",
            "Are you sure you want to disable hide prompts? You will no longer see popups to hide newly transferred files.",
            true);
        // On No, or if the dialog is closed from its title bar, result stays false: nothing
        // changes and this popup stays open.
        if (result)
        {
            if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is MainWindow main)
            {
                main._dontAskHideFile = true;
                main.HideFileAfterSendCheckbox.IsChecked = false;
                // The save is started but not awaited, so the popup hides and closes without
                // waiting for it.
                _ = main.SettingsService.SettingsManager.SaveAsync(audit: false);
            }

            HideCurrentFile();
            Close();
        }
    }

    /// <summary>
    /// Same as "Do Not Hide": the popup closes and the file is left where it is.
    /// </summary>
    private void DownloadsButton_Click(object? sender, RoutedEventArgs e)
    {
        ClosePopupAsNoAction();
    }

    public void ClosePopupAsNoAction()
    {
        // Do nothing, just close the popup
        Close();
    }

    /// <summary>
    /// Two cases. If neither _isHideFilesAfterSend nor the checkbox is set, the checkbox is only
    /// ticked. HideItemInFolder is not called from here in that case. If _isHideFilesAfterSend is
    /// already true, the checkbox is left as is and the item goes into _filesOnlyHiddenFolderName
    /// without being awaited.
    /// </summary>
    public void HideCurrentFile()
    {
        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is MainWindow main)
        {
            // If there are already transfers being hidden, continue appending to that folder
            // so this transfer goes into the same folder, even if the checkbox is now unchecked.
            bool hideFolderAlreadyExists = main._isHideFilesAfterSend || main.HideFileAfterSendCheckbox.IsChecked == true;
            if (!hideFolderAlreadyExists)
            {
                main.HideFileAfterSendCheckbox.IsChecked = true;
            }
            if (main._isHideFilesAfterSend)
            {
                _ = main.HideItemInFolder(main._filesOnlyHiddenFolderName);
            }
        }
    }

    /// <summary>
    /// Returns true only when Yes is clicked; No or closing the window returns false.
    /// </summary>
    private static async Task<bool> MessageBoxLike(string title, string content, bool destructivePrimary)
    {
        // Simple confirmation dialog
        var confirmWindow = new Window
        {
            Title = title,
            Width = 415,
            Height = 70,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Vertical,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Vertical,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = content,
                                FontSize = 12,
                                Margin = new Thickness(0, -15, 0, -0),
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                            }
                            ,
                            new StackPanel
                            {
                                Orientation = Avalonia.Layout.Orientation.Horizontal,
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                                Margin = new Thickness(0, -7, -6, 0),
                                Spacing = 12,
                                Children =
                                {
                                new Button { Content = "Yes", Classes = { "Default" }, Width = 90, Height = 30, FontSize = 12 },
                                new Button { Content = "No", Classes = { "Default" }, Width = 90, Height = 30, FontSize = 12 }
                                }
                            }
                        }
                    }
                }
            }
        };

        bool result = false;
        // Both lookups walk the tree built above: Content, its first child stack, that stack's
        // second child (the button row), then index 0 for Yes and 1 for No. If the layout is
        // reordered these indexes must change too. Otherwise a cast fails or a button gets no
        // handler.
        var yesBtn = (confirmWindow.Content as StackPanel)!.Children[0]
            is StackPanel row ? (row.Children[1] as StackPanel)!.Children[0] as Button : null;
        var noBtn = (confirmWindow.Content as StackPanel)!.Children[0]
            is StackPanel row2 ? (row2.Children[1] as StackPanel)!.Children[1] as Button : null;

        if (yesBtn is not null)
        {
            yesBtn.Click += (_, _) =>
            {
                result = true;
                confirmWindow.Close();
            };
        }
        if (noBtn is not null)
        {
            noBtn.Click += (_, _) =>
            {
                result = false;
                confirmWindow.Close();
            };
        }

        // Shown modally over the main window. The await resumes once the dialog closes, and by
        // then the click lambdas have set result.
        await confirmWindow.ShowDialog((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow!);
        return result;
    }
}
