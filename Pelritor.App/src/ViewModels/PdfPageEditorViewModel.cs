/*
 * Editor state for arranging the pages of one or more PDF files before writing them out as a
 * single PDF. The initial files are loaded lazily, the first time thumbnails or more files are
 * requested. Each distinct file is opened once as a preview source and contributes one page item
 * per page. A multi-page selection and a single focused page are kept in step through the
 * _syncingSelection flag, which stops the two change handlers from re-triggering each other.
 * Thumbnails and the large preview render on the thread pool. Moves, deletes and rotations act on
 * the selection, and saving resolves an output path, writes the pages, copies file dates when
 * asked and records a history entry.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.Core.Conversion;
using Pelritor.Core.History;
using Pelritor.Core.Localization;
using Pelritor.Core.Platform;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Engines.Pdf;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace Pelritor.App.ViewModels;

public sealed partial class PdfPageEditorViewModel : ObservableObject, IDisposable
{
    private readonly Preset _preset;
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    private readonly ILogger? _log;
    /// <summary>
    /// One preview source per distinct file path, compared with FileSystemPaths.Comparer, so adding
    /// a file that is already open reuses its source instead of opening it again.
    /// </summary>
    private readonly Dictionary<string, PdfPreviewSource> _previewSources = new(FileSystemPaths.Comparer);
    private readonly string _primarySource;
    private readonly IReadOnlyList<string> _initialFiles;
    /// <summary>
    /// Lets only one thumbnail batch render at a time; a later batch waits for the earlier one to
    /// finish.
    /// </summary>
    private readonly SemaphoreSlim _thumbnailGate = new(1, 1);
    /// <summary>
    /// Holds the task that adds the initial files, so that load starts once and every later caller
    /// awaits the same task.
    /// </summary>
    private Task? _initialLoad;
    /// <summary>
    /// Each large-preview load takes the next number from this counter; a render that finishes
    /// after a newer request was made sees a mismatch and throws its bitmap away.
    /// </summary>
    private int _previewRequest;
    private bool _closed;
    /// <summary>
    /// True while this class changes SelectedPage or SelectedPages itself, so the change handlers
    /// leave the other one alone instead of feeding back.
    /// </summary>
    private bool _syncingSelection;

    public ObservableCollection<PdfPageItem> Pages { get; } = [];
    public ObservableCollection<PdfPageItem> SelectedPages { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPreviewRotation))]
    private PdfPageItem? selectedPage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedPreview))]
    private Bitmap? selectedPreview;

    [ObservableProperty]
    private bool isPreviewLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(MoveUpCommand), nameof(MoveDownCommand), nameof(DeleteCommand),
        nameof(RotateLeftCommand), nameof(RotateRightCommand))]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private bool isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string status = "";

    public PdfPageEditorViewModel(IReadOnlyList<string> files, Preset preset, ILocalizer loc,
        UserDataStore store, ILogger? log = null)
    {
        _preset = preset;
        _loc = loc;
        _store = store;
        _log = log;
        // The first file names the output and supplies the timestamps that PreserveDates copies;
        // First throws if the list is empty, so at least one file is required.
        _primarySource = files.First();
        _initialFiles = files;
        SelectedPages.CollectionChanged += OnSelectedPagesChanged;
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);
    public bool CanSave => !IsBusy && Pages.Count > 0;
    public bool HasSelectedPreview => SelectedPreview is not null;
    public double SelectedPreviewRotation => SelectedPage?.PreviewRotation ?? 0;
    public bool HasSelection => !IsBusy && SelectedPages.Count > 0;

    /// <summary>
    /// Every focus change starts a new preview load without awaiting it. A focus change made from
    /// outside that disagrees with the selection collapses the selection to that page, or clears it
    /// when the focus becomes null.
    /// </summary>
    partial void OnSelectedPageChanged(PdfPageItem? value)
    {
        _ = LoadSelectedPreviewAsync(value);
        if (!_syncingSelection && (value is null ? SelectedPages.Count > 0 : !SelectedPages.Contains(value)))
            Select(value is null ? [] : [value], value);
    }

    /// <summary>
    /// When the selection collection is edited from outside, focus follows the last item added, or
    /// moves to the last still-selected page if the focused one was removed. Command states are
    /// refreshed even during internal updates.
    /// </summary>
    private void OnSelectedPagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (!_syncingSelection)
        {
            _syncingSelection = true;
            try
            {
                if (e.NewItems is { Count: > 0 } added)
                    SelectedPage = (PdfPageItem)added[^1]!;
                else if (SelectedPage is not null && !SelectedPages.Contains(SelectedPage))
                    SelectedPage = SelectedPages.LastOrDefault();
            }
            finally
            {
                _syncingSelection = false;
            }
        }
        NotifyCollectionChanged();
    }

    /// <summary>
    /// Replaces the selection and the focus together. The previous flag value is restored rather
    /// than cleared, so this can run inside another guarded block without ending that block's guard
    /// early.
    /// </summary>
    private void Select(IReadOnlyList<PdfPageItem> pages, PdfPageItem? focus)
    {
        var previous = _syncingSelection;
        _syncingSelection = true;
        try
        {
            // SequenceEqual is order-sensitive, so an equal selection in the same order raises no
            // Clear/Add events.
            if (!SelectedPages.SequenceEqual(pages))
            {
                SelectedPages.Clear();
                foreach (var item in pages)
                    SelectedPages.Add(item);
            }
            SelectedPage = focus;
        }
        finally
        {
            _syncingSelection = previous;
        }
        NotifyCollectionChanged();
    }

    public void SelectOnly(PdfPageItem page)
    {
        if (Pages.Contains(page))
            Select([page], page);
    }

    /// <summary>
    /// Returns the selected pages in document order, not in the order they were selected.
    /// </summary>
    public IReadOnlyList<PdfPageItem> SelectionInOrder() =>
        SelectedIndexes().Select(index => Pages[index]).ToList();

    /// <summary>
    /// Scans Pages once and keeps the ascending indexes of selected items; selected items that are
    /// no longer in Pages are left out. For example, pages A B C D with D and B selected give [1,
    /// 3].
    /// </summary>
    private List<int> SelectedIndexes()
    {
        if (SelectedPages.Count == 0)
            return [];
        var selected = SelectedPages.ToHashSet();
        var indexes = new List<int>(selected.Count);
        for (var index = 0; index < Pages.Count; index++)
        {
            if (selected.Contains(Pages[index]))
                indexes.Add(index);
        }
        return indexes;
    }

    /// <summary>
    /// The initial files must be in Pages before the snapshot of pages to render is taken.
    /// </summary>
    public async Task LoadThumbnailsAsync()
    {
        await EnsureInitialFilesAsync();
        await LoadThumbnailsAsync(Pages.ToList());
    }

    /// <summary>
    /// Skips pages that already have a thumbnail. Rendering stops once the editor is closed or a
    /// page is no longer in Pages.
    /// </summary>
    private async Task LoadThumbnailsAsync(IReadOnlyList<PdfPageItem> items)
    {
        await _thumbnailGate.WaitAsync();
        try
        {
            foreach (var item in items.Where(item => item.Thumbnail is null))
            {
                if (_closed || !Pages.Contains(item))
                    return;
                item.IsThumbnailLoading = true;
                try
                {
                    // Renders at 260, a much smaller size than the 1,400 used for the large
                    // preview.
                    var preview = await Task.Run(() => item.PreviewSource.Preview(item.PageIndex, 260));
                    // Checked again after the await, because the page may have been deleted or the
                    // editor disposed while rendering.
                    if (!_closed && Pages.Contains(item))
                        item.SetThumbnail(preview.Png);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException) { _log?.LogDebug(exception, "Could not render thumbnail for page {Page} of {Path}", item.PageNumber, item.Path); }
                finally { item.IsThumbnailLoading = false; }
            }
        }
        finally
        {
            _thumbnailGate.Release();
        }
    }

    private async Task LoadSelectedPreviewAsync(PdfPageItem? item)
    {
        // The increment is atomic, and the returned number identifies this request for the
        // staleness checks below.
        var request = Interlocked.Increment(ref _previewRequest);
        IsPreviewLoading = item is not null;
        // The old bitmap is released right away instead of staying alive until the new render
        // finishes.
        SelectedPreview?.Dispose();
        SelectedPreview = null;
        if (item is null)
            return;
        try
        {
            var preview = await Task.Run(() => item.PreviewSource.Preview(item.PageIndex, 1_400));
            using var stream = new MemoryStream(preview.Png);
            var bitmap = new Bitmap(stream);
            // Drops the bitmap if the editor closed, a newer request started or the focus moved to
            // another page while rendering.
            if (_closed || request != _previewRequest || item != SelectedPage)
            {
                bitmap.Dispose();
                return;
            }
            SelectedPreview = bitmap;
            // The large render's PNG doubles as the thumbnail when none exists yet, so no separate
            // thumbnail render is needed.
            if (item.Thumbnail is null)
                item.SetThumbnail(preview.Png);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _log?.LogDebug(exception, "Could not render preview for page {Page} of {Path}", item.PageNumber, item.Path);
        }
        finally
        {
            // Only the latest request clears the loading flag, so an older load finishing late
            // does not hide the indicator for a newer one.
            if (request == _previewRequest)
                IsPreviewLoading = false;
        }
    }

    public Task AddFilesAsync(IReadOnlyList<string> paths) => AddFilesAsync(paths, Placement.End);
    public Task InsertFilesAsync(IReadOnlyList<string> paths, bool after) =>
        AddFilesAsync(paths, after ? Placement.AfterSelection : Placement.BeforeSelection);
    public Task ReplaceSelectedAsync(IReadOnlyList<string> paths) =>
        AddFilesAsync(paths, Placement.ReplaceSelection);

    private enum Placement { End, BeforeSelection, AfterSelection, ReplaceSelection }

    /// <summary>
    /// Waits for the initial files first, so insert positions are computed against the full page
    /// list. The call is ignored when there are no paths, the editor is busy or it is closed, and
    /// thumbnails for the new pages load without being awaited.
    /// </summary>
    private async Task AddFilesAsync(IReadOnlyList<string> paths, Placement placement)
    {
        await EnsureInitialFilesAsync();
        if (paths.Count == 0 || IsBusy || _closed)
            return;
        var items = await AddFilesCoreAsync(paths, placement);
        _ = LoadThumbnailsAsync(items);
    }

    private Task EnsureInitialFilesAsync() => _initialLoad ??= AddFilesCoreAsync(_initialFiles, Placement.End);

    /// <summary>
    /// Opens each new distinct path once, then walks the original path list, so a path given twice,
    /// or one added earlier, contributes its pages again. Failures are collected per file and
    /// reported in Status rather than thrown.
    /// </summary>
    private async Task<IReadOnlyList<PdfPageItem>> AddFilesCoreAsync(IReadOnlyList<string> paths, Placement placement)
    {
        if (paths.Count == 0 || _closed)
            return [];
        IsBusy = true;
        Status = _loc["pdf_editor.loading"];
        var added = new List<PdfPageItem>();
        try
        {
            var missing = paths.Distinct(FileSystemPaths.Comparer)
                .Where(path => !_previewSources.ContainsKey(path))
                .ToList();
            // Each open is wrapped on its own, so one unreadable file does not stop the others
            // from loading.
            var loaded = await Task.Run(() => missing.Select(path =>
            {
                try { return (path, PdfPreviewSource.Open(path), Exception: (Exception?)null); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { return (path, null, exception); }
            }).ToList());
            var failure = false;
            foreach (var (path, source, exception) in loaded)
            {
                if (exception is not null)
                {
                    failure = true;
                    _log?.LogError(exception, "Could not add {Path} to the PDF editor", path);
                }
                else
                    _previewSources[path] = source!;
            }
            // End ignores the selection; the other placements are positioned relative to the
            // selected indexes.
            var selectedIndexes = placement == Placement.End ? [] : SelectedIndexes();
            var replaced = placement == Placement.ReplaceSelection
                ? selectedIndexes.Select(index => Pages[index]).ToList()
                : [];
            // For example, with selected indexes [2, 5] in 8 pages, AfterSelection inserts at 6,
            // BeforeSelection and ReplaceSelection insert at 2, and an empty selection appends at
            // 8.
            var insertAt = selectedIndexes.Count == 0
                ? Pages.Count
                : placement == Placement.AfterSelection
                    ? selectedIndexes[^1] + 1
                    : selectedIndexes[0];
            // Keeps any selection events raised while Pages is edited from moving the focus.
            _syncingSelection = true;
            try
            {
                foreach (var path in paths)
                {
                    if (!_previewSources.TryGetValue(path, out var source))
                        continue;
                    for (var page = 0; page < source.PageCount; page++)
                    {
                        var item = new PdfPageItem(source, page, _loc);
                        Pages.Insert(insertAt++, item);
                        added.Add(item);
                    }
                }
                // Replaced pages are removed only if something was added, so a replacement whose
                // files all failed keeps the old pages. They are removed by reference after the
                // insert, because the inserts shifted their indexes.
                if (added.Count > 0)
                {
                    foreach (var page in replaced)
                    {
                        Pages.Remove(page);
                        page.Dispose();
                    }
                }
            }
            finally
            {
                _syncingSelection = false;
            }
            // Positional adds select the new pages and focus the first; appends only set the focus
            // when nothing is focused.
            if (placement != Placement.End && added.Count > 0)
                Select(added, added[0]);
            else if (SelectedPage is null)
                SelectedPage = Pages.FirstOrDefault();
            // A single failed file shows the failure message even though the other files were
            // added.
            Status = failure ? _loc["error.conversion_failed"] : "";
            NotifyCollectionChanged();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _log?.LogError(exception, "Could not add pages to the PDF editor");
            Status = _loc["error.conversion_failed"];
        }
        finally
        {
            IsBusy = false;
        }
        // On an exception this still returns whatever pages were inserted before it.
        return added;
    }

    private bool CanMoveUp()
    {
        // The last selected index reaching the selection count means some unselected page lies
        // above a selected one. For example, [0, 1, 3] gives 3 >= 3 and can move, while [0, 1, 2]
        // is a block at the top and gives 2 >= 3, false.
        if (!IsBusy) { var indexes = SelectedIndexes(); return indexes.Count > 0 && indexes[^1] >= indexes.Count; }
        return false;
    }
    private bool CanMoveDown()
    {
        // Mirrors CanMoveUp: with 6 pages, [3, 4, 5] gives 3 < 3, false, because the block already
        // sits at the bottom.
        if (!IsBusy) { var indexes = SelectedIndexes(); return indexes.Count > 0 && indexes[0] < Pages.Count - indexes.Count; }
        return false;
    }
    private bool CanChangePage() => !IsBusy && SelectedPages.Count > 0;
    /// <summary>
    /// Deleting is refused when every page is selected, so at least one page always remains.
    /// </summary>
    private bool CanDelete() => CanChangePage() && SelectedPages.Count < Pages.Count;
    [RelayCommand(CanExecute = nameof(CanMoveUp))] private void MoveUp() => Move(-1);
    [RelayCommand(CanExecute = nameof(CanMoveDown))] private void MoveDown() => Move(1);

    /// <summary>
    /// Each selected page swaps with an unselected neighbour in the given direction. Moving up A B
    /// C D with C and D selected gives A C B D after C swaps, then A C D B after D swaps.
    /// </summary>
    private void Move(int direction)
    {
        var selected = SelectedPages.ToHashSet();
        if (selected.Count == 0) return;
        var items = Pages.ToList();
        // Moving downwards uses the opposite scan so selected runs remain adjacent.
        var order = direction < 0 ? Enumerable.Range(0, items.Count) : Enumerable.Range(0, items.Count).Reverse();
        foreach (var index in order)
        {
            var target = index + direction;
            if (selected.Contains(items[index]) && target >= 0 && target < items.Count && !selected.Contains(items[target]))
                (items[index], items[target]) = (items[target], items[index]);
        }
        Reorder(items);
    }

    /// <summary>
    /// Places the given pages as one block, in their current document order, at an index in the
    /// current list. beforeTarget corrects for moving pages that sit before that index: moving B to
    /// 4 in A B C D E leaves A C D E, subtracts 1 and gives A C D B E.
    /// </summary>
    public void MovePages(IEnumerable<PdfPageItem> pages, int insertAt)
    {
        var moving = pages.ToHashSet();
        if (IsBusy || moving.Count == 0) return;
        insertAt = Math.Clamp(insertAt, 0, Pages.Count);
        var items = Pages.Where(page => !moving.Contains(page)).ToList();
        var moved = Pages.Where(moving.Contains).ToList();
        var beforeTarget = Pages.Take(insertAt).Count(moving.Contains);
        var narrowed = new List<PdfPageItem>();
        narrowed.AddRange(items.Take(insertAt - beforeTarget));
        narrowed.AddRange(moved);
        narrowed.AddRange(items.Skip(insertAt - beforeTarget));
        Reorder(narrowed);
        // The moved pages become the selection, and the focus stays put if it was one of them.
        Select(moved, SelectedPage is { } current && moving.Contains(current) ? current : moved.FirstOrDefault());
    }

    /// <summary>
    /// Applies a new order of the same pages through in-place Move calls, one position at a time,
    /// then reapplies the saved selection and focus. An order of a different length, or the same
    /// order, is ignored.
    /// </summary>
    private void Reorder(IReadOnlyList<PdfPageItem> order)
    {
        if (order.Count != Pages.Count || order.SequenceEqual(Pages))
            return;
        var selected = SelectedPages.ToList();
        var focus = SelectedPage;
        _syncingSelection = true;
        try
        {
            for (var index = 0; index < order.Count; index++)
            {
                if (!ReferenceEquals(Pages[index], order[index]))
                    Pages.Move(Pages.IndexOf(order[index]), index);
            }
        }
        finally
        {
            _syncingSelection = false;
        }
        Select(selected, focus);
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete()
    {
        var indexes = SelectedIndexes();
        if (indexes.Count == 0 || indexes.Count >= Pages.Count)
            return;
        _syncingSelection = true;
        try
        {
            // Removing from the highest index down keeps the remaining indexes valid.
            foreach (var index in indexes.OrderByDescending(index => index))
            {
                var removed = Pages[index];
                Pages.RemoveAt(index);
                removed.Dispose();
            }
        }
        finally
        {
            _syncingSelection = false;
        }
        // Focuses the page that now fills the first deleted position, or the last page if the
        // deletion ran to the end. Deleting [3, 4] from 5 pages leaves 3, and min(3, 2) picks
        // index 2.
        var next = Pages[Math.Min(indexes[0], Pages.Count - 1)];
        Select([next], next);
    }

    [RelayCommand(CanExecute = nameof(CanChangePage))] private void RotateLeft() => Rotate(-90);
    [RelayCommand(CanExecute = nameof(CanChangePage))] private void RotateRight() => Rotate(90);

    private void Rotate(int degrees)
    {
        foreach (var page in SelectedPages.ToArray())
            page.Rotation = ((page.Rotation + degrees) % 360 + 360) % 360;
        // Raised by hand because the page's rotation change does not notify this derived property.
        OnPropertyChanged(nameof(SelectedPreviewRotation));
    }

    /// <summary>
    /// Writes every page in its current order; a true result means the save succeeded and the
    /// editor may close.
    /// </summary>
    public Task<bool> SaveAsync() => WriteAsync(Pages, _preset, true);

    /// <summary>
    /// Writes only the selected pages, in document order, under a cloned preset with its own id,
    /// name and "{name}_extracted" file pattern. It returns false even on success, so the editor
    /// stays open.
    /// </summary>
    public Task<bool> ExtractSelectedAsync()
    {
        var selection = SelectionInOrder();
        if (selection.Count == 0)
            return Task.FromResult(false);
        var preset = _preset.Clone();
        preset.Id = "pdf-extract-page";
        preset.NameKey = "preset.pdf_extract";
        preset.Output.FileNamePattern = "{name}_extracted";
        return WriteAsync(selection, preset, closeWhenDone: false);
    }

    private async Task<bool> WriteAsync(IEnumerable<PdfPageItem> items, Preset preset, bool closeWhenDone)
    {
        if (IsBusy)
            return false;
        var pages = items.Select(item => item.Reference).ToList();
        if (pages.Count == 0)
            return false;
        // Output settings are the preset merged with the user's default output settings.
        var applied = _store.Settings.WithDefaultOutput(preset);
        var tokens = new OutputPathResolver.Tokens(_primarySource, _loc.DisplayName(applied), 1, DateTime.Now);
        var output = OutputPathResolver.Resolve(applied.Output, tokens, "pdf", File.Exists);
        // A null path from the resolver means nothing is written and the job is reported as
        // skipped.
        if (output is null)
        {
            Status = _loc["toast.skipped"];
            return false;
        }
        IsBusy = true;
        Status = _loc["pdf_editor.saving"];
        try
        {
            // The target folder is created first, because the resolved path may point into a
            // directory that does not exist yet.
            var directory = Path.GetDirectoryName(output);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            await Task.Run(() => PdfPageTools.Save(pages, output));
            PreserveDates(output, applied);
            _store.AddHistory(new HistoryEntry
            {
                JobId = Guid.NewGuid().ToString("N")[..10],
                FinishedAt = DateTime.Now,
                PresetId = preset.Id,
                PresetName = _loc.DisplayName(preset),
                State = JobState.Completed,
                Sources = pages.Select(page => page.Path).Distinct(FileSystemPaths.Comparer).ToList(),
                Outputs = [output]
            });
            Status = _loc.Format("pdf_editor.saved", Path.GetFileName(output));
            return closeWhenDone;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _log?.LogError(exception, "Could not save edited PDF");
            Status = _loc["error.conversion_failed"];
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Copies the primary source's creation and last-write times in UTC when either the preset or
    /// the global setting asks for it. IO and access errors are only logged, so a saved file is
    /// never reported as failed because of them.
    /// </summary>
    private void PreserveDates(string output, Preset preset)
    {
        if (!preset.Output.KeepDates && !_store.Settings.KeepFileDates)
            return;
        try
        {
            File.SetCreationTimeUtc(output, File.GetCreationTimeUtc(_primarySource));
            File.SetLastWriteTimeUtc(output, File.GetLastWriteTimeUtc(_primarySource));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _log?.LogDebug(exception, "Could not preserve file timestamps for {Path}", output);
        }
    }

    /// <summary>
    /// Derived properties and command CanExecute states depend on Pages and SelectedPages, which
    /// the generated notifications do not watch, so every edit of those collections ends here.
    /// </summary>
    private void NotifyCollectionChanged()
    {
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(HasSelection));
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        RotateLeftCommand.NotifyCanExecuteChanged();
        RotateRightCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A second call does nothing. Incrementing the request counter makes any preview still
    /// rendering discard its bitmap when it finishes.
    /// </summary>
    public void Dispose()
    {
        if (_closed)
            return;
        _closed = true;
        Interlocked.Increment(ref _previewRequest);
        SelectedPreview?.Dispose();
        SelectedPreview = null;
        foreach (var item in Pages)
            item.Dispose();
    }
}
