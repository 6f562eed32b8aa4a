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

    private async void OnSaveFileRequested(PelritorConnectViewModel vm, ConnectFileItemViewModel item)
    {
        try
        {
            var sourcePath = vm.ConnectService.FolderManager.GetFullPath(item.Id);
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                return;

            var extension = Path.GetExtension(item.Name)?.TrimStart('.');
            var target = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = vm.Localizer["connect.save_as"] ?? "Save as…",
                SuggestedFileName = item.Name,
                DefaultExtension = string.IsNullOrEmpty(extension) ? null : extension
            });
            if (target == null)
                return;

            var targetPath = target.TryGetLocalPath();
            if (!string.IsNullOrEmpty(targetPath))
                File.Copy(sourcePath, targetPath, true);
        }
        catch (Exception ex)
        {
            await AppHost.Get<WindowService>().MessageAsync(this, ex.Message);
        }
    }

    private static Control BuildMessageBubble()
    {
        var bubble = new Border();
        bubble.Classes.Add("message-bubble");
        bubble.BindClass("message-bubble-mine", new Binding("IsMine"), null);

        var layout = new DockPanel { LastChildFill = true };
        bubble.Child = layout;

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
        number.Bind(TextBlock.TextProperty, new Binding("MessageNo"));
        number.Bind(TextBlock.ForegroundProperty, number.GetResourceObservable("TextPrimaryBrush"));
        meta.Children.Add(number);

        var separator = new TextBlock { Text = "•" };
        separator.Classes.Add("caption");
        meta.Children.Add(separator);

        var date = new TextBlock { FontSize = 11.5 };
        date.Bind(TextBlock.TextProperty, new Binding("DateDisplay"));
        date.Classes.Add("caption");
        meta.Children.Add(date);

        var action = new Button
        {
            Padding = new Thickness(6, 3),
            FontSize = 11,
            CornerRadius = new CornerRadius(6)
        };
        DockPanel.SetDock(action, Dock.Right);
        action.Bind(Button.CommandProperty, new Binding("CopyCommand"));
        action.Classes.Add("icon");
        action.Bind(ContentControl.ContentProperty, new Binding("CopyLabel"));
        header.Children.Add(action);

        var message = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13.5,
            LineHeight = 19
        };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TextPrimaryBrush"));
        layout.Children.Add(message);

        return bubble;
    }
}
