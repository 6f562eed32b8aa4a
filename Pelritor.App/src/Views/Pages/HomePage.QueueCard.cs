/*
 * Builds the card shown for each staged file in the queue list. It has a 130-unit preview with the
 * thumbnail or a format label, a numbered position badge at top-left, a remove button at
 * top-right, and a trimmed name caption underneath. Selection state, the tooltip, accessibility
 * position and size, and the remove command all come from bindings on the item, while colours and
 * radii come from dynamic resources. Dragging and clicking are handled by the page's pointer
 * handlers on the list, not by the card.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Pelritor.App.Views.Pages;

public partial class HomePage : UserControl
{
    /// <summary>
    /// The method is static, so it cannot search the page's resources; resource values come through
    /// dynamic resource bindings or the application-wide lookup.
    /// </summary>
    private static Control BuildQueueCard()
    {
        var card = new Border();
        card.Classes.Add("queue-card");
        // The "selected" class follows IsSelected, so styles can highlight the card the keyboard
        // and click handlers select.
        card.BindClass("selected", new Binding("IsSelected"), null);
        card.Width = 128.0;
        // The right and bottom margins of 12 give the spacing between cards when the list wraps
        // them into rows.
        card.Margin = new Thickness(0.0, 0.0, 12.0, 12.0);
        card.Padding = new Thickness(6.0);
        card.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("SoftRadius"));
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush"));
        // The move cursor signals that the card can be dragged to reorder the queue.
        card.Cursor = new Cursor(StandardCursorType.SizeAll);
        card.Bind(ToolTip.TipProperty, new Binding("Name"));
        card.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        // Position and SetSize give screen readers the card's place in the queue, for example item
        // 2 of 5.
        card.Bind(AutomationProperties.PositionInSetProperty, new Binding("Position"));
        card.Bind(AutomationProperties.SizeOfSetProperty, new Binding("SetSize"));

        var content = new StackPanel { Spacing = 6.0 };
        card.Child = content;

        var preview = new Panel { Height = 130.0 };
        content.Children.Add(preview);

        var thumbFrame = new Border();
        preview.Children.Add(thumbFrame);
        thumbFrame.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("SoftRadiusSmall"));
        thumbFrame.ClipToBounds = true;
        thumbFrame.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentFaintBrush"));

        var thumbPanel = new Panel();
        thumbFrame.Child = thumbPanel;

        var thumbnail = new Image();
        thumbPanel.Children.Add(thumbnail);
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnail.Stretch = Stretch.Uniform;
        thumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));

        var pageText = new TextBlock();
        thumbPanel.Children.Add(pageText);
        pageText.Bind(TextBlock.TextProperty, new Binding("FormatBadge"));
        pageText.FontSize = 14.0;
        pageText.FontWeight = FontWeight.Bold;
        pageText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
        pageText.HorizontalAlignment = HorizontalAlignment.Center;
        pageText.VerticalAlignment = VerticalAlignment.Center;
        // The format label stands in only when there is no thumbnail, so the two never overlap.
        pageText.Bind(Visual.IsVisibleProperty, new Binding("!HasThumbnail"));

        var badge = new Border();
        preview.Children.Add(badge);
        badge.Width = 26.0;
        badge.Height = 26.0;
        // A radius of 999 on a 26-unit square makes both the badge and the remove button round.
        badge.CornerRadius = new CornerRadius(999.0);
        badge.Margin = new Thickness(4.0);
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
        badge.HorizontalAlignment = HorizontalAlignment.Left;
        badge.VerticalAlignment = VerticalAlignment.Top;

        var badgeText = new TextBlock();
        badge.Child = badgeText;
        badgeText.Bind(TextBlock.TextProperty, new Binding("Position"));
        badgeText.FontSize = 12.0;
        badgeText.FontWeight = FontWeight.Bold;
        badgeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("OnAccentBrush"));
        badgeText.HorizontalAlignment = HorizontalAlignment.Center;
        badgeText.VerticalAlignment = VerticalAlignment.Center;

        var removeButton = new Button();
        preview.Children.Add(removeButton);
        removeButton.Width = 26.0;
        removeButton.Height = 26.0;
        removeButton.Padding = new Thickness(0.0);
        removeButton.CornerRadius = new CornerRadius(999.0);
        removeButton.Margin = new Thickness(4.0);
        removeButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush"));
        removeButton.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SubtleBorderBrush"));
        removeButton.BorderThickness = new Thickness(1.0);
        removeButton.HorizontalAlignment = HorizontalAlignment.Right;
        removeButton.VerticalAlignment = VerticalAlignment.Top;
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        // The tooltip text comes from a resource, while the accessible name is bound per item so
        // it can name the file being removed.
        removeButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("home.queue_remove"));
        removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveName"));

        var closeIcon = new PathIcon();
        removeButton.Content = closeIcon;
        closeIcon.Width = 10.0;
        closeIcon.Height = 10.0;
        // If no application is running, or the key is missing or is not a Geometry, the close icon
        // keeps no data and the button shows as an empty circle.
        if (Application.Current is { } application
            && application.TryFindResource("Icon.Close", out var iconResource)
            && iconResource is Geometry iconGeometry)
        {
            closeIcon.Data = iconGeometry;
        }

        var caption = new TextBlock();
        content.Children.Add(caption);
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The name is trimmed to the 128-unit card width; the full name is still available from
        // the card's tooltip.
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        caption.HorizontalAlignment = HorizontalAlignment.Center;

        return card;
    }
}
