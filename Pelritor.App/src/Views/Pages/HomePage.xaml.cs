/*
 * Code-behind for a page that shows a view model's FileList as a wrapping grid of file cards. It
 * subscribes to whichever BaseViewModel is the DataContext: Zoom changes resize the cards, and
 * list or IsEmpty changes queue a check that calls LoadMore while the content is too short to
 * scroll. Selection is kept in three places: the ListBox's SelectedItems, each card's IsSelected
 * flag, and the view model's StagedFiles paths. Handlers copy selection between them in different
 * directions. Pointer handlers cover drag-and-drop upload, card taps, background clicks,
 * Ctrl+wheel zoom and manual wheel scrolling.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pelritor.App.ViewModels;
using Pelritor.App.ViewModels.Pages;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Views.Pages;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Remembers the view model these handlers are attached to, so they can be detached from it
    /// when DataContext changes.
    /// </summary>
    private BaseViewModel? _viewModel;

    public HomePage()
    {
        InitializeComponent();
        // A WrapPanel lets the cards flow into rows instead of one vertical column.
        FilesGrid.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
        AddHandler(DragDrop.DragOverEvent, OnFileDragOver);
        AddHandler(DragDrop.DropEvent, OnFileDrop);
        // The tunnel registration sees the wheel before inner controls do, so Ctrl+wheel zoom
        // comes before any ScrollViewer. The FilesGrid bubble registration runs only if nothing
        // has marked the event handled, because AddHandler skips handled events by default.
        AddHandler(PointerWheelChangedEvent, OnPreviewMouseWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        FilesGrid.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, OnPreviewMouseWheel, Avalonia.Interactivity.RoutingStrategies.Bubble);
        DataContextChanged += (s, e) =>
        {
            // Detach from the old view model first, so a replaced view model can no longer resize
            // cards or trigger loading on this page.
            if (_viewModel is BaseViewModel oldVm)
            {
                oldVm.PropertyChanged -= OnVmPropertyChanged;
                ((INotifyCollectionChanged)oldVm.FileList).CollectionChanged -= OnFileListChanged;
            }
            _viewModel = DataContext as BaseViewModel;
            if (_viewModel is BaseViewModel newVm)
            {
                newVm.PropertyChanged += OnVmPropertyChanged;
                ((INotifyCollectionChanged)newVm.FileList).CollectionChanged += OnFileListChanged;
            }
        };
        // If DataContext is not yet a BaseViewModel this returns at once. Later sizing comes from
        // Zoom notifications and size changes.
        ResizeFileCards();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BaseViewModel.Zoom))
        {
            ResizeFileCards();
            return;
        }
        if (e.PropertyName != nameof(BaseViewModel.IsEmpty))
            return;

        if (DataContext is BaseViewModel vm && !vm.IsEmpty)
        {
            // Queued on the UI dispatcher rather than run inside the notification. The returned
            // task is discarded.
            _ = Dispatcher.UIThread.InvokeAsync(CheckScrollExtent);
        }
    }

    private void OnFileListChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (DataContext is BaseViewModel vm && !vm.IsEmpty)
        {
            _ = Dispatcher.UIThread.InvokeAsync(CheckScrollExtent);
        }
    }

    /// <summary>
    /// When the content is no taller than the viewport, no scrolling can happen, so OnScrollChanged
    /// would never request more items. Example: extent 400 and viewport 600 calls LoadMore. If
    /// LoadMore changes FileList, OnFileListChanged queues this check again, so loading repeats
    /// until the content overflows.
    /// </summary>
    private void CheckScrollExtent()
    {
        var scrollViewer = FilesGrid.FindDescendantOfType<ScrollViewer>();
        if (scrollViewer != null && scrollViewer.Extent.Height <= scrollViewer.Viewport.Height)
        {
            if (DataContext is BaseViewModel vm && !vm.IsEmpty)
            {
                vm.LoadMore();
            }
        }
    }

    /// <summary>
    /// This is an async void handler, so any exception is caught here and sent to
    /// NotificationHandler instead of escaping the event.
    /// </summary>
    private async void OnFileDrop(object? sender, DragEventArgs e)
    {
        try
        {
            if (DataContext is not BaseViewModel vm)
                return;

            var files = e.Data.GetFiles();
            if (files == null)
            {
                return;
            }

            var paths = new List<string>();
            foreach (var item in files)
            {
                if (item is IStorageFile file)
                {
                    // Uses the local file-system path when one exists, otherwise only the item's
                    // name.
                    paths.Add(file.Path?.LocalPath ?? file.Name);
                }
            }

            if (paths.Count > 0)
            {
                await vm.UploadFilesAsync(paths, e);
            }
        }
        catch (Exception ex)
        {
            (DataContext as BaseViewModel)?.NotificationHandler?.Invoke(I18n.Translate("Upload Debug Error", ex.ToString()), LogLevel.Error);
        }
    }

    private void OnFileDragOver(object? sender, DragEventArgs e)
    {
        try
        {
            // Advertising Copy is what lets the control accept the drop.
            e.DragEffects = DragDropEffects.Copy;
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// A double tap on a card that is not selected only selects it, clearing other selections
    /// unless Ctrl is held, focuses it and returns. A double tap on an already-selected card, or
    /// when there is no BaseViewModel, makes it the only ListBox selection and opens the file.
    /// </summary>
    private async void OnFileDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Grid grid && grid.DataContext is StagedFileViewModel file)
        {
            if (DataContext is BaseViewModel vm)
            {
                var selected = vm.FileList.Where(f => f.IsSelected).ToList();
                if (!selected.Contains(file))
                {
                    if ((e.KeyModifiers & KeyModifiers.Control) == 0)
                    {
                        foreach (var f in vm.FileList) f.IsSelected = false;
                    }
                    file.IsSelected = true;
                    vm.FocusedFile = file;
                    vm.HandleFileDoubleTap(file);
                    return;
                }
            }

            if (FilesGrid.SelectedItems != null)
            {
                FilesGrid.SelectedItems.Clear();
                FilesGrid.SelectedItems.Add(file);
            }

            await FileActionHelper.TryOpenFileAsync(file.Path);
        }
    }

    /// <summary>
    /// A single tap goes to the same view model method as the unselected double-tap case.
    /// </summary>
    private void OnFileClicked(object? sender, TappedEventArgs e)
    {
        if (sender is Grid grid && grid.DataContext is StagedFileViewModel file)
        {
            if (DataContext is BaseViewModel vm)
            {
                vm.HandleFileDoubleTap(file);
            }
        }
    }

    /// <summary>
    /// Built once per page instance from FileGridHelper's list.
    /// </summary>
    public List<string> AudioExtensions { get; } = FileGridHelper.AudioExtensions.ToList();


    /// <summary>
    /// Replaces StagedFiles with the paths of cards whose IsSelected flag is set, in FileList
    /// order.
    /// </summary>
    private void OnAcceptSelect(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BaseViewModel vm)
        {
            var selected = vm.FileList.Where(card => card.IsSelected).ToList();
            vm.StagedFiles.Clear();
            foreach (var file in selected)
            {
                vm.StagedFiles.Add(file.Path);
            }
        }
    }

    /// <summary>
    /// Works as a toggle. If every card is selected, all are cleared along with StagedFiles.
    /// Otherwise all are selected. An empty list takes the select branch, which changes nothing.
    /// Selecting only sets the flags and leaves StagedFiles as it was.
    /// </summary>
    public void SelectAll()
    {
        if (DataContext is BaseViewModel vm)
        {
            var allCards = vm.FileList;
            bool allSelected = allCards.Count > 0 && allCards.All(card => card.IsSelected);

            if (allSelected)
            {
                foreach (var file in allCards) file.IsSelected = false;
                vm.StagedFiles.Clear();
            }
            else
            {
                foreach (var file in allCards) file.IsSelected = true;
            }
        }
    }

    /// <summary>
    /// Here the ListBox selection is the source. StagedFiles is rebuilt from it, and every card's
    /// IsSelected is set to match it.
    /// </summary>
    private void OnFilesGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is BaseViewModel vm)
        {
            vm.StagedFiles.Clear();
            if (sender is ListBox grid)
            {
                foreach (var item in grid.SelectedItems!.OfType<StagedFileViewModel>())
                {
                    vm.StagedFiles.Add(item.Path);
                }
                foreach (var item in vm.FileList)
                {
                    item.IsSelected = grid.SelectedItems.Contains(item);
                }
            }
        }
    }

    private void OnFilesSelectAllClicked(object? sender, RoutedEventArgs e) => SelectAll();

    private void OnFileCardMenu(object? sender, TappedEventArgs e)
    {
        if (sender is Control control && control.DataContext is StagedFileViewModel file && DataContext is BaseViewModel vm)
        {
            _ = vm.ShowFileMenuAsync(file, control);
        }
    }

    /// <summary>
    /// Ignored while a context menu is open. Walks up the visual tree from the click source; if a
    /// card ancestor is found, the card handlers own the click.
    /// </summary>
    private void OnGlobalPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is BaseViewModel vm && !vm.IsContextMenuOpen)
        {
            var source = e.Source as Avalonia.Visual;
            bool isCardClick = false;
            while (source != null)
            {
                if (source is Grid g && g.DataContext is StagedFileViewModel || source is ContentPresenter c && c.DataContext is StagedFileViewModel)
                {
                    isCardClick = true;
                    break;
                }
                source = source.GetVisualParent();
            }

            if (isCardClick) return;

            // The double-click test comes first, so a right-button double click in a local
            // directory opens the directory instead of showing the menu.
            if (vm.IsLocalDirectory && e.ClickCount == 2)
            {
                _ = vm.OpenCurrentDirectoryInExplorerAsync();
            }
            else if (e.GetCurrentPoint(FilesGrid).Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
            {
                _ = vm.ShowDirectoryMenuAsync();
            }
            else if (DataContext is BaseViewModel vmRef3)
            {
                // Any other background click clears the file selection.
                vmRef3.ClearFileSelectionCommand.Execute(null);
            }
        }
    }

    private void OnPreviewMouseWheel(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        if (DataContext is BaseViewModel vm)
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // Zoom moves one 0.1 step per wheel event, whatever the delta's size. Example:
                // zoom 1.0 and Delta.Y 3 give steps 1, so the new zoom is 1.1 before clamping.
                int steps = Math.Sign(e.Delta.Y);
                if (steps != 0)
                {
                    double currentZoom = vm.Zoom;
                    double newZoom = Core.Config.ClampZoomForMode(currentZoom + (steps * 0.1));
                    vm.Zoom = newZoom;
                    // The zoom is committed and the cards resized at once, and the event is
                    // handled so no scroll happens with it.
                    vm.CommitZoomCommand.Execute(null);
                    e.Handled = true;
                    ResizeFileCards();
                }
                return;
            }

            // With no cards there is nothing to scroll.
            if (vm.FileList == null || vm.FileList.Count == 0) return;

            // Vertical hover scrolling logic
            if (!e.Handled)
            {
                var fileList = FilesGrid;
                var scrollViewer = fileList.FindDescendantOfType<ScrollViewer>();

                if (scrollViewer != null && scrollViewer.Extent.Height > scrollViewer.Viewport.Height)
                {
                    // Each wheel unit moves the view 60 pixels. A positive Delta.Y (wheel up)
                    // lowers the offset, moving toward the top. If no descendant ScrollViewer can
                    // scroll, the ListBox's own Scroll is tried.
                    scrollViewer.Offset = new Avalonia.Vector(scrollViewer.Offset.X, scrollViewer.Offset.Y - (e.Delta.Y * 60));
                    e.Handled = true;
                }
                else if (fileList.Scroll is ScrollViewer gridScrollViewer && gridScrollViewer.Extent.Height > gridScrollViewer.Viewport.Height)
                {
                    gridScrollViewer.Offset = new Avalonia.Vector(gridScrollViewer.Offset.X, gridScrollViewer.Offset.Y - (e.Delta.Y * 60));
                    e.Handled = true;
                }
            }

            // Horizontal scroll logic if shift is pressed
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                var scrollViewer = FilesGrid.FindDescendantOfType<ScrollViewer>();

                if (scrollViewer != null && scrollViewer.Extent.Width > scrollViewer.Viewport.Width)
                {
                    scrollViewer.Offset = new Avalonia.Vector(scrollViewer.Offset.X - (e.Delta.Y * 60), scrollViewer.Offset.Y);
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// Zooms like OnPreviewMouseWheel and shift-scrolls horizontally, but has no vertical scrolling
    /// path.
    /// </summary>
    private void OnPreviewMouseWheelLarge(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        if (DataContext is BaseViewModel vm)
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                int steps = Math.Sign(e.Delta.Y);
                if (steps != 0)
                {
                    double currentZoom = vm.Zoom;
                    double newZoom = Core.Config.ClampZoomForMode(currentZoom + (steps * 0.1));
                    vm.Zoom = newZoom;
                    vm.CommitZoomCommand.Execute(null);
                    e.Handled = true;
                    ResizeFileCards();
                }
            }
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                var scrollViewer = FilesGrid.FindDescendantOfType<ScrollViewer>();

                if (scrollViewer != null && scrollViewer.Extent.Width > scrollViewer.Viewport.Width)
                {
                    scrollViewer.Offset = new Avalonia.Vector(scrollViewer.Offset.X - (e.Delta.Y * 60), scrollViewer.Offset.Y);
                    e.Handled = true;
                }
            }
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Skips notifications where extent, viewport and offset are all unchanged.
        if (e.ExtentDelta == default && e.ViewportDelta == default && e.OffsetDelta == default) return;

        if (sender is ScrollViewer sv && DataContext is BaseViewModel vm)
        {
            if (vm.IsEmpty) return;

            // Content that fits the viewport is left to CheckScrollExtent.
            if (sv.Extent.Height <= sv.Viewport.Height) return;

            double scrolled = sv.Offset.Y + sv.Viewport.Height;

            // Loads more when less than 500 pixels remain below the visible area. Example: extent
            // 3000, offset 2000 and viewport 600 give scrolled 2600 and 400 remaining, so LoadMore
            // is called.
            if (sv.Extent.Height - scrolled < 500)
            {
                vm.LoadMore();
            }
        }
    }

    private void ResizeFileCards()
    {
        if (DataContext is not BaseViewModel vm) return;

        // Card size depends only on Zoom. It is stored on the view model for the card templates to
        // use.
        var (width, height) = FileGridHelper.GetCardDimensions(vm.Zoom);

        vm.CardWidth = width;
        vm.CardHeight = height;
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ResizeFileCards();
    }

    private void ClearUploadsTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is BaseViewModel vm)
        {
            vm.CancelUploadCommand.Execute(null);
        }
    }

    private void SearchBoxTapped(object? sender, TappedEventArgs e)
    {
        // Marking the tap handled stops it from routing on to ancestor tap handlers.
        e.Handled = true;
    }

    private void ClearSearchTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is BaseViewModel vm)
        {
            vm.SearchQuery = string.Empty;
        }
    }

    private void FilesGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not BaseViewModel vm) return;

        var percentage = FileGridHelper.GetScrollbarPercentage(FilesGrid.FindDescendantOfType<ScrollViewer>());
        // The footer shows the ListBox's selected count (0 when SelectedItems is null) and the
        // current scroll percentage.
        vm.FooterText = vm.UpdateFooterText(FilesGrid.SelectedItems?.Count ?? 0, percentage, false);
    }
}
