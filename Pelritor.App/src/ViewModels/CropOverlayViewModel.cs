/*
 * Walks a list of files one at a time through a crop overlay. LoadFileAsync loads a preview and
 * centres a fresh crop. The view reports the rectangle or perspective corners back through
 * UpdateDimensions and UpdateCorners, and CropAndSaveAsync or SkipAsync moves on to the next file.
 * The chosen aspect carries over between files through _batchAspect and _batchPortrait. Outputs,
 * failures and queue states build up as files pass, and FinishAndClose records at most one history
 * entry before closing or showing a summary. The view is driven only through events such as
 * ResetRequested, AspectRatioChanged, CornersResetRequested and CloseRequested.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.Core.Conversion;
using Pelritor.Core.History;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels;

public sealed partial class CropOverlayViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Indexed by CurrentIndex, and Queue holds one item per file at the same index, so both must
    /// stay the same length.
    /// </summary>
    private readonly IReadOnlyList<string> _files;
    private readonly Preset _preset;
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    private readonly ILogger? _log;
    /// <summary>
    /// Sources whose crop was attempted or whose preview failed to load; skipped files are never
    /// added, and an empty list means no history entry is written.
    /// </summary>
    private readonly List<string> _processedSources = [];
    private readonly List<string> _outputs = [];
    private readonly List<HistoryFailure> _failures = [];
    private bool _historyRecorded;
    /// <summary>
    /// Set by Shutdown; code resuming after an await checks it so it stops advancing once the
    /// overlay has closed.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Aspect mode carried to the next file, with null meaning free; _batchPortrait carries the
    /// orientation that goes with it.
    /// </summary>
    private string? _batchAspect;
    private bool _batchPortrait;

    [ObservableProperty] private int _currentIndex;
    [ObservableProperty] private string _currentFileName = "";
    [ObservableProperty] private string _counterText = "";
    [ObservableProperty] private bool _hasMultipleFiles;
    [ObservableProperty] private Bitmap? _previewImage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OriginalRatio), nameof(PixelSize))] private int _originalWidth;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OriginalRatio), nameof(PixelSize))] private int _originalHeight;
    [ObservableProperty] private string _dimensionsText = "";
    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private double _aspectRatio;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AspectLabel), nameof(AspectToolTip), nameof(SelectedAspectIndex), nameof(CanSwapOrientation), nameof(IsAspectFree), nameof(IsCustomAspect))]
    private string _selectedAspect = "free";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPerspectiveOn))] private bool _isPerspective;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPerspectiveOn), nameof(CanUsePerspective), nameof(PerspectiveToolTip))] private bool _isPdf;
    public bool IsPerspectiveOn => IsPerspective && !IsPdf && IsEditing;
    public bool CanUsePerspective => !IsPdf;
    public string PerspectiveToolTip => _loc[IsPdf ? "crop.perspective_pdf" : "crop.perspective_tip"];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AspectLabel), nameof(AspectToolTip), nameof(OrientationText), nameof(CustomLabel))]
    private bool _isPortrait;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CustomRatio), nameof(CustomLabel), nameof(AspectLabel), nameof(AspectToolTip))]
    private int _customWidth = 2;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CustomRatio), nameof(CustomLabel), nameof(AspectLabel), nameof(AspectToolTip))]
    private int _customHeight = 1;
    /// <summary>
    /// Clamping both sides to at least 1 keeps the ratio finite, so custom values of 0 and 3 give
    /// 1/3 rather than zero or infinity.
    /// </summary>
    public double CustomRatio => (double)Math.Max(1, CustomWidth) / Math.Max(1, CustomHeight);
    public string CustomLabel => CropMath.CustomNumbers(CustomWidth, CustomHeight, IsPortrait && IsCustomAspect);
    public bool IsCustomAspect => SelectedAspect == "custom";

    /// <summary>
    /// Runs only while the custom aspect is selected: recomputes the ratio, centres a new rectangle
    /// at that ratio, updates the size text and pushes the rectangle to the view.
    /// </summary>
    private void CustomChanged()
    {
        if (!IsCustomAspect) return;
        ApplyAspect("custom");
        var norm = CropMath.Centered(AspectRatio, OriginalWidth, OriginalHeight);
        UpdateDimensions(norm);
        ResetRequested?.Invoke(norm);
    }

    partial void OnCustomWidthChanged(int value) => CustomChanged();
    partial void OnCustomHeightChanged(int value) => CustomChanged();

    [ObservableProperty] private bool _isAspectDialOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatusNotice))] private string _statusNotice = "";

    public bool HasStatusNotice => !string.IsNullOrWhiteSpace(StatusNotice);
    /// <summary>
    /// Normalised to the image, each value a fraction from 0 to 1; the default leaves a 5% margin
    /// on every side.
    /// </summary>
    public Avalonia.Rect CurrentCropRect { get; set; } = new(0.05, 0.05, 0.9, 0.9);
    public CropQuad CurrentCorners { get; private set; } = CropQuad.Full;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing), nameof(IsPerspectiveOn))] private bool _isFinished;
    public bool IsEditing => !IsFinished;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDone))] private int _doneCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSkipped))] private int _skippedCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFailed))] private int _failedCount;
    public bool HasDone => DoneCount > 0;
    public bool HasSkipped => SkippedCount > 0;
    public bool HasFailed => FailedCount > 0;
    public ObservableCollection<string> Problems { get; } = new();
    public ObservableCollection<CropQueueItem> Queue { get; } = new();
    [ObservableProperty] private string _saveText = "";

    public event Action? CloseRequested;
    public event Action<Avalonia.Rect?>? ResetRequested;

    public bool IsAspectFree => SelectedAspect == "free";
    public bool CanSwapOrientation => CropMath.CanSwap(SelectedAspect);
    /// <summary>
    /// A negative index from AspectIndex is clamped to 0, so the dial always has a valid selection.
    /// </summary>
    public int SelectedAspectIndex => Math.Max(0, CropMath.AspectIndex(SelectedAspect));

    /// <summary>
    /// Zero signals that no image size is known yet, which avoids dividing by zero.
    /// </summary>
    public double OriginalRatio => OriginalWidth <= 0 || OriginalHeight <= 0 ? 0 : (double)OriginalWidth / OriginalHeight;
    public PixelSize PixelSize => new(OriginalWidth, OriginalHeight);
    public string AspectLabel => SelectedAspect switch
    {
        "free" => _loc["crop.aspect_free"],
        "original" => _loc["crop.aspect_original"],
        "custom" => CustomLabel,
        _ => CropMath.Numbers(SelectedAspect, IsPortrait),
    };

    public string AspectToolTip => _loc["crop.aspect_title"] + " " + AspectLabel;
    public string OrientationText => _loc[IsPortrait ? "crop.portrait" : "crop.landscape"];

    public event Action<double>? AspectRatioChanged;
    public event Action? CornersResetRequested;
    public event Action? PerspectiveTurnedOn;

    public CropOverlayViewModel(IReadOnlyList<string> files, Preset preset, ILocalizer loc, UserDataStore store, ILogger? log = null)
    {
        _files = files;
        _preset = preset;
        _loc = loc;
        _store = store;
        _log = log;
        HasMultipleFiles = files.Count > 1;

        for (var i = 0; i < files.Count; i++)
            Queue.Add(new CropQueueItem(loc, Path.GetFileName(files[i]), i, "crop.state_done"));

        loc.LanguageChanged += OnLanguageChanged;

        // Not awaited, so the constructor returns while the first preview is still loading; IsBusy
        // is already true by then because it is set before the first await.
        _ = LoadFileAsync(0);
    }

    public async Task LoadFileAsync(int index)
    {
        // An index past either end finishes the batch; an empty file list therefore goes straight
        // to FinishAndClose.
        if (index < 0 || index >= _files.Count) { FinishAndClose(); return; }
        IsBusy = true;
        CurrentIndex = index;
        var path = _files[index];
        CurrentFileName = Path.GetFileName(path);
        // PDFs turn off perspective mode through IsPerspectiveOn and CanUsePerspective.
        IsPdf = Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        CounterText = _loc.Format("crop.page_counter", index + 1, _files.Count);
        SaveText = _loc[index < _files.Count - 1 ? "crop.save_next" : "crop.save"];
        Queue[index].State = CropItemState.Current;
        // The outer finally clears IsBusy on every exit, including the early returns and the
        // recursive load of the next file.
        try {
        try
        {
            var (image, w, h) = await CropService.LoadPreviewAsync(path);
            // The overlay closed during the load, and Shutdown skipped recording because IsBusy
            // was set, so the image is dropped and history is recorded here.
            if (_closed)
            {
                image.Dispose();
                RecordHistoryOnce();
                return;
            }
            // The new bitmap is bound before the old one is disposed, so the view never holds a
            // disposed image.
            var old = PreviewImage;
            PreviewImage = image;
            old?.Dispose();
            Queue[index].SetThumbnail(image);
            OriginalWidth = w;
            OriginalHeight = h;
            var mode = _batchAspect ?? "free";
            SelectedAspect = mode;
            // Swappable modes reuse the batch orientation; other modes follow the image, so a
            // 3000×4000 picture starts in portrait.
            IsPortrait = CropMath.CanSwap(mode) ? _batchPortrait : h > w;
            IsAspectDialOpen = false;
            AspectRatio = CropMath.Ratio(mode, IsPortrait, w, h, CustomRatio);
            AspectRatioChanged?.Invoke(AspectRatio);
            var norm = CropMath.Centered(AspectRatio, w, h);
            UpdateDimensions(norm);
            ResetRequested?.Invoke(norm);
            // With perspective on, the corners are reset too, because the rectangle reset alone
            // does not move them.
            if (IsPerspectiveOn) CornersResetRequested?.Invoke();
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "Failed to load preview for {File}", path);
            if (_closed) { RecordHistoryOnce(); return; }
            // A file that fails to load still counts as processed, so it appears in the history as
            // a failure.
            _processedSources.Add(path);
            var unsupported = ex is NotSupportedException;
            AddFailure(path, unsupported ? "error.unsupported_source" : "error.conversion_failed", unsupported ? null : ex.Message);
            // Failing files are passed over by loading the next one recursively; a failure on the
            // last file ends the batch.
            if (index < _files.Count - 1) await LoadFileAsync(index + 1);
            else FinishAndClose();
            return;
        }
        } finally { IsBusy = false; }
    }

    /// <summary>
    /// Always stores the rectangle, but updates the size text only without perspective, since the
    /// corners decide the output size in that mode.
    /// </summary>
    public void UpdateDimensions(Avalonia.Rect norm)
    {
        CurrentCropRect = norm;
        if (IsPerspectiveOn) return;
        var size = CropMath.PixelSize(norm, OriginalWidth, OriginalHeight);
        DimensionsText = $"{size.Width} × {size.Height} px";
    }

    public void UpdateCorners(CropQuad corners)
    {
        CurrentCorners = corners;
        if (!IsPerspectiveOn) return;
        var size = CropMath.PerspectiveSize(corners, OriginalWidth, OriginalHeight);
        DimensionsText = $"{size.Width} × {size.Height} px";
    }

    [RelayCommand]
    public async Task CropAndSaveAsync()
    {
        // Blocks repeated clicks while a load or crop is running, and any action after finishing
        // or closing.
        if (IsBusy || IsFinished || _closed || CurrentIndex >= _files.Count) return;
        IsBusy = true;
        IsAspectDialOpen = false;
        var path = _files[CurrentIndex];
        var item = Queue[CurrentIndex];
        // Added before cropping, so a crop that throws is still listed among the sources.
        _processedSources.Add(path);

        // Converts the normalised rectangle to pixels: for a 4000 px wide image, X 0.05 gives 200
        // and width 0.9 gives 3600.
        var px = (int)Math.Round(CurrentCropRect.X * OriginalWidth);
        var py = (int)Math.Round(CurrentCropRect.Y * OriginalHeight);
        var pw = (int)Math.Round(CurrentCropRect.Width * OriginalWidth);
        var ph = (int)Math.Round(CurrentCropRect.Height * OriginalHeight);

        try
        {
            // Corners are passed only while perspective is on; otherwise null selects a plain
            // rectangle crop.
            var r = await CropService.CropFileAsync(path, px, py, pw, ph, _preset, _store, _loc, _log, OriginalWidth, OriginalHeight, IsPerspectiveOn ? CurrentCorners : null);
            // A Success without an output path matches neither branch and falls through to
            // AddFailure.
            if (r.Status == CropStatus.Success && r.OutputPath is not null)
            {
                _outputs.Add(r.OutputPath);
                item.State = CropItemState.Done;
            }
            else if (r.Status == CropStatus.SkippedExists)
            {
                // A skip because the output already exists is shown as a problem but is not a
                // failure, so the history state is not affected.
                AddProblem(path, "toast.skipped");
                item.State = CropItemState.Skipped;
            }
            else
                AddFailure(path, r.ErrorKey ?? "error.conversion_failed", r.ErrorDetail);
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "Failed to crop {File}", path);
            AddFailure(path, "error.conversion_failed", ex.Message);
        }
        finally { IsBusy = false; }

        // Shutdown skipped recording while this crop was busy, so the history is written here and
        // the batch stops.
        if (_closed)
        {
            RecordHistoryOnce();
            return;
        }
        if (CurrentIndex < _files.Count - 1) await LoadFileAsync(CurrentIndex + 1);
        else FinishAndClose();
    }

    [RelayCommand]
    public async Task SkipAsync()
    {
        // Skipped files are not added to _processedSources, so they are missing from the history
        // sources.
        if (IsBusy || IsFinished || _closed) return;
        Queue[CurrentIndex].State = CropItemState.Skipped;
        if (CurrentIndex < _files.Count - 1) await LoadFileAsync(CurrentIndex + 1);
        else FinishAndClose();
    }

    [RelayCommand]
    public void Reset()
    {
        // With perspective on, Reset only restores the corners and keeps the aspect settings.
        if (IsPerspectiveOn) { CornersResetRequested?.Invoke(); return; }
        // Clearing the batch aspect means later files also start free.
        _batchAspect = null;
        SelectedAspect = "free";
        IsPortrait = OriginalHeight > OriginalWidth;
        AspectRatio = 0;
        AspectRatioChanged?.Invoke(0);
        ResetRequested?.Invoke(null);
    }

    [RelayCommand]
    public void Cancel()
    {
        // Shutdown runs first so the history is recorded before the view closes, unless an
        // operation is still busy.
        Shutdown();
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    public void SetAspect(string mode)
    {
        IsAspectDialOpen = false;
        // Switching into custom from another mode forces landscape, while choosing custom again
        // keeps the current orientation.
        if (mode == "custom" && !IsCustomAspect) IsPortrait = false;
        ApplyAspect(mode);
    }

    [RelayCommand]
    public void SwapOrientation()
    {
        if (!CanSwapOrientation || IsFinished) return;
        IsPortrait = !IsPortrait;
        ApplyAspect(SelectedAspect);
    }

    public void CycleAspect(int step)
    {
        var modes = CropMath.AspectModes;
        // The double modulo wraps negative steps: with six modes, index 0 and step -1 give (-1 % 6
        // + 6) % 6 = 5.
        var index = ((SelectedAspectIndex + step) % modes.Count + modes.Count) % modes.Count;
        if (modes[index] == "custom") IsPortrait = false;
        ApplyAspect(modes[index]);
    }

    [RelayCommand]
    public void ToggleAspectDial()
    {
        if (IsEditing && !IsBusy) IsAspectDialOpen = !IsAspectDialOpen;
    }

    /// <summary>
    /// Stores the mode for later files, with free kept as null, then recomputes the ratio and
    /// notifies the view.
    /// </summary>
    private void ApplyAspect(string mode)
    {
        _batchAspect = mode == "free" ? null : mode;
        _batchPortrait = IsPortrait;
        SelectedAspect = mode;
        AspectRatio = CropMath.Ratio(mode, IsPortrait, OriginalWidth, OriginalHeight, CustomRatio);
        AspectRatioChanged?.Invoke(AspectRatio);
        // Needed because changing SelectedAspect does not notify CustomLabel, even though the
        // label depends on IsCustomAspect.
        OnPropertyChanged(nameof(CustomLabel));
    }

    private void AddFailure(string path, string errorKey, string? detail)
    {
        _failures.Add(new HistoryFailure { Source = path, ErrorKey = errorKey, ErrorDetail = detail });
        AddProblem(path, errorKey);
        // Marks whichever file is current; LoadFileAsync sets CurrentIndex before its try, so load
        // failures land on the right item.
        Queue[CurrentIndex].State = CropItemState.Failed;
    }

    private void AddProblem(string path, string key)
    {
        var line = Path.GetFileName(path) + ": " + _loc[key];
        Problems.Add(line);
        // Only the latest problem is shown as a notice; Problems keeps them all for the summary.
        StatusNotice = line;
    }

    private void FinishAndClose()
    {
        RecordHistoryOnce();
        // With no problems the overlay closes at once and the summary screen is never shown.
        if (Problems.Count == 0) { CloseRequested?.Invoke(); return; }
        Summary = _failures.Count > 0
            ? _loc.Format("toast.done_errors", _failures.Count, Queue.Count)
            : _loc["toast.done"];
        DoneCount = Queue.Count(q => q.State == CropItemState.Done);
        SkippedCount = Queue.Count(q => q.State == CropItemState.Skipped);
        FailedCount = Queue.Count(q => q.State == CropItemState.Failed);
        StatusNotice = "";
        HasMultipleFiles = false;
        IsAspectDialOpen = false;
        // Detached before disposal so the bound view drops the bitmap first.
        var current = PreviewImage;
        PreviewImage = null;
        current?.Dispose();
        IsFinished = true;
    }

    private void Shutdown()
    {
        _closed = true;
        // While busy, the pending load or crop sees _closed afterwards and records the history
        // itself.
        if (!IsBusy) RecordHistoryOnce();
    }

    private void RecordHistoryOnce()
    {
        // The flag is set only after these checks pass, so a call that found no sources does not
        // stop a later call from recording.
        if (_historyRecorded || !_store.Settings.KeepHistory || _processedSources.Count == 0) return;
        _historyRecorded = true;
        // No failures gives Completed, failures with at least one output give CompletedWithErrors,
        // and failures alone give Failed; 1 output and 2 failures give CompletedWithErrors.
        var state = _failures.Count == 0 ? JobState.Completed : _outputs.Count > 0 ? JobState.CompletedWithErrors : JobState.Failed;
        _store.AddHistory(new HistoryEntry
        {
            JobId = Guid.NewGuid().ToString("N")[..12],
            FinishedAt = DateTime.Now,
            PresetId = _preset.Id,
            PresetName = _loc.DisplayName(_preset),
            State = state,
            Sources = _processedSources.ToList(),
            Outputs = _outputs.ToList(),
            Failures = _failures.ToList(),
            Preset = null,
        });
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The counter and save texts matter only while editing a real file, so they are not
        // rebuilt after finishing.
        if (!IsFinished && CurrentIndex < _files.Count)
        {
            CounterText = _loc.Format("crop.page_counter", CurrentIndex + 1, _files.Count);
            SaveText = _loc[CurrentIndex < _files.Count - 1 ? "crop.save_next" : "crop.save"];
        }
        OnPropertyChanged(nameof(AspectLabel));
        OnPropertyChanged(nameof(AspectToolTip));
        OnPropertyChanged(nameof(PerspectiveToolTip));
        OnPropertyChanged(nameof(OrientationText));
        // Each queue item rebuilds its own localised state text.
        foreach (var q in Queue) q.RefreshTexts();
    }

    /// <summary>
    /// Turning perspective on resets the corners and alerts the view; turning it off restores the
    /// rectangle size text, which UpdateDimensions withheld while perspective was on.
    /// </summary>
    partial void OnIsPerspectiveChanged(bool value)
    {
        IsAspectDialOpen = false;
        if (value)
        {
            CornersResetRequested?.Invoke();
            PerspectiveTurnedOn?.Invoke();
        }
        else UpdateDimensions(CurrentCropRect);
    }

    /// <summary>
    /// Unsubscribing from LanguageChanged removes the handler the localizer holds; the queue items
    /// then release their own resources.
    /// </summary>
    public void Dispose()
    {
        Shutdown();
        _loc.LanguageChanged -= OnLanguageChanged;
        PreviewImage?.Dispose();
        PreviewImage = null;
        foreach (var q in Queue) q.Dispose();
    }
}
