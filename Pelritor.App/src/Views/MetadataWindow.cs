/*
 * Builds the metadata editor window entirely in code, with no XAML. InitializeComponent calls
 * BuildLayout, which sets the window properties and icon geometries, adds selector styles for
 * field rows and value buttons, and then builds two overlapping layers: the editor and the
 * finished summary card. Almost every control is bound by property-name paths to the window's
 * inherited DataContext, and the view model drives visibility, text and commands. Text and brushes
 * come in as dynamic resources, so they follow resource changes. The named controls are registered
 * in a NameScope that is attached and completed at the very end, and only then can
 * InitializeComponent look up Search by name.
 */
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
    /// <summary>
    /// Holds null until InitializeComponent runs, so anything that reads it must wait until after
    /// construction.
    /// </summary>
    private TextBox Search = null!;

    /// <summary>
    /// The order of these two steps is required: Get looks the name up in the NameScope that
    /// BuildLayout attaches at its end, so the lookup cannot work before BuildLayout has run.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout(this);
        Search = this.Get<TextBox>("Search");
    }

    /// <summary>
    /// Static so that every reference to the window passes through the parameter. Resources and
    /// styles are added before any control is built, so the first template application and the
    /// FindStaticResource call for Meta.Search already see them.
    /// </summary>
    private static void BuildLayout(MetadataWindow window)
    {
        // Collects every named control as it is created. It is attached to the window only at the
        // end, after all registrations.
        var nameScope = new NameScope();

        // The indexer with ! binds the title to a DynamicResourceExtension, so the title changes
        // whenever the resource value under that key changes.
        window[!Window.TitleProperty] = Resource("preset.metadata");
        // AssetLoader.Open throws if the embedded asset is missing, which stops the window from
        // being built.
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Pelritor/Assets/Icons/pelritor.ico")));
        window.Width = 760;
        window.Height = 820;
        window.MinWidth = 520;
        window.MinHeight = 420;

        // The icon geometries are parsed once into window resources, so descendants and
        // FindStaticResource can find them by key.
        window.Resources["Meta.Lock"] = Geometry.Parse("M6 10V7a6 6 0 0 1 12 0v3h1v12H5V10Zm2 0h8V7a4 4 0 0 0-8 0Z");
        window.Resources["Meta.Undo"] = Geometry.Parse("M9 5 3 10l6 5v-4h6a4 4 0 0 1 0 8h-3v2h3a6 6 0 0 0 0-12H9Z");
        window.Resources["Meta.Plus"] = Geometry.Parse("M11 4h2v7h7v2h-7v7h-2v-7H4v-2h7Z");
        window.Resources["Meta.Search"] = Geometry.Parse("M10 3a7 7 0 0 1 5.6 11.2l5.1 5.1-1.4 1.4-5.1-5.1A7 7 0 1 1 10 3m0 2a5 5 0 1 0 0 10 5 5 0 0 0 0-10");

        // The ARGB value has an alpha of zero, which makes the brush fully transparent. A
        // transparent brush still counts for hit testing, which a null background does not.
        var transparent = new ImmutableSolidColorBrush(0x00FFFFFFu);

        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("caption").Class("warning"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Resource("WarningBrush")) }
        });
        // Rows get a transparent rather than a null background so the pointer registers over their
        // empty gaps, and the :pointerover highlight below then covers the whole row.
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
        // Remove buttons are hidden through opacity rather than IsVisible, so they keep their
        // layout space and rows do not reflow when a button appears.
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("row").Descendant().OfType<Button>().Class("remove"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0d) }
        });
        // This style is added after the opacity 0 style and matches the same buttons, so it wins:
        // the button shows when its row is hovered or when it has keyboard focus, and keyboard
        // users can still see it while tabbing.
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
        // OfType matches the exact type only, so SelectableTextBlock needs its own style below to
        // receive the same strikethrough.
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("row").Class("removed").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough) }
        });
        window.Styles.Add(new Style(x => x.OfType<Grid>().Class("row").Class("removed").Descendant().OfType<SelectableTextBlock>())
        {
            Setters = { new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough) }
        });
        // The value buttons are styled to look like plain text with an I-beam cursor, so each one
        // reads as an editable field.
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
        // This style comes after the base value style and both set BorderThickness, so for changed
        // buttons the later setter wins. The result is a 3-pixel accent bar on the left edge only.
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

        // The root Panel stacks the editor and the summary card in the same cell. Which of them
        // shows depends only on the IsEditing and IsFinished bindings.
        var root = new Panel();
        window.Content = root;

        var editor = new DockPanel();
        // Bindings here have no explicit source, so they resolve against the DataContext that the
        // editor inherits from the window.
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        root.Children.Add(editor);

        // Footer with notes, removal options and the main actions
        var footer = new Border
        {
            Padding = new Thickness(20, 12, 20, 12),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // In a DockPanel, children dock in the order they were added. The footer is added before
        // the body, so it claims the bottom strip first and the body, as the last child, fills
        // what is left.
        DockPanel.SetDock(footer, Dock.Bottom);
        footer[!Border.BorderBrushProperty] = Resource("SubtleBorderBrush");
        footer[!Border.BackgroundProperty] = Resource("SurfaceBrush");
        editor.Children.Add(footer);

        var footerStack = new StackPanel { Spacing = 8 };
        footer.Child = footerStack;

        // The text stays hidden whenever ReadOnlyNotice is null or empty, so an empty notice takes
        // no vertical space in the footer stack.
        var errorText = new TextBlock { Classes = { "caption", "danger" }, TextWrapping = TextWrapping.Wrap };
        errorText.Bind(TextBlock.TextProperty, new Binding("ReadOnlyNotice"));
        // A polite live region, so screen readers announce a new notice once the current speech
        // has finished.
        AutomationProperties.SetLiveSetting(errorText, AutomationLiveSetting.Polite);
        errorText.Bind(Visual.IsVisibleProperty, new Binding("ReadOnlyNotice") { Converter = StringConverters.IsNotNullOrEmpty });
        footerStack.Children.Add(errorText);

        var pdfNote = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
        pdfNote[!TextBlock.TextProperty] = Resource("metadata.pdf_note");
        // BoolConverters.And shows the note only while IsPdf and CanEdit are both true. For
        // example, a read-only PDF does not show it.
        pdfNote.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("IsPdf"),
                new Binding("CanEdit")
            }
        });
        footerStack.Children.Add(pdfNote);

        var pendingNotice = new TextBlock { Classes = { "caption", "warning" }, TextWrapping = TextWrapping.Wrap };
        pendingNotice.Bind(TextBlock.TextProperty, new Binding("LocationNotice"));
        pendingNotice.Bind(Visual.IsVisibleProperty, new Binding("LocationNotice") { Converter = StringConverters.IsNotNullOrEmpty });
        footerStack.Children.Add(pendingNotice);

        var statusText = new TextBlock { Classes = { "caption", "warning" }, TextWrapping = TextWrapping.Wrap };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusNotice"));
        statusText.Bind(Visual.IsVisibleProperty, new Binding("StatusNotice") { Converter = StringConverters.IsNotNullOrEmpty });
        footerStack.Children.Add(statusText);

        // This whole row disappears when CanEdit is false, which takes the replace option and both
        // remove buttons with it.
        var removalRow = new DockPanel();
        removalRow.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
        footerStack.Children.Add(removalRow);

        var replaceBox = new CheckBox
        {
            Name = "ReplaceBox",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        // The Name property alone does not make the control findable. Registration in nameScope is
        // what allows the lookup by name once the scope is attached.
        nameScope.Register("ReplaceBox", replaceBox);
        // The checkbox is docked right, and the WrapPanel added after it fills the remaining
        // width, so the remove buttons wrap on narrow windows.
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

        // The action buttons are docked right, so the last child, noticePill, takes the rest of
        // the row and sits at its left edge.
        var actionRow = new DockPanel();
        footerStack.Children.Add(actionRow);

        var actionButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        DockPanel.SetDock(actionButtons, Dock.Right);
        actionRow.Children.Add(actionButtons);

        var skipButton = new Button();
        skipButton[!ContentControl.ContentProperty] = Resource("crop.skip");
        skipButton.Bind(Button.CommandProperty, new Binding("SkipCommand"));
        // Skip is offered only when HasMultipleFiles is true.
        skipButton.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleFiles"));
        actionButtons.Children.Add(skipButton);

        var closeButton = new Button { Name = "CloseButton" };
        nameScope.Register("CloseButton", closeButton);
        closeButton[!ContentControl.ContentProperty] = Resource("common.close");
        closeButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        actionButtons.Children.Add(closeButton);

        var saveButton = new Button { Name = "SaveButton", Classes = { "accent" } };
        nameScope.Register("SaveButton", saveButton);
        // The label is bound to SaveText instead of a fixed resource, so the view model sets the
        // wording.
        saveButton.Bind(ContentControl.ContentProperty, new Binding("SaveText"));
        saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        saveButton.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
        actionButtons.Children.Add(saveButton);

        // A corner radius this large is clamped to the border's size, which turns the border into
        // a pill whatever its height.
        var noticePill = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        noticePill[!Border.BackgroundProperty] = Resource("AccentSoftBrush");
        noticePill.Bind(Visual.IsVisibleProperty, new Binding("HasChanges"));
        actionRow.Children.Add(noticePill);

        var noticeText = new TextBlock { FontSize = 12 };
        noticeText.Bind(TextBlock.TextProperty, new Binding("ChangesText"));
        AutomationProperties.SetLiveSetting(noticeText, AutomationLiveSetting.Polite);
        noticePill.Child = noticeText;

        // The caption sits below the action row because the footer StackPanel lays out its
        // children in the order they were added.
        var keysCaption = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
        keysCaption[!TextBlock.TextProperty] = Resource("metadata.keys");
        keysCaption.Bind(Visual.IsVisibleProperty, new Binding("CanEdit"));
        footerStack.Children.Add(keysCaption);

        // Body with file header, install hint, search box and field list
        var body = new DockPanel { Margin = new Thickness(20, 18, 20, 8) };
        editor.Children.Add(body);

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);

        // ClipToBounds, together with UniformToFill, crops the thumbnail to the 88x66 rounded
        // frame rather than letting it spill out.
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

        // The icon is looked up once, at build time. If the key cannot be found, or the value is
        // not a Geometry, Data stays null and the icon draws nothing.
        var fileIcon = new PathIcon
        {
            Width = 24,
            Height = 24,
            Data = FindStaticResource(window, "Icon.File") as Geometry
        };
        fileIcon[!TemplatedControl.ForegroundProperty] = Resource("TextSecondaryBrush");
        // The image and the fallback icon overlap in one Panel, and the icon shows only while
        // Thumbnail is null.
        fileIcon.Bind(Visual.IsVisibleProperty, new Binding("Thumbnail") { Converter = ObjectConverters.IsNull });
        thumbnailPanel.Children.Add(fileIcon);

        var headerInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        header.Children.Add(headerInfo);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        headerInfo.Children.Add(titleRow);

        // MaxWidth with CharacterEllipsis keeps a long file name from pushing the batch badge out
        // of view.
        var fileName = new TextBlock { Classes = { "h2" }, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 460 };
        fileName.Bind(TextBlock.TextProperty, new Binding("CurrentFileName"));
        titleRow.Children.Add(fileName);

        var batchBadge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        batchBadge[!Border.BackgroundProperty] = Resource("SurfaceAltBrush");
        batchBadge.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleFiles"));
        titleRow.Children.Add(batchBadge);

        var batchPosition = new TextBlock { Classes = { "caption" } };
        batchPosition.Bind(TextBlock.TextProperty, new Binding("CounterText"));
        batchBadge.Child = batchPosition;

        var fileDetails = new TextBlock { Classes = { "caption" } };
        fileDetails.Bind(TextBlock.TextProperty, new Binding("Details"));
        headerInfo.Children.Add(fileDetails);

        var installHint = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(installHint, Dock.Top);
        installHint[!Border.BackgroundProperty] = Resource("SurfaceAltBrush");
        // The hint band appears only when NeedsExifTool is true. The install button inside it also
        // needs CanInstall.
        installHint.Bind(Visual.IsVisibleProperty, new Binding("NeedsExifTool"));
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
        // This shows the same ReadOnlyNotice that is bound in the footer, here next to the install
        // button.
        installText.Bind(TextBlock.TextProperty, new Binding("ReadOnlyNotice"));
        AutomationProperties.SetLiveSetting(installText, AutomationLiveSetting.Polite);
        installRow.Children.Add(installText);

        var searchPanel = new Panel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(searchPanel, Dock.Top);
        body.Children.Add(searchPanel);

        // The left padding of 32 leaves room for the overlaid search icon, which sits at a margin
        // of 11 and is 14 wide and so ends at 25.
        var search = new TextBox { Name = "Search", Padding = new Thickness(32, 6, 8, 6) };
        nameScope.Register("Search", search);
        search.Bind(TextBox.TextProperty, new Binding("SearchText"));
        search[!TextBox.PlaceholderTextProperty] = Resource("metadata.search");
        search[!AutomationProperties.NameProperty] = Resource("metadata.search");
        searchPanel.Children.Add(search);

        // This lookup finds Meta.Search in the window resources added earlier in this method.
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

        // The empty message and the ScrollViewer share one Panel. The message shows only through
        // the IsEmpty binding, and the list is not hidden behind it.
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
            ItemTemplate = new FuncDataTemplate<MetadataGroupViewModel>((_, _) => window.GroupCard())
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
        // The card is centred and capped at 540 wide, so on a wide window it stays a compact
        // dialog over the root Panel.
        summaryCard.Bind(Visual.IsVisibleProperty, new Binding("IsFinished"));
        root.Children.Add(summaryCard);

        var summaryStack = new StackPanel { Spacing = 14 };
        summaryCard.Child = summaryStack;

        // The crop window's summary ring (CropSummaryRing) stands here once its drawing (AspectDial,
        // RingSegment) is in the build; until then the title and the problems say how it went.

        var summaryTitle = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        summaryTitle.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summaryTitle[!TextBlock.ForegroundProperty] = Resource("TextPrimaryBrush");
        summaryStack.Children.Add(summaryTitle);

        var summaryBox = new Border { Padding = new Thickness(14, 10, 14, 10) };
        summaryBox[!Border.BackgroundProperty] = Resource("SurfaceAltBrush");
        summaryBox[!Border.CornerRadiusProperty] = Resource("SoftRadiusSmall");
        summaryStack.Children.Add(summaryBox);

        // MaxHeight caps a long problem list at 220, and anything beyond that scrolls inside the
        // card.
        var summaryScroll = new ScrollViewer { MaxHeight = 220 };
        summaryBox.Child = summaryScroll;

        var summaryLines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((line, _) => new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap })
        };
        summaryLines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));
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
        // It uses the same CloseCommand as the footer's Close button, so closing from the summary
        // follows the same path.
        closeSummaryButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        summaryStack.Children.Add(closeSummaryButton);

        // The scope is attached only after every Register call and then completed. Completing it
        // ends registration, and name lookups through the window, such as Get in
        // InitializeComponent, use this scope.
        NameScope.SetNameScope(window, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The result is used with the indexer-binding syntax, so a target property tracks the resource
    /// under key and updates when that resource changes.
    /// </summary>
    private static BindingBase Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// A one-time lookup rather than a binding, so the returned value does not follow later
    /// resource changes. It searches from the window first and then falls back to the application
    /// resources. It yields null when the key is found in neither place or when there is no current
    /// Application.
    /// </summary>
    private static object? FindStaticResource(MetadataWindow window, string key) =>
        window.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
}
