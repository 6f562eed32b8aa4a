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
    public PresetGalleryWindow()
    {
        AvaloniaXamlLoader.Load(this);
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    private Control BuildPresetDetail(INameScope nameScope)
    {
        var root = new DockPanel();

        var footer = new StackPanel { Margin = new Thickness(18, 10, 18, 16), Spacing = 8 };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var warningPanel = new Border { Name = "WarningPanel" };
        nameScope.Register("WarningPanel", warningPanel);
        warningPanel.Classes.Add("warnings");
        warningPanel.BindClass("high", new Binding("HasHighRisk"), null);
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

        var warningList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PresetGalleryWarning>(BuildWarningItem)
        };
        warningList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Warnings"));
        warningContent.Children.Add(warningList);

        var acceptRisk = new CheckBox { Name = "AcceptRisk" };
        nameScope.Register("AcceptRisk", acceptRisk);
        acceptRisk.Bind(Visual.IsVisibleProperty, new Binding("HasHighRisk"));
        acceptRisk.Bind(ToggleButton.IsCheckedProperty, new Binding("RiskAccepted"));
        acceptRisk.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension("gallery.accept_risk"));
        var acceptRiskText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        acceptRiskText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("gallery.accept_risk"));
        acceptRisk.Content = acceptRiskText;
        warningContent.Children.Add(acceptRisk);

        var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        statusText.Bind(Visual.IsVisibleProperty, new Binding("StatusMessage") { Converter = ObjectConverters.IsNotNull });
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
        commentsButton.Bind(Visual.IsVisibleProperty, new Binding("HasComments"));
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

        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        root.Children.Add(scroller);

        var details = new StackPanel { Margin = new Thickness(18, 18, 18, 6), Spacing = 8 };
        scroller.Content = details;

        var picture = new Border { Height = 206 };
        picture.Classes.Add("picture");
        picture.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("SoftRadiusSmall"));
        var pictureImage = new Image { Stretch = Stretch.Uniform };
        pictureImage.Bind(Image.SourceProperty, new Binding("SelectedImage.Bitmap"));
        pictureImage.Bind(AutomationProperties.NameProperty, new Binding("SelectedImage.Description"));
        picture.Child = pictureImage;
        details.Children.Add(picture);

        var thumbnails = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(BuildThumbnailPanel),
            ItemTemplate = new FuncDataTemplate<PresetGalleryImageViewModel>(BuildThumbnail)
        };
        thumbnails.Bind(ItemsControl.ItemsSourceProperty, new Binding("Images"));
        thumbnails.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleImages"));
        details.Children.Add(thumbnails);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(Visual.FlowDirectionProperty, new Binding("Language.FlowDirection"));
        details.Children.Add(title);

        var language = new Border();
        language.Classes.Add("language");
        language.Bind(Visual.IsVisibleProperty, new Binding("Language.ShowBadge"));
        language.Bind(ToolTip.TipProperty, new Binding("Language.DisplayName"));
        language.Bind(AutomationProperties.NameProperty, new Binding("Language.DisplayName"));
        var languageCode = new TextBlock();
        languageCode.Bind(TextBlock.TextProperty, new Binding("Language.Code"));
        language.Child = languageCode;
        details.Children.Add(language);

        var byline = new StackPanel { Spacing = 2 };
        var author = new TextBlock();
        author.Classes.Add("caption");
        author.Bind(TextBlock.TextProperty, new Binding("Author"));
        byline.Children.Add(author);
        var updated = new TextBlock();
        updated.Classes.Add("caption");
        updated.Bind(TextBlock.TextProperty, new Binding("UpdatedText"));
        updated.Bind(Visual.IsVisibleProperty, new Binding("HasUpdatedText"));
        byline.Children.Add(updated);
        details.Children.Add(byline);

        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(Visual.FlowDirectionProperty, new Binding("Language.FlowDirection"));
        details.Children.Add(description);

        var tags = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(BuildTagPanel),
            ItemTemplate = new FuncDataTemplate<string>(BuildTag)
        };
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        details.Children.Add(tags);

        var whatLabel = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        whatLabel.Classes.Add("label");
        whatLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("gallery.what"));
        details.Children.Add(whatLabel);

        var summaryIntro = new TextBlock { TextWrapping = TextWrapping.Wrap };
        summaryIntro.Classes.Add("caption");
        summaryIntro.Bind(TextBlock.TextProperty, new Binding("SummaryIntro"));
        summaryIntro.Bind(Visual.IsVisibleProperty, new Binding("SummaryIntro") { Converter = ObjectConverters.IsNotNull });
        details.Children.Add(summaryIntro);

        var summary = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(BuildSummaryPanel),
            ItemTemplate = new FuncDataTemplate<PresetGallerySummary>(BuildSummaryItem)
        };
        summary.Bind(ItemsControl.ItemsSourceProperty, new Binding("Summary"));
        details.Children.Add(summary);

        var summaryNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        summaryNote.Classes.Add("caption");
        summaryNote.Bind(TextBlock.TextProperty, new Binding("SummaryNote"));
        summaryNote.Bind(Visual.IsVisibleProperty, new Binding("SummaryNote") { Converter = ObjectConverters.IsNotNull });
        details.Children.Add(summaryNote);

        var footnote = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        footnote.Classes.Add("caption");
        footnote.Bind(TextBlock.TextProperty, new Binding("Footnote"));
        details.Children.Add(footnote);

        return root;
    }
}
