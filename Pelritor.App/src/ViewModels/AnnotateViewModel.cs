/*
 * Runs a one-file-at-a-time annotation pass. LoadFileAsync decodes the file at an index into a
 * preview bitmap and clears the marks. When a file cannot be opened, it records a problem and
 * moves straight on to the next index. Save and Skip both advance by loading CurrentIndex + 1, and
 * going past the last file calls Finish. Finish tallies _outcomes and either closes (no problems)
 * or shows the summary. The toolbox Color and Width follow the selected mark, and Remember writes
 * them back to the preset and its stored copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Engines.Annotations;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.ViewModels;

/// <summary>
/// The "Annotate" tool: the loaded files one by one as an annotatable picture, with a small toolbox
/// (select, pen, arrow, box, highlight, text, number) and Undo/Redo. Saving flattens the marks into the
/// preset's own conversion and hands the file to the export.
/// </summary>
public sealed partial class AnnotateViewModel : ObservableObject, IDisposable
{
    private readonly IReadOnlyList<string> _files;
    private readonly Preset _preset;
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    private readonly Func<string, string> _targetFor;
    private readonly Action<string, Preset> _export;
    private readonly ILogger? _log;
    /// <summary>
    /// Set only by Dispose; LoadFileAsync checks it before starting and again after decoding, so a
    /// decode that finishes late never installs a bitmap into a disposed view model.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// One slot per file, null until that file is saved, skipped or fails. Failed and Done
    /// overwrite the slot, while Skipped only fills an empty one, so a file that failed and was
    /// then skipped still counts as failed.
    /// </summary>
    private readonly CropItemState?[] _outcomes;

    /// <summary>The mark-making surface: the drawn marks with undo/redo and selection.
    /// Whoever fills the picture area binds to it.</summary>
    public AnnotationSet Marks { get; } = new();

    /// <summary>The fixed palette the drawing tools pick from, each colour named for its
    /// accessibility caption.</summary>
    public IReadOnlyList<AnnotateSwatch> Swatches { get; }

    [ObservableProperty] private int _currentIndex;
    [ObservableProperty] private string _currentFileName = "";
    [ObservableProperty] private string _counterText = "";
    [ObservableProperty] private bool _hasMultipleFiles;
    /// <summary>
    /// CanSave needs a picture, so Save is re-evaluated whenever the preview is swapped or cleared.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private Bitmap? _previewImage;
    [ObservableProperty] private PixelSize _pictureSize;

    /// <summary>The latest problem, shown while the run goes on.</summary>
    [ObservableProperty] private string _statusNotice = "";
    /// <summary>
    /// Kept parallel with _problemFiles: entry i of both lists belongs to the same problem, which
    /// is what lets ClearProblems remove the same position from each.
    /// </summary>
    public ObservableCollection<string> Problems { get; } = [];
    private readonly List<int> _problemFiles = [];   // the file each problem belongs to

    /// <summary>The run is over with problems left: the view shows the summary instead of the picture.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing))] private bool _isFinished;
    /// <summary>The end-of-run summary line.</summary>
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private int _doneCount;
    [ObservableProperty] private int _skippedCount;
    [ObservableProperty] private int _failedCount;
    /// <summary>
    /// True while a file is loading; it disables Save and makes Skip return early.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _isBusy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSelect), nameof(IsPen), nameof(IsArrow),
        nameof(IsBox), nameof(IsHighlight), nameof(IsText), nameof(IsNumber))]
    private AnnotateMode _mode = AnnotateMode.Arrow;

    [ObservableProperty] private string _color;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsThin), nameof(IsMedium), nameof(IsThick))]
    private AnnotationWidth _width;

    public AnnotateViewModel(IReadOnlyList<string> files, Preset tool, ILocalizer loc,
        UserDataStore store, Func<string, string> targetFor, Action<string, Preset> export,
        ILogger? log = null)
    {
        _files = files; _preset = tool; _loc = loc; _store = store; _targetFor = targetFor; _export = export; _log = log;
        // The stored colour is used only if it is one of the palette colours, otherwise the first
        // palette colour, so at start exactly the matching swatch shows as selected.
        _color = AnnotateTool.Colors.Contains(tool.Image.AnnotationColor)
            ? tool.Image.AnnotationColor : AnnotateTool.Colors[0];
        _width = tool.Image.AnnotationWidth;
        _hasMultipleFiles = files.Count > 1;
        _outcomes = new CropItemState?[files.Count];   // how each file out of the run turned out, read by the end of the run
        var swatches = new List<AnnotateSwatch>();
        // Colours and caption keys are paired by index, so ColorNameKeys needs at least as many
        // entries as Colors.
        swatches.AddRange(AnnotateTool.Colors.Select((c, i) =>
            new AnnotateSwatch(c, AnnotateTool.ColorNameKeys[i], this) { Name = loc[AnnotateTool.ColorNameKeys[i]] }));
        Swatches = swatches;

        // The strokes changed (or the selection did): the toolbox has to know.
        Marks.Changed += OnMarksChanged;
        loc.LanguageChanged += OnLanguageChanged;
        // Fire and forget; the task is discarded and nothing waits on it.
        _ = Task.Run(AnnotationPainter.WarmFonts);
        UpdateSwatches();
        // Not awaited; LoadFileAsync catches its own load failures and records them as problems.
        _ = LoadFileAsync(0);
    }

    public bool IsEditing => !IsFinished;   // the toolbox and picture box are there to be edited; the summary is all that is left otherwise

    // ----- the workspace -----

    public bool IsSelect => Mode == AnnotateMode.Select;
    public bool IsPen => Mode == AnnotateMode.Pen;
    public bool IsArrow => Mode == AnnotateMode.Arrow;
    public bool IsBox => Mode == AnnotateMode.Box;
    public bool IsHighlight => Mode == AnnotateMode.Highlight;
    public bool IsText => Mode == AnnotateMode.Text;
    public bool IsNumber => Mode == AnnotateMode.Number;
    public bool IsThin => Width == AnnotationWidth.Thin;
    public bool IsMedium => Width == AnnotationWidth.Medium;
    public bool IsThick => Width == AnnotationWidth.Thick;
    public bool CanUndo => Marks.CanUndo;
    public bool CanRedo => Marks.CanRedo;
    /// <summary>
    /// Selected is -1 when no mark is selected.
    /// </summary>
    public bool HasSelection => Marks.Selected >= 0;

    /// <summary>The final file says Save rather than Save and next: there is nothing left after it to go on to.</summary>
    public string SaveText => _loc[CurrentIndex < _files.Count - 1 ? "annotate.save_next" : "annotate.save"];

    /// <summary>Raised when the tool is done; whoever shows the window closes it.</summary>
    public event Action? CloseRequested;

    /// <summary>The drawn set has changed: undo state, selection, and keeping the toolbox showing the selected mark's own style.</summary>
    private void OnMarksChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(HasSelection));
        SaveCommand.NotifyCanExecuteChanged();

        // The toolbox adopts the selected mark's style only when it differs. Assigning the
        // properties directly, rather than going through SetColor or SetWidth, leaves the mark
        // itself untouched.
        var mark = Marks.SelectedMark;
        if (mark is null || (mark.Color == Color && mark.Width == Width))
            return;

        Color = mark.Color;
        OnPropertyChanged(nameof(Color));
        Width = mark.Width;
        OnPropertyChanged(nameof(Width));
        OnPropertyChanged(nameof(IsThin));
        OnPropertyChanged(nameof(IsMedium));
        OnPropertyChanged(nameof(IsThick));
        UpdateSwatches();
    }

    [RelayCommand] private void SetMode(AnnotateMode mode) => Mode = mode;

    /// <summary>Any tool but Select drops the selection.</summary>
    partial void OnModeChanged(AnnotateMode value)
    {
        // Select(-1) clears the selection so the new tool does not act on a mark picked earlier.
        if (value != AnnotateMode.Select)
            Marks.Select(-1);
    }

    [RelayCommand] internal void SetColor(string color)
    {
        // The toolbox colour is always updated; the selected mark is changed only when its colour
        // differs, so picking the colour it already has makes no change to it.
        Color = color;
        if (Marks.Selected >= 0 && Marks.SelectedMark.Color != color)
            Marks.Change(Marks.Selected, m => m.Color = color);
        UpdateSwatches();
    }
    [RelayCommand] private void SetWidth(AnnotationWidth width)
    {
        // Same rule as SetColor: only a selected mark whose width differs is changed.
        Width = width;
        if (Marks.Selected >= 0 && Marks.SelectedMark.Width != width)
            Marks.Change(Marks.Selected, m => m.Width = width);
    }

    private void UpdateSwatches()
    {
        foreach (var swatch in Swatches)
            swatch.IsSelected = swatch.Color == Color;
    }

    /// <summary>Places typed text where it was requested.</summary>
    public void AddText(AnnotationPoint at, string text)
    {
        // Whitespace-only input adds nothing; otherwise the text is stored trimmed, with the
        // toolbox's current colour and width.
        if (string.IsNullOrWhiteSpace(text)) return;

        Marks.Add(new Annotation
        {
            Kind = AnnotationKind.Text,
            Points = [at],
            Text = text.Trim(),
            Color = Color,
            Width = Width,
        });

        // The new text stays selected only while Select is active, where it can be dragged or resized.
        if (Mode != AnnotateMode.Select)
            Marks.Select(-1);
    }

    /// <summary>Re-writes the text mark at <paramref name="index"/>. An empty string removes it.</summary>
    public void EditText(int index, string text)
    {
        // An out-of-range index is ignored.
        if (index < 0 || index >= Marks.Count)
            return;

        // Selecting first makes RemoveSelected remove exactly this mark.
        Marks.Select(index);
        if (string.IsNullOrWhiteSpace(text))
        {
            Marks.RemoveSelected();
            return;
        }

        // The trimmed text is compared, so resubmitting the same words with extra surrounding
        // spaces makes no change.
        if (Marks.Marks[index].Text != text.Trim())
            Marks.Change(index, m => m.Text = text.Trim());
    }

    [RelayCommand] private void Undo() => Marks.Undo();
    [RelayCommand] private void Redo() => Marks.Redo();
    [RelayCommand] private void RemoveSelected() => Marks.RemoveSelected();

    // ----- the working loop (mirrors crop: decode lazily, export, move) -----

    public async Task LoadFileAsync(int index)
    {
        if (_closed)
            return;

        // Running past the last file ends the run; Save, Skip and a failed load all arrive here by
        // asking for the next index.
        if (index >= _files.Count)
        {
            Finish();
            return;
        }

        // Blocks Save and Skip until this file's picture is ready or has failed.
        IsBusy = true;
        CurrentIndex = index;
        CurrentFileName = Path.GetFileName(_files[index]);
        CounterText = _loc.Format("crop.page_counter", index + 1, _files.Count);
        // SaveText is computed from CurrentIndex, so its change has to be raised by hand.
        OnPropertyChanged(nameof(SaveText));

        // A new file starts with a clean board. Undo does not cross file boundaries: the stack is
        // this one file's drawing, not the tool's.
        Marks.Reset();

        try
        {
            var (preview, width, height) = await HideService.LoadPreviewAsync(_files[index], _preset);
            Bitmap bitmap;
            // The decoded preview is disposed once it has been turned into a bitmap on a worker
            // thread.
            using (preview)
            {
                bitmap = await Task.Run(() => HideService.ToBitmap(preview));
            }
            if (_closed)
            {
                bitmap.Dispose();
                return;
            }
            // The new bitmap is installed before the old one is disposed, so the view is never
            // bound to a disposed bitmap.
            var previous = PreviewImage;
            PictureSize = new PixelSize(width, height);
            PreviewImage = bitmap;
            previous?.Dispose();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The file goes on the problem list and the run moves on to the next one.
            _log?.LogInformation(ex, "Could not open {File} to annotate", CurrentFileName);
            // NotSupportedException maps to the unsupported-source message; every other failure
            // except running out of memory maps to conversion failed.
            AddProblem(index, ex is NotSupportedException
                ? "error.unsupported_source" : "error.conversion_failed");
            IsBusy = false;
            // Each unreadable file adds one nested call. If every remaining file fails, the chain
            // ends in Finish.
            await LoadFileAsync(index + 1);
            return;
        }

        IsBusy = false;
    }

    /// <summary>
    /// Save needs a finished load, a picture, and at least one mark that AnnotateTool.IsDrawable
    /// accepts.
    /// </summary>
    private bool CanSave() => !IsBusy && PreviewImage is not null
                              && Marks.Marks.Any(AnnotateTool.IsDrawable);

    /// <summary>Flattens the marks into the preset's own conversion and hands the file to the export. An export that cannot even start leaves the file in the problem list like the others, instead of taking the app down.</summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        var path = _files[CurrentIndex];
        // The style is remembered before exporting, so it is kept even when the export then fails
        // to start.
        Remember();
        try
        {
            // The marks go to the export together with the target path given for this source.
            _export(path, AnnotateTool.ConversionOf(_preset, _targetFor(path), Marks.Marks));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogError(ex, "Could not start annotating {File}", CurrentFileName);
            AddProblem(CurrentIndex, "error.conversion_failed");
            return;
        }

        // A successful retry replaces an earlier Failed outcome and takes this file's earlier
        // problems off the list.
        _outcomes[CurrentIndex] = CropItemState.Done;
        ClearProblems(CurrentIndex);
        await LoadFileAsync(CurrentIndex + 1);
    }

    [RelayCommand]
    private async Task SkipAsync()
    {
        if (IsBusy || IsFinished)
            return;

        // ??= keeps an earlier Failed or Done outcome; only an untouched file becomes Skipped.
        _outcomes[CurrentIndex] ??= CropItemState.Skipped;
        await LoadFileAsync(CurrentIndex + 1);
    }

    /// <summary>Records a file's problem for the end-of-run summary and shows it at once.</summary>
    private void AddProblem(int index, string key)
    {
        _outcomes[index] = CropItemState.Failed;
        // Each line reads as the file name, a colon, then the localized message.
        var line = $"{Path.GetFileName(_files[index])}: {_loc[key]}";
        Problems.Add(line);
        _problemFiles.Add(index);
        StatusNotice = line;
    }

    /// <summary>A successful save for a file that had failed takes its problems off the list.</summary>
    private void ClearProblems(int index)
    {
        // Walking backwards keeps RemoveAt from shifting entries that have not been checked yet.
        for (var i = _problemFiles.Count - 1; i >= 0; i--)
            if (_problemFiles[i] == index)
            {
                _problemFiles.RemoveAt(i);
                Problems.RemoveAt(i);
            }

        // The notice falls back to the latest remaining problem, or to empty when none are left.
        StatusNotice = Problems.LastOrDefault() ?? "";
    }

    /// <summary>The end of the run: with no problems the tool simply closes; otherwise the summary
    /// shows how many files were done, skipped and failed.</summary>
    private void Finish()
    {
        // Without problems the tool closes at once, even if some files were skipped.
        if (Problems.Count == 0)
        {
            Close();
            return;
        }

        Remember();
        // Every file was visited by the time Finish runs, so each slot is Done, Skipped or Failed.
        // With 5 files, 3 saved, 1 skipped and 1 failed, the counts are 3, 1 and 1, and the
        // summary line gets 1 and 5.
        FailedCount = _outcomes.Count(o => o == CropItemState.Failed);
        DoneCount = _outcomes.Count(o => o == CropItemState.Done);
        SkippedCount = _outcomes.Count(o => o == CropItemState.Skipped);
        Summary = _loc.Format("toast.done_errors", FailedCount, _files.Count);
        StatusNotice = "";
        // The summary has no files left to count through.
        HasMultipleFiles = false;
        IsBusy = false;
        // Clearing the marks and the picture leaves Save disabled while the summary shows.
        Marks.Reset();
        var previous = PreviewImage;
        PreviewImage = null;
        previous?.Dispose();
        IsFinished = true;
    }

    [RelayCommand]
    private void Close()
    {
        Remember();
        CloseRequested?.Invoke();   // whoever shows the window does the closing
    }

    /// <summary>Carries the toolbox's style back into the tool and into its stored copy, so the next picture starts with it.</summary>
    private void Remember()
    {
        // The in-memory tool is always updated; the stored copy is written only when it exists, is
        // an annotate tool, and differs in colour or width.
        AnnotateTool.Remember(_preset, Color, Width);
        var persistedTool = _store.FindPreset(_preset.Id);
        if (persistedTool is null || !persistedTool.IsAnnotateTool ||
            (persistedTool.Image.AnnotationColor == Color &&
             persistedTool.Image.AnnotationWidth == Width))
            return;

        AnnotateTool.Remember(persistedTool, Color, Width);
        try
        {
            // Write failures from IO or access errors are only logged; any other exception
            // propagates.
            _store.SaveLibrary();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "Could not remember the annotation style");
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // With no files there is no counter to rewrite.
        if (CurrentIndex < _files.Count)
            CounterText = _loc.Format("crop.page_counter", CurrentIndex + 1, _files.Count);
        OnPropertyChanged(nameof(SaveText));
        foreach (var swatch in Swatches)
            swatch.Name = _loc[swatch.NameKey];
    }
    public void Dispose()
    {
        // A close from the title bar never passes through CloseCommand: remember the style then
        // too, or the next session opens on the old palette.
        if (!_closed && PreviewImage is not null)
            Remember();
        // Set before unsubscribing, so a load still in flight discards its bitmap instead of
        // installing it.
        _closed = true;
        _loc.LanguageChanged -= OnLanguageChanged;
        Marks.Changed -= OnMarksChanged;
        // Disposes whatever picture is still shown, then clears the property so nothing stays
        // bound to the disposed bitmap.
        PreviewImage?.Dispose();
        PreviewImage = null;
    }
}
