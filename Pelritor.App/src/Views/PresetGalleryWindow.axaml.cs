/*
 * Builds the preset gallery window entirely in code. It has a header, a wrapping filter bar and a
 * status line docked at the bottom. Below them, a body grid holds the card list beside a
 * fixed-width detail pane. Every data value is bound by property path against the window's
 * DataContext, which is not set here. The loading, failed, empty and list views share one Panel
 * cell, and their view-model flags decide which one shows. Styles are added before any control is
 * built, and named controls go into a NameScope that is attached and completed last.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class PresetGalleryWindow : Window
{
    /// <summary>
    /// Assigned in InitializeComponent, which the constructor runs first, so the null-forgiving
    /// initialisers are never observed.
    /// </summary>
    private TextBox SearchBox = null!;
    private CheckBox OnlyMyLanguage = null!;
    private Button RetryButton = null!;
    private ListBox CardList = null!;
    private ContentControl DetailView = null!;

    public PresetGalleryWindow()
    {
        InitializeComponent();
        // Focus is deferred to Loaded because the box is not yet in a live visual tree while the
        // constructor runs.
        Loaded += (_, _) => SearchBox.Focus();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                // Marking the key handled stops Escape from routing on after the window has
                // started closing.
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Width 1100 minus the 44 px of side margins leaves 1056 px, and the "*,18,400" body gives the
    /// list 638 px of it. At MinWidth 780 the list keeps 318 px.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        BindResource(this, TitleProperty, "gallery.title");
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Pelritor/Assets/Icons/pelritor.ico")));
        Width = 1100;
        Height = 740;
        MinWidth = 780;
        MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        AddStyles();

        // Header
        var title = new TextBlock { Classes = { "h1" } };
        BindResource(title, TextBlock.TextProperty, "gallery.title");
        var lead = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
        BindResource(lead, TextBlock.TextProperty, "gallery.lead");
        var header = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 14),
            Children = { title, lead }
        };
        DockPanel.SetDock(header, Dock.Top);

        // Filters
        var searchIcon = new PathIcon
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(10, 0, 0, 0),
            Data = this.FindResource("Icon.Search") as Geometry
        };
        BindResource(searchIcon, TemplatedControl.ForegroundProperty, "TextSecondaryBrush");

        SearchBox = new TextBox
        {
            Name = "SearchBox",
            Classes = { "search", "clearButton" },
            Width = 230,
            InnerLeftContent = searchIcon
        };
        names.Register("SearchBox", SearchBox);
        SearchBox.Bind(TextBox.TextProperty, new Binding("Search"));
        BindResource(SearchBox, TextBox.PlaceholderTextProperty, "common.search");
        BindResource(SearchBox, AutomationProperties.NameProperty, "common.search");

        var sort = CreateFilter("Sorts", "Sort", 110, "gallery.sort");

        var period = CreateFilter("Periods", "Period", 130, "gallery.period");
        period.Bind(IsVisibleProperty, new Binding("ShowPeriods"));

        var kind = CreateFilter("Kinds", "Kind", 130, "gallery.filter.kind");

        var format = CreateFilter("Formats", "Format", 130, "gallery.filter.format");
        format.MaxDropDownHeight = 360;

        var tag = CreateFilter("Tags", "Tag", 120, "gallery.filter.tag");
        tag.MaxDropDownHeight = 360;

        OnlyMyLanguage = new CheckBox
        {
            Name = "OnlyMyLanguage",
            VerticalAlignment = VerticalAlignment.Center
        };
        names.Register("OnlyMyLanguage", OnlyMyLanguage);
        OnlyMyLanguage.Bind(ToggleButton.IsCheckedProperty, new Binding("OnlyMyLanguage"));
        BindResource(OnlyMyLanguage, ContentControl.ContentProperty, "gallery.only_my_language");
        BindResource(OnlyMyLanguage, AutomationProperties.NameProperty, "gallery.only_my_language");

        var filters = new WrapPanel
        {
            Classes = { "filters" },
            Margin = new Thickness(0, 0, 0, 6),
            Children = { SearchBox, sort, period, kind, format, tag, OnlyMyLanguage }
        };
        DockPanel.SetDock(filters, Dock.Top);

        // Status line
        var status = new TextBlock
        {
            Classes = { "caption" },
            Margin = new Thickness(0, 8, 0, 0)
        };
        DockPanel.SetDock(status, Dock.Bottom);
        status.Bind(TextBlock.TextProperty, new Binding("NewerText"));
        status.Bind(IsVisibleProperty, new Binding("NewerText") { Converter = ObjectConverters.IsNotNull });

        // Loading state
        var loadingText = new TextBlock
        {
            Classes = { "muted" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        BindResource(loadingText, TextBlock.TextProperty, "gallery.loading");
        var loading = new StackPanel
        {
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 360,
            Children =
            {
                new ProgressBar { Classes = { "soft" }, IsIndeterminate = true, Width = 220 },
                loadingText
            }
        };
        loading.Bind(IsVisibleProperty, new Binding("IsLoading"));

        // Failed state
        var failedText = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        BindResource(failedText, TextBlock.TextProperty, "gallery.failed");

        RetryButton = new Button
        {
            Name = "RetryButton",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        names.Register("RetryButton", RetryButton);
        BindResource(RetryButton, ContentControl.ContentProperty, "common.retry");
        RetryButton.Bind(Button.CommandProperty, new Binding("LoadCommand"));

        var failed = new StackPanel
        {
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 420,
            Children = { failedText, RetryButton }
        };
        failed.Bind(IsVisibleProperty, new Binding("IsFailed"));

        // Empty state
        var empty = new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        empty.Bind(IsVisibleProperty, new Binding("IsEmpty"));
        empty.Bind(TextBlock.TextProperty, new Binding("EmptyText"));

        // Card list
        CardList = new ListBox
        {
            Name = "CardList",
            Classes = { "gallery" },
            ItemsPanel = GalleryItemsPanel,
            ItemTemplate = new FuncDataTemplate<PresetGalleryCardViewModel>((_, _) => BuildPresetCard())
        };
        names.Register("CardList", CardList);
        CardList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cards"));
        CardList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selected"));
        CardList.Bind(IsVisibleProperty, new Binding("IsReady"));
        BindResource(CardList, AutomationProperties.NameProperty, "gallery.title");
        ScrollViewer.SetHorizontalScrollBarVisibility(CardList, ScrollBarVisibility.Disabled);

        var listArea = new Panel
        {
            Children = { loading, failed, empty, CardList }
        };

        // Detail pane
        var selectHint = new TextBlock
        {
            Classes = { "muted" },
            Margin = new Thickness(18),
            TextWrapping = TextWrapping.Wrap
        };
        BindResource(selectHint, TextBlock.TextProperty, "gallery.select");
        selectHint.Bind(IsVisibleProperty, new Binding("HasSelection") { Converter = BoolConverters.Not });

        DetailView = new ContentControl
        {
            Name = "DetailView",
            ContentTemplate = new FuncDataTemplate<PresetGalleryDetailViewModel>((_, scope) => BuildPresetDetail(scope))
        };
        names.Register("DetailView", DetailView);
        DetailView.Bind(ContentControl.ContentProperty, new Binding("Detail"));
        DetailView.Bind(IsVisibleProperty, new Binding("HasSelection"));

        var detailCard = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(0),
            Child = new Panel { Children = { selectHint, DetailView } }
        };
        Grid.SetColumn(detailCard, 2);

        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,18,400"),
            Children = { listArea, detailCard }
        };

        Content = new DockPanel
        {
            Margin = new Thickness(22, 18, 22, 14),
            Children = { header, filters, status, body }
        };

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    private void AddStyles()
    {
        // Clears the ListBox's own background so the window surface shows between cards.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("gallery"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
            }
        });

        // Zero padding lets the card fill its item. The 12 px right and bottom margin spaces cards
        // in both directions, and each item's automation name comes from its card's
        // AutomationName.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("gallery").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12)),
                new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("SoftRadius")),
                new Setter(AutomationProperties.NameProperty, new Binding("AutomationName"))
            }
        });

        // Paints the selection highlight on the item template's content presenter, so the selected
        // card gets the accent tint.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("gallery").Descendant().OfType<ListBoxItem>().Class(":selected")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("galleryCard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SubtleBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new DynamicResourceExtension("SoftRadius")),
                new Setter(Visual.ClipToBoundsProperty, true)
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("picture"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceAltBrush")),
                new Setter(Visual.ClipToBoundsProperty, true)
            }
        });

        // A 999 radius exceeds half of any realistic chip height, so tag chips render as pills.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tag"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceAltBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 2, 8, 2)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 4))
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("language"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentFaintBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 1, 6, 1)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("language").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("tag").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.5),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("warnings"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("WarningFaintBrush")),
                new Setter(Border.CornerRadiusProperty, new DynamicResourceExtension("SoftRadiusSmall")),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 10, 12, 10))
            }
        });

        // Matches only borders carrying both "warnings" and "high". Added after the plain
        // "warnings" style, its background wins for those borders and it adds a danger-coloured
        // outline.
        Styles.Add(new Style(x => x.OfType<Border>().Class("warnings").Class("high"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("StatusDangerFaintBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("DangerBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1))
            }
        });

        // Every direct child of the filter bar gets an 8 px gap right and below, so wrapped rows
        // stay spaced.
        Styles.Add(new Style(x => x.OfType<WrapPanel>().Class("filters").Child().Is<Control>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 8))
            }
        });
    }

    /// <summary>
    /// A filter combo has no visible label, so its label key serves as both the screen-reader name
    /// and the tooltip.
    /// </summary>
    private static ComboBox CreateFilter(string itemsPath, string selectedPath, double minWidth, string labelKey)
    {
        var combo = new ComboBox { MinWidth = minWidth };
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        BindResource(combo, AutomationProperties.NameProperty, labelKey);
        BindResource(combo, ToolTip.TipProperty, labelKey);
        return combo;
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // The resource observable yields the current value and again on each change, so texts
        // follow a theme or language switch without rebuilding.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
