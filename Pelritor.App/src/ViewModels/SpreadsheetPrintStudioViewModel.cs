/*
 * Drives a spreadsheet print studio. The constructor starts a background inspection of the
 * workbook and then creates one editable plan for each visible sheet. The selected plan gets a
 * debounced preview, shown as page thumbnails plus one large page image, and the included plans
 * are exported through SpreadsheetPrintService. The workbook, the current rendered region and
 * three cancellation sources are shared by all the async paths, and each path checks _closed and
 * the current _rendered after every await. That check lets results from a closed window or an
 * older render be released instead of published. Dispose sets _closed first and then cancels
 * everything.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Conversion;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Engines.Office.Sheets;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.ViewModels;

public sealed partial class SpreadsheetPrintStudioViewModel : ObservableObject, IDisposable
{
    private readonly SpreadsheetPrintService _service;
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    private readonly ILogger? _log;
    private readonly string _file;
    // Non-null after InitializeAsync succeeds. Close can race with that method, so
    // its continuation checks _closed before publishing or starting the first preview.
    private SpreadsheetWorkbookInfo? _workbook;
    /// <summary>
    /// Each source is replaced when new work of its kind starts, and the previous one is cancelled
    /// first. The export source is disposed only in the finally block of ExportAsync.
    /// </summary>
    private CancellationTokenSource? _previewCancellation;
    private CancellationTokenSource? _pageCancellation;
    private CancellationTokenSource? _exportCancellation;
    /// <summary>
    /// The region whose preview is currently shown. The thumbnail and large-page loaders compare
    /// against it by reference to discard output from an older render. It is released when it is
    /// replaced and in Dispose.
    /// </summary>
    private SpreadsheetRenderedRegion? _rendered;
    /// <summary>
    /// Set only by Dispose. It is read after awaits so that late continuations publish nothing.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Used both to look up the stored conflict policy and to tag history entries.
    /// </summary>
    internal const string PresetId = "tool-sheet-studio";

    public ObservableCollection<SpreadsheetSheetPlan> Sheets { get; } = [];
    public ObservableCollection<SpreadsheetPreviewPage> Pages { get; } = [];
    public IReadOnlyList<SpreadsheetChoice<SpreadsheetPaper>> Papers { get; private set; } = [];
    public IReadOnlyList<SpreadsheetChoice<SpreadsheetPageOrientation>> Orientations { get; private set; } = [];
    public IReadOnlyList<SpreadsheetChoice<SpreadsheetScaleMode>> ScaleModes { get; private set; } = [];
    public IReadOnlyList<SpreadsheetChoice<SpreadsheetPageOrder>> PageOrders { get; private set; } = [];

    [ObservableProperty]
    public partial SpreadsheetSheetPlan? SelectedSheet { get; set; }
    [ObservableProperty]
    public partial SpreadsheetPreviewPage? SelectedPage { get; set; }
    [ObservableProperty]
    public partial Bitmap? PreviewImage { get; set; }
    [ObservableProperty]
    public partial bool IsBusy { get; set; }
    [ObservableProperty]
    public partial bool IsExporting { get; set; }
    [ObservableProperty]
    public partial string Status { get; set; } = "";
    [ObservableProperty]
    public partial double ExportProgress { get; set; }
    [ObservableProperty]
    public partial bool OnePdfPerSheet { get; set; }

    public SpreadsheetPrintStudioViewModel(string file, SpreadsheetPrintService service, ILocalizer loc,
        UserDataStore store, ILogger<SpreadsheetPrintStudioViewModel>? log = null)
    {
        _service = service;
        _loc = loc;
        _store = store;
        _log = log;
        _file = file;
        // Only the Source paper gets the localized "from workbook" label; every other paper shows
        // its own name.
        Papers = SpreadsheetPaper.All.Select(paper => new SpreadsheetChoice<SpreadsheetPaper>(paper,
            paper == SpreadsheetPaper.Source ? loc["sheet_studio.from_workbook"] : paper.Name)).ToArray();
        Orientations =
        [
            new SpreadsheetChoice<SpreadsheetPageOrientation>(SpreadsheetPageOrientation.Source, loc["sheet_studio.from_workbook"]),
            new SpreadsheetChoice<SpreadsheetPageOrientation>(SpreadsheetPageOrientation.Portrait, loc["sheet_studio.portrait"]),
            new SpreadsheetChoice<SpreadsheetPageOrientation>(SpreadsheetPageOrientation.Landscape, loc["sheet_studio.landscape"])
        ];
        ScaleModes =
        [
            new SpreadsheetChoice<SpreadsheetScaleMode>(SpreadsheetScaleMode.Source, loc["sheet_studio.from_workbook"]),
            new SpreadsheetChoice<SpreadsheetScaleMode>(SpreadsheetScaleMode.FitToPages, loc["sheet_studio.fit_pages"]),
            new SpreadsheetChoice<SpreadsheetScaleMode>(SpreadsheetScaleMode.Percent, loc["sheet_studio.exact_scale"])
        ];
        PageOrders =
        [
            new SpreadsheetChoice<SpreadsheetPageOrder>(SpreadsheetPageOrder.Source, loc["sheet_studio.from_workbook"]),
            new SpreadsheetChoice<SpreadsheetPageOrder>(SpreadsheetPageOrder.DownThenOver, loc["sheet_studio.down_over"]),
            new SpreadsheetChoice<SpreadsheetPageOrder>(SpreadsheetPageOrder.OverThenDown, loc["sheet_studio.over_down"])
        ];
        FileName = Path.GetFileName(file);
        // IsBusy stays true until the finally block of InitializeAsync clears it, so exporting is
        // blocked while inspection runs.
        IsBusy = true;
        Status = loc["sheet_studio.rendering"];
        Initialization = InitializeAsync();
    }

    public string FileName { get; }
    internal Task Initialization { get; }
    /// <summary>
    /// Computed, so it raises no change notification on its own. The busy and exporting handlers,
    /// SchedulePreview and InitializeAsync raise it by hand. Each plan calls SchedulePreview as its
    /// callback, so plan changes that invoke that callback refresh this property too.
    /// </summary>
    public bool CanExport => _workbook is not null && !IsBusy && !IsExporting
        && Sheets.Any(sheet => sheet.Included);
    public bool CanRemoveSelectedRegion => SelectedSheet?.IsAddedRegion == true;

    partial void OnSelectedSheetChanged(SpreadsheetSheetPlan? value)
    {
        OnPropertyChanged(nameof(CanRemoveSelectedRegion));
        // A null selection only refreshes CanExport, because SchedulePreview returns early when
        // nothing is selected.
        SchedulePreview();
    }

    /// <summary>
    /// Each page selection cancels any pending large render before it starts a new one.
    /// </summary>
    partial void OnSelectedPageChanged(SpreadsheetPreviewPage? value) => ScheduleLargePreview(value);

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanExport));

    partial void OnIsExportingChanged(bool value) => OnPropertyChanged(nameof(CanExport));

    [RelayCommand]
    private void UseContentRange()
    {
        if (SelectedSheet is not { } sheet)
        {
            return;
        }
        sheet.SetRangeExplicitly(sheet.Sheet.UsedRange);
    }

    [RelayCommand]
    private void ResetSheet()
    {
        if (SelectedSheet is not { } sheet)
        {
            return;
        }
        sheet.Reset();
    }

    [RelayCommand]
    private void ApplySuggestedFix()
    {
        if (SelectedSheet is not { } sheet)
        {
            return;
        }
        // Column count picks the layout. For example, 75 used columns gives FitWidth 2 and
        // landscape, 45 gives FitWidth 1 and landscape, and 15 gives FitWidth 1 with the
        // orientation left unchanged.
        sheet.SetRangeExplicitly(sheet.Sheet.UsedRange);
        sheet.ScaleMode = SpreadsheetScaleMode.FitToPages;
        sheet.FitWidth = sheet.Sheet.UsedColumns > 60 ? 2 : 1;
        sheet.FitHeight = 0;
        if (sheet.Sheet.UsedColumns > 20)
        {
            sheet.Orientation = SpreadsheetPageOrientation.Landscape;
        }
        // A plan that still follows the workbook gets a concrete paper: the sheet's own page setup
        // paper, or A4 when that also says Source.
        if (sheet.Paper == SpreadsheetPaper.Source)
        {
            sheet.Paper = sheet.Sheet.PageSetup.Paper == SpreadsheetPaper.Source
                ? SpreadsheetPaper.A4
                : sheet.Sheet.PageSetup.Paper;
        }
        sheet.KeepManualBreaks = false;
    }

    [RelayCommand]
    private void AddRegion()
    {
        if (SelectedSheet is not { } selected)
        {
            return;
        }
        // The count includes the original plan and any regions already added for the same sheet
        // index. For example, one original plus one added region produces sequence 3.
        var sequence = Sheets.Count(item => item.Sheet.Index == selected.Sheet.Index) + 1;
        var added = new SpreadsheetSheetPlan(selected.Sheet, _loc, SchedulePreview, selected.ToRegion(),
            _loc.Format("sheet_studio.region_name", selected.Sheet.Name, sequence), isAddedRegion: true);
        // The new region goes directly after the plan it was copied from, and selecting it
        // triggers its preview.
        var index = Sheets.IndexOf(selected) + 1;
        Sheets.Insert(index, added);
        SelectedSheet = added;
        OnPropertyChanged(nameof(CanRemoveSelectedRegion));
    }

    [RelayCommand]
    private void RemoveRegion()
    {
        // Only added regions can be removed. Original sheet plans always stay, so Sheets is never
        // empty after a removal.
        if (SelectedSheet is not { IsAddedRegion: true } selected)
        {
            return;
        }
        var index = Sheets.IndexOf(selected);
        Sheets.Remove(selected);
        // This selects the plan that moved into the removed slot, or the new last plan. For
        // example, removing index 4 of 5 gives Min(4, 3) = 3.
        SelectedSheet = Sheets[Math.Min(index, Sheets.Count - 1)];
        OnPropertyChanged(nameof(CanRemoveSelectedRegion));
    }

    [RelayCommand]
    private void MoveRegionUp() => MoveRegion(-1);

    [RelayCommand]
    private void MoveRegionDown() => MoveRegion(1);

    private void MoveRegion(int direction)
    {
        if (SelectedSheet is not { } selected)
        {
            return;
        }
        var index = Sheets.IndexOf(selected);
        var target = index + direction;
        // IndexOf can return -1. Checking the original sequence first would make
        // -1 + direction a valid zero-based destination and move the wrong sheet.
        if (index < 0 || target < 0 || target >= Sheets.Count)
        {
            return;
        }
        Sheets.Move(index, target);
        SelectedSheet = selected;
    }

    public async Task ExportAsync(string outputPath)
    {
        if (IsExporting || _workbook is null)
        {
            return;
        }
        // Every included plan is validated before anything starts, so one bad range aborts the
        // whole export.
        var regions = Sheets.Where(sheet => sheet.Included).Select(sheet => sheet.ToRegion()).ToArray();
        if (regions.Any(region => !SpreadsheetPrintInspector.IsValidRange(region.Range)))
        {
            Status = _loc["sheet_studio.invalid_range"];
            return;
        }
        IsExporting = true;
        // Pending preview work is cancelled. SchedulePreview also refuses to start while
        // IsExporting is true, so no render competes with the export.
        _previewCancellation?.Cancel();
        _pageCancellation?.Cancel();
        _exportCancellation = new CancellationTokenSource();
        ExportProgress = 0;
        // The option is captured once so that toggling it mid-export affects neither the status
        // text nor the service call.
        var individual = OnePdfPerSheet;
        Status = _loc[individual ? "sheet_studio.exporting_each" : "sheet_studio.exporting"];
        try
        {
            // Reported values are multiplied by 100. For example, 0.25 becomes 25. Progress<T>
            // posts each report to the context captured when it was constructed.
            var progress = new Progress<double>(value => ExportProgress = value * 100);
            // Without a stored preset for this tool, output name clashes fall back to Rename.
            var collisionPolicy = _store.FindPreset(PresetId)?.Output.Conflict ?? ConflictPolicy.Rename;
            var outputs = await _service.ExportAsync(_workbook, regions, outputPath, individual, collisionPolicy, progress, _exportCancellation.Token);
            if (outputs.Count == 0)
            {
                Status = _loc["toast.skipped"];
                return;
            }
            Status = outputs.Count == 1
                ? _loc.Format("sheet_studio.exported", Path.GetFileName(outputs[0]))
                : _loc.Format("sheet_studio.exported_files", outputs.Count);
            // A failure while writing history is only logged, and the success status set above
            // remains.
            try
            {
                _store.AddHistory(new Pelritor.Core.History.HistoryEntry
                {
                    JobId = Guid.NewGuid().ToString("N")[..12],
                    FinishedAt = DateTime.Now,
                    PresetId = PresetId,
                    PresetName = _loc["preset.sheet_studio"],
                    State = JobState.Completed,
                    Sources = [_workbook.Path],
                    Outputs = [.. outputs]
                });
            }
            catch (Exception historyError) when (historyError is not OutOfMemoryException)
            {
                _log?.LogWarning(historyError, "Could not record spreadsheet studio export in history");
            }
        }
        catch (OperationCanceledException)
        {
            Status = _loc["common.cancel"];
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _log?.LogError(error, "Could not export spreadsheet print plan for {File}", _workbook.Path);
            Status = _loc["error.conversion_failed"];
        }
        finally
        {
            IsExporting = false;
            _exportCancellation?.Dispose();
            _exportCancellation = null;
            // This restarts the preview that was cancelled when the export began. It is skipped if
            // the window has closed in the meantime.
            if (!_closed)
            {
                SchedulePreview();
            }
        }
    }

    /// <summary>
    /// Does nothing when no export is running, because the source is null outside ExportAsync.
    /// </summary>
    public void CancelExport() => _exportCancellation?.Cancel();

    private void SchedulePreview()
    {
        // Raised before the early return, so inclusion changes update CanExport even while
        // exporting or with no selection.
        OnPropertyChanged(nameof(CanExport));
        if (_closed || IsExporting || _workbook is null || SelectedSheet is null)
        {
            return;
        }
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _pageCancellation?.Cancel();
        _pageCancellation?.Dispose();
        _pageCancellation = null;
        // Cancelled work may never reach its finally block. Drop its busy flag at
        // the cancellation boundary, then let the new delayed render assert it.
        IsBusy = false;
        _previewCancellation = new CancellationTokenSource();
        // Fire-and-forget: PreviewAfterDelayAsync handles its own exceptions.
        _ = PreviewAfterDelayAsync(SelectedSheet, _previewCancellation.Token);
    }

    private async Task PreviewAfterDelayAsync(SpreadsheetSheetPlan sheet, CancellationToken cancellationToken)
    {
        try
        {
            // Debounce. Each call to SchedulePreview cancels the previous delay, so a burst of
            // edits renders only the last state 350 ms after it.
            await Task.Delay(350, cancellationToken);
            // An invalid range sets only the status. The previous pages and the current _rendered
            // stay in place.
            if (!SpreadsheetPrintInspector.IsValidRange(sheet.Range))
            {
                Status = _loc["sheet_studio.invalid_range"];
                return;
            }
            IsBusy = true;
            Status = _loc["sheet_studio.rendering"];
            // Not null here, because SchedulePreview starts this method only after _workbook is
            // set.
            var rendered = await _service.RenderAsync(_workbook!, sheet.ToRegion(), cancellationToken);
            // Preview can outlive the window; dispose even a completion that ignores cancellation.
            if (_closed || cancellationToken.IsCancellationRequested)
            {
                SpreadsheetPrintService.Release(rendered);
                return;
            }
            // Old pages and the old region are released before the new region is stored.
            ClearPages();
            SpreadsheetPrintService.Release(_rendered);
            // Must be assigned before SelectedPage changes below, because the handler for
            // SelectedPage renders from _rendered.
            _rendered = rendered;
            for (var page = 1; page <= rendered.Preview.PageCount; page++)
            {
                Pages.Add(new SpreadsheetPreviewPage(page));
            }
            SelectedPage = Pages.FirstOrDefault();
            Status = _loc.Format("sheet_studio.page_count", Pages.Count);
            await LoadThumbnailsAsync(rendered, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _log?.LogWarning(error, "Could not render spreadsheet preview for {File}", _file);
            Status = _loc["error.conversion_failed"];
        }
        finally
        {
            // A cancelled run leaves IsBusy to the newer run. SchedulePreview has already cleared
            // it at the cancellation point.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsBusy = false;
            }
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Inspection runs on the thread pool. The continuation then fills the observable
            // collection.
            var workbook = await Task.Run(() => _service.Inspect(_file));
            if (_closed)
            {
                return;
            }
            _workbook = workbook;
            // Hidden sheets get no plan. Each plan receives SchedulePreview as its callback.
            foreach (var sheet in workbook.Sheets.Where(sheet => !sheet.IsHidden))
            {
                Sheets.Add(new SpreadsheetSheetPlan(sheet, _loc, SchedulePreview));
            }
            // Selecting the first plan triggers the first preview through OnSelectedSheetChanged.
            SelectedSheet = Sheets.FirstOrDefault();
            if (SelectedSheet is null)
            {
                Status = _loc["error.unsupported_source"];
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _log?.LogWarning(error, "Could not inspect spreadsheet {File}", _file);
            Status = _loc["error.conversion_failed"];
        }
        finally
        {
            // Runs on every path, including a close during inspection and a failed inspection, so
            // the busy state never sticks.
            IsBusy = false;
            OnPropertyChanged(nameof(CanExport));
        }
    }

    private async Task LoadThumbnailsAsync(SpreadsheetRenderedRegion rendered, CancellationToken cancellationToken)
    {
        // Thumbnails are rendered and decoded into bitmaps on the thread pool as one batch, and
        // then attached on the calling context.
        var thumbnails = await Task.Run(() => rendered.Preview.RenderThumbnails(220, cancellationToken)
            .Select(page =>
            {
                using var stream = new MemoryStream(page.Png, writable: false);
                return (page.PageNumber, Bitmap: new Bitmap(stream));
            })
            .ToArray(), cancellationToken);
        for (var i = 0; i < thumbnails.Length; i++)
        {
            var (pageNumber, thumbnail) = thumbnails[i];
            // A bitmap that arrives after close, after cancellation or after a newer render is
            // disposed instead of attached.
            if (_closed || cancellationToken.IsCancellationRequested || _rendered != rendered)
            {
                thumbnail.Dispose();
                continue;
            }
            var page = Pages.FirstOrDefault(candidate => candidate.Number == pageNumber);
            // Assumes every thumbnail number matches a page created from PageCount, where pages
            // are numbered 1 to PageCount.
            page!.Thumbnail = thumbnail;
        }
    }

    private void ScheduleLargePreview(SpreadsheetPreviewPage? page)
    {
        // The pending render is cancelled even when the new page is null, for example when
        // ClearPages empties the list.
        _pageCancellation?.Cancel();
        _pageCancellation?.Dispose();
        _pageCancellation = null;
        if (_closed || page is null || _rendered is not { } rendered)
        {
            return;
        }
        _pageCancellation = new CancellationTokenSource();
        _ = LoadLargePreviewAsync(rendered, page.Number, _pageCancellation.Token);
    }

    private async Task LoadLargePreviewAsync(SpreadsheetRenderedRegion rendered, int pageNumber,
        CancellationToken cancellationToken)
    {
        try
        {
            var image = await RenderBitmapAsync(rendered.Preview, pageNumber, 1400, cancellationToken);
            // The selected page number is checked as well, so a slow render for a page the user
            // has left is dropped.
            if (_closed || cancellationToken.IsCancellationRequested || _rendered != rendered || SelectedPage?.Number != pageNumber)
            {
                image.Dispose();
                return;
            }
            // The new image is published before the old one is disposed, so the view never holds a
            // disposed bitmap.
            var old = PreviewImage;
            PreviewImage = image;
            old?.Dispose();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _log?.LogWarning(error, "Could not render spreadsheet preview page {Page}", pageNumber);
        }
    }

    private static Task<Bitmap> RenderBitmapAsync(Pelritor.Engines.Pdf.PdfPreviewDocument document, int pageNumber,
        int maxLongEdge, CancellationToken cancellationToken) => Task.Run(() =>
        {
            var rendered = document.RenderPage(pageNumber, maxLongEdge, cancellationToken);
            using var stream = new MemoryStream(rendered.Png, writable: false);
            return new Bitmap(stream);
        }, cancellationToken);

    private void ClearPages()
    {
        foreach (var page in Pages)
        {
            // Each page is disposed before the collection is cleared.
            page.Dispose();
        }
        Pages.Clear();
        var old = PreviewImage;
        // PreviewImage is cleared before the old bitmap is disposed.
        PreviewImage = null;
        old?.Dispose();
    }

    public void Dispose()
    {
        // Set first, so continuations resuming after the cancels below see it and release what
        // they produced. The export source is only cancelled here; ExportAsync disposes it in its
        // finally block.
        _closed = true;
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _pageCancellation?.Cancel();
        _pageCancellation?.Dispose();
        _exportCancellation?.Cancel();
        ClearPages();
        SpreadsheetPrintService.Release(_rendered);
    }
}
