/*
 * Builds in code the item template for the triggers list, one card per trigger, with each control
 * bound to a property of the trigger's item view model. A section header marks triggers whose
 * IsConnect is true. Inside the card sit a title row, a settings grid, and clipboard, threshold
 * and hold rows that each show or hide on a boolean from the item. Removal is the one action taken
 * from the page rather than from the item: it runs RemoveTriggerCommand from the nearest
 * ItemsControl's data context, with the item as parameter. Label, Selector and ModifierToggle
 * build the controls that repeat.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Pelritor.App.Services;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.Views.Pages;

public partial class TriggersPage : UserControl
{
    /// <summary>
    /// A single static template; each time it is applied it calls BuildTriggerItem again, so every
    /// trigger gets its own control tree while the template object is reused.
    /// </summary>
    public static readonly FuncDataTemplate<object> TriggerItemTemplate = new((_, _) => BuildTriggerItem());

    private static Control BuildTriggerItem()
    {
        // The root stack holds the optional connect header and then the card, with 8 pixels
        // between them when the header is visible.
        var root = new StackPanel { Spacing = 8 };

        // Section header shown above companion-device triggers
        var header = new StackPanel { Spacing = 6, Margin = new Thickness(0, 14, 0, 2) };
        // The separator and section title appear above every trigger whose IsConnect is true. They
        // sit outside the card, so hiding them leaves the card's own layout unchanged.
        header.Bind(IsVisibleProperty, new Binding("IsConnect"));
        var separator = new Separator { Height = 1 };
        BindResource(separator, TemplatedControl.BackgroundProperty, "SubtleBorderBrush");
        var headerTitle = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(0, 4, 0, 0) };
        headerTitle.Classes.Add("h2");
        BindResource(headerTitle, TextBlock.TextProperty, "triggers.connect_section_title");
        header.Children.Add(separator);
        header.Children.Add(headerTitle);
        root.Children.Add(header);

        var card = new Border();
        card.Classes.Add("card");
        var body = new StackPanel { Spacing = 14 };
        card.Child = body;
        root.Children.Add(card);

        // Title row: remove button, enable switch, badges
        var titleRow = new DockPanel();
        // FindGeometry yields null when Icon.Delete is absent, which leaves the remove button with
        // an empty icon instead of throwing.
        var removeIcon = new PathIcon { Width = 15, Height = 15, Data = FindGeometry("Icon.Delete") };
        var removeButton = new Button { Content = removeIcon };
        // The remove button docks right and is added first, so it keeps its place at the far edge.
        // The switch then docks left, and the badges, added last, fill what remains.
        DockPanel.SetDock(removeButton, Dock.Right);
        removeButton.Classes.Add("icon");
        removeButton.Classes.Add("danger");
        // Each item's data context is the trigger itself, so the command is read from the
        // DataContext of the nearest ItemsControl ancestor, and the empty Binding passes the
        // trigger as the parameter.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveTriggerCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        BindResource(removeButton, ToolTip.TipProperty, "triggers.remove");
        BindResource(removeButton, AutomationProperties.NameProperty, "triggers.remove");
        titleRow.Children.Add(removeButton);

        // Empty OnContent and OffContent leave only the switch itself. Its checked state binds to
        // IsEnabled, and its automation name binds to Summary, which gives each trigger's switch a
        // distinct accessible name.
        var enabledSwitch = new ToggleSwitch { OnContent = "", OffContent = "", Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(enabledSwitch, Dock.Left);
        enabledSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));
        enabledSwitch.Bind(AutomationProperties.NameProperty, new Binding("Summary"));
        titleRow.Children.Add(enabledSwitch);

        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The summary badge, with the badge and ok classes, shows Summary in the AccentStrongBrush
        // resource.
        var summaryBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        summaryBadge.Classes.Add("badge");
        summaryBadge.Classes.Add("ok");
        var summaryText = new TextBlock { FontWeight = FontWeight.SemiBold };
        summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
        BindResource(summaryText, TextBlock.ForegroundProperty, "AccentStrongBrush");
        summaryBadge.Child = summaryText;
        badges.Children.Add(summaryBadge);

        var connectBadge = new Border { VerticalAlignment = VerticalAlignment.Center };
        connectBadge.Classes.Add("badge");
        connectBadge.Classes.Add("accent");
        connectBadge.Bind(IsVisibleProperty, new Binding("IsConnect"));
        // This badge repeats the header's IsConnect condition and shows fixed product text instead
        // of text looked up by resource key.
        connectBadge.Child = new TextBlock { Text = "Pelritor Connect", FontWeight = FontWeight.SemiBold };
        badges.Children.Add(connectBadge);
        titleRow.Children.Add(badges);
        body.Children.Add(titleRow);

        // Settings grid
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            RowDefinitions = new RowDefinitions("Auto,14,Auto,14,Auto")
        };

        // The settings grid has star columns 0 and 2 with a 16-pixel gap column between them, and
        // Auto rows 0, 2 and 4 separated by 14-pixel gap rows. Kind takes row 0, column 0 by
        // default: its combo box lists Kinds and writes the choice to Kind.
        var kindPanel = new StackPanel();
        kindPanel.Children.Add(Label("triggers.kind"));
        kindPanel.Children.Add(Selector("Kinds", "Kind", "triggers.kind"));
        grid.Children.Add(kindPanel);

        // Scope takes row 0, column 2, beside Kind.
        var scopePanel = new StackPanel();
        Grid.SetColumn(scopePanel, 2);
        scopePanel.Children.Add(Label("triggers.scope"));
        scopePanel.Children.Add(Selector("Scopes", "Scope", "triggers.scope"));
        grid.Children.Add(scopePanel);

        // Modifiers take row 2, column 0. The wrap panel moves toggles onto a new line when the
        // column is too narrow for all four.
        var modifiersPanel = new StackPanel();
        Grid.SetRow(modifiersPanel, 2);
        modifiersPanel.Children.Add(Label("triggers.modifiers"));
        var modifiers = new WrapPanel();
        modifiers.Children.Add(ModifierToggle("Ctrl", "Ctrl"));
        modifiers.Children.Add(ModifierToggle("Alt", "Alt"));
        modifiers.Children.Add(ModifierToggle("Shift", "Shift"));
        // The fourth toggle binds its state to Meta and takes its caption from MetaLabel, while
        // the other three show fixed text.
        var metaToggle = new ToggleButton { Margin = new Thickness(0, 0, 6, 6) };
        metaToggle.Bind(ContentControl.ContentProperty, new Binding("MetaLabel"));
        metaToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Meta"));
        modifiers.Children.Add(metaToggle);
        modifiersPanel.Children.Add(modifiers);
        grid.Children.Add(modifiersPanel);

        // Row 2, column 2 holds the mouse-button picker and the key recorder. Each binds IsVisible
        // to its own flag, IsMouse and IsKeyboard, so the cell shows one, both or neither
        // depending on those two values.
        var inputPanel = new StackPanel { Spacing = 10 };
        Grid.SetRow(inputPanel, 2);
        Grid.SetColumn(inputPanel, 2);

        var buttonPanel = new StackPanel();
        buttonPanel.Bind(IsVisibleProperty, new Binding("IsMouse"));
        buttonPanel.Children.Add(Label("triggers.button"));
        buttonPanel.Children.Add(Selector("Buttons", "Button", "triggers.button"));
        inputPanel.Children.Add(buttonPanel);

        var keyPanel = new StackPanel();
        keyPanel.Bind(IsVisibleProperty, new Binding("IsKeyboard"));
        keyPanel.Children.Add(Label("triggers.key"));
        var keyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        // The key badge shows KeyDisplay and keeps a width of at least 120 pixels, even for a
        // short key name.
        var keyBadge = new Border { MinWidth = 120, Padding = new Thickness(12, 6, 12, 6) };
        keyBadge.Classes.Add("badge");
        var keyText = new TextBlock { FontWeight = FontWeight.SemiBold };
        keyText.Bind(TextBlock.TextProperty, new Binding("KeyDisplay"));
        keyBadge.Child = keyText;
        keyRow.Children.Add(keyBadge);

        var recordIcon = new PathIcon { Width = 12, Height = 12, Data = FindGeometry("Icon.Record") };
        BindResource(recordIcon, TemplatedControl.ForegroundProperty, "DangerBrush");
        var recordText = new TextBlock();
        recordText.Bind(TextBlock.TextProperty, new Binding("RecordLabel"));
        var recordContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        recordContent.Children.Add(recordIcon);
        recordContent.Children.Add(recordText);
        // The checked state binds to IsRecording, so pressing the toggle turns recording on or off
        // through the item. The caption beside the DangerBrush icon comes from RecordLabel.
        var recorder = new ToggleButton { Content = recordContent };
        recorder.Classes.Add("recorder");
        recorder.Bind(ToggleButton.IsCheckedProperty, new Binding("IsRecording"));
        keyRow.Children.Add(recorder);

        var clearButton = new Button();
        clearButton.Classes.Add("ghost");
        clearButton.Classes.Add("danger");
        BindResource(clearButton, ContentControl.ContentProperty, "triggers.clear");
        // Clearing the key runs the item's own ClearKeyCommand, unlike removal, which goes through
        // the page.
        clearButton.Bind(Button.CommandProperty, new Binding("ClearKeyCommand"));
        keyRow.Children.Add(clearButton);

        keyPanel.Children.Add(keyRow);
        inputPanel.Children.Add(keyPanel);
        grid.Children.Add(inputPanel);

        // The face picker takes row 4, column 0.
        var facePanel = new StackPanel();
        Grid.SetRow(facePanel, 4);
        facePanel.Children.Add(Label("triggers.face"));
        facePanel.Children.Add(Selector("Faces", "Face", "triggers.face"));
        grid.Children.Add(facePanel);

        // The face note sits beside the face picker in row 4, column 2. Bottom alignment puts its
        // last line level with the bottom of the combo box rather than with the label above it.
        var faceNote = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetRow(faceNote, 4);
        Grid.SetColumn(faceNote, 2);
        faceNote.Classes.Add("caption");
        BindResource(faceNote, TextBlock.TextProperty, "triggers.face_note");
        grid.Children.Add(faceNote);

        body.Children.Add(grid);

        // Clipboard sharing
        var clipboardRow = new DockPanel();
        // Every card has the clipboard row, but it shows only while ShowClipboard is true.
        clipboardRow.Bind(IsVisibleProperty, new Binding("ShowClipboard"));
        // With null on/off content and a minimum width of zero, the switch takes only the room its
        // template needs. It docks right with a 12-pixel gap from the text.
        var clipboardSwitch = new ToggleSwitch
        {
            OnContent = null,
            OffContent = null,
            MinWidth = 0,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(clipboardSwitch, Dock.Right);
        clipboardSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("ShareClipboard"));
        BindResource(clipboardSwitch, AutomationProperties.NameProperty, "triggers.clipboard");
        clipboardRow.Children.Add(clipboardSwitch);

        // The title and caption fill the space to the left of the switch and wrap instead of being
        // cut off.
        var clipboardTexts = new StackPanel { Spacing = 2 };
        var clipboardTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindResource(clipboardTitle, TextBlock.TextProperty, "triggers.clipboard");
        clipboardTexts.Children.Add(clipboardTitle);
        var clipboardNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        clipboardNote.Classes.Add("caption");
        BindResource(clipboardNote, TextBlock.TextProperty, "triggers.clipboard_note");
        clipboardTexts.Children.Add(clipboardNote);
        clipboardRow.Children.Add(clipboardTexts);
        body.Children.Add(clipboardRow);

        // Threshold
        var thresholdPanel = new StackPanel();
        // Shown only while HasThreshold is true.
        thresholdPanel.Bind(IsVisibleProperty, new Binding("HasThreshold"));
        // The value docks right and is added before the label, so the label, added last, fills the
        // rest of the row. The displayed text comes from ThresholdDisplay, not from the raw slider
        // number.
        var thresholdHeader = new DockPanel();
        var thresholdValue = new TextBlock { FontWeight = FontWeight.SemiBold };
        DockPanel.SetDock(thresholdValue, Dock.Right);
        thresholdValue.Bind(TextBlock.TextProperty, new Binding("ThresholdDisplay"));
        thresholdHeader.Children.Add(thresholdValue);
        thresholdHeader.Children.Add(Label("triggers.threshold"));
        thresholdPanel.Children.Add(thresholdHeader);
        // Snaps to whole steps from 0 to 80, so dragging to 37.4 stores 37 in Threshold.
        var thresholdSlider = new Slider
        {
            Minimum = 0,
            Maximum = 80,
            TickFrequency = 1,
            IsSnapToTickEnabled = true
        };
        thresholdSlider.Bind(RangeBase.ValueProperty, new Binding("Threshold"));
        BindResource(thresholdSlider, AutomationProperties.NameProperty, "triggers.threshold");
        thresholdPanel.Children.Add(thresholdSlider);
        body.Children.Add(thresholdPanel);

        // Hold time
        var holdPanel = new StackPanel();
        // Shown only while HasHold is true.
        holdPanel.Bind(IsVisibleProperty, new Binding("HasHold"));
        var holdHeader = new DockPanel();
        var holdValue = new TextBlock { FontWeight = FontWeight.SemiBold };
        DockPanel.SetDock(holdValue, Dock.Right);
        // The header value is a bound Run followed by a fixed " ms" Run, so a HoldMs of 350 reads
        // "350 ms".
        var holdRun = new Run();
        holdRun.Bind(Run.TextProperty, new Binding("HoldMs"));
        holdValue.Inlines!.Add(holdRun);
        holdValue.Inlines.Add(new Run(" ms"));
        holdHeader.Children.Add(holdValue);
        holdHeader.Children.Add(Label("triggers.hold_ms"));
        holdPanel.Children.Add(holdHeader);
        // Snaps to ticks 50 apart between 150 and 2000, so releasing at 420 stores 400. The header
        // Run updates from the same HoldMs.
        var holdSlider = new Slider
        {
            Minimum = 150,
            Maximum = 2000,
            TickFrequency = 50,
            IsSnapToTickEnabled = true
        };
        holdSlider.Bind(RangeBase.ValueProperty, new Binding("HoldMs"));
        BindResource(holdSlider, AutomationProperties.NameProperty, "triggers.hold_ms");
        holdPanel.Children.Add(holdSlider);
        body.Children.Add(holdPanel);

        return root;
    }

    /// <summary>
    /// Caption above a control: a TextBlock with the label class whose text comes from the given
    /// resource key.
    /// </summary>
    private static TextBlock Label(string key)
    {
        var label = new TextBlock();
        label.Classes.Add("label");
        BindResource(label, TextBlock.TextProperty, key);
        return label;
    }

    /// <summary>
    /// Stretched combo box that lists the collection at itemsPath, with its selection bound to
    /// selectedPath. SelectedItem binds two-way by default, so a choice writes back to the item.
    /// Every caller passes the same key it uses for the visible label as the automation name.
    /// </summary>
    private static ComboBox Selector(string itemsPath, string selectedPath, string nameKey)
    {
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        BindResource(combo, AutomationProperties.NameProperty, nameKey);
        return combo;
    }

    /// <summary>
    /// The caption is fixed text, and IsChecked binds to path. The three callers pass the same word
    /// for both.
    /// </summary>
    private static ToggleButton ModifierToggle(string content, string path)
    {
        var toggle = new ToggleButton { Content = content, Margin = new Thickness(0, 0, 6, 6) };
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(path));
        return toggle;
    }

    /// <summary>
    /// Looks the key up in the application's resources. The result is null when there is no
    /// application or when the resource found is not a Geometry.
    /// </summary>
    private static Geometry? FindGeometry(string key)
    {
        return Application.Current?.FindResource(key) as Geometry;
    }
}
