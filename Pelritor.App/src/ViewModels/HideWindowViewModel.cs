/*
 * Runs a batch hiding session over a list of files, one at a time. The constructor queues every
 * file and starts loading the first one. Each load builds a preview and a bitmap off the UI
 * thread, then starts background builds of the pixelate and blur covers the editor draws inside
 * the areas. Save passes the areas to the export callback, Skip does not, and both carry the
 * current areas to the next file. Loading past the last file calls Finish. Version counters, locks
 * on the preview and the _closed flag stop late background work from touching a preview that is
 * replaced, disposed or closed.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using ImageMagick;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.ViewModels;

/// <summary>
/// The hide-window flow: walk the files one at a time, draw the parts to hide
/// on each, save every one of them, and keep everything that could not be
/// saved so the reason can be read at the end.
/// </summary>
public sealed partial class HideWindowViewModel : ObservableObject, IDisposable
{
    private readonly IReadOnlyList<string> _files;
    private readonly Preset _tool;
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    /// <summary>
    /// Maps a source path to the target that goes into the conversion built in SaveAsync.
    /// </summary>
    private readonly Func<string, string> _targetFor;
    /// <summary>
    /// Receives the path and the conversion preset; if it throws, the file is recorded as failed
    /// rather than ending the run.
    /// </summary>
    private readonly Action<string, Preset> _export;
    private readonly ILogger? _log;

    /// <summary>The cached preview of the current file – the source the hiding is shown on.</summary>
    private MagickImage? _preview;
    /// <summary>The version of the current pair of covers. A cover that finishes after the file
    /// has moved on belongs to a preview that no longer exists, so it must only be taken if the
    /// version still matches.</summary>
    private int _coverVersion;
    /// <summary>The version of the covers that are actually on screen.</summary>
    private int _coverShown;
    /// <summary>Whether the window has been closed (or finished) and must not react to anything anymore.</summary>
    private bool _closed;

    /// <summary>The styles the current covers were built for, so they are only rebuilt when that changes.</summary>
    private string _coverStyles = "";

    /// <summary>
    /// Areas are kept in parallel with their styles in Areas.Styles, and the constructor must set
    /// the default style before the first load so carried and new areas start with the tool's
    /// style.
    /// </summary>
    public HideWindowViewModel(
        IReadOnlyList<string> files,
        Preset tool,
        ILocalizer loc,
        UserDataStore store,
        Func<string, string> targetFor,
        Action<string, Preset> export,
        ILogger? log = null)
    {
        _files = files;
        _tool = tool;
        _loc = loc;
        _store = store;
        _targetFor = targetFor;
        _export = export;
        _log = log;

        // The backing fields are written directly, so the generated change handlers do not run
        // yet; with no preview loaded there would be nothing for them to refresh anyway.
        _style = tool.Image.HideStyle;
        Areas.DefaultStyle = _style;
        // The stored strength is passed through the same clamp OnStrengthChanged applies, so the
        // slider never starts out of range.
        _strength = HideTool.ClampStrength(tool.Image.HideStrength);
        HasMultipleFiles = files.Count > 1;
        for (var i = 0; i < files.Count; i++)
        {
            // Each queue item gets the file name, its position and the text key it uses for the
            // done state.
            Queue.Add(new CropQueueItem(loc, Path.GetFileName(files[i]), i, "hide.state_done"));
        }

        Areas.Changed += OnAreasChanged;
        loc.LanguageChanged += OnLanguageChanged;
        // Not awaited; LoadFileAsync catches its own failures other than OutOfMemoryException and
        // moves on to the next file.
        _ = LoadFileAsync(0);
    }

    /// <summary>Draws and edits the hidden parts.</summary>
    public HideAreaSet Areas { get; } = new();

    /// <summary>Everything that went wrong during the run, one line per file.</summary>
    public ObservableCollection<string> Problems { get; } = [];

    /// <summary>The size of the original picture in pixels.</summary>
    public PixelSize PixelSize => new(OriginalWidth, OriginalHeight);

    /// <summary>Editing is still possible; once the run is over nothing can be undone anymore.</summary>
    public bool IsEditing => !IsFinished;

    /// <summary>
    /// Whether <see cref="StatusNotice"/> has something to show.
    /// </summary>
    public bool HasStatusNotice => !string.IsNullOrWhiteSpace(StatusNotice);

    public bool HasDone => DoneCount > 0;

    public bool HasSkipped => SkippedCount > 0;

    public bool HasFailed => FailedCount > 0;

    // --- what is hidden -------------------------------------------------

    /// <summary>These parts exist. Seen on their own because they decide whether saving is possible.</summary>
    public bool HasAreas => Areas.Count > 0;

    public bool HasSelection => Areas.Selected >= 0;

    public bool CanUndo => Areas.CanUndo;

    public bool CanRedo => Areas.CanRedo;

    /// <summary>
    /// There may only be something to save where something is hidden.
    /// </summary>
    public bool CanSave => IsEditing && !IsBusy && HasAreas;

    /// <summary>
    /// Shown over the picture while there is nothing to save yet, so it is
    /// obvious what Save is for instead of offering a silently-disabled button.
    /// </summary>
    public bool ShowEmptyHint => IsEditing && !IsBusy && !HasAreas && PreviewImage is not null;

    // --- how to hide ----------------------------------------------------

    /// <summary>The style shown in the toolbar – the selected part's, or the one new parts get.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPixelate), nameof(IsBlur), nameof(IsBox), nameof(CanChangeStrength))]
    private HideStyle _style;

    /// <summary>How strongly the parts are pixelated or blurred. 1..10.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StrengthText))]
    private int _strength;

    /// <summary>
    /// A false value is ignored, so the radio button that is being unchecked cannot change the
    /// style; only the one that is checked sets it.
    /// </summary>
    public bool IsPixelate { get => Style == HideStyle.Pixelate; set { if (value) SetStyle(HideStyle.Pixelate); } }

    public bool IsBlur { get => Style == HideStyle.Blur; set { if (value) SetStyle(HideStyle.Blur); } }

    public bool IsBox { get => Style == HideStyle.Box; set { if (value) SetStyle(HideStyle.Box); } }

    /// <summary>A plain box has nothing to adjust – the slider would do nothing visible.</summary>
    public bool CanChangeStrength => Style != HideStyle.Box;

    /// <summary>
    /// Re-raised on a language change, because the formatted text depends on the current language.
    /// </summary>
    public string StrengthText => _loc.Format("hide.strength_value", Strength);

    // Keep the slider in line with what the configurable preset can express.
    public int MinStrength => 1;
    public int MaxStrength => 10;

    // --- which file is being edited -------------------------------------

    [ObservableProperty] private int _currentIndex;

    /// <summary>
    /// Together with the counter and save text, set on every load and again in OnLanguageChanged.
    /// </summary>
    [ObservableProperty] private string _currentFileName = "";

    [ObservableProperty] private string _counterText = "";

    [ObservableProperty] private bool _hasMultipleFiles;

    /// <summary>
    /// The last file gets the plain save text, every earlier file the save-and-next text.
    /// </summary>
    [ObservableProperty] private string _saveText = "";

    public ObservableCollection<CropQueueItem> Queue { get; } = [];

    // --- previews -------------------------------------------------------

    /// <summary>The preview of the current file as shown in the editor.</summary>
    [ObservableProperty]
    private Bitmap? _previewImage;

    /// <summary>
    /// The preview covered in pixelate and in blur style – the editor picks
    /// the one that matches the style each area is hidden in.
    /// </summary>
    [ObservableProperty] private Bitmap? _coverImage;
    /// <summary>
    /// Null whenever no area and not the toolbar style uses blur, because the cover is then not
    /// built.
    /// </summary>
    [ObservableProperty] private Bitmap? _blurCoverImage;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(PixelSize))] private int _originalWidth;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(PixelSize))] private int _originalHeight;

    /// <summary>
    /// A preview is being loaded. Saving and editing the parts are blocked
    /// then, so nothing can happen to the preview that is about to be replaced.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(CanSave), nameof(ShowEmptyHint))]
    private bool _isBusy;

    // --- when it is done ------------------------------------------------

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(IsEditing), nameof(CanSave), nameof(ShowEmptyHint))]
    private bool _isFinished;

    /// <summary>
    /// Shown above the canvas – a file that fails must never be silent, because
    /// the picture would simply stay untouched. Empty when there is nothing to say.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusNotice))]
    private string _statusNotice = "";

    [ObservableProperty] private string _summary = "";
    /// <summary>
    /// The three counts are only filled in by Finish, from the states of the queue items.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasDone))] private int _doneCount;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasSkipped))] private int _skippedCount;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasFailed))] private int _failedCount;

    /// <summary>
    /// The parts the next file starts with – the parts of the file that was
    /// saved or skipped last, each with the style it was hidden in.
    /// </summary>
    private List<(Rect Area, HideStyle Style)> _carried = [];

    /// <summary>Raised when a file has been skipped or when the run is over.</summary>
    public event Action? CloseRequested;

    // ---------------------------------------------------------------------

    /// <summary>Loads the file at <paramref name="index"/>; past the last file the run is finished.</summary>
    public async Task LoadFileAsync(int index)
    {
        // A load that resumes after the window closed does nothing.
        if (_closed)
        {
            return;
        }

        // With three files, index 3 is past the end, so the run ends here instead of loading.
        if (index < 0 || index >= _files.Count)
        {
            Finish();
            return;
        }

        // Blocks saving and editing until the new preview and areas are in place.
        IsBusy = true;
        CurrentIndex = index;
        var path = _files[index];
        CurrentFileName = Path.GetFileName(path);
        CounterText = _loc.Format("crop.page_counter", index + 1, _files.Count);
        SaveText = _loc[index < _files.Count - 1 ? "hide.save_next" : "hide.save"];
        Queue[index].State = CropItemState.Current;

        try
        {
            var (preview, width, height) = await HideService.LoadPreviewAsync(path, _tool);
            // The conversion to a bitmap also runs off the UI thread.
            Bitmap bitmap;
            try
            {
                bitmap = await Task.Run(() => HideService.ToBitmap(preview));
            }
            catch
            {
                preview.Dispose();
                throw;
            }
            // The window closed while loading, so nothing else owns the new preview and bitmap;
            // they are disposed here.
            if (_closed)
            {
                preview.Dispose();
                bitmap.Dispose();
                return;
            }

            // Drops the old preview and its covers first, so no cover of the previous file is
            // shown over the new picture.
            ReplacePreview(preview);
            // The old bitmap is disposed only after the new one is bound, so the view never holds
            // a disposed bitmap.
            var oldImage = PreviewImage;
            OriginalWidth = width;
            OriginalHeight = height;
            PreviewImage = bitmap;
            oldImage?.Dispose();
            Queue[index].SetThumbnail(bitmap);
            // The next file starts with the areas carried from the previous one, each keeping its
            // style.
            Areas.Reset(_carried);
            // Runs after the new size and areas are set, so the covers are built for them; any
            // earlier build still running is discarded by the version bump.
            RefreshCover();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogInformation(ex, "Could not open {File} for hiding parts", path);
            if (_closed)
            {
                return;
            }

            // An unsupported file gets its own message; any other failure counts as a conversion
            // failure.
            AddProblem(path, ex is NotSupportedException ? "error.unsupported_source" : "error.conversion_failed");
            Queue[index].State = CropItemState.Failed;
            // Cleared before moving on, and the next load sets it again for its own file.
            IsBusy = false;
            // A file that cannot be opened is skipped automatically; if it was the last one, this
            // call finishes the run.
            await LoadFileAsync(index + 1);
        }
        finally
        {
            // Only clears the flag if this load still owns the current index and the window is
            // open.
            if (!_closed && CurrentIndex == index)
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task SaveAsync()
    {
        // Checked again because the command can run before its CanExecute has caught up with a
        // change.
        if (!CanSave || _closed || CurrentIndex >= _files.Count)
        {
            return;
        }

        var path = _files[CurrentIndex];
        // Areas and Styles are indexed in parallel, so area i is saved with style i.
        var areas = Areas.Areas.Select((a, i) => new HiddenArea
        {
            X = a.X,
            Y = a.Y,
            Width = a.Width,
            Height = a.Height,
            Style = Areas.Styles[i],
        }).ToList();

        // Remember the hiding for the next run first. The tool may be deleted or
        // replaced before the conversion has even finished, so it must not depend
        // on that conversion's result – and the stored reference goes stale once
        // the user edits that very tool, which is why it is looked up by id.
        Remember();

        try
        {
            // Only the start of the export is covered here; the item counts as done once the
            // callback returns.
            _export(path, HideTool.ConversionOf(_tool, _targetFor(path), areas));
            Queue[CurrentIndex].State = CropItemState.Done;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogError(ex, "Could not start hiding parts of {File}", path);
            AddProblem(path, "error.conversion_failed");
            Queue[CurrentIndex].State = CropItemState.Failed;
        }

        // Taken whether the export worked or not, so the next file still starts with these areas.
        _carried = Carried();
        await LoadFileAsync(CurrentIndex + 1);
    }

    /// <summary>The parts of the current file, still bound to the styles they were drawn with.</summary>
    private List<(Rect Area, HideStyle Style)> Carried() => Areas.Areas.Zip(Areas.Styles).ToList();

    [RelayCommand]
    public async Task SkipAsync()
    {
        // Skipping is blocked while a preview loads and after the run is over.
        if (IsBusy || IsFinished || _closed)
        {
            return;
        }

        Queue[CurrentIndex].State = CropItemState.Skipped;
        // Skipped files pass their areas on exactly like saved ones.
        _carried = Carried();
        await LoadFileAsync(CurrentIndex + 1);
    }

    [RelayCommand]
    public void Cancel()
    {
        // Shutdown remembers the settings while editing and marks the window closed before the
        // view is told to close.
        Shutdown();
        CloseRequested?.Invoke();
    }

    // --- the parts ------------------------------------------------------

    [RelayCommand]
    public void SetStyle(HideStyle style)
    {
        // After the run has finished there is nothing left to style.
        if (!IsEditing)
        {
            return;
        }

        // A new part takes this style, and so does the one that is selected —
        // the toggle is what the user is looking at, so it has to win.
        Areas.DefaultStyle = style;
        // With nothing selected only the style for new areas changes.
        if (Areas.Selected >= 0)
        {
            Areas.SetStyle(Areas.Selected, style);
        }

        Style = style;
    }

    [RelayCommand]
    public void Clear()
    {
        // Edits are blocked while loading, so they cannot hit the areas that are about to be
        // replaced by the carried set.
        if (IsEditing && !IsBusy)
        {
            Areas.Clear();
        }
    }

    [RelayCommand]
    public void RemoveSelected()
    {
        if (IsEditing && !IsBusy)
        {
            Areas.RemoveSelected();
        }
    }

    [RelayCommand]
    public void Undo()
    {
        if (IsEditing && !IsBusy)
        {
            Areas.Undo();
        }
    }

    [RelayCommand]
    public void Redo()
    {
        if (IsEditing && !IsBusy)
        {
            Areas.Redo();
        }
    }

    /// <summary>Makes the hiding stronger or weaker by <paramref name="step"/>, within the allowed range.</summary>
    public void StepStrength(int step)
    {
        // The sum goes through the clamp, so repeated steps stop at the end of the range.
        if (IsEditing)
        {
            Strength = HideTool.ClampStrength(Strength + step);
        }
    }

    /// <summary>
    /// Raised for every change to the area set, because all these values are computed from it and
    /// have no change events of their own.
    /// </summary>
    private void OnAreasChanged()
    {
        OnPropertyChanged(nameof(HasAreas));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(ShowEmptyHint));
        // Needed as well, since the command's CanExecute depends on HasAreas.
        SaveCommand.NotifyCanExecuteChanged();

        // The style follows the selected part.
        Style = Areas.Selected >= 0 ? Areas.Styles[Areas.Selected] : Areas.DefaultStyle;
        RefreshCoverIfStylesChanged();
    }

    partial void OnPreviewImageChanged(Bitmap? value) => OnPropertyChanged(nameof(ShowEmptyHint));

    /// <summary>
    /// A new toolbar style may need a cover that does not exist yet.
    /// </summary>
    partial void OnStyleChanged(HideStyle value) => RefreshCoverIfStylesChanged();

    partial void OnStrengthChanged(int value)
    {
        var clamped = HideTool.ClampStrength(value);
        // An out-of-range value is written back clamped; that write runs this handler again with a
        // valid value, which then does the refresh, so returning avoids a second build.
        if (clamped != value)
        {
            Strength = clamped;
            return;
        }

        RefreshCover();
    }

    // --- covers ---------------------------------------------------------

    /// <summary>The styles a cover is needed for – a box needs none.</summary>
    private List<HideStyle> CoverStyles() =>
        Areas.Styles.Append(Style).Where(s => s != HideStyle.Box).Distinct().Order().ToList();

    private void RefreshCoverIfStylesChanged()
    {
        // Compared as a joined string with what the current covers were built for.
        if (string.Join(",", CoverStyles()) != _coverStyles)
        {
            RefreshCover();
        }
    }

    /// <summary>Builds the covers for the current preview in the background and shows them once they are ready.</summary>
    private void RefreshCover()
    {
        // The preview is captured, so the background work uses the one that was current when it
        // started.
        var preview = _preview;
        if (preview is null || _closed)
        {
            return;
        }

        // Every build gets a new version; an older build still running will see the mismatch and
        // discard its work.
        var version = ++_coverVersion;
        var styles = CoverStyles();
        // Recorded straight away, so a repeated style check does not queue the same build again.
        _coverStyles = string.Join(",", styles);
        // The sizes are worked out on the UI thread from the current strength and sizes, so the
        // background work reads no view model state.
        var sizes = styles
            .Select(style => (Style: style, Size: HideService.PreviewEffectSize(style, Strength, OriginalWidth, OriginalHeight, (int)preview.Width)))
            .ToList();

        _ = Task.Run(() =>
        {
            var covers = new Dictionary<HideStyle, Bitmap>();
            try
            {
                // ReplacePreview takes the same lock before disposing, so a preview is never
                // disposed while a cover is being built from it.
                lock (preview)
                {
                    // _preview is swapped before the lock is taken, so this check inside the lock
                    // sees a replacement and stops before using a disposed image.
                    if (version != Volatile.Read(ref _coverVersion) || !ReferenceEquals(preview, Volatile.Read(ref _preview)))
                    {
                        return;
                    }

                    foreach (var (style, size) in sizes)
                    {
                        covers[style] = HideService.Cover(preview, style, size);
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Covers that were already built are disposed, since none of them will be shown.
                _log?.LogDebug(ex, "Could not cover the preview");
                foreach (var cover in covers.Values)
                {
                    cover.Dispose();
                }

                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                // Checked again on the UI thread, because the file, the styles or the window may
                // have changed while the covers were built.
                if (version != _coverVersion || _closed || !ReferenceEquals(preview, _preview))
                {
                    foreach (var cover in covers.Values)
                    {
                        cover.Dispose();
                    }

                    return;
                }

                var oldCover = CoverImage;
                var oldBlurCover = BlurCoverImage;
                // A style without a cover gives null, which removes that cover from the editor.
                CoverImage = covers.GetValueOrDefault(HideStyle.Pixelate);
                BlurCoverImage = covers.GetValueOrDefault(HideStyle.Blur);
                // Records which build is on screen, for IsCoverCurrent.
                _coverShown = version;
                oldCover?.Dispose();
                oldBlurCover?.Dispose();
            });
        });
    }

    /// <summary>Whether the covers on screen match the current styles and strength.</summary>
    internal bool IsCoverCurrent =>
        _coverShown == _coverVersion
        && CoverStyles().All(style => (style == HideStyle.Blur ? BlurCoverImage : CoverImage) is not null);

    /// <summary>Takes over a new preview and drops the old one together with its covers.</summary>
    private void ReplacePreview(MagickImage? preview)
    {
        var old = _preview;
        _preview = preview;
        if (old is not null)
        {
            // Waits for any cover build that is still using the old preview before disposing it.
            lock (old)
            {
                old.Dispose();
            }
        }

        var oldCover = CoverImage;
        var oldBlurCover = BlurCoverImage;
        CoverImage = null;
        BlurCoverImage = null;
        // Cleared so the next style check always leads to a rebuild.
        _coverStyles = "";
        oldCover?.Dispose();
        oldBlurCover?.Dispose();
    }

    // --- the run --------------------------------------------------------

    /// <summary>Stores the style and strength in the tool, and in the saved library if that tool is still there.</summary>
    private void Remember()
    {
        // The style for new areas is remembered, not the style of the selected area.
        var style = Areas.DefaultStyle;
        HideTool.Remember(_tool, style, Strength);

        // Looked up by id, because the saved library may hold another object for the same tool.
        var stored = _store.FindPreset(_tool.Id);
        // A missing tool, one that is no longer a hide tool, or unchanged values mean nothing is
        // written.
        if (stored is null || !stored.IsHideTool
            || (stored.Image.HideStyle == style && stored.Image.HideStrength == Strength))
        {
            return;
        }

        HideTool.Remember(stored, style, Strength);
        try
        {
            // Only file access errors are caught; the settings still apply to this session's tool.
            _store.SaveLibrary();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "Could not remember how parts are hidden");
        }
    }

    private void AddProblem(string path, string key)
    {
        // Each problem reads as the file name, a colon and the localized message, and the newest
        // one is shown as the status notice.
        var problem = Path.GetFileName(path) + ": " + _loc[key];
        Problems.Add(problem);
        StatusNotice = problem;
    }

    /// <summary>Closes the window when everything went well, otherwise shows what happened to each file.</summary>
    private void Finish()
    {
        // Without problems the window closes through Cancel, which also remembers the settings of
        // the last file.
        if (Problems.Count == 0)
        {
            Cancel();
            return;
        }

        // Otherwise the window stays open and shows how many of the queued files had problems.
        Summary = _loc.Format("toast.done_errors", Problems.Count, Queue.Count);
        DoneCount = Queue.Count(q => q.State == CropItemState.Done);
        SkippedCount = Queue.Count(q => q.State == CropItemState.Skipped);
        FailedCount = Queue.Count(q => q.State == CropItemState.Failed);
        StatusNotice = "";
        HasMultipleFiles = false;
        IsBusy = false;
        // The areas and previews are cleared before IsFinished is set, which ends editing.
        Areas.Reset(Array.Empty<(Rect, HideStyle)>());
        ReplacePreview(null);
        var oldImage = PreviewImage;
        PreviewImage = null;
        oldImage?.Dispose();
        IsFinished = true;
    }

    private void Shutdown()
    {
        // Cancel and Dispose both call this, so a second call must do nothing.
        if (_closed)
        {
            return;
        }

        // Remembers only while a picture is still being edited; after Finish there is no preview
        // and nothing to keep.
        if (IsEditing && PreviewImage is not null)
        {
            Remember();
        }

        _closed = true;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Once the run has finished the counter and the save text are no longer shown, so they are
        // left as they were.
        if (!IsFinished && CurrentIndex < _files.Count)
        {
            CounterText = _loc.Format("crop.page_counter", CurrentIndex + 1, _files.Count);
            SaveText = _loc[CurrentIndex < _files.Count - 1 ? "hide.save_next" : "hide.save"];
        }

        OnPropertyChanged(nameof(StrengthText));
        foreach (var item in Queue)
        {
            item.RefreshTexts();
        }
    }

    /// <summary>
    /// Unhooks the events and disposes the preview, its covers, the bitmap and the queue items,
    /// after Shutdown has marked the window closed.
    /// </summary>
    public void Dispose()
    {
        Shutdown();
        _loc.LanguageChanged -= OnLanguageChanged;
        Areas.Changed -= OnAreasChanged;
        ReplacePreview(null);
        // Disposed before the property is cleared, so no bitmap is left undisposed.
        PreviewImage?.Dispose();
        PreviewImage = null;
        foreach (var item in Queue)
        {
            item.Dispose();
        }
    }
}
