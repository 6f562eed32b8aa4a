using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pelritor.App.Controls;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.Views.Pages;

// The preset list with its add menu, and the editor for the selected preset. Besides
// filling the add menu, the page scrolls to the first visible error when validation fails.
public partial class PresetsPage : UserControl
{
    // The entries the markup puts in the add menu: the empty preset, a separator and the
    // disabled heading above the place presets. FillAddMenu keeps these and replaces the rest.
    private const int FixedMenuItems = 3;

    private Pelritor.App.ViewModels.Pages.PresetsPageViewModel? _viewModel;

    public PresetsPage()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            // Detach from the old model before the menu is filled for the new one.
            Unsubscribe();

            FillAddMenu();

            if (TopLevel.GetTopLevel(this) is not null)
                Subscribe();
        };

        // Skipping Unsubscribe on detach would keep the page reachable from the model.
        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void Subscribe()
    {
        if (_viewModel is not null || DataContext is not Pelritor.App.ViewModels.Pages.PresetsPageViewModel viewModel)
            return;

        _viewModel = viewModel;
        viewModel.ValidationFailed += RevealInvalidField;
    }

    private void Unsubscribe()
    {
        if (_viewModel is not null)
            _viewModel.ValidationFailed -= RevealInvalidField;

        _viewModel = null;
    }

    private void RevealInvalidField(object? sender, EventArgs e)
    {
        // Deferred so the error text is laid out before it is looked for.
        Dispatcher.UIThread.Post(() =>
        {
            // The page may have been left in the meantime.
            if (TopLevel.GetTopLevel(this) is null)
                return;

            // The first visible, non-empty text with the danger class inside the editor.
            var invalid = PresetEditor
                .GetVisualDescendants()
                .OfType<TextBlock>()
                .FirstOrDefault(t => t.IsEffectivelyVisible && t.Classes.Contains("danger") && !string.IsNullOrEmpty(t.Text));
            if (invalid is null)
                return;

            // Scrolls every enclosing ScrollViewer, not only the editor's own.
            invalid.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    private void FillAddMenu()
    {
        var flyout = (MenuFlyout)AddPresetButton.Flyout!;
        while (flyout.Items.Count > FixedMenuItems)
            flyout.Items.RemoveAt(flyout.Items.Count - 1);

        if (DataContext is not Pelritor.App.ViewModels.Pages.PresetsPageViewModel viewModel)
            return;

        foreach (var place in viewModel.PlacePresets)
        {
            flyout.Items.Add(new MenuItem
            {
                Header = place.Name,
                Command = viewModel.AddPlaceCommand,
                CommandParameter = place.Preset,
            });
        }
    }
}
