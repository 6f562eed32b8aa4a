/*
 * Builds the controls for one metadata group and for each of its field rows in code. GroupCard
 * makes a vertical panel bound to a group view model (Title, Origin, Warning, HasWarning, Rows,
 * CanAdd) and uses ValueRow as the item template for its rows, so each row binds to a
 * MetadataRowViewModel. A row is a three-column grid: caption, a value column shared by a button,
 * selectable text and an inline editor, and an actions column. Visibility bindings choose which
 * value control shows. Editor and action handlers live in the window's other part and move focus
 * after commit, cancel, remove or undo.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Pelritor.App.ViewModels;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Pelritor.App.Views;

public partial class MetadataWindow : Window
{
    // ── group builder ────────────────────────────────────────────────────

    /// <summary>
    /// A group of fields: its title and where it is written, its warning, its rows and the
    /// button that adds one of the fields it can be given.
    /// </summary>
    private Control GroupCard()
    {
        // A bottom margin of 14 separates consecutive groups, while a spacing of 2 keeps the
        // header, warning, rows and add button close together.
        var group = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(0, 0, 0, 14) };

        var header = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        var title = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);
        var origin = new TextBlock { Classes = { "caption" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        origin.Bind(TextBlock.TextProperty, new Binding("Origin"));
        header.Children.Add(origin);
        group.Children.Add(header);

        // The warning wraps instead of trimming and stays hidden unless HasWarning is true.
        var warning = new TextBlock { Classes = { "caption", "warning" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warning.Bind(TextBlock.IsVisibleProperty, new Binding("HasWarning"));
        group.Children.Add(warning);

        // FuncDataTemplate calls ValueRow once per MetadataRowViewModel item, so every row gets
        // its own control tree. Both lambda arguments are ignored, so row content comes only
        // through bindings against the item as data context.
        var rows = new ItemsControl { ItemTemplate = new FuncDataTemplate<MetadataRowViewModel>((_, _) => ValueRow()) };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        group.Children.Add(rows);

        // The left margin of 164 plus the left padding of 6 gives 170, the caption column width in
        // ValueRow, so the button's content starts where the value column starts.
        var add = new Button
        {
            Classes = { "ghost" },
            Padding = new Avalonia.Thickness(6, 3),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Margin = new Avalonia.Thickness(164, 2, 0, 0),
            Content = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new PathIcon { Width = 11, Height = 11, Data = this.FindResource("Meta.Plus") as Avalonia.Media.Geometry },
                    new TextBlock { FontSize = 12, [!TextBlock.TextProperty] = Resource("metadata.add_field") },
                },
            },
        };
        // When CanAdd is false, the add button is hidden, so no menu can be opened.
        add.Bind(Button.IsVisibleProperty, new Binding("CanAdd"));
        add[!Avalonia.Automation.AutomationProperties.NameProperty] = Resource("metadata.add_field");
        // The menu is rebuilt on every click from the current Addable list, so it reflects fields
        // added since the last click. Each item runs AddCommand with its tag as parameter and is
        // labelled with LabelOf(tag). An empty list shows an empty flyout.
        add.Click += (_, _) =>
        {
            // The data context is read at click time rather than captured, so the handler follows
            // whichever group the card is bound to. Any other context does nothing.
            if (add.DataContext is not MetadataGroupViewModel owner) return;
            var menu = new MenuFlyout();
            foreach (string tag in owner.Addable)
                menu.Items.Add(new MenuItem { Header = MetadataViewModel.LabelOf(tag), Command = owner.AddCommand, CommandParameter = tag });
            menu.ShowAt(add);
        };
        group.Children.Add(add);
        return group;
    }

    // ── row builder ──────────────────────────────────────────────────────

    /// <summary>
    /// Row for a single metadata field: caption, value, inline editor and
    /// the field's actions. Caption and value both carry a tooltip, so
    /// trimmed content can be read in full.
    /// </summary>
    private Grid ValueRow()
    {
        var row = new Grid { Classes = { "row" } };
        // The "removed" class is toggled with IsRemoved, so row styles keyed on that class apply
        // only to removed fields.
        row.BindClass("removed", new Binding("IsRemoved"), null);
        // Column widths are 170 px for the caption, the remaining width for the value, and 60 px
        // for the action icons.
        row.ColumnDefinitions = new ColumnDefinitions
        {
            new(170, GridUnitType.Pixel),
            new(1,   GridUnitType.Star),
            new(60,  GridUnitType.Pixel),
        };

        var captionBlock = new TextBlock
        {
            Classes       = { "caption" },
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming  = Avalonia.Media.TextTrimming.CharacterEllipsis,
            Margin        = new Avalonia.Thickness(0, 0, 12, 0),
        };
        captionBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The tooltip shows Field.Key rather than Label, so the underlying key stays readable even
        // when the label is trimmed.
        captionBlock.Bind(ToolTip.TipProperty, new Binding("Field.Key"));
        Grid.SetColumn(captionBlock, 0);
        row.Children.Add(captionBlock);

        var valueButton = new Button
        {
            Classes  = { "value" },
            Margin   = new Avalonia.Thickness(3, 2, 3, 2),
        };
        // The "changed" class follows IsChanged, letting styles mark edited values.
        valueButton.BindClass("changed", new Binding("IsChanged"), null);
        valueButton.Bind(Button.CommandProperty, new Binding("EditCommand"));
        valueButton.Bind(Avalonia.Automation.AutomationProperties.NameProperty,
            new Binding("SpokenValue"));
        // BoolConverters.And makes the button visible only when ShowsValue and CanType are both
        // true. For example, with ShowsValue true and CanType false it hides, and the selectable
        // text below shows instead.
        valueButton.Bind(Button.IsVisibleProperty, new MultiBinding
        {
            Converter = Avalonia.Data.Converters.BoolConverters.And,
            Bindings  =
            {
                new Binding("ShowsValue"),
                new Binding("CanType"),
            },
        });

        // MaxLines 6 caps the height of long values inside the button.
        var valueButtonText = new TextBlock
        {
            TextWrapping  = Avalonia.Media.TextWrapping.Wrap,
            MaxLines      = 6,
        };
        valueButtonText.Bind(TextBlock.TextProperty, new Binding("ShownValue"));
        valueButton.Content = valueButtonText;

        Grid.SetColumn(valueButton, 1);
        row.Children.Add(valueButton);

        // The value as selectable text.
        var value = new SelectableTextBlock
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextWrapping   = Avalonia.Media.TextWrapping.Wrap,
            MaxLines       = 6,
            Margin         = new Avalonia.Thickness(9, 4, 9, 4),
        };
        value.Bind(TextBlock.TextProperty, new Binding("ShownValue"));
        // The leading "!" in the path negates CanType, so this text appears exactly when the field
        // cannot be typed into.
        value.Bind(TextBlock.IsVisibleProperty,
            new Binding("!CanType"));
        value.Bind(Avalonia.Automation.AutomationProperties.NameProperty,
            new Binding("SpokenValue"));
        value.Bind(ToolTip.TipProperty, new Binding("Note"));
        Grid.SetColumn(value, 1);
        row.Children.Add(value);

        // Inline editor, sharing the value column.
        var editor = new StackPanel
        {
            Spacing = 2,
            Margin  = new Avalonia.Thickness(3, 2, 3, 2),
        };
        // The editor shows only while IsEditing. The two handlers below focus its text box when it
        // becomes visible or is attached already visible, because a box loaded while hidden cannot
        // keep focus.
        editor.Bind(StackPanel.IsVisibleProperty, new Binding("IsEditing"));
        editor.PropertyChanged += OnEditorPropertyChanged;
        editor.AttachedToVisualTree += OnEditorAttached;
        // The editor takes column 1 alongside the value button and the selectable text; the
        // visibility bindings decide which of them shows.
        Grid.SetColumn(editor, 1);

        // AcceptsReturn allows newlines, but plain Enter is caught first by the window's
        // tunnelling key handler and commits. Only Enter with a modifier can reach the box.
        var editBox = new TextBox
        {
            MinHeight     = 30,
            Padding       = new Avalonia.Thickness(8, 4, 8, 4),
            AcceptsReturn = true,
            TextWrapping  = Avalonia.Media.TextWrapping.Wrap,
            MaxHeight     = 160,
        };
        // TextBox.Text binds two-way by default, so typing writes straight into Value.
        editBox.Bind(TextBox.TextProperty, new Binding("Value"));
        // The border brush follows the AccentBrush resource and updates if that resource changes.
        editBox.Bind(TextBox.BorderBrushProperty,
            editBox.GetResourceObservable("AccentBrush"));
        // Losing focus commits the edit if the row is still editing, so clicking elsewhere keeps
        // the typed text.
        editBox.AddHandler(InputElement.LostFocusEvent, OnEditorLostFocus);
        editBox.Bind(Avalonia.Automation.AutomationProperties.NameProperty,
            new Binding("Label"));
        editor.Children.Add(editBox);

        var onePerLineHint = new TextBlock { Classes = { "caption" } };
        onePerLineHint.Bind(TextBlock.TextProperty,
            onePerLineHint.GetResourceObservable("metadata.one_per_line"));
        // The hint shows only for list fields (IsList).
        onePerLineHint.Bind(TextBlock.IsVisibleProperty, new Binding("IsList"));
        editor.Children.Add(onePerLineHint);
        row.Children.Add(editor);

        // Actions pinned to the right edge of the row, in their own
        // column, so long text never runs underneath them.
        var actions = new StackPanel
        {
            Orientation         = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment   = Avalonia.Layout.VerticalAlignment.Center,
            Spacing             = 2,
        };

        var lockIcon = new PathIcon
        {
            Width  = 11,
            Height = 11,
            Data   = this.FindResource("Meta.Lock") as Avalonia.Media.Geometry,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        lockIcon.Bind(PathIcon.ForegroundProperty,
            lockIcon.GetResourceObservable("TextSecondaryBrush"));
        // The lock icon appears only when ShowsLock is true, with its tooltip taken from the
        // metadata.read_only resource.
        lockIcon.Bind(PathIcon.IsVisibleProperty, new Binding("ShowsLock"));
        lockIcon.Bind(ToolTip.TipProperty,
            lockIcon.GetResourceObservable("metadata.read_only"));
        actions.Children.Add(lockIcon);

        var removeButton = new Button
        {
            Classes  = { "icon", "remove" },
            Padding  = new Avalonia.Thickness(6, 6, 6, 6),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Content  = new PathIcon
            {
                Width  = 10,
                Height = 10,
                Data   = this.FindResource("Icon.Close") as Avalonia.Media.Geometry,
            },
        };
        // The button runs RemoveCommand and also raises its Click handler. FocusSibling posts the
        // focus move to the dispatcher, so it runs after the command has changed which buttons
        // show.
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        removeButton.Bind(Button.IsVisibleProperty, new Binding("CanRemove"));
        removeButton.Bind(ToolTip.TipProperty,
            removeButton.GetResourceObservable("metadata.remove_field"));
        removeButton.Bind(Avalonia.Automation.AutomationProperties.NameProperty,
            new Binding("RemoveName"));
        // OnRemoveClick passes undo: true, since after a remove the undo button is what takes this
        // place.
        removeButton.AddHandler(Button.ClickEvent, OnRemoveClick);
        actions.Children.Add(removeButton);

        var undoButton = new Button
        {
            Classes     = { "icon" },
            Padding     = new Avalonia.Thickness(6, 6, 6, 6),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Content     = new PathIcon
            {
                Width  = 12,
                Height = 12,
                Data   = this.FindResource("Meta.Undo") as Avalonia.Media.Geometry,
            },
        };
        // Undo mirrors remove: UndoCommand changes the row, and OnUndoClick passes undo: false to
        // refocus after the change.
        undoButton.Bind(Button.CommandProperty, new Binding("UndoCommand"));
        undoButton.Bind(Button.IsVisibleProperty, new Binding("CanUndo"));
        undoButton.Bind(ToolTip.TipProperty,
            undoButton.GetResourceObservable("metadata.undo"));
        undoButton.Bind(Avalonia.Automation.AutomationProperties.NameProperty,
            new Binding("UndoName"));
        undoButton.AddHandler(Button.ClickEvent, OnUndoClick);
        actions.Children.Add(undoButton);

        // Actions sit in the fixed 60 px column, so long values in column 1 never run underneath
        // them.
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        return row;
    }
}
