using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Pelritor.App.Controls;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class MetadataWindow
{
    private static void BuildLayout(IServiceProvider serviceProvider, MetadataWindow window)
    {
        var nameScope = new NameScope();

        window[!Window.TitleProperty] = Resource("preset.metadata");
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Pelritor/Assets/Icons/pelritor.ico")));
        window.Width = 760;
        window.Height = 820;
        window.MinWidth = 520;
        window.MinHeight = 420;

        window.Resources.AddDeferred("Meta.Lock", sp => XamlClosure_20.Build_1(sp!));
        window.Resources.AddDeferred("Meta.Undo", sp => XamlClosure_20.Build_2(sp!));
        window.Resources.AddDeferred("Meta.Plus", sp => XamlClosure_20.Build_3(sp!));
        window.Resources.AddDeferred("Meta.Search", sp => XamlClosure_20.Build_4(sp!));

        var transparent = new ImmutableSolidColorBrush(0x00FFFFFFu);

        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("caption").Class("warning"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("WarningBrush")) }
        });
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("row"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 34d),
                new Setter(Panel.BackgroundProperty, transparent)
            }
        });
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("row").Class(":pointerover"))
        {
            Setters = { new Setter(Panel.BackgroundProperty, Resource("SurfaceAltBrush")) }
        });
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("row").Descendant().OfType<Button>().Class("remove"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0d) }
        });
        window.Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Grid>().Class("row").Class(":pointerover").Descendant().OfType<Button>().Class("remove"),
            x.OfType<Grid>().Class("row").Descendant().OfType<Button>().Class("remove").Class(":focus-visible")))
        {
            Setters = { new Setter(Visual.OpacityProperty, 1d) }
        });
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("row").Class("removed"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.55) }
        });
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("row").Class("removed").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough) }
        });
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("row").Class("removed").Descendant().OfType<SelectableTextBlock>())
        {
            Setters = { new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough) }
        });
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("value"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4, 6, 4)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Ibeam))
            }
        });
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("value").Class("changed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Resource("AccentBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(3, 0, 0, 0))
            }
        });
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("value").Class("changed").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold) }
        });

        var root = new Panel();
        window.Content = root;

        var editor = new DockPanel();
        editor.Bind(Visual.IsVisibleProperty, new Binding("HasMessage"));
        root.Children.Add(editor);

        // Footer with notes, removal options and the main actions
        var footer = new Border
        {
            Padding = new Thickness(20, 12, 20, 12),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        footer[!Border.BorderBrushProperty] = Resource("SubtleBorderBrush");
        footer[!Border.BackgroundProperty] = Resource("SurfaceBrush");
        editor.Children.Add(footer);

        var footerStack = new StackPanel { Spacing = 8 };
        footer.Child = footerStack;

        var errorText = new TextBlock { Classes = { "caption", "danger" }, TextWrapping = TextWrapping.Wrap };
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
        AutomationProperties.SetLiveSetting(errorText, AutomationLiveSetting.Polite);
        errorText.Bind(Visual.IsVisibleProperty, new Binding("ErrorText") { Converter = StringConverters.IsNotNullOrEmpty });
        footerStack.Children.Add(errorText);

        var pdfNote = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
        pdfNote[!TextBlock.TextProperty] = Resource("metadata.pdf_note");
        pdfNote.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("IsPdfWithoutBackup"),
                new Binding("HasEntries")
            }
        });
        footerStack.Children.Add(pdfNote);

        var pendingNotice = new TextBlock { Classes = { "caption", "warning" }, TextWrapping = TextWrapping.Wrap };
        pendingNotice.Bind(TextBlock.TextProperty, new Binding("PendingNotice"));
        pendingNotice.Bind(Visual.IsVisibleProperty, new Binding("PendingNotice") { Converter = StringConverters.IsNotNullOrEmpty });
        footerStack.Children.Add(pendingNotice);

        var statusText = new TextBlock { Classes = { "caption", "warning" }, TextWrapping = TextWrapping.Wrap };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusText.Bind(Visual.IsVisibleProperty, new Binding("StatusText") { Converter = StringConverters.IsNotNullOrEmpty });
        footerStack.Children.Add(statusText);

        var removalRow = new DockPanel();
        removalRow.Bind(Visual.IsVisibleProperty, new Binding("HasEntries"));
        footerStack.Children.Add(removalRow);

        var replaceBox = new CheckBox
        {
            Name = "ReplaceBox",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        nameScope.Register("ReplaceBox", replaceBox);
        DockPanel.SetDock(replaceBox, Dock.Right);
        replaceBox[!ContentControl.ContentProperty] = Resource("metadata.replace");
        replaceBox.Bind(ToggleButton.IsCheckedProperty, new Binding("ReplaceOriginal"));
        replaceBox[!ToolTip.TipProperty] = Resource("metadata.replace_hint");
        removalRow.Children.Add(replaceBox);

        var removalButtons = new WrapPanel();
        removalRow.Children.Add(removalButtons);

        var removeLocationButton = new Button { Margin = new Thickness(0, 0, 8, 0) };
        removeLocationButton[!ContentControl.ContentProperty] = Resource("metadata.remove_location");
        removeLocationButton.Bind(Button.CommandProperty, new Binding("RemoveLocationCommand"));
        removalButtons.Children.Add(removeLocationButton);

        var removeAllButton = new Button();
        removeAllButton[!ContentControl.ContentProperty] = Resource("metadata.remove_all");
        removeAllButton.Bind(Button.CommandProperty, new Binding("RemoveAllCommand"));
        removeAllButton[!ToolTip.TipProperty] = Resource("metadata.remove_all_hint");
        removalButtons.Children.Add(removeAllButton);

        var actionRow = new DockPanel();
        footerStack.Children.Add(actionRow);

        var actionButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        DockPanel.SetDock(actionButtons, Dock.Right);
        actionRow.Children.Add(actionButtons);

        var skipButton = new Button();
        skipButton[!ContentControl.ContentProperty] = Resource("crop.skip");
        skipButton.Bind(Button.CommandProperty, new Binding("SkipCommand"));
        skipButton.Bind(Visual.IsVisibleProperty, new Binding("IsBatch"));
        actionButtons.Children.Add(skipButton);

        var closeButton = new Button { Name = "CloseButton" };
        nameScope.Register("CloseButton", closeButton);
        closeButton[!ContentControl.ContentProperty] = Resource("common.close");
        closeButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        actionButtons.Children.Add(closeButton);

        var saveButton = new Button { Name = "SaveButton", Classes = { "accent" } };
        nameScope.Register("SaveButton", saveButton);
        saveButton.Bind(ContentControl.ContentProperty, new Binding("ApplyText"));
        saveButton.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        saveButton.Bind(Visual.IsVisibleProperty, new Binding("HasEntries"));
        actionButtons.Children.Add(saveButton);

        var noticePill = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        noticePill[!Border.BackgroundProperty] = Resource("AccentSoftBrush");
        noticePill.Bind(Visual.IsVisibleProperty, new Binding("HasNotice"));
        actionRow.Children.Add(noticePill);

        var noticeText = new TextBlock { FontSize = 12 };
        noticeText.Bind(TextBlock.TextProperty, new Binding("NoticeText"));
        AutomationProperties.SetLiveSetting(noticeText, AutomationLiveSetting.Polite);
        noticePill.Child = noticeText;

        var keysCaption = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
        keysCaption[!TextBlock.TextProperty] = Resource("metadata.keys");
        keysCaption.Bind(Visual.IsVisibleProperty, new Binding("HasEntries"));
        footerStack.Children.Add(keysCaption);

        // Body with file header, install hint, search box and field list
        var body = new DockPanel { Margin = new Thickness(20, 18, 20, 8) };
        editor.Children.Add(body);

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);

        var thumbnailFrame = new Border
        {
            Width = 88,
            Height = 66,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 14, 0),
            ClipToBounds = true
        };
        DockPanel.SetDock(thumbnailFrame, Dock.Left);
        thumbnailFrame[!Border.BackgroundProperty] = Resource("SurfaceAltBrush");
        header.Children.Add(thumbnailFrame);

        var thumbnailPanel = new Panel();
        thumbnailFrame.Child = thumbnailPanel;

        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnailPanel.Children.Add(thumbnail);

        var fileIcon = new PathIcon
        {
            Width = 24,
            Height = 24,
            Data = FindStaticResource(window, "Icon.File") as Geometry
        };
        fileIcon[!TemplatedControl.ForegroundProperty] = Resource("TextSecondaryBrush");
        fileIcon.Bind(Visual.IsVisibleProperty, new Binding("Thumbnail") { Converter = ObjectConverters.IsNull });
        thumbnailPanel.Children.Add(fileIcon);

        var headerInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        header.Children.Add(headerInfo);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        headerInfo.Children.Add(titleRow);

        var fileName = new TextBlock { Classes = { "h2" }, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 460 };
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        titleRow.Children.Add(fileName);

        var batchBadge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        batchBadge[!Border.BackgroundProperty] = Resource("SurfaceAltBrush");
        batchBadge.Bind(Visual.IsVisibleProperty, new Binding("IsBatch"));
        titleRow.Children.Add(batchBadge);

        var batchPosition = new TextBlock { Classes = { "caption" } };
        batchPosition.Bind(TextBlock.TextProperty, new Binding("BatchPosition"));
        batchBadge.Child = batchPosition;

        var fileDetails = new TextBlock { Classes = { "caption" } };
        fileDetails.Bind(TextBlock.TextProperty, new Binding("FileDetails"));
        headerInfo.Children.Add(fileDetails);

        var installHint = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(installHint, Dock.Top);
        installHint[!Border.BackgroundProperty] = Resource("SurfaceAltBrush");
        installHint.Bind(Visual.IsVisibleProperty, new Binding("ShowInstallHint"));
        body.Children.Add(installHint);

        var installRow = new DockPanel();
        installHint.Child = installRow;

        var installButton = new Button
        {
            Classes = { "accent" },
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(12, 0, 0, 0)
        };
        DockPanel.SetDock(installButton, Dock.Right);
        installButton[!ContentControl.ContentProperty] = Resource("metadata.install");
        installButton.Bind(Button.CommandProperty, new Binding("InstallCommand"));
        installButton.Bind(Visual.IsVisibleProperty, new Binding("CanInstall"));
        installRow.Children.Add(installButton);

        var installText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        installText.Bind(TextBlock.TextProperty, new Binding("InstallHintText"));
        AutomationProperties.SetLiveSetting(installText, AutomationLiveSetting.Polite);
        installRow.Children.Add(installText);

        var searchPanel = new Panel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(searchPanel, Dock.Top);
        body.Children.Add(searchPanel);

        var search = new TextBox { Name = "Search", Padding = new Thickness(32, 6, 8, 6) };
        nameScope.Register("Search", search);
        search.Bind(TextBox.TextProperty, new Binding("SearchText"));
        search[!TextBox.PlaceholderTextProperty] = Resource("metadata.search");
        search[!AutomationProperties.NameProperty] = Resource("metadata.search");
        searchPanel.Children.Add(search);

        var searchIcon = new PathIcon
        {
            Width = 14,
            Height = 14,
            Data = FindStaticResource(window, "Meta.Search") as Geometry,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(11, 0, 0, 0),
            IsHitTestVisible = false
        };
        searchIcon[!TemplatedControl.ForegroundProperty] = Resource("TextSecondaryBrush");
        searchPanel.Children.Add(searchIcon);

        var fieldsPanel = new Panel();
        body.Children.Add(fieldsPanel);

        var emptyText = new TextBlock
        {
            Classes = { "caption" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        emptyText[!TextBlock.TextProperty] = Resource("metadata.empty");
        emptyText.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        fieldsPanel.Children.Add(emptyText);

        var fields = new ScrollViewer { Name = "Fields" };
        nameScope.Register("Fields", fields);
        fieldsPanel.Children.Add(fields);

        var groups = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MetadataGroupViewModel>((_, _) => (Control)XamlClosure_20.Build_5(serviceProvider))
        };
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));
        fields.Content = groups;

        // Summary card shown after processing
        var summaryCard = new Border
        {
            Classes = { "card" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 540,
            Margin = new Thickness(24),
            Padding = new Thickness(26, 24, 26, 24)
        };
        summaryCard.Bind(Visual.IsVisibleProperty, new Binding("HasSummary"));
        root.Children.Add(summaryCard);

        var summaryStack = new StackPanel { Spacing = 14 };
        summaryCard.Child = summaryStack;

        var ring = new CropSummaryRing
        {
            Width = 112,
            Height = 112,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        ring.Bind(CropSummaryRing.DoneProperty, new Binding("Done"));
        ring.Bind(CropSummaryRing.SkippedProperty, new Binding("Skipped"));
        ring.Bind(CropSummaryRing.FailedProperty, new Binding("Failed"));
        ring[!CropSummaryRing.AccentBrushProperty] = Resource("AccentBrush");
        ring[!CropSummaryRing.MutedBrushProperty] = Resource("TextSecondaryBrush");
        ring[!CropSummaryRing.DangerBrushProperty] = Resource("DangerBrush");
        ring[!CropSummaryRing.HubBrushProperty] = Resource("SurfaceBrush");
        ring[!CropSummaryRing.ForegroundProperty] = Resource("TextPrimaryBrush");
        summaryStack.Children.Add(ring);

        var summaryTitle = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        summaryTitle.Bind(TextBlock.TextProperty, new Binding("SummaryTitle"));
        summaryTitle[!TextBlock.ForegroundProperty] = Resource("TextPrimaryBrush");
        summaryStack.Children.Add(summaryTitle);

        var summaryBox = new Border { Padding = new Thickness(14, 10, 14, 10) };
        summaryBox[!Border.BackgroundProperty] = Resource("SurfaceAltBrush");
        summaryBox[!Border.CornerRadiusProperty] = Resource("SoftRadiusSmall");
        summaryStack.Children.Add(summaryBox);

        var summaryScroll = new ScrollViewer { MaxHeight = 220 };
        summaryBox.Child = summaryScroll;

        var summaryLines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)XamlClosure_20.Build_7(serviceProvider))
        };
        summaryLines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Summary"));
        summaryScroll.Content = summaryLines;

        var closeSummaryButton = new Button
        {
            Name = "CloseSummaryButton",
            Classes = { "accent", "primary" },
            HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 120,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        nameScope.Register("CloseSummaryButton", closeSummaryButton);
        closeSummaryButton[!ContentControl.ContentProperty] = Resource("common.close");
        closeSummaryButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        summaryStack.Children.Add(closeSummaryButton);

        NameScope.SetNameScope(window, nameScope);
        nameScope.Complete();
    }

    private static IBinding Resource(string key) => new DynamicResourceExtension(key);

    private static object? FindStaticResource(MetadataWindow window, string key) =>
        window.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
}
