using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

/// <summary>
///     Search box plus icon grid shown inside a popup. Handles keyboard
///     navigation between the search box and the icon buttons, and closes
///     the popup once an icon is picked.
/// </summary>
public partial class IconPickerFlyout : UserControl
{
    public IconPickerFlyout()
    {
        InitializeComponent();
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(Button.ClickEvent, (_, _) => Dispatcher.UIThread.Post(Close), RoutingStrategies.Bubble, true);
        Loaded += (_, _) => Dispatcher.UIThread.Post(
            () => SearchBox.Focus(), DispatcherPriority.Input);
    }
    
    internal IReadOnlyList<Button> IconButtons
        => SectionList.GetVisualDescendants().OfType<Button>().Where(b => b.IsEffectivelyVisible).ToList();
    
    private void Close()
    {
        this.FindLogicalAncestorOfType<Avalonia.Controls.Primitives.Popup>()?.Close();
    }
    
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        // In the search box Down is used to go to the grid.
        if (e.Source is TextBox)
        {
            if (e.Key == Key.Down)
            {
                var first = IconButtons.FirstOrDefault();
                if (first is not null)
                {
                    Focus(first);
                    e.Handled = true;
                }
            }

            // In the search box, Return picks the first result.
            if (e.Key == Key.Enter && DataContext is IconPickerViewModel { First: { } choice } vm)
            {
                vm.PickCommand.Execute(choice);
                Close();
                e.Handled = true;
            }

            return;
        }

        if (e.Source is not Button button || !IconButtons.Contains(button))
            return;

        var next = Neighbour(button, e.Key);
        if (next is not null)
        {
            Focus(next);
        }
        else if (e.Key == Key.Up)
        {
            SearchBox.Focus(NavigationMethod.Directional);
        }
        else if (e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.Down)
        {
            // Arrows at the edge of the grid are swallowed; other keys go on to the button.
            return;
        }

        e.Handled = true;
    }
    
    private static void Focus(Button button)
    {
        button.Focus(NavigationMethod.Directional);
        button.BringIntoView();
    }
    
    internal Button? Neighbour(Button from, Key key)
    {
        var buttons = IconButtons;
        var index = buttons.ToList().IndexOf(from);
        if (index < 0) return null;

        switch (key)
        {
            case Key.Left:
                return index > 0 ? buttons[index - 1] : null;
            case Key.Right:
                return index < buttons.Count - 1 ? buttons[index + 1] : null;
            case Key.Up or Key.Down:
                var at = CenterOf(from);
                // Down is +1 because screen Y grows downwards, so "up" means
                // a decreasing Y coordinate.
                var sign = key == Key.Down ? 1 : -1;
                var others = buttons
                    .Select(b => (Button: b, Center: CenterOf(b)))
                    .Where(b => (b.Center.Y - at.Y) * sign > from.Bounds.Height / 2)
                    .ToList();
                if (others.Count == 0) return null;
                // From the ones in the next row up or down, the closest one.
                var row = others.Min(b => Math.Abs(b.Center.Y - at.Y));
                return others.Where(b => Math.Abs(Math.Abs(b.Center.Y - at.Y) - row) < 1)
                             .MinBy(b => Math.Abs(b.Center.X - at.X))
                             .Button;
            default:
                return null;
        }
    }

    /// <summary>Center of the button in the grid coordinates,
    /// to compare columns and rows, not local ones.</summary>
    private Avalonia.Point CenterOf(Button button)
        => button.TranslatePoint(new Avalonia.Point(button.Bounds.Width / 2, button.Bounds.Height / 2),
                SectionList)
           ?? default;
}
