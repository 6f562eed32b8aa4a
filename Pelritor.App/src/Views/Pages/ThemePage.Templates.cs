/*
 * Builds in code the templates that the theme page exposes as static properties: a ring around
 * list content, a wrap panel for swatches, a uniform grid for presets, round colour swatches and
 * preset pill buttons. Swatch items are Color values that ThemeConverters turns into brushes, and
 * a swatch's check mark shows only while its ListBoxItem is selected. Preset items are read
 * through their Name and Color properties, and a click hands the item to ApplyPresetCommand on the
 * data context of the nearest ItemsControl. Each template builds new controls every time it is
 * applied.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.Views.Pages;

public partial class ThemePage : UserControl
{
    /// <summary>
    /// Control template for a ContentControl: a Border named SelectionRing around a
    /// ContentPresenter that shows the owner's Content through its ContentTemplate. The 3-pixel
    /// padding leaves a gap between the 2-pixel ring and the content.
    /// </summary>
    public static IControlTemplate SelectionRingTemplate { get; } = new FuncControlTemplate<ContentControl>((owner, scope) =>
    {
        var ring = new Border { Name = "SelectionRing" };
        // These values are set at Template priority rather than as local values, so local values
        // and style-trigger setters, which rank above it, can change the ring. The starting brush
        // has zero alpha, so the ring stays invisible until a higher-priority value replaces it.
        // Radius 999 keeps the ends fully round at any size.
        ring.SetValue(Border.CornerRadiusProperty, new CornerRadius(999), BindingPriority.Template);
        ring.SetValue(Border.BorderThicknessProperty, new Thickness(2), BindingPriority.Template);
        ring.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
        ring.SetValue(Decorator.PaddingProperty, new Thickness(3), BindingPriority.Template);

        var presenter = new ContentPresenter();
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        ring.Child = presenter;

        // Registering the border in the template's name scope makes it findable by the name
        // SelectionRing.
        return ring.RegisterInNameScope(scope);
    });

    public static ITemplate<Panel?> SwatchPanelTemplate { get; } = new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// Each item is a Color. An empty Binding targets the item itself, so the tooltip and the
    /// automation name both show the colour's text form, while the fill passes the same colour
    /// through ThemeConverters.Fill.
    /// </summary>
    public static IDataTemplate SwatchTemplate { get; } = new FuncDataTemplate<Color>((_, _) =>
    {
        var swatch = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(999),
        };
        swatch.Bind(ToolTip.TipProperty, new Binding());
        swatch.Bind(AutomationProperties.NameProperty, new Binding());

        swatch.Bind(Border.BackgroundProperty, new Binding { Converter = ThemeConverters.Fill });

        var check = new PathIcon
        {
            Width = 16,
            Height = 16,
        };
        // If there is no application, the Icon.Check resource is missing, or it is not a Geometry,
        // the icon keeps no data and the swatch still builds.
        if (Application.Current?.TryFindResource("Icon.Check", out var checkData) == true)
        {
            check.Data = checkData as Geometry;
        }
        // The check's foreground comes from the item colour through ThemeConverters.OnColor. Its
        // visibility follows IsSelected on the closest ListBoxItem ancestor, so only the selected
        // swatch shows the check.
        check.Bind(TemplatedControl.ForegroundProperty, new Binding { Converter = ThemeConverters.OnColor });
        check.Bind(Visual.IsVisibleProperty, new Binding(nameof(ListBoxItem.IsSelected))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBoxItem) },
        });
        swatch.Child = check;

        return swatch;
    });

    public static ITemplate<Panel?> PresetPanelTemplate { get; } = new FuncTemplate<Panel?>(() =>
    {
        var grid = new UniformGrid();
        grid.Classes.Add("presets");
        // The wide class follows IsWide on the owning Window's data context, so selectors that
        // target .presets.wide apply only while that flag is true.
        grid.BindClass("wide", new Binding("DataContext.IsWide")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        }, null!);
        return grid;
    });

    public static IDataTemplate PresetTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 6, 6),
        };
        button.Classes.Add("preset-pill");
        // The item is this button's data context, so the command comes from the DataContext of the
        // nearest ItemsControl, and the empty Binding passes the item itself as the parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ApplyPresetCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        button.Bind(Button.CommandParameterProperty, new Binding());

        var row = new DockPanel();

        var dot = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(999),
            Margin = new Thickness(0, 0, 8, 0),
            BorderThickness = new Thickness(1),
        };
        DockPanel.SetDock(dot, Dock.Left);
        dot.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("SubtleBorderBrush"));
        dot.Bind(Border.BackgroundProperty, new Binding("Color") { Converter = ThemeConverters.Fill });
        row.Children.Add(dot);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(label);

        button.Content = row;
        return button;
    });
}
