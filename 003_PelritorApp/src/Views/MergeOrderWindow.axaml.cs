using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Pelritor.App.Views;

/// <summary>
/// Expanded multi-file merge panel: × drops a file.
/// </summary>
public partial class MergeOrderWindow : Window
{
    internal IDataTemplate CreateMergeCardTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildMergeCard());

    private Control BuildMergeCard()
    {
        var card = new Border
        {
            Width = 128,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(14),
        };
        card.Classes.Add("merge-card");
        BindResource(card, Border.BackgroundProperty, "SurfaceBrush");
        card.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
        card.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var content = new StackPanel { Spacing = 6 };
        card.Child = content;

        var preview = new Panel { Height = 130 };
        content.Children.Add(preview);

        var previewFrame = new Border
        {
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
        };
        BindResource(previewFrame, Border.BackgroundProperty, "SurfaceAltBrush");
        preview.Children.Add(previewFrame);

        var previewContent = new Panel();
        previewFrame.Child = previewContent;

        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));
        previewContent.Children.Add(thumbnail);

        var extension = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        extension.Bind(TextBlock.TextProperty, new Binding("ExtensionLabel"));
        BindResource(extension, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        extension.Bind(Visual.IsVisibleProperty, new Binding("!HasThumbnail"));
        previewContent.Children.Add(extension);

        var badge = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(999),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4),
        };
        BindResource(badge, Border.BackgroundProperty, "AccentBrush");
        preview.Children.Add(badge);

        var position = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        position.Bind(TextBlock.TextProperty, new Binding("OrderLabel"));
        BindResource(position, TextBlock.ForegroundProperty, "OnAccentBrush");
        badge.Child = position;

        var remove = new Button
        {
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Margin = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(1),
        };
        BindResource(remove, Button.BackgroundProperty, "SurfaceBrush");
        BindResource(remove, Button.BorderBrushProperty, "SubtleBorderBrush");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        BindResource(remove, ToolTip.TipProperty, "home.queue_remove");
        remove.Bind(AutomationProperties.NameProperty, new Binding("RemoveAccessibleName"));
        remove.Content = new PathIcon
        {
            Width = 10,
            Height = 10,
            Data = this.FindResource("Icon.Close") as Geometry,
        };
        preview.Children.Add(remove);

        var fileName = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
        };
        fileName.Classes.Add("caption");
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        content.Children.Add(fileName);

        var details = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, -4, 0, 0),
        };
        details.Classes.Add("caption");
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Bind(Visual.IsVisibleProperty, new Binding("Details") { Converter = StringConverters.IsNotNullOrEmpty });
        content.Children.Add(details);

        return card;
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
