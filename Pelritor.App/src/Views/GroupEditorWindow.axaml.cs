using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

/// <summary>Modal for creating or renaming a group and adding/removing its members.</summary>
public partial class GroupEditorWindow : Window
{
    /// <summary>True when the user saved (created, edited or deleted a group) this session.</summary>
    public bool Changed { get; private set; }

    /// <summary>Yes/No confirmation raised when deleting a group; supplied by the owner.</summary>
    public Func<Window, string, Task<bool>>? Confirm { get; init; }

    public GroupEditorWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        UiZoom.Track(this);
        Opened += (_, _) => NameBox.Focus();
        // "+" adds the choice on Enter too. Tunnel phase beats the ComboBox's own
        // Enter handling — and we only fire when its dropdown is closed, so choosing a row
        // from the open list still picks that row.
        AddBox.AddHandler(KeyDownEvent, OnAddKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>Enter behaves like clicking +: same guard, same command.</summary>
    private void OnAddKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || (sender is ComboBox { IsDropDownOpen: true }) ||
            DataContext is not GroupEditorViewModel vm || !vm.AddCommand.CanExecute(null)) return;
        vm.AddCommand.Execute(null);
        e.Handled = true;
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not GroupEditorViewModel vm || !vm.Apply()) return;
        Changed = true;
        Close(true);
    }

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not GroupEditorViewModel vm) return;
        if (Confirm is not null && !await Confirm(this, vm.DeleteConfirmation)) return;
        vm.Delete();
        Changed = true;
        Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
