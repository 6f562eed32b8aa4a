/*
 * Code-behind for the home page. It wires drag-and-drop and double-tap file picking on the drop
 * zone, pointer-driven reordering of queue cards, and keyboard navigation of the queue. Incoming
 * files either join the queue or open the radial menu at a screen point, depending on the
 * CollectDroppedFiles setting. Reordering keeps the pressed card index and a dragging flag between
 * press, move and release. Hit-testing and column counting read realised card containers in the
 * queue list's own coordinate space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Pelritor.App.Services;
using Pelritor.App.ViewModels.Pages;
using Pelritor.Core.Settings;
using Pelritor.Core.Web;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Views.Pages
{
    public partial class HomePage : UserControl
    {
        /// <summary>
        /// Measured as horizontal plus vertical distance from the press point.
        /// </summary>
        private const double DragThreshold = 6;
        /// <summary>
        /// Static and swapped with Interlocked, so the first drag-enter is logged once per process,
        /// not once per page instance.
        /// </summary>
        private static int _dragEnterLogged;

        public HomePage()
        {
            InitializeComponent();
            // The list item templates are built in code from the partial class builders, not
            // declared in markup.
            QueueList.ItemTemplate = new FuncDataTemplate<StagedFileViewModel>((_, _) => BuildQueueCard());
            HistoryList.ItemTemplate = new FuncDataTemplate<HistoryItemViewModel>((_, _) => BuildHistoryCard());
            DropZone.DoubleTapped += OnDropZoneDoubleTapped;
            DragDrop.AddDragEnterHandler(DropZone, (_, e) =>
            {
                DropZone.Classes.Add("over");
                // A browser drag may offer nothing image-like; the payload is still read on drop.
                var carries = DraggedFiles.Offered(e.DataTransfer);
                e.DragEffects = carries ? DragDropEffects.Copy : DragDropEffects.None;
                if (Interlocked.Exchange(ref _dragEnterLogged, 1) == 0)
                    AppHost.Get<ILogger<HomePage>>().LogInformation("First drag over the drop zone (files: {Files})", carries);
            });
            DragDrop.AddDragOverHandler(DropZone, OfferDrop);
            DragDrop.AddDragLeaveHandler(DropZone, (_, _) => DropZone.Classes.Remove("over"));
            DragDrop.AddDropHandler(DropZone, OnDrop);

            // The queue area accepts the same drops as the drop zone, but it has no "over"
            // highlight.
            DragDrop.AddDragEnterHandler(QueueArea, OfferDrop);
            DragDrop.AddDragOverHandler(QueueArea, OfferDrop);
            DragDrop.AddDropHandler(QueueArea, OnDrop);

            QueueList.PointerPressed += OnQueuePressed;
            QueueList.PointerMoved += OnQueueMoved;
            QueueList.PointerReleased += OnQueueReleased;
            QueueList.Focusable = true;
            // Right-to-left cultures reverse the card order, so the Left and Right keys still move
            // the selection in the visual direction.
            QueueList.FlowDirection = IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // Tunnel routing lets the page see keys before the focused child, which is how the
            // arrow and Delete keys reach the queue before a list or button handles them.
            AddHandler(KeyDownEvent, OnPageKeyDown, RoutingStrategies.Tunnel);
        }

        private HomePageViewModel? ViewModel => DataContext as HomePageViewModel;

        /// <summary>
        /// Only accepts the drag when the payload offers files; this does not read the payload.
        /// </summary>
        private static void OfferDrop(object? sender, DragEventArgs e)
        {
            e.DragEffects = DraggedFiles.Offered(e.DataTransfer)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        private async void OnDropZoneDoubleTapped(object? sender, TappedEventArgs e)
        {
            e.Handled = true;
            var top = TopLevel.GetTopLevel(this);
            if (top is null)
                return;
            var pick = new FilePickerOpenOptions { AllowMultiple = true };
            var picked = await top.StorageProvider.OpenFilePickerAsync(pick);
            // Items with no local path are dropped, so a picker that returns only non-local
            // entries ends with no action.
            var paths = picked.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Cast<string>().ToList();
            if (paths.Count == 0)
                return;
            // For example, a 400 by 200 drop zone gives (200, 100). If the translation into page
            // space fails, GetValueOrDefault falls back to the page origin.
            var centre = DropZone.Bounds.Width / 2;
            var middle = DropZone.Bounds.Height / 2;
            // The Home radial gets the centre of the drop zone, not the raw click.
            TakeFiles(paths, DropZone.TranslatePoint(new Point(centre, middle), this).GetValueOrDefault());
        }

        private void OnDrop(object? sender, DragEventArgs e)
        {
            DropZone.Classes.Remove("over");
            var dragged = DraggedFiles.Read(e.DataTransfer, true);
            // An empty payload refuses the drop so the source sees no copy.
            if (dragged.Files.Count == 0)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }
            e.DragEffects = DragDropEffects.Copy;
            // With no browser payload the files are local paths and take the same route as picked
            // files, at the drop position.
            if (dragged.Web is null)
            {
                TakeFiles(dragged.Files, e.GetPosition(this));
                return;
            }

            // When collecting, browser files are saved and queued in the background with no await,
            // so the drop returns at once.
            if (AppHost.Get<UserDataStore>().Settings.CollectDroppedFiles)
                _ = AddBrowserFilesAsync(dragged.Web);
            else
            {
                var at2 = this.PointToScreen(e.GetPosition(this));
                AppHost.Get<RadialController>().ShowForFiles(at2.X, at2.Y, dragged.Files, false, dragged.Web);
            }
        }

        /// <summary>
        /// Takes a point in page coordinates and converts it to screen coordinates only for the
        /// radial, because the queue needs no position.
        /// </summary>
        private void TakeFiles(IReadOnlyList<string> paths, Point at)
        {
            if (AppHost.Get<UserDataStore>().Settings.CollectDroppedFiles)
            {
                ViewModel?.AddToQueue(paths);
                return;
            }

            var screen = this.PointToScreen(at);
            AppHost.Get<RadialController>().ShowForFiles(screen.X, screen.Y, paths);
        }

        /// <summary>
        /// Files that fail to save are logged one by one, and only the returned paths are added to
        /// the staged files.
        /// </summary>
        private static async Task AddBrowserFilesAsync(WebDrop web)
        {
            var paths = await AppHost.Get<ConversionService>().SaveBrowserFilesAsync(web,
                (placeholder, ex) => AppHost.Get<ILogger<HomePage>>().LogWarning(ex, "A browser file could not be saved for the queue: {Placeholder}", placeholder));
            AppHost.Get<StagedFiles>().Add(paths);
        }

        private void OnConvertQueue(object? sender, RoutedEventArgs e)
        {
            var queue = ViewModel;
            // An empty queue or a missing view model does nothing.
            if (queue is not { Queue.Count: > 0 })
                return;

            // Re-centred on the Convert it now button like every other queue radial.
            var at = ConvertQueueButton.PointToScreen(new Point(ConvertQueueButton.Bounds.Width / 2,
                                                    ConvertQueueButton.Bounds.Height / 2));
            AppHost.Get<RadialController>().ShowForFiles(
                at.X,
                at.Y,
                queue.QueuedPaths,
                false,
                null,
                false,
                true,
                queue.ConversionStarted);
            // Runs after the radial has been shown, so the queue is marked only once the radial
            // has been handed its paths.
            queue.MarkSentToDonut();
        }

        // --- Queue reordering ----------------------------------------------

        /// <summary>Card currently being dragged, if any.</summary>
        private (int Index, Point Start)? _pressed;
        /// <summary>
        /// Set once the pointer passes DragThreshold and kept until release, so a drag cannot turn
        /// back into a click.
        /// </summary>
        private bool _dragging;

        private void OnQueuePressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetPosition(QueueList);
            if (!e.GetCurrentPoint(QueueList).Properties.IsLeftButtonPressed)
                return;
            // A press between cards finds no index and starts nothing.
            var index = IndexOfCardAt(point);
            if (index is null)
                return;

            _pressed = (index.Value, point);
            _dragging = false;
            // Capturing the pointer keeps move and release events coming to the list even when the
            // pointer leaves it.
            e.Pointer.Capture(QueueList);
        }

        private void OnQueueMoved(object? sender, PointerEventArgs e)
        {
            if (_pressed is not { } pressed)
                return;
            var point = e.GetPosition(QueueList);

            // Below the threshold a pointer down-up is still a click on one card, so the
            // remove and select buttons keep working without any drag bookkeeping.
            if (!_dragging && Math.Abs(point.X - pressed.Start.X) + Math.Abs(point.Y - pressed.Start.Y) < DragThreshold)
                return;
            _dragging = true;

            var card = QueueList.ContainerFromIndex(pressed.Index);
            if (card is not null)
            {
                // Raised ZIndex draws the dragged card above its neighbours; the translate follows
                // the pointer offset without changing the layout.
                card.ZIndex = 1;
                card.RenderTransform = new TranslateTransform(point.X - pressed.Start.X, point.Y - pressed.Start.Y);
            }
        }

        private void OnQueueReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_pressed is not { } pressed)
                return;
            var wasDragging = _dragging;
            var point = e.GetPosition(QueueList);
            // State is cleared and capture released before any move, so a reorder that rebuilds
            // the list never sees a stale press.
            _pressed = null;
            _dragging = false;
            e.Pointer.Capture(null);

            // The card's transform and ZIndex are undone whether or not the press became a drag.
            var card = QueueList.ContainerFromIndex(pressed.Index);
            if (card is not null)
            {
                card.RenderTransform = null;
                card.ZIndex = 0;
            }

            // A short press selects the card and focuses the list so the keys then act on it.
            if (!wasDragging)
            {
                ViewModel?.SelectQueued(pressed.Index);
                QueueList.Focus();
                return;
            }

            // The slot under the pointer, not one moved by the gesture's intent.
            var destination = IndexNearest(point);
            // Dropping back on the card's own slot makes no move.
            if (destination != pressed.Index)
                ViewModel?.MoveQueued(pressed.Index, destination);
        }

        private void OnPageKeyDown(object? sender, KeyEventArgs e)
        {
            if (ViewModel is null || IsTextEntry(e.Source))
                return;

            var withMove = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
            var inQueue = IsWithin(e.Source, QueueList);

            // Alt with Up or Down moves the selected card from anywhere on the page except text
            // entry; with no selection the key is left unhandled.
            if (withMove && e.Key is Key.Up or Key.Down)
            {
                if (!ViewModel.Queue.Any(card => card.IsSelected))
                    return;
                ViewModel.MoveSelectedQueued(e.Key is Key.Down ? 1 : -1);
            }
            else if (inQueue && e.KeyModifiers == KeyModifiers.None)
            {
                switch (e.Key)
                {
                    case Key.Left:
                        ViewModel.SelectLeftCommand.Execute(null);
                        break;
                    case Key.Right:
                        ViewModel.SelectRightCommand.Execute(null);
                        break;
                    case Key.Up:
                        // Up and Down step by one row, using the column count measured from the
                        // current layout.
                        ViewModel.SelectNeighbour(-ColumnCount());
                        break;
                    case Key.Down:
                        ViewModel.SelectNeighbour(ColumnCount());
                        break;
                    case Key.Delete:
                        ViewModel.DeleteSelectedCommand.Execute(null);
                        break;
                    default:
                        return;
                }
            }
            else
            {
                return;
            }

            e.Handled = true;
            // Plain navigation pulls focus back to the list; after an Alt move focus is left where
            // it was.
            if (!withMove)
                QueueList.Focus();
        }

        private static bool IsWithin(object? source, Avalonia.Visual container) =>
            source is Avalonia.Visual visual && (visual == container || visual.GetVisualAncestors().Contains(container));

        /// <summary>
        /// Wrapped rows observed from the laid-out cards.
        /// </summary>
        private int ColumnCount()
        {
            // Counts the cards from index 0 whose top is within 1 unit of the first card's top,
            // stopping at the first unrealised card or new row. For example, tops of 0, 0, 0 and
            // 142 give 3. An empty or unrealised queue gives 1.
            var first = CardBounds(0);
            if (first is not { } row)
                return 1;
            var columns = 0;
            for (var index = 0; index < QueueCount(); index++)
            {
                if (CardBounds(index) is not { } bounds || Math.Abs(bounds.Top - row.Top) >= 1)
                    break;
                columns++;
            }
            return Math.Max(1, columns);
        }

        internal static bool IsRightToLeft =>
            System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;

        /// <summary>
        /// Keys typed into a text box, number box or colour picker, or into anything inside one,
        /// are left alone.
        /// </summary>
        private static bool IsTextEntry(object? source) =>
            source is TextBox or NumericUpDown or ColorPicker ||
            (source is Avalonia.Visual visual && visual.GetVisualAncestors().Any(ancestor => ancestor is TextBox or NumericUpDown or ColorPicker));

        /// <summary>
        /// Returns the first realised card containing the point, or null when the point falls in a
        /// gap or on an unrealised card.
        /// </summary>
        private int? IndexOfCardAt(Point point)
        {
            for (var index = 0; index < QueueCount(); index++)
            {
                if (CardBounds(index) is { } bounds && bounds.Contains(point))
                    return index;
            }

            return null;
        }

        /// <summary>
        /// Picks the card whose centre is closest by squared distance; the square root is skipped
        /// because it does not change the order. For example, with centres at (64, 65) and (204,
        /// 65), a point at (150, 70) gives 7421 and 2941, so index 1 wins. With no realised cards
        /// the result is 0.
        /// </summary>
        private int IndexNearest(Point point)
        {
            var best = 0;
            var bestDistance = double.MaxValue;
            for (var index = 0; index < QueueCount(); index++)
            {
                if (CardBounds(index) is not { } bounds)
                    continue;
                var centre = bounds.Center;
                var distance = (centre.X - point.X) * (centre.X - point.X) + (centre.Y - point.Y) * (centre.Y - point.Y);
                if (distance < bestDistance)
                {
                    best = index;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// Zero without a view model, so every loop over the cards does nothing.
        /// </summary>
        private int QueueCount() => ViewModel?.Queue.Count ?? 0;

        /// <summary>Bounds of a card in the list's own space, or null before it is realised.</summary>
        private Rect? CardBounds(int index)
        {
            if (QueueList.ContainerFromIndex(index) is not { } card)
                return null;
            // The container's origin is mapped into QueueList space so the bounds can be compared
            // with pointer positions taken from the list. The result is null if the mapping fails.
            return card.TranslatePoint(new Point(0, 0), QueueList) is { } origin ? new Rect(origin, card.Bounds.Size) : null;
        }
    }
}
