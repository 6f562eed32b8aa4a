/*
 * Builds the control tree for one preset card in the gallery: a 210-wide card with a thumbnail,
 * title, language badge, byline, likes and downloads counts, and tags. No value is read from an
 * item directly; every one comes from a binding path, so the same tree fits whatever item becomes
 * its DataContext. BuildStat supplies the small icon-and-number pairs. The tags reuse
 * TagPanelTemplate and TagTemplate, which the detail pane uses as well.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Pelritor.Engines;
using System.Collections.Concurrent;

namespace Pelritor.App.Views;

public partial class PresetGalleryWindow : Window
{
    private Control BuildPresetCard()
    {
        var card = new Border { Width = 210 };
        card.Classes.Add("galleryCard");

        var content = new StackPanel();
        card.Child = content;

        var picture = new Border { Height = 118 };
        picture.Classes.Add("picture");
        // UniformToFill fills the fixed 118-high picture and crops whatever overflows.
        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Thumb"));
        picture.Child = image;
        content.Children.Add(picture);

        var details = new StackPanel
        {
            Margin = new Thickness(10, 8, 10, 10),
            Spacing = 2
        };
        content.Children.Add(details);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Following Text.Direction lets right-to-left titles lay out from the right.
        title.Bind(Visual.FlowDirectionProperty, new Binding("Text.Direction"));
        details.Children.Add(title);

        var language = new Border();
        language.Classes.Add("language");
        // The badge shows the short Badge text, while its tooltip and screen-reader name get the
        // fuller BadgeText; it is hidden when Text.HasBadge is false.
        language.Bind(Visual.IsVisibleProperty, new Binding("Text.HasBadge"));
        language.Bind(ToolTip.TipProperty, new Binding("Text.BadgeText"));
        language.Bind(AutomationProperties.NameProperty, new Binding("Text.BadgeText"));
        var languageCode = new TextBlock();
        languageCode.Bind(TextBlock.TextProperty, new Binding("Text.Badge"));
        language.Child = languageCode;
        details.Children.Add(language);

        var caption = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Byline"));
        details.Children.Add(caption);

        var stats = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // Likes and downloads hide together when HasStats is false.
        stats.Bind(Visual.IsVisibleProperty, new Binding("HasStats"));
        stats.Children.Add(BuildStat("Icon.Heart", "Likes"));
        stats.Children.Add(BuildStat("Icon.Download", "Downloads"));
        details.Children.Add(stats);

        var tags = new ItemsControl
        {
            Margin = new Thickness(0, 4, 0, 0),
            ItemsPanel = TagPanelTemplate,
            ItemTemplate = TagTemplate
        };
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        details.Children.Add(tags);

        return card;
    }

    private Control BuildStat(string iconKey, string textPath)
    {
        var stat = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };

        // The as-cast leaves Data null when the key does not name a Geometry, giving an empty icon
        // instead of an error.
        var icon = new PathIcon
        {
            Width = 11,
            Height = 11,
            Data = this.FindResource(iconKey) as Geometry
        };
        // Bound through the resource observable, so the icon follows TextSecondaryBrush if that
        // resource changes later.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextSecondaryBrush"));
        stat.Children.Add(icon);

        var text = new TextBlock();
        text.Classes.Add("caption");
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        stat.Children.Add(text);

        return stat;
    }
}
