/*
 * Lays out the spreadsheet page-setup window in code as a three-row grid: header, body and footer.
 * The body has three columns: the sheet and region list, the page preview with a thumbnail strip,
 * and a setup form for the selected sheet. Every value is bound by path against the DataContext,
 * and the form fields use "SelectedSheet." paths so they follow the current selection. The whole
 * body is disabled while IsExporting is true. WithResource and WithBinding return the control they
 * configure, so controls can be created, bound and added in one expression. The footer's buttons
 * call OnClose and OnExport, and the export button is enabled through CanExport.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views
{
    /// <summary>Dedicated spreadsheet page-setup window.</summary>
    public partial class SpreadsheetPrintStudioWindow : Window
    {
        /// <summary>
        /// Each builder sets its own Grid.Row, so the rows depend on those calls rather than on the
        /// order children are added.
        /// </summary>
        private void InitializeComponent()
        {
            WithResource(this, TitleProperty, "sheet_studio.title");
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Pelritor/Assets/Icons/pelritor.ico")));
            Width = 1380;
            Height = 860;
            MinWidth = 1040;
            MinHeight = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            root.Children.Add(BuildHeader());
            root.Children.Add(BuildBody());
            root.Children.Add(BuildFooter());
            Content = root;
        }

        /// <summary>
        /// Static because it needs only resource lookups and bindings, no instance state.
        /// </summary>
        private static Control BuildHeader()
        {
            var titles = new StackPanel { Spacing = 2 };
            titles.Children.Add(WithResource(new TextBlock { Classes = { "h2" } }, TextBlock.TextProperty, "sheet_studio.title"));
            // The second line shows FileName, trimmed with an ellipsis so a long path cannot widen
            // the header.
            titles.Children.Add(WithBinding(
                new TextBlock { Classes = { "caption" }, TextTrimming = TextTrimming.CharacterEllipsis },
                TextBlock.TextProperty,
                "FileName"));

            var header = new Border
            {
                Padding = new Thickness(20, 14),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = titles,
            };
            Grid.SetRow(header, 0);
            WithResource(header, Border.BorderBrushProperty, "SubtleBorderBrush");
            WithResource(header, Border.BackgroundProperty, "SurfaceBrush");
            return header;
        }

        /// <summary>
        /// The side columns are fixed at 276 and 388 px. At the default width of 1380 the preview
        /// gets 716 px, and at MinWidth 1040 it gets 376 px.
        /// </summary>
        private Control BuildBody()
        {
            var body = new Grid { ColumnDefinitions = new ColumnDefinitions("276,*,388") };
            Grid.SetRow(body, 1);
            // The "!" prefix negates the bound value, so the form, list and preview lock for the
            // duration of an export.
            WithBinding(body, IsEnabledProperty, "!IsExporting");
            body.Children.Add(BuildSheetsPane());
            body.Children.Add(BuildPreviewPane());
            body.Children.Add(BuildSetupPane());
            return body;
        }

        /// <summary>
        /// In a DockPanel the last child fills the leftover space. The heading and actions are
        /// docked first, so the sheet list must be added after them.
        /// </summary>
        private Control BuildSheetsPane()
        {
            var heading = WithResource(
                new TextBlock { Margin = new Thickness(6, 2, 6, 10), Classes = { "h2" } },
                TextBlock.TextProperty,
                "sheet_studio.sheets");
            DockPanel.SetDock(heading, Dock.Top);

            var actions = new StackPanel { Margin = new Thickness(4, 10, 4, 0), Spacing = 6 };
            DockPanel.SetDock(actions, Dock.Bottom);

            var addRegion = WithResource(new Button(), ContentControl.ContentProperty, "sheet_studio.add_region");
            WithBinding(addRegion, Button.CommandProperty, "AddRegionCommand");
            actions.Children.Add(addRegion);

            // Three equal star columns give the up, down and delete buttons the same width.
            var arrange = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 5 };

            // The button shows only a glyph, so its tooltip and automation name carry the readable
            // text.
            var moveUp = new Button { Content = "↑" };
            Grid.SetColumn(moveUp, 0);
            WithBinding(moveUp, Button.CommandProperty, "MoveRegionUpCommand");
            WithResource(moveUp, ToolTip.TipProperty, "group.move_up");
            WithResource(moveUp, AutomationProperties.NameProperty, "group.move_up");
            arrange.Children.Add(moveUp);

            var moveDown = new Button { Content = "↓" };
            Grid.SetColumn(moveDown, 1);
            WithBinding(moveDown, Button.CommandProperty, "MoveRegionDownCommand");
            WithResource(moveDown, ToolTip.TipProperty, "group.move_down");
            WithResource(moveDown, AutomationProperties.NameProperty, "group.move_down");
            arrange.Children.Add(moveDown);

            var remove = new Button { Content = "×" };
            Grid.SetColumn(remove, 2);
            WithBinding(remove, Button.CommandProperty, "RemoveRegionCommand");
            WithResource(remove, ToolTip.TipProperty, "common.delete");
            WithResource(remove, AutomationProperties.NameProperty, "common.delete");
            // IsEnabled follows CanRemoveSelectedRegion, independently of the state the command
            // itself reports.
            WithBinding(remove, IsEnabledProperty, "CanRemoveSelectedRegion");
            arrange.Children.Add(remove);

            actions.Children.Add(arrange);

            var sheets = new ListBox();
            WithBinding(sheets, ItemsControl.ItemsSourceProperty, "Sheets");
            WithBinding(sheets, SelectingItemsControl.SelectedItemProperty, "SelectedSheet");
            // Disabling horizontal scrolling gives items the list's width, so long names trim
            // instead of scrolling.
            ScrollViewer.SetHorizontalScrollBarVisibility(sheets, ScrollBarVisibility.Disabled);
            // Scoped to this list only: stretching item content lets the template's star column
            // take the full width, which the ellipsis trimming needs.
            sheets.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters = { new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch) },
            });
            sheets.ItemTemplate = new FuncDataTemplate<SpreadsheetSheetPlan>((_, _) => BuildSheetPlanItem());

            var dock = new DockPanel();
            dock.Children.Add(heading);
            dock.Children.Add(actions);
            dock.Children.Add(sheets);

            var pane = new Border
            {
                Padding = new Thickness(14),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = dock,
            };
            Grid.SetColumn(pane, 0);
            WithResource(pane, Border.BorderBrushProperty, "SubtleBorderBrush");
            return pane;
        }

        private Control BuildPreviewPane()
        {
            // The page stage takes the remaining height and the thumbnail strip is fixed at 132
            // px.
            var preview = new Grid { RowDefinitions = new RowDefinitions("*,132") };
            Grid.SetColumn(preview, 1);
            WithResource(preview, Panel.BackgroundProperty, "PageBrush");

            var stage = new Grid { Margin = new Thickness(22) };
            Grid.SetRow(stage, 0);

            var image = WithBinding(new Image(), Image.SourceProperty, "PreviewImage");
            // Uniform scales the page image to fit while keeping its aspect ratio.
            image.Stretch = Stretch.Uniform;

            // The page card is centred and capped at 700 by 540 px; the image inside scales within
            // that box.
            stage.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.White,
                BoxShadow = BoxShadows.Parse("0 8 28 0 #55000000"),
                CornerRadius = new CornerRadius(2),
                MaxWidth = 700,
                MaxHeight = 540,
                Child = image,
            });

            // Added after the page card in the same cell, so while IsBusy is true the progress
            // overlay is drawn on top of the current preview.
            var rendering = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10,
            };
            WithBinding(rendering, IsVisibleProperty, "IsBusy");
            rendering.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 180 });
            rendering.Children.Add(WithResource(new TextBlock(), TextBlock.TextProperty, "sheet_studio.rendering"));
            stage.Children.Add(rendering);

            preview.Children.Add(stage);

            // The strip's 132 px row, minus its 1 px top border and 10 px padding above and below,
            // leaves 111 px for each 92 px thumbnail and its caption.
            var pages = new ListBox();
            WithBinding(pages, ItemsControl.ItemsSourceProperty, "Pages");
            WithBinding(pages, SelectingItemsControl.SelectedItemProperty, "SelectedPage");
            ScrollViewer.SetHorizontalScrollBarVisibility(pages, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(pages, ScrollBarVisibility.Disabled);
            // A horizontal items panel with vertical scrolling disabled turns the page list into a
            // single scrolling row.
            pages.ItemsPanel = new FuncTemplate<Panel?>(() => BuildPreviewItemsPanel());
            pages.ItemTemplate = new FuncDataTemplate<SpreadsheetPreviewPage>((_, _) => BuildPreviewPageItem());

            var strip = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(strip, 1);
            WithResource(strip, Border.BorderBrushProperty, "SubtleBorderBrush");
            WithResource(strip, Border.BackgroundProperty, "SurfaceBrush");
            strip.Padding = new Thickness(10);
            strip.Child = pages;
            preview.Children.Add(strip);

            return preview;
        }

        /// <summary>
        /// Every field here binds through SelectedSheet, so switching sheets rebinds the whole form
        /// to the new sheet's values.
        /// </summary>
        private Control BuildSetupPane()
        {
            var setup = new StackPanel { Spacing = 13 };

            setup.Children.Add(WithResource(new TextBlock { Classes = { "h2" } }, TextBlock.TextProperty, "sheet_studio.page_setup"));

            // The warning text and the apply-fix button share the HasWarning visibility binding,
            // so they appear and disappear together.
            var warning = WithBinding(new TextBlock { Classes = { "caption" } }, TextBlock.TextProperty, "SelectedSheet.Warning");
            warning.TextWrapping = TextWrapping.Wrap;
            WithResource(warning, TextBlock.ForegroundProperty, "WarningBrush");
            WithBinding(warning, IsVisibleProperty, "SelectedSheet.HasWarning");
            setup.Children.Add(warning);

            var applyFix = new Button { HorizontalAlignment = HorizontalAlignment.Left, Classes = { "accent" } };
            WithResource(applyFix, ContentControl.ContentProperty, "sheet_studio.apply_fix");
            WithBinding(applyFix, Button.CommandProperty, "ApplySuggestedFixCommand");
            WithBinding(applyFix, IsVisibleProperty, "SelectedSheet.HasWarning");
            setup.Children.Add(applyFix);

            setup.Children.Add(WithResource(new TextBlock(), TextBlock.TextProperty, "sheet_studio.print_area"));

            // The star column gives the range text box the spare width; the "use content" button
            // keeps its natural size.
            var printArea = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
            var printAreaBox = new TextBox();
            Grid.SetColumn(printAreaBox, 0);
            WithBinding(printAreaBox, TextBox.TextProperty, "SelectedSheet.Range");
            WithResource(printAreaBox, AutomationProperties.NameProperty, "sheet_studio.print_area");
            printArea.Children.Add(printAreaBox);
            var useContent = new Button();
            Grid.SetColumn(useContent, 1);
            WithResource(useContent, ContentControl.ContentProperty, "sheet_studio.use_content");
            WithBinding(useContent, Button.CommandProperty, "UseContentRangeCommand");
            printArea.Children.Add(useContent);
            setup.Children.Add(printArea);

            var paperAndOrientation = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
            var paper = new StackPanel { Spacing = 5 };
            Grid.SetColumn(paper, 0);
            paper.Children.Add(WithResource(new TextBlock(), TextBlock.TextProperty, "sheet_studio.paper"));
            // Paper and orientation sit side by side in two equal columns, each with its label
            // above the combo.
            paper.Children.Add(CreateOptionBox("Papers", "SelectedSheet.Paper", "sheet_studio.paper", BuildPaperSizeItem));
            paperAndOrientation.Children.Add(paper);
            var orientation = new StackPanel { Spacing = 5 };
            Grid.SetColumn(orientation, 1);
            orientation.Children.Add(WithResource(new TextBlock(), TextBlock.TextProperty, "sheet_studio.orientation"));
            orientation.Children.Add(CreateOptionBox("Orientations", "SelectedSheet.Orientation", "sheet_studio.orientation", BuildOrientationItem));
            paperAndOrientation.Children.Add(orientation);
            setup.Children.Add(paperAndOrientation);

            setup.Children.Add(WithResource(new TextBlock(), TextBlock.TextProperty, "sheet_studio.scaling"));
            setup.Children.Add(CreateOptionBox("ScaleModes", "SelectedSheet.ScaleMode", "sheet_studio.scaling", BuildScalingItem));

            var scaling = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 8,
                RowSpacing = 8,
            };
            // The percentage spans both columns, accepts 10 to 400 and steps by 5.
            var percent = CreateNumberField("sheet_studio.percent", "SelectedSheet.ScalePercent", 10, 400, 5);
            Grid.SetRow(percent, 0);
            Grid.SetColumnSpan(percent, 2);
            scaling.Children.Add(percent);
            // Pages wide accepts 1 to 100 and pages tall accepts 0 to 100. Both labels wrap
            // because each sits in a half-width column.
            var pagesWide = CreateNumberField("sheet_studio.pages_wide", "SelectedSheet.FitWidth", 1, 100, wrapLabel: true);
            Grid.SetRow(pagesWide, 1);
            Grid.SetColumn(pagesWide, 0);
            scaling.Children.Add(pagesWide);
            var pagesTall = CreateNumberField("sheet_studio.pages_tall", "SelectedSheet.FitHeight", 0, 100, wrapLabel: true);
            Grid.SetRow(pagesTall, 1);
            Grid.SetColumn(pagesTall, 1);
            scaling.Children.Add(pagesTall);
            setup.Children.Add(scaling);

            setup.Children.Add(WithResource(new TextBlock(), TextBlock.TextProperty, "sheet_studio.margins"));

            var margins = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 8,
                RowSpacing = 8,
            };
            // Margins accept 0 to 100 with a step of 1. The "0.# mm" format shows at most one
            // decimal, so 12.5 displays as "12.5 mm" and 10 as "10 mm".
            var top = CreateNumberField("sheet_studio.margin_top", "SelectedSheet.MarginTopMm", 0, 100, 1, "0.# mm");
            Grid.SetRow(top, 0);
            Grid.SetColumn(top, 0);
            margins.Children.Add(top);
            var bottom = CreateNumberField("sheet_studio.margin_bottom", "SelectedSheet.MarginBottomMm", 0, 100, 1, "0.# mm");
            Grid.SetRow(bottom, 0);
            Grid.SetColumn(bottom, 1);
            margins.Children.Add(bottom);
            var left = CreateNumberField("sheet_studio.margin_left", "SelectedSheet.MarginLeftMm", 0, 100, 1, "0.# mm");
            Grid.SetRow(left, 1);
            Grid.SetColumn(left, 0);
            margins.Children.Add(left);
            var right = CreateNumberField("sheet_studio.margin_right", "SelectedSheet.MarginRightMm", 0, 100, 1, "0.# mm");
            Grid.SetRow(right, 1);
            Grid.SetColumn(right, 1);
            margins.Children.Add(right);
            setup.Children.Add(margins);

            setup.Children.Add(WithResource(new TextBlock(), TextBlock.TextProperty, "sheet_studio.page_order"));
            setup.Children.Add(CreateOptionBox("PageOrders", "SelectedSheet.Order", "sheet_studio.page_order", BuildPageOrderItem));

            var includeHidden = WithResource(new CheckBox(), ContentControl.ContentProperty, "sheet_studio.include_hidden");
            WithBinding(includeHidden, ToggleButton.IsCheckedProperty, "SelectedSheet.IncludeHidden");
            setup.Children.Add(includeHidden);

            var keepBreaks = WithResource(new CheckBox(), ContentControl.ContentProperty, "sheet_studio.keep_breaks");
            WithBinding(keepBreaks, ToggleButton.IsCheckedProperty, "SelectedSheet.KeepManualBreaks");
            setup.Children.Add(keepBreaks);

            var reset = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            WithResource(reset, ContentControl.ContentProperty, "sheet_studio.reset_sheet");
            WithBinding(reset, Button.CommandProperty, "ResetSheetCommand");
            setup.Children.Add(reset);

            var scroller = new ScrollViewer { Padding = new Thickness(18) };
            // ObjectConverters.IsNotNull hides the whole form while no sheet is selected.
            WithBinding(scroller, IsVisibleProperty, "SelectedSheet", ObjectConverters.IsNotNull);
            scroller.Content = setup;

            var pane = new Border { BorderThickness = new Thickness(1, 0, 0, 0) };
            Grid.SetColumn(pane, 2);
            WithResource(pane, Border.BorderBrushProperty, "SubtleBorderBrush");
            pane.Child = scroller;
            return pane;
        }

        /// <summary>
        /// The footer is outside the body grid, so the body's export lock does not reach it; its
        /// controls carry their own IsExporting bindings.
        /// </summary>
        private Control BuildFooter()
        {
            var footer = new Border
            {
                Padding = new Thickness(18, 12),
                BorderThickness = new Thickness(0, 1, 0, 0),
            };
            Grid.SetRow(footer, 2);
            WithResource(footer, Border.BorderBrushProperty, "SubtleBorderBrush");
            WithResource(footer, Border.BackgroundProperty, "SurfaceBrush");

            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var status = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
            var statusText = WithBinding(new TextBlock(), TextBlock.TextProperty, "Status");
            statusText.TextTrimming = TextTrimming.CharacterEllipsis;
            status.Children.Add(statusText);
            // With Maximum 100 and the default minimum of 0, ExportProgress reads as a percentage,
            // so a value of 40 fills 40 % of the bar.
            var progress = new ProgressBar { Height = 3, Maximum = 100 };
            WithBinding(progress, RangeBase.ValueProperty, "ExportProgress");
            WithBinding(progress, IsVisibleProperty, "IsExporting");
            status.Children.Add(progress);
            layout.Children.Add(status);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            Grid.SetColumn(buttons, 1);

            var onePerSheet = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            WithResource(onePerSheet, ContentControl.ContentProperty, "sheet_studio.one_per_sheet");
            WithBinding(onePerSheet, ToggleButton.IsCheckedProperty, "OnePdfPerSheet");
            // Locked during export separately, because the body's disabled state does not cover
            // the footer.
            WithBinding(onePerSheet, IsEnabledProperty, "!IsExporting");
            buttons.Children.Add(onePerSheet);

            var cancel = WithResource(new Button(), ContentControl.ContentProperty, "common.cancel");
            cancel.Click += OnClose;
            // IsCancel makes Escape press this button, which calls OnClose.
            cancel.IsCancel = true;
            buttons.Children.Add(cancel);

            var export = new Button { Classes = { "accent" } };
            WithResource(export, ContentControl.ContentProperty, "sheet_studio.export_pdf");
            export.Click += OnExport;
            WithBinding(export, IsEnabledProperty, "CanExport");
            // IsDefault makes Enter press Export, but only while CanExport keeps the button
            // enabled.
            export.IsDefault = true;
            buttons.Children.Add(export);

            layout.Children.Add(buttons);
            footer.Child = layout;
            return footer;
        }

        /// <summary>
        /// SelectedValueBinding "Value" makes the bound sheet property hold each option's Value
        /// rather than the option object. Choosing an option writes its Value, and a Value set on
        /// the sheet selects the option carrying it. buildItem creates a fresh control for each
        /// item.
        /// </summary>
        private static ComboBox CreateOptionBox(string itemsPath, string selectedPath, string labelKey, Func<Control> buildItem)
        {
            var box = new ComboBox();
            WithBinding(box, ItemsControl.ItemsSourceProperty, itemsPath);
            WithBinding(box, SelectingItemsControl.SelectedValueProperty, selectedPath);
            box.SelectedValueBinding = new Binding("Value");
            WithResource(box, AutomationProperties.NameProperty, labelKey);
            box.ItemTemplate = new FuncDataTemplate<object>((_, _) => buildItem());
            return box;
        }

        /// <summary>
        /// Builds a caption label above a NumericUpDown limited to the given decimal range. An
        /// empty format string leaves the control's default number formatting.
        /// </summary>
        private static StackPanel CreateNumberField(
            string labelKey,
            string valuePath,
            decimal minimum,
            decimal maximum,
            decimal increment = 1,
            string formatString = "",
            bool wrapLabel = false)
        {
            var field = new StackPanel { Spacing = 4 };

            var label = WithResource(new TextBlock { Classes = { "caption" } }, TextBlock.TextProperty, labelKey);
            if (wrapLabel)
                label.TextWrapping = TextWrapping.Wrap;
            field.Children.Add(label);

            var number = new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                Increment = increment,
                FormatString = formatString,
            };
            WithBinding(number, NumericUpDown.ValueProperty, valuePath);
            WithResource(number, AutomationProperties.NameProperty, labelKey);
            field.Children.Add(number);

            return field;
        }

        /// <summary>
        /// Returns the same control so a call can sit inline inside Children.Add or an object
        /// initialiser.
        /// </summary>
        private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
        {
            control.Bind(property, control.GetResourceObservable(key));
            return control;
        }

        /// <summary>
        /// The converter is optional; a null converter passes the bound value through unchanged.
        /// </summary>
        private static T WithBinding<T>(T control, AvaloniaProperty property, string path, IValueConverter? converter = null) where T : Control
        {
            control.Bind(property, new Binding(path) { Converter = converter });
            return control;
        }

        /// <summary>
        /// The check box carries no text of its own, so its automation name is bound to the sheet's
        /// Name.
        /// </summary>
        private static Control BuildSheetPlanItem()
        {
            var item = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            var included = WithBinding(new CheckBox { VerticalAlignment = VerticalAlignment.Center }, ToggleButton.IsCheckedProperty, "Included");
            WithBinding(included, AutomationProperties.NameProperty, "Name");
            item.Children.Add(included);
            var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0), Spacing = 2 };
            Grid.SetColumn(text, 1);
            text.Children.Add(WithBinding(new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis }, TextBlock.TextProperty, "Name"));
            text.Children.Add(WithBinding(new TextBlock { Classes = { "caption" }, TextTrimming = TextTrimming.CharacterEllipsis }, TextBlock.TextProperty, "SourceSummary"));
            item.Children.Add(text);
            return item;
        }

        private static Panel BuildPreviewItemsPanel() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        /// <summary>
        /// Each page shows as a 70 by 92 px white thumbnail above its page number.
        /// </summary>
        private static Control BuildPreviewPageItem()
        {
            var page = new StackPanel { Spacing = 3 };
            page.Children.Add(new Border
            {
                Width = 70,
                Height = 92,
                Background = Brushes.White,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Child = WithBinding(new Image { Stretch = Stretch.Uniform }, Image.SourceProperty, "Thumbnail"),
            });
            // Children[0] is the thumbnail border added just above; its border brush comes from
            // the theme resource.
            WithResource((Border)page.Children[0], Border.BorderBrushProperty, "SubtleBorderBrush");
            page.Children.Add(WithBinding(new TextBlock { Classes = { "caption" }, HorizontalAlignment = HorizontalAlignment.Center }, TextBlock.TextProperty, "Number"));
            return page;
        }

        /// <summary>
        /// Each of these item builders shows only the option's Label, and the option box supplies
        /// the Value separately.
        /// </summary>
        private static Control BuildPaperSizeItem() => WithBinding(new TextBlock(), TextBlock.TextProperty, "Label");

        private static Control BuildOrientationItem() => WithBinding(new TextBlock(), TextBlock.TextProperty, "Label");

        private static Control BuildScalingItem() => WithBinding(new TextBlock(), TextBlock.TextProperty, "Label");

        private static Control BuildPageOrderItem() => WithBinding(new TextBlock(), TextBlock.TextProperty, "Label");
    }
}
