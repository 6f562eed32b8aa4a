/*
 * Builds the detail pane for a gallery entry as one DockPanel. A footer pinned at the bottom holds
 * warnings, the accept-risk checkbox, the install status, and the comments and install buttons.
 * Above it, a vertical scroller holds the large picture, thumbnail strip, title, language badge,
 * byline, description, tags, the summary of bundled presets and the license. The footer is added
 * before the scroller so it docks first and the scroller fills the rest. Labels come from dynamic
 * resources, values from bindings against the entry's DataContext, and static helpers build the
 * items of the warning, thumbnail and summary lists.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class PresetGalleryWindow : Window
{
    private Control BuildPresetDetail(INameScope nameScope)
    {
        var root = new DockPanel();

        var footer = new StackPanel { Margin = new Thickness(18, 10, 18, 16), Spacing = 8 };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var warningPanel = new Border { Name = "WarningPanel" };
        // Registering in nameScope, not only setting Name, is what makes the control findable by
        // name in that scope.
        nameScope.Register("WarningPanel", warningPanel);
        warningPanel.Classes.Add("warnings");
        // The "high" class is on while HasHighWarnings is true, so styles can set serious warnings
        // apart; the panel itself shows only when HasWarnings is true.
        warningPanel.BindClass("high", new Binding("HasHighWarnings"), null);
        warningPanel.Bind(Visual.IsVisibleProperty, new Binding("HasWarnings"));
        footer.Children.Add(warningPanel);

        var warningContent = new StackPanel { Spacing = 6 };
        warningPanel.Child = warningContent;

        var warningHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        warningContent.Children.Add(warningHeader);
        warningHeader.Children.Add(new PathIcon { Width = 14, Height = 14, Data = this.FindResource("Icon.Alert") as Geometry });
        var warningTitle = new TextBlock { FontWeight = FontWeight.SemiBold };
        warningTitle.Bind(TextBlock.TextProperty, new DynamicResourceExtension("gallery.warnings_title"));
        warningHeader.Children.Add(warningTitle);

        // Each warning is rendered by BuildWarningItem from the values it has when its row is
        // built.
        var warningList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PresetGalleryWarning>(BuildWarningItem)
        };
        warningList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Warnings"));
        warningContent.Children.Add(warningList);

        var acceptRisk = new CheckBox { Name = "AcceptRisk" };
        nameScope.Register("AcceptRisk", acceptRisk);
        // The checkbox appears only for high warnings, and its IsChecked binding, two-way by
        // default on toggle buttons, writes the user's choice back to WarningsAccepted.
        acceptRisk.Bind(Visual.IsVisibleProperty, new Binding("HasHighWarnings"));
        acceptRisk.Bind(ToggleButton.IsCheckedProperty, new Binding("WarningsAccepted"));
        // The automation name uses the same resource key as the visible text, so screen readers
        // announce the same label.
        acceptRisk.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension("gallery.accept_risk"));
        var acceptRiskText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        acceptRiskText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("gallery.accept_risk"));
        acceptRisk.Content = acceptRiskText;
        warningContent.Children.Add(acceptRisk);

        var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        statusText.Bind(TextBlock.TextProperty, new Binding("InstallMessage"));
        // IsNotNull hides the status only for null; an empty InstallMessage still keeps the line
        // visible.
        statusText.Bind(Visual.IsVisibleProperty, new Binding("InstallMessage") { Converter = ObjectConverters.IsNotNull });
        footer.Children.Add(statusText);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        footer.Children.Add(buttons);

        var commentsButton = new Button { Name = "CommentsButton" };
        nameScope.Register("CommentsButton", commentsButton);
        commentsButton.Bind(Button.CommandProperty, new Binding("OpenCommentsCommand"));
        // The comments button appears only when Entry.Discussion is non-null.
        commentsButton.Bind(Visual.IsVisibleProperty, new Binding("Entry.Discussion") { Converter = ObjectConverters.IsNotNull });
        // The button content is a panel of icon and text, so the automation name is set separately
        // from the same resource key; the install button below follows the same pattern.
        commentsButton.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension("gallery.comments"));
        var commentsContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        commentsContent.Children.Add(new PathIcon { Width = 13, Height = 13, Data = this.FindResource("Icon.GitHub") as Geometry });
        var commentsText = new TextBlock();
        commentsText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("gallery.comments"));
        commentsContent.Children.Add(commentsText);
        commentsButton.Content = commentsContent;
        buttons.Children.Add(commentsButton);

        var installButton = new Button { Name = "InstallButton" };
        nameScope.Register("InstallButton", installButton);
        installButton.Classes.Add("accent");
        installButton.Bind(Button.CommandProperty, new Binding("InstallCommand"));
        installButton.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension("gallery.install"));
        var installContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        installContent.Children.Add(new PathIcon { Width = 13, Height = 13, Data = this.FindResource("Icon.Download") as Geometry });
        var installText = new TextBlock();
        installText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("gallery.install"));
        installContent.Children.Add(installText);
        installButton.Content = installContent;
        buttons.Children.Add(installButton);

        // With horizontal scrolling disabled, the content is held to the pane's width, which lets
        // the wrapping texts wrap instead of growing sideways.
        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        root.Children.Add(scroller);

        var details = new StackPanel { Margin = new Thickness(18, 18, 18, 6), Spacing = 8 };
        scroller.Content = details;

        var picture = new Border { Height = 206 };
        picture.Classes.Add("picture");
        picture.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("SoftRadiusSmall"));
        // Uniform shows the whole image inside the 206-high area, unlike the cropping
        // UniformToFill used on cards.
        var pictureImage = new Image { Stretch = Stretch.Uniform };
        pictureImage.Bind(Image.SourceProperty, new Binding("ShownImage.Bitmap"));
        // ShownImage.Name becomes the image's screen-reader name.
        pictureImage.Bind(AutomationProperties.NameProperty, new Binding("ShownImage.Name"));
        picture.Child = pictureImage;
        details.Children.Add(picture);

        var thumbnails = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(BuildThumbnailPanel),
            ItemTemplate = new FuncDataTemplate<PresetGalleryImageViewModel>(BuildThumbnail)
        };
        thumbnails.Bind(ItemsControl.ItemsSourceProperty, new Binding("Images"));
        // The strip appears only when HasSeveralImages is true.
        thumbnails.Bind(Visual.IsVisibleProperty, new Binding("HasSeveralImages"));
        details.Children.Add(thumbnails);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Title and description both follow Text.Direction, so right-to-left texts lay out from
        // the right.
        title.Bind(Visual.FlowDirectionProperty, new Binding("Text.Direction"));
        details.Children.Add(title);

        var language = new Border();
        language.Classes.Add("language");
        language.Bind(Visual.IsVisibleProperty, new Binding("Text.HasBadge"));
        language.Bind(ToolTip.TipProperty, new Binding("Text.BadgeText"));
        language.Bind(AutomationProperties.NameProperty, new Binding("Text.BadgeText"));
        var languageCode = new TextBlock();
        languageCode.Bind(TextBlock.TextProperty, new Binding("Text.Badge"));
        language.Child = languageCode;
        details.Children.Add(language);

        var byline = new StackPanel { Spacing = 2 };
        var author = new TextBlock();
        author.Classes.Add("caption");
        author.Bind(TextBlock.TextProperty, new Binding("Byline"));
        byline.Children.Add(author);
        var updated = new TextBlock();
        updated.Classes.Add("caption");
        // updated shows Stats and hides together with HasStats.
        updated.Bind(TextBlock.TextProperty, new Binding("Stats"));
        updated.Bind(Visual.IsVisibleProperty, new Binding("HasStats"));
        byline.Children.Add(updated);
        details.Children.Add(byline);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(Visual.FlowDirectionProperty, new Binding("Text.Direction"));
        details.Children.Add(description);

        var tags = new ItemsControl
        {
            ItemsPanel = TagPanelTemplate,
            ItemTemplate = TagTemplate
        };
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        details.Children.Add(tags);

        var whatLabel = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        whatLabel.Classes.Add("label");
        whatLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("gallery.what"));
        details.Children.Add(whatLabel);

        var summaryIntro = new TextBlock { TextWrapping = TextWrapping.Wrap };
        summaryIntro.Classes.Add("caption");
        summaryIntro.Bind(TextBlock.TextProperty, new Binding("Donut"));
        // The Donut text introduces the summary list and is hidden while null.
        summaryIntro.Bind(Visual.IsVisibleProperty, new Binding("Donut") { Converter = ObjectConverters.IsNotNull });
        details.Children.Add(summaryIntro);

        var summary = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(BuildSummaryPanel),
            ItemTemplate = new FuncDataTemplate<PresetGallerySummary>(BuildSummaryItem)
        };
        // Each item of Presets becomes one block from BuildSummaryItem, stacked 6 apart by
        // BuildSummaryPanel.
        summary.Bind(ItemsControl.ItemsSourceProperty, new Binding("Presets"));
        details.Children.Add(summary);

        var summaryNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        summaryNote.Classes.Add("caption");
        summaryNote.Bind(TextBlock.TextProperty, new Binding("SummaryNote"));
        // SummaryNote shows only when it is non-null; an empty string still shows.
        summaryNote.Bind(Visual.IsVisibleProperty, new Binding("SummaryNote") { Converter = ObjectConverters.IsNotNull });
        details.Children.Add(summaryNote);

        var footnote = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        footnote.Classes.Add("caption");
        footnote.Bind(TextBlock.TextProperty, new Binding("License"));
        details.Children.Add(footnote);

        return root;
    }

    private static Control BuildWarningItem(PresetGalleryWarning warning, INameScope _)
    {
        // The text is assigned once rather than bound, so later changes to the warning object are
        // not reflected in this row; high warnings are set in semibold.
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "• " + warning.Text };
        if (warning.IsHigh)
            text.FontWeight = FontWeight.SemiBold;
        return text;
    }

    private static Panel BuildThumbnailPanel() => new WrapPanel();

    /// <summary>A small picture that shows itself large when clicked.</summary>
    private static Control BuildThumbnail(PresetGalleryImageViewModel image, INameScope _)
    {
        // Each thumbnail is a 64x40 button whose right and bottom margins space the buttons inside
        // the WrapPanel.
        var button = new Button
        {
            Width = 64,
            Height = 40,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 6),
            CommandParameter = image,
            Content = new Image { Stretch = Stretch.UniformToFill, [!Image.SourceProperty] = new Binding("Bitmap") },
        };
        // The command comes from the DataContext of the enclosing ItemsControl, the pane's own
        // context, while CommandParameter is this thumbnail's image view model, so
        // ShowImageCommand learns which image to show. The inner Image binds Bitmap against the
        // item it inherits.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ShowImageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        button.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        return button;
    }

    private static Panel BuildSummaryPanel() => new StackPanel { Spacing = 6 };

    /// <summary>One preset of the bundle: its name, what it does and what its options add.</summary>
    private static Control BuildSummaryItem(PresetGallerySummary summary, INameScope _)
    {
        // Name and What are always shown; the caption with Options is added only when HasOptions
        // is true, and all values are set once rather than bound.
        var item = new StackPanel { Spacing = 1 };
        item.Children.Add(new TextBlock { Text = summary.Name, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        item.Children.Add(new TextBlock { Text = summary.What, TextWrapping = TextWrapping.Wrap });
        if (summary.HasOptions)
            item.Children.Add(new TextBlock { Classes = { "caption" }, Text = summary.Options, TextWrapping = TextWrapping.Wrap });
        return item;
    }
}
