/*
 * Builds the merge order window in code: window settings and styles first, then the bottom
 * buttons, header, sort box, music and layout panels and the file list, bound by path to the data
 * context. Named controls share one name scope, completed last.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class MergeOrderWindow : Window
{
    private static void InitializeComponent(IServiceProvider? serviceProvider, MergeOrderWindow rootObject)
    {
        var nameScope = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        BindResource(rootObject, Window.TitleProperty, "merge.order_title");
        rootObject.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Pelritor/Assets/Icons/pelritor.ico")));
        rootObject.Width = 560;
        rootObject.Height = 530;
        rootObject.MinWidth = 440;
        rootObject.MinHeight = 500;
        rootObject.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        rootObject.Styles.Add(new Style(x => x.OfType<Border>().Class("directions"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SubtleBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(3)),
            }
        });
        rootObject.Styles.Add(new Style(x => x.OfType<RadioButton>().Class("direction"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty, BuildDirectionTemplate()),
            }
        });
        rootObject.Styles.Add(new Style(x => x.OfType<RadioButton>().Class("direction").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")),
            }
        });
        rootObject.Styles.Add(new Style(x => x.OfType<RadioButton>().Class("direction").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("OnAccentBrush")),
            }
        });
        rootObject.Styles.Add(new Style(x => x.OfType<RadioButton>().Class("direction").Class(":focus-visible").Template().OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("TextPrimaryBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
            }
        });
        rootObject.Styles.Add(new Style(x => x.OfType<ColorPicker>().Name("BackgroundPicker").Template().OfType<DropDownButton>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceAltBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("TextSecondaryBrush")),
            }
        });
        rootObject.Styles.Add(new Style(x => x.OfType<WrapPanel>().Class("layout").Child().Is<Control>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 0)),
                new Setter(Layoutable.MinHeightProperty, 36d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });

        var root = new DockPanel();
        rootObject.Content = root;

        // Bottom bar
        var bottomBar = new Border
        {
            Padding = new Thickness(20, 12, 20, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        BindResource(bottomBar, Border.BorderBrushProperty, "SubtleBorderBrush");
        BindResource(bottomBar, Border.BackgroundProperty, "SurfaceBrush");
        root.Children.Add(bottomBar);

        var bottomDock = new DockPanel();
        bottomBar.Child = bottomDock;

        var moveButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        DockPanel.SetDock(moveButtons, Dock.Left);
        bottomDock.Children.Add(moveButtons);

        var moveUp = Named(new Button { Focusable = false }, "MoveUp");
        moveUp.Classes.Add("icon");
        moveUp.Bind(Button.CommandProperty, new Binding("MoveUpCommand"));
        BindResource(moveUp, ToolTip.TipProperty, "group.move_up");
        BindResource(moveUp, AutomationProperties.NameProperty, "group.move_up");
        moveUp.Content = new PathIcon { Width = 14, Height = 14, Data = FindStaticResource(rootObject, "Icon.ArrowUp") as Geometry };
        moveButtons.Children.Add(moveUp);

        var moveDown = Named(new Button { Focusable = false }, "MoveDown");
        moveDown.Classes.Add("icon");
        moveDown.Bind(Button.CommandProperty, new Binding("MoveDownCommand"));
        BindResource(moveDown, ToolTip.TipProperty, "group.move_down");
        BindResource(moveDown, AutomationProperties.NameProperty, "group.move_down");
        moveDown.Content = new PathIcon { Width = 14, Height = 14, Data = FindStaticResource(rootObject, "Icon.ArrowDown") as Geometry };
        moveButtons.Children.Add(moveDown);

        var actionButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };
        bottomDock.Children.Add(actionButtons);

        var cancelMerge = Named(new Button(), "CancelMerge");
        BindResource(cancelMerge, ContentControl.ContentProperty, "common.cancel");
        cancelMerge.Click += rootObject.OnCancel;
        cancelMerge.IsCancel = true;
        actionButtons.Children.Add(cancelMerge);

        var startMerge = Named(new Button(), "StartMerge");
        startMerge.Classes.Add("accent");
        BindResource(startMerge, ContentControl.ContentProperty, "preset.merge_pdf");
        startMerge.Click += rootObject.OnMerge;
        startMerge.IsDefault = true;
        startMerge.Bind(InputElement.IsEnabledProperty, new Binding("CanMerge"));
        actionButtons.Children.Add(startMerge);

        // Main area
        var main = new DockPanel { Margin = new Thickness(20, 18, 20, 14) };
        root.Children.Add(main);

        var header = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(header, Dock.Top);
        main.Children.Add(header);

        var title = new TextBlock();
        title.Classes.Add("h2");
        BindResource(title, TextBlock.TextProperty, "merge.order_title");
        header.Children.Add(title);

        var orderHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        orderHint.Classes.Add("caption");
        BindResource(orderHint, TextBlock.TextProperty, "merge.order_hint");
        orderHint.Bind(Visual.IsVisibleProperty, new Binding("!MergesImages"));
        header.Children.Add(orderHint);

        var imagesHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        imagesHint.Classes.Add("caption");
        BindResource(imagesHint, TextBlock.TextProperty, "merge.images_hint");
        imagesHint.Bind(Visual.IsVisibleProperty, new Binding("MergesImages"));
        header.Children.Add(imagesHint);

        var sortRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(sortRow, Dock.Top);
        main.Children.Add(sortRow);

        var sortLabel = new TextBlock
        {
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(sortLabel, Dock.Left);
        sortLabel.Classes.Add("label");
        BindResource(sortLabel, TextBlock.TextProperty, "merge.sort_by");
        sortRow.Children.Add(sortLabel);

        var sortOrder = Named(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "SortOrder");
        sortOrder.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SortIndex") { Mode = BindingMode.TwoWay });
        BindResource(sortOrder, AutomationProperties.NameProperty, "merge.sort_by");
        foreach (var key in new[]
                 {
                     "merge.sort_name_asc", "merge.sort_name_desc",
                     "merge.sort_modified_asc", "merge.sort_modified_desc",
                     "merge.sort_created_asc", "merge.sort_created_desc",
                     "merge.sort_custom",
                 })
        {
            var item = new ComboBoxItem();
            BindResource(item, ContentControl.ContentProperty, key);
            sortOrder.Items.Add(item);
        }
        sortRow.Children.Add(sortOrder);

        // Music options
        var mergeMusic = Named(new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(10),
        }, "MergeMusic");
        DockPanel.SetDock(mergeMusic, Dock.Bottom);
        BindResource(mergeMusic, Border.BackgroundProperty, "SurfaceAltBrush");
        mergeMusic.Bind(Visual.IsVisibleProperty, new Binding("MergesVideos"));
        main.Children.Add(mergeMusic);

        var musicPanel = new StackPanel { Spacing = 8 };
        mergeMusic.Child = musicPanel;

        var musicHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        musicHint.Classes.Add("caption");
        BindResource(musicHint, TextBlock.TextProperty, "merge.music_hint");
        musicPanel.Children.Add(musicHint);

        var musicRow = new WrapPanel();
        musicRow.Classes.Add("layout");
        musicPanel.Children.Add(musicRow);

        var addMusic = Named(new Button(), "AddMusic");
        BindResource(addMusic, ContentControl.ContentProperty, "merge.add_music");
        addMusic.Click += rootObject.OnAddMusic;
        musicRow.Children.Add(addMusic);

        var loopMusic = Named(new CheckBox(), "LoopMusic");
        BindResource(loopMusic, ContentControl.ContentProperty, "merge.loop_music");
        loopMusic.Bind(ToggleButton.IsCheckedProperty, new Binding("LoopMusic"));
        loopMusic.Bind(InputElement.IsEnabledProperty, new Binding("HasMusic"));
        BindResource(loopMusic, ToolTip.TipProperty, "merge.loop_music_tip");
        musicRow.Children.Add(loopMusic);

        // Image layout options
        var mergeLayout = Named(new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(10),
        }, "MergeLayout");
        DockPanel.SetDock(mergeLayout, Dock.Bottom);
        BindResource(mergeLayout, Border.BackgroundProperty, "SurfaceAltBrush");
        mergeLayout.Bind(Visual.IsVisibleProperty, new Binding("MergesImages"));
        main.Children.Add(mergeLayout);

        var layoutGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 12,
            RowSpacing = 10,
        };
        mergeLayout.Child = layoutGrid;

        var directionRow = new WrapPanel();
        Grid.SetColumnSpan(directionRow, 2);
        directionRow.Classes.Add("layout");
        layoutGrid.Children.Add(directionRow);

        var directions = new Border();
        directions.Classes.Add("directions");
        directionRow.Children.Add(directions);

        var directionButtons = new StackPanel { Orientation = Orientation.Horizontal };
        directions.Child = directionButtons;

        var topToBottom = Named(new RadioButton { GroupName = "MergeDirection" }, "TopToBottom");
        topToBottom.Classes.Add("direction");
        topToBottom.Bind(ToggleButton.IsCheckedProperty, new Binding("TopToBottom"));
        BindResource(topToBottom, ContentControl.ContentProperty, "merge.vertical");
        BindResource(topToBottom, AutomationProperties.NameProperty, "merge.vertical");
        directionButtons.Children.Add(topToBottom);

        var sideBySide = Named(new RadioButton { GroupName = "MergeDirection" }, "SideBySide");
        sideBySide.Classes.Add("direction");
        sideBySide.Bind(ToggleButton.IsCheckedProperty, new Binding("SideBySide"));
        BindResource(sideBySide, ContentControl.ContentProperty, "merge.horizontal");
        BindResource(sideBySide, AutomationProperties.NameProperty, "merge.horizontal");
        directionButtons.Children.Add(sideBySide);

        var sameSizePanel = new Panel();
        directionRow.Children.Add(sameSizePanel);

        var sameWidth = Named(new CheckBox(), "SameWidth");
        BindResource(sameWidth, ContentControl.ContentProperty, "merge.same_width");
        sameWidth.Bind(ToggleButton.IsCheckedProperty, new Binding("SameSize"));
        sameWidth.Bind(Visual.IsVisibleProperty, new Binding("TopToBottom"));
        BindResource(sameWidth, ToolTip.TipProperty, "merge.same_size_tip");
        sameSizePanel.Children.Add(sameWidth);

        var sameHeight = Named(new CheckBox(), "SameHeight");
        BindResource(sameHeight, ContentControl.ContentProperty, "merge.same_height");
        sameHeight.Bind(ToggleButton.IsCheckedProperty, new Binding("SameSize"));
        sameHeight.Bind(Visual.IsVisibleProperty, new Binding("SideBySide"));
        BindResource(sameHeight, ToolTip.TipProperty, "merge.same_size_tip");
        sameSizePanel.Children.Add(sameHeight);

        var gapLabel = new TextBlock
        {
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(gapLabel, 1);
        gapLabel.Classes.Add("label");
        BindResource(gapLabel, TextBlock.TextProperty, "merge.gap");
        layoutGrid.Children.Add(gapLabel);

        var gapBox = Named(new NumericUpDown { HorizontalAlignment = HorizontalAlignment.Left }, "GapBox");
        Grid.SetRow(gapBox, 1);
        Grid.SetColumn(gapBox, 1);
        gapBox.Bind(NumericUpDown.ValueProperty, new Binding("Gap"));
        gapBox.Minimum = 0m;
        gapBox.Maximum = 1000m;
        gapBox.Increment = 1m;
        gapBox.FormatString = "0";
        gapBox.Width = 64;
        gapBox.ShowButtonSpinner = false;
        gapBox.HorizontalContentAlignment = HorizontalAlignment.Center;
        BindResource(gapBox, AutomationProperties.NameProperty, "merge.gap");
        layoutGrid.Children.Add(gapBox);

        var backgroundLabel = new TextBlock
        {
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(backgroundLabel, 2);
        backgroundLabel.Classes.Add("label");
        BindResource(backgroundLabel, TextBlock.TextProperty, "merge.background");
        layoutGrid.Children.Add(backgroundLabel);

        var backgroundRow = new WrapPanel();
        Grid.SetRow(backgroundRow, 2);
        Grid.SetColumn(backgroundRow, 1);
        backgroundRow.Classes.Add("layout");
        layoutGrid.Children.Add(backgroundRow);

        var colorPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        colorPanel.Bind(InputElement.IsEnabledProperty, new Binding("PicksColor"));
        backgroundRow.Children.Add(colorPanel);

        var backgroundPicker = Named(new ColorPicker(), "BackgroundPicker");
        backgroundPicker.Bind(ColorView.ColorProperty, new Binding("BackgroundColor") { Mode = BindingMode.TwoWay });
        backgroundPicker.IsAlphaEnabled = false;
        backgroundPicker.IsAlphaVisible = false;
        backgroundPicker.IsColorSpectrumVisible = true;
        backgroundPicker.IsColorPaletteVisible = false;
        backgroundPicker.IsColorComponentsVisible = false;
        backgroundPicker.IsColorModelVisible = false;
        backgroundPicker.IsColorPreviewVisible = true;
        backgroundPicker.FlowDirection = FlowDirection.LeftToRight;
        backgroundPicker.MinWidth = 64;
        BindResource(backgroundPicker, AutomationProperties.NameProperty, "merge.background");
        colorPanel.Children.Add(backgroundPicker);

        var backgroundHex = Named(new TextBox(), "BackgroundHex");
        backgroundHex.Bind(TextBox.TextProperty, new Binding("BackgroundHex"));
        backgroundHex.Width = 84;
        backgroundHex.PlaceholderText = "#FFFFFF";
        backgroundHex.FlowDirection = FlowDirection.LeftToRight;
        BindResource(backgroundHex, AutomationProperties.NameProperty, "merge.background");
        colorPanel.Children.Add(backgroundHex);

        var transparent = Named(new CheckBox(), "Transparent");
        BindResource(transparent, ContentControl.ContentProperty, "merge.transparent");
        transparent.Bind(ToggleButton.IsCheckedProperty, new Binding("Transparent"));
        BindResource(transparent, ToolTip.TipProperty, "merge.transparent_tip");
        backgroundRow.Children.Add(transparent);

        // File list
        var fileOrder = Named(new ListBox(), "FileOrder");
        fileOrder.Bind(ItemsControl.ItemsSourceProperty, new Binding("Files"));
        fileOrder.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedFile"));
        ScrollViewer.SetHorizontalScrollBarVisibility(fileOrder, ScrollBarVisibility.Disabled);
        fileOrder.ItemsPanel = new FuncTemplate<Panel?>(BuildFileOrderPanel);

        fileOrder.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            }
        });
        fileOrder.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent) }
        });
        fileOrder.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent) }
        });
        fileOrder.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        fileOrder.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        fileOrder.Styles.Add(new Style(x => x.OfType<Border>().Class("merge-card"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SubtleBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            }
        });
        fileOrder.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Border>().Class("merge-card"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
            }
        });

        fileOrder.ItemTemplate = rootObject.CreateMergeCardTemplate();
        main.Children.Add(fileOrder);

        NameScope.SetNameScope(rootObject, nameScope);
        nameScope.Complete();
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Looks in the window's resources first, then the application's; null when neither has the
    /// key.
    /// </summary>
    private static object? FindStaticResource(StyledElement host, string key)
        => host.FindResource(key) ?? Application.Current?.FindResource(key);
}
