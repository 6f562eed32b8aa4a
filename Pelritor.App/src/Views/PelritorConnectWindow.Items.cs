/*
 * Builds the item views for the connect window's two lists, message bubbles and shared-folder
 * rows, and handles the window's requests to close and to save a shared file elsewhere. The item
 * views bind to properties of ConnectMessageItemViewModel and ConnectFileItemViewModel by name,
 * and they take brushes and captions from resources that follow theme changes. Saving finds the
 * stored file through the service's folder manager, asks for a target through the storage provider
 * and copies the file there, replacing any existing file.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class PelritorConnectWindow : Window
{
    private void OnCloseRequested() => Close();

    /// <summary>
    /// This is an async void handler, so every failure inside it is caught and shown through
    /// WindowService as a message owned by this window instead of escaping the event.
    /// </summary>
    private async void OnSaveFileRequested(PelritorConnectViewModel vm, ConnectFileItemViewModel item)
    {
        try
        {
            var sourcePath = vm.ConnectService.FolderManager.GetFullPath(item.Id);
            // Returns without showing a picker when the item has no stored path or the file no
            // longer exists.
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                return;

            // The extension is taken without its dot and used as the picker's default: "notes.txt"
            // gives "txt", while a name with no extension gives an empty string, which is passed
            // on as null. The title falls back to fixed text when the localizer returns null.
            var extension = Path.GetExtension(item.Name)?.TrimStart('.');
            var target = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = vm.Localizer["connect.save_as"] ?? "Save as…",
                SuggestedFileName = item.Name,
                DefaultExtension = string.IsNullOrEmpty(extension) ? null : extension
            });
            // Null when the user cancels the picker.
            if (target == null)
                return;

            // Only targets with a local file path are written, and the copy overwrites any file
            // already at that path.
            var targetPath = target.TryGetLocalPath();
            if (!string.IsNullOrEmpty(targetPath))
                File.Copy(sourcePath, targetPath, true);
        }
        catch (Exception ex)
        {
            await AppHost.Get<WindowService>().MessageAsync(this, ex.Message);
        }
    }

    /// <summary>
    /// Bubble for one message. The extra message-bubble-mine class, switched on by IsFromPc, lets
    /// the window style give those messages their own border.
    /// </summary>
    private static Control BuildMessageBubble()
    {
        var bubble = new Border();
        bubble.Classes.Add("message-bubble");
        bubble.BindClass("message-bubble-mine", new Binding("IsFromPc"), null);

        // The header docks to the top, and the message text, added last, fills the rest of the
        // bubble.
        var layout = new DockPanel { LastChildFill = true };
        bubble.Child = layout;

        // LastChildFill is off, so the sender details stay on the left, the copy button stays on
        // the right, and the space between them stays empty.
        var header = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 6),
            LastChildFill = false
        };
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);

        var meta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(meta, Dock.Left);
        header.Children.Add(meta);

        var number = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12
        };
        number.Bind(TextBlock.TextProperty, new Binding("SenderLabel"));
        // GetResourceObservable feeds the brush from the resource, so the text recolours whenever
        // TextPrimaryBrush changes.
        number.Bind(TextBlock.ForegroundProperty, number.GetResourceObservable("TextPrimaryBrush"));
        meta.Children.Add(number);

        var separator = new TextBlock { Text = "•" };
        separator.Classes.Add("caption");
        meta.Children.Add(separator);

        var date = new TextBlock { FontSize = 11.5 };
        date.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        date.Classes.Add("caption");
        meta.Children.Add(date);

        // The copy button runs the item's CopyCommand, and its caption comes from CopyButtonText,
        // so the item controls what it says.
        var action = new Button
        {
            Padding = new Thickness(6, 3),
            FontSize = 11,
            CornerRadius = new CornerRadius(6)
        };
        DockPanel.SetDock(action, Dock.Right);
        action.Bind(Button.CommandProperty, new Binding("CopyCommand"));
        action.Classes.Add("icon");
        action.Bind(ContentControl.ContentProperty, new Binding("CopyButtonText"));
        header.Children.Add(action);

        // SelectableTextBlock lets the user select part of a message instead of only copying it
        // whole.
        var message = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            LineHeight = 19
        };
        message.Bind(TextBlock.TextProperty, new Binding("Text"));
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TextPrimaryBrush"));
        layout.Children.Add(message);

        return bubble;
    }
    /// <summary>A row of the shared folder: icon, name, size and sender, and its actions.</summary>
    private static Control CreateFileItemView()
    {
        var row = new Border();
        row.Classes.Add("file-item-row");

        var layout = new DockPanel { LastChildFill = true };
        row.Child = layout;

        // The actions dock right and are added first, so they keep their width while the name
        // column shrinks and trims.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        layout.Children.Add(actions);

        var open = new Button { Padding = new Thickness(8, 4) };
        open.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        open.Bind(ContentControl.ContentProperty, open.GetResourceObservable("connect.view"));
        actions.Children.Add(open);

        var save = new Button { Padding = new Thickness(8, 4) };
        save.Bind(Button.CommandProperty, new Binding("SaveAsCommand"));
        save.Bind(ContentControl.ContentProperty, save.GetResourceObservable("connect.save_as"));
        // The ! prefix negates IsFolder, so Save as appears only for files. View and delete appear
        // for both files and folders.
        save.Bind(Visual.IsVisibleProperty, new Binding("!IsFolder"));
        actions.Children.Add(save);

        var delete = new Button { Padding = new Thickness(8, 4) };
        delete.Classes.Add("danger");
        delete.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        delete.Bind(ContentControl.ContentProperty, delete.GetResourceObservable("common.delete"));
        actions.Children.Add(delete);

        // Both icons are built, and opposite bindings on IsFolder make exactly one of them visible
        // at a time.
        var icon = new PathIcon { Width = 18, Height = 18, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable("Icon.File"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("!IsFolder"));
        var folderIcon = new PathIcon { Width = 18, Height = 18, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        folderIcon.Bind(PathIcon.DataProperty, folderIcon.GetResourceObservable("Icon.Folder"));
        folderIcon.Bind(Visual.IsVisibleProperty, new Binding("IsFolder"));
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(folderIcon, Dock.Left);
        layout.Children.Add(icon);
        layout.Children.Add(folderIcon);

        var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var size = new TextBlock();
        size.Classes.Add("caption");
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        var sender = new TextBlock();
        sender.Classes.Add("caption");
        sender.Bind(TextBlock.TextProperty, new Binding("SenderText"));
        // Added last, this stack fills the remaining width: the name, trimmed with an ellipsis,
        // sits above the size and sender captions.
        layout.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { name, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { size, sender } } }
        });

        return row;
    }
}
