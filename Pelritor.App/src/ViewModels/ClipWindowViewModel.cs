/*
 * Drives a window that cuts clips from a list of files one at a time, keeping the cut itself in a
 * ClipCutter and copying its state to bindable properties. LoadFileAsync probes a file, builds a
 * fresh cutter and starts thumbnail, loudness and preview work under the per-file token _fileCts.
 * Cancelling that token when the next file loads, or when the window closes, stops every
 * background read of the old file. Each editing action stops playback and changes the cutter, and
 * every Changed event the cutter raises runs Sync, which copies the new state back and retakes the
 * detail strip when the cut range moved. SaveAsync and SkipAsync step to the next file, and
 * stepping past the last one calls Finish.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.Core.Conversion;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Engines.Media;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.ViewModels;

/// <summary>
/// Cutting the started video clips one by one: the player above, the start and end sliders below it, with
/// thumbnails of the clip between them.
/// </summary>
public sealed partial class ClipWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Number of boxes in the whole-file picture strip. ClearPictures fills Thumbnails with this
    /// many placeholders, so FillTimelineAsync can write each picture into its own slot as it
    /// arrives.
    /// </summary>
    public const int ThumbnailCount = 16;

    /// <summary>How many loudness values the whole file's waveform has.</summary>
    public const int LoudnessSteps = 480;

    /// <summary>
    /// Pictures taken evenly across the current cut range for the detail strip in TakeDetailAsync.
    /// </summary>
    public const int DetailCount = 14;
    /// <summary>
    /// Loudness values read over the cut range for the detail waveform. AddMusicAsync uses the same
    /// count for the music waveform.
    /// </summary>
    public const int DetailLoudnessSteps = 400;
    /// <summary>
    /// Heights in pixels passed to WriteFrameAsync: the small one for timeline and detail pictures,
    /// the larger one for the still preview.
    /// </summary>
    private const int ThumbnailHeight = 96;
    private const int PreviewHeight = 720;

    /// <summary>The height played frames are decoded at.</summary>
    private const int PlayHeight = 360;

    /// <summary>Timeline pictures taken at once.</summary>
    private const int ParallelThumbnails = 3;

    /// <summary>
    /// Seconds used for a fade when HasFadeIn or HasFadeOut is switched on; switching either off
    /// sets that fade to zero.
    /// </summary>
    public const double FadeSeconds = 1;
    /// <summary>
    /// Seconds a new video clip covers from the start of the file. LoadFileAsync caps it at the
    /// file's length, so a 12 s file starts with a 0..12 s clip.
    /// </summary>
    public const double FirstClipLength = 30;

    /// <summary>
    /// The two delays let a drag settle before frames are decoded. MessageTime is how long
    /// ClearMessageLaterAsync leaves a message up.
    /// </summary>
    private static readonly TimeSpan DetailDelay = TimeSpan.FromMilliseconds(350);
    private static readonly TimeSpan MessageTime = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan PreviewDelay = TimeSpan.FromMilliseconds(90);

    /// <summary>
    /// Files to cut, in order. CurrentIndex points into this list, and stepping past its end
    /// finishes the run.
    /// </summary>
    private readonly IReadOnlyList<string> _files;
    private readonly Pelritor.Core.Presets.Preset _tool;
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    private readonly IVideoFrameSource _frames;
    /// <summary>
    /// Gives the output path for a source file. It is used only when SaveAsync builds a conversion.
    /// </summary>
    private readonly Func<string, string> _targetFor;
    private readonly Action<string, Pelritor.Core.Presets.Preset> _export;
    private readonly ILogger? _log;
    /// <summary>
    /// Holds this window's temporary frames and loudness files. Dispose removes it as a whole.
    /// </summary>
    private readonly string _workFolder;
    private readonly bool _ringtone;

    private int _currentIndex;
    /// <summary>
    /// Token for all work tied to the current file. LoadFileAsync replaces it for every file, and
    /// the preview, detail and play sources are linked to it, so cancelling it stops them all.
    /// </summary>
    private CancellationTokenSource _fileCts = new();
    private CancellationTokenSource? _previewCts;
    private CancellationTokenSource? _playCts;
    private CancellationTokenSource? _detailCts;
    /// <summary>
    /// The cutter's state as a ClipEdit, rebuilt in Sync. It converts the playhead between file
    /// time and time in the saved clip.
    /// </summary>
    private ClipEdit? _edit;
    /// <summary>
    /// The range the detail strip was last asked for. Sync compares it with the cutter, so only a
    /// moved range retakes the pictures.
    /// </summary>
    private (double Start, double End) _detailWanted;
    private int _detailNumber;
    private string _currentFileName = "";
    private string _counterText = "";
    private bool _hasMultipleFiles;
    private bool _isLoading;
    private bool _trimEnd;
    /// <summary>
    /// The piece whose edge is being dragged, set by BeginTrim. It stays -1 until a trim begins,
    /// and Trim ignores calls until then.
    /// </summary>
    private int _trimIndex = -1;
    private ClipCutter? _cutter;
    private VideoSummary? _video;
    /// <summary>
    /// The preview picture this class created and must dispose. It is null while the preview shows
    /// a thumbnail or a play frame, because those belong to Thumbnails and _playFrames.
    /// </summary>
    private Bitmap? _ownPreview;
    /// <summary>What the player last showed, in two pages, so a frame never writes over the one on screen.</summary>
    private readonly WriteableBitmap?[] _playFrames = new WriteableBitmap?[2];
    private readonly System.Threading.Lock _playFramesLock = new();
    /// <summary>
    /// Which of the two play buffers, 0 or 1, was written last. ShowFrame flips it before each
    /// write.
    /// </summary>
    private int _playFrame;
    private int _previewNumber;
    /// <summary>
    /// Set while Sync or RefreshPieceControls raise change notifications. Setters that bindings
    /// call back during that time return without editing the cut.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Set once by Shutdown. Background tasks check it after each await and drop their results.
    /// </summary>
    private bool _closed;

    public event Action? CloseRequested;

    public int CurrentIndex { get => _currentIndex; set => SetProperty(ref _currentIndex, value); }

    /// <summary>The file in the player's title, out of <see cref="CounterText"/>'s page counter.</summary>
    public string CurrentFileName { get => _currentFileName; set => SetProperty(ref _currentFileName, value); }

    /// <summary>"File 2 of 3".</summary>
    public string CounterText { get => _counterText; set => SetProperty(ref _counterText, value); }

    /// <summary>More than one file to cut; off once the run has finished.</summary>
    public bool HasMultipleFiles { get => _hasMultipleFiles; set => SetProperty(ref _hasMultipleFiles, value); }

    private string _saveText = "";

    /// <summary>"Save" for the last file, "Save and next" for the rest.</summary>
    public string SaveText { get => _saveText; set => SetProperty(ref _saveText, value); }

    /// <summary>
    /// CanEdit depends on loading, so it is raised as well.
    /// </summary>
    public bool IsLoading { get => _isLoading; set { SetProperty(ref _isLoading, value); OnPropertyChanged(nameof(CanEdit)); } }

    private double _duration;

    /// <summary>How long the loaded file is; the timeline underneath it.</summary>
    public double Duration
    {
        get => _duration;
        // Which quick-length buttons are offered depends on the duration, so those flags are
        // raised with it.
        set { SetProperty(ref _duration, value); OnPropertyChanged(nameof(DurationText)); OnPropertyChanged(nameof(Can15)); OnPropertyChanged(nameof(Can30)); OnPropertyChanged(nameof(Can60)); }
    }

    private double _start;
    private double _end;
    private double _length;
    private ClipHandle _activeHandle;

    /// <summary>The start slider, in seconds into <see cref="Duration"/>.</summary>
    public double Start
    {
        get => _start;
        set { SetProperty(ref _start, value); OnPropertyChanged(nameof(StartText)); OnPropertyChanged(nameof(PreviewTime)); OnPropertyChanged(nameof(PreviewLabel)); }
    }

    /// <summary>The end slider, in seconds into <see cref="Duration"/>.</summary>
    public double End
    {
        get => _end;
        set { SetProperty(ref _end, value); OnPropertyChanged(nameof(EndText)); OnPropertyChanged(nameof(PreviewTime)); OnPropertyChanged(nameof(PreviewLabel)); }
    }

    /// <summary>How long the clip is now; what the fixed lengths replace through <see cref="SetLength"/>.</summary>
    public double Length { get => _length; set { SetProperty(ref _length, value); OnPropertyChanged(nameof(LengthText)); } }

    /// <summary>Which handle the arrow keys move.</summary>
    public ClipHandle ActiveHandle { get => _activeHandle; set { SetProperty(ref _activeHandle, value); OnPropertyChanged(nameof(IsStartActive)); OnPropertyChanged(nameof(IsEndActive)); OnPropertyChanged(nameof(PreviewTime)); OnPropertyChanged(nameof(PreviewLabel)); } }

    public bool IsStartActive => ActiveHandle == ClipHandle.Start;
    public bool IsEndActive => ActiveHandle == ClipHandle.End;

    /// <summary>Where the playhead stands, in seconds into the file.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayheadText))]
    [NotifyPropertyChangedFor(nameof(PreviewTime))]
    [NotifyPropertyChangedFor(nameof(PreviewLabel))]
    private double _playhead;

    /// <summary>
    /// With no piece selected, CurrentPiece follows the playhead, so the piece controls are
    /// refreshed as the playhead moves. With a piece selected they stay on that piece.
    /// </summary>
    partial void OnPlayheadChanged(double value)
    {
        SequencePlayhead = _edit?.ClipTimeAt(value) ?? 0;
        if (SelectedIndex < 0)
            RefreshPieceControls();
    }

    public string StartText => ClipRange.Display(Start);
    public string EndText => ClipRange.Display(End);
    public string LengthText => ClipRange.Display(Length);
    public string DurationText => ClipRange.Display(Duration);

    public string PlayheadText => ClipRange.Display(Playhead);

    /// <summary>The player's time axis is the clip as it will be, so the quick lengths show how
    /// long the result is rather than how long the last cut happened to be. Videos and ringtones
    /// have different lengths on offer.</summary>
    public static IReadOnlyList<double> QuickLengths { get; } = [15, 30, 60];

    /// <summary>
    /// A length button is offered only when the file is longer than that length. For a ringtone the
    /// third button is 40 s, so a 35 s file offers 15 and 30 but not 40.
    /// </summary>
    public bool Can15 => Duration > QuickLengths[0];
    public bool Can30 => Duration > QuickLengths[1];
    public bool Can60 => Duration > LongLength;

    /// <summary>The ringtone's longest length also bounds the playable window, because playback cuts out exactly what the file will keep.</summary>
    public double LongLength => _ringtone ? 40 : QuickLengths[2];

    /// <summary>The third length button, reproducing the hard-coded video and ringtone limits exactly.</summary>
    public string LongLengthParameter => LongLength.ToString(CultureInfo.InvariantCulture);

    /// <summary>The timeline lane's height: lower next to pictures, taller when there is only sound.</summary>
    public double TimelineHeight => HasPicture ? 58 : 110;

    /// <summary>Mirrors the tool: a ringtone window is cut to what the phone keeps, and offers no music or line splitting.</summary>
    public bool IsRingtone => _ringtone;

    public bool ShowsEditor => !_ringtone;

    /// <summary>The video lane's start tile already shows what it plays; sound has nothing to show when it has no picture.</summary>
    public bool IsSoundOnly { get => !HasPicture; }

    public string RingtoneLimitText => _loc.Format("clip.ringtone_limit", 40);

    private IReadOnlyList<float> _musicLoudness = [];
    private IReadOnlyList<float> _detailLoudness = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSoundOnly))]
    [NotifyPropertyChangedFor(nameof(TimelineHeight))]
    private bool _hasPicture = true;
    public ObservableCollection<Bitmap?> Thumbnails { get; } = [];

    private IReadOnlyList<Bitmap> _detailThumbnails = [];
    private IReadOnlyList<float> _loudness = [];

    public ObservableCollection<string> Problems { get; } = [];

    private bool _isFast = true;

    public string PlayToolTip => _loc[IsPlaying ? "clip.pause" : "clip.play"];

    /// <summary>The speeds offered; pitch follows whatever this leaves the sound at.</summary>
    public IReadOnlyList<Choice<double>> Speeds { get; } =
        [.. ClipPart.Speeds.Select(s => new Choice<double>(s, s.ToString("0.##", CultureInfo.CurrentCulture) + "×"))];

    public string FastToolTip => _loc[CanFast ? "clip.fast_hint" : "clip.fast_needs_encode"];

    /// <summary>
    /// A count is added only when several pieces are selected and the music isn't, for example the
    /// delete text followed by " (3)".
    /// </summary>
    public string DeleteText => SelectedIndices.Count > 1 && !IsMusicSelected
        ? _loc[DeleteKey()] + " (" + SelectedIndices.Count + ")"
        : _loc[DeleteKey()];

    /// <summary>
    /// Checks in order: selected music, then no valid current piece, a removed piece (close the
    /// gap), a hidden piece (restore), and finally mute or unmute on the audio lane or delete on
    /// any other lane.
    /// </summary>
    private string DeleteKey()
    {
        if (IsMusicSelected)
            return "clip.remove_music";
        if (CurrentPiece < 0 || CurrentPiece >= Pieces.Count)
            return "clip.delete";
        var piece = Pieces[CurrentPiece];
        if (piece.State == ClipPieceState.Removed)
            return "clip.close_gap";
        if (piece.State == ClipPieceState.Hidden)
            return "clip.restore";
        return SelectedLane == ClipLane.Audio
            ? piece.Muted ? "clip.unmute" : "clip.mute"
            : "clip.delete";
    }

    /// <summary>
    /// With the music selected this reads the music volume. Otherwise it reads the current piece's
    /// volume, or 1 when there is no piece.
    /// </summary>
    public double SelectedVolume
    {
        get => IsMusicSelected
            ? Music!.Volume
            : CurrentPiece < 0 ? 1 : Pieces[CurrentPiece].Volume;
        set
        {
            // Writes made while syncing are the view echoing values back, not something the user
            // did.
            if (_syncing || _cutter is null)
                return;
            StopPlaying();
            if (IsMusicSelected)
            {
                _cutter.SetMusicVolume(value);
                return;
            }
            // The target list is read once, before the cutter starts changing, and every piece in
            // it gets the same value.
            var targets = Targets;
            _cutter.Batch(() =>
            {
                foreach (var index in targets)
                    _cutter.SetVolume(index, value);
            }, "volume " + string.Join(',', targets));
        }
    }

    public bool IsCurrentMuted
    {
        // True only for a valid current piece that is muted. Setting it applies the value to every
        // target piece.
        get => CurrentPiece >= 0 && CurrentPiece < Pieces.Count && Pieces[CurrentPiece].Muted;
        set
        {
            if (_syncing || _cutter is null || CurrentPiece < 0)
                return;
            StopPlaying();
            var targets = Targets;
            _cutter.Batch(() =>
            {
                foreach (var index in targets)
                    _cutter.SetMuted(index, value);
            });
        }
    }

    /// <summary>
    /// The volume as a whole percentage: 0.857 becomes "86 %".
    /// </summary>
    public string VolumeText => Math.Round(SelectedVolume * 100).ToString(CultureInfo.CurrentCulture) + " %";

    public Choice<double> SelectedSpeed
    {
        get
        {
            // Returns the offered speed nearest to the current piece's speed, so a speed that
            // isn't on the list still selects its closest entry. With no piece, 1 is used.
            var speed = CurrentPiece >= 0 ? Pieces[CurrentPiece].Speed : 1;
            return Speeds.MinBy(s => Math.Abs(s.Value - speed))!;
        }
        set
        {
            if (_syncing || _cutter is null || CurrentPiece < 0 || value is null)
                return;
            StopPlaying();
            var targets = Targets;
            _cutter.Batch(() =>
            {
                foreach (var index in targets)
                    _cutter.SetSpeed(index, value.Value);
            });
        }
    }

    public bool HasFadeIn
    {
        // A fade counts as on whenever the cutter's fade is above zero. Turning it on sets
        // FadeSeconds.
        get => _cutter?.FadeIn > 0;
        set
        {
            if (_syncing || _cutter is null)
                return;
            StopPlaying();
            _cutter.FadeIn = value ? FadeSeconds : 0;
        }
    }

    public bool HasFadeOut
    {
        get => _cutter?.FadeOut > 0;
        set
        {
            if (_syncing || _cutter is null)
                return;
            StopPlaying();
            _cutter.FadeOut = value ? FadeSeconds : 0;
        }
    }

    private string _message = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BusyText))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isBuffering;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BusyText))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isAddingMusic;

    private ClipLane _selectedLane;
    private double _sequencePlayhead;
    private ClipMusic? _music;
    private double _detailStart;
    private double _detailEnd;

    /// <summary>
    /// Whether the timeline is zoomed. Off shows the whole of <see cref="Duration"/>; on, the view
    /// follows the cut around as it moves, with a margin on each end, so a precise cut stays placeable.
    /// </summary>
    [ObservableProperty] private bool _isZoomed;

    partial void OnIsZoomedChanged(bool value) => FitView(true);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ViewStartText))]
    private double _viewStart;

    public string ViewStartText => ClipRange.Display(ViewStart);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ViewEndText))]
    private double _viewEnd;

    public string ViewEndText => ClipRange.Display(ViewEnd);

    /// <summary>
    /// Fast means no exact cut, so this value is always stored as the opposite of Media.ExactCut.
    /// </summary>
    public bool IsFast
    {
        get => _isFast;
        set
        {
            // SetProperty returns false when the value is unchanged, so setting the box to what it
            // already shows saves nothing.
            if (!SetProperty(ref _isFast, value))
                return;
            // The cut is something the tool remembers between clips, so what it is set to now
            // should be what the next one starts at.
            var stored = _store.FindPreset(_tool.Id);
            // A stored ExactCut equal to the new fast value means the stored preset disagrees.
            // Only a clip-tool preset found by the tool's id is flipped and saved. A failed save
            // is logged, and the window still uses the new value.
            if (stored is not null && stored.IsClipTool && stored.Media.ExactCut == value)
            {
                stored.Media.ExactCut = !value;
                _tool.Media.ExactCut = !value;
                try { _store.SaveLibrary(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { _log?.LogWarning(ex, "Could not remember the clip's cut"); }
            }
            _tool.Media.ExactCut = !value;
        }
    }

    /// <summary>
    /// Whether the clip can be cut without encoding again: <see cref="ClipEdit.IsPlainCut"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FastToolTip))]
    private bool _canFast = true;

    [ObservableProperty] private bool _canUndo;
    [ObservableProperty] private bool _canRedo;
    [ObservableProperty] private bool _hasGaps;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BusyText))]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isFindingSilence;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    private bool _isFinished;

    [ObservableProperty] private string _summary = "";

    public bool IsEditing => !IsFinished;

    public bool CanEdit => !IsFinished && !IsLoading;

    public bool HasMessage => !string.IsNullOrEmpty(Message);

    public string Message { get => _message; set { SetProperty(ref _message, value); OnPropertyChanged(nameof(HasMessage)); } }
    /// <summary>
    /// Shows the first state that is on, checked in the order preparing, finding silence, loading
    /// music. With none on, the text is empty.
    /// </summary>
    public string BusyText => IsBuffering
        ? _loc["clip.preparing"]
        : IsFindingSilence
            ? _loc["clip.finding_silence"]
            : IsAddingMusic
                ? _loc["clip.loading_music"]
                : "";

    public bool IsBusy => IsBuffering || IsFindingSilence || IsAddingMusic;

    /// <summary>The notice over the timeline: the last file that could not be opened or cut.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusNotice))]
    private string _statusNotice = "";
    public bool HasStatusNotice => !string.IsNullOrWhiteSpace(StatusNotice);

    [ObservableProperty] private IReadOnlyList<ClipPiece> _pieces = [];

    public ClipLane SelectedLane { get => _selectedLane; set { if (SetProperty(ref _selectedLane, value)) { OnSelectedLaneChanged(value); OnPropertyChanged(nameof(DeleteText)); OnPropertyChanged(nameof(IsMusicSelected)); } } }
    public double SequencePlayhead { get => _sequencePlayhead; set => SetProperty(ref _sequencePlayhead, value); }
    public ClipMusic? Music { get => _music; set { SetProperty(ref _music, value); OnPropertyChanged(nameof(HasMusic)); } }
    public bool HasMusic => Music is not null;

    public string MusicPickerTitle => _loc["clip.music_pick"];

    public string MusicFilesName => _loc["clip.music_files"];

    public IReadOnlyList<float> MusicLoudness { get => _musicLoudness; set => SetProperty(ref _musicLoudness, value); }
    public IReadOnlyList<float> DetailLoudness { get => _detailLoudness; set => SetProperty(ref _detailLoudness, value); }

    public double DetailStart { get => _detailStart; set => SetProperty(ref _detailStart, value); }
    public double DetailEnd { get => _detailEnd; set => SetProperty(ref _detailEnd, value); }
    public IReadOnlyList<Bitmap> DetailThumbnails { get => _detailThumbnails; set => SetProperty(ref _detailThumbnails, value); }

    public IReadOnlyList<float> Loudness { get => _loudness; set => SetProperty(ref _loudness, value); }

    [ObservableProperty] private Bitmap? _preview;

    /// <summary>Which frame the preview is showing right now: the start, a frame before the end, or the playhead, whichever is active.</summary>
    public double PreviewTime
    {
        get
        {
            // Without a loaded video, one frame is taken as 1/30 s.
            var frame = _video?.FrameLength ?? 1.0 / 30;
            // The end handle shows one frame before End, since End is where the clip stops. With
            // End at 10 s and 1/30 s frames that is about 9.967 s, and never earlier than Start.
            var time = ActiveHandle switch
            {
                ClipHandle.Start => Start,
                ClipHandle.End => Math.Max(Start, End - frame),
                _ => Playhead,
            };
            // Asking for a frame beyond the last one would get none.
            return Math.Clamp(time, 0, _video?.LastFrameTime ?? Math.Max(0, Duration));
        }
    }

    /// <summary>
    /// Whose time the preview shows: the slider being dragged, the playhead, or the clip's
    /// start while nothing has been touched yet.
    /// </summary>
    public string PreviewLabel => ActiveHandle switch
    {
        ClipHandle.Start => _loc["clip.start"] + " " + StartText,
        ClipHandle.End => _loc["clip.end"] + " " + EndText,
        _ => _loc["clip.playhead"] + " " + PlayheadText,
    };

    public string Length15Text => _loc.Format("clip.seconds", QuickLengths[0]);
    public string Length30Text => _loc.Format("clip.seconds", QuickLengths[1]);
    public string Length60Text => _loc.Format("clip.seconds", LongLength);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayToolTip))]
    private bool _isPlaying;

    public int SelectedIndex { get => _selectedIndex; set { if (SetProperty(ref _selectedIndex, value)) { OnSelectedIndexChanged(value); OnPropertyChanged(nameof(DeleteText)); } } }

    public IReadOnlyList<int> SelectedIndices { get => _selectedIndices; set { SetProperty(ref _selectedIndices, value); OnPropertyChanged(nameof(DeleteText)); OnPropertyChanged(nameof(SelectionText)); } }

    private int _selectedIndex = -1;
    private IReadOnlyList<int> _selectedIndices = [];
    public string SelectionText => SelectedIndices.Count > 1
        ? _loc.Format("clip.selected_count", SelectedIndices.Count)
        : "";

    public void SelectPiece(int index, ClipLane lane) => SelectPiece(index, lane, ClipSelect.Only);

    /// <summary>Selects a piece on a lane: only it, toggled in or out, or the range up to it.</summary>
    public void SelectPiece(int index, ClipLane lane, ClipSelect mode)
    {
        if (!CanEdit)
            return;
        SelectedLane = lane;
        // The music lane has no pieces, so selecting it, or an index outside Pieces, clears the
        // piece selection.
        if (lane == ClipLane.Music || index < 0 || index >= Pieces.Count)
        {
            SelectedIndices = [];
            RefreshPieceControls();
            return;
        }
        // A range runs from the current piece, when it is valid, to the clicked one. With piece 5
        // current, a range to 2 selects 2, 3, 4 and 5, leaving out hidden pieces.
        var anchor = SelectedIndex >= 0 && SelectedIndex < Pieces.Count ? SelectedIndex : index;
        SelectedIndices = mode switch
        {
            ClipSelect.Toggle => SelectedIndices.Contains(index)
                    ? [.. SelectedIndices.Where(i => i != index)]
                    : [.. SelectedIndices.Append(index).Order()],
            ClipSelect.Range => [.. Enumerable.Range(Math.Min(anchor, index), Math.Abs(anchor - index) + 1).Where(i => Pieces[i].State != ClipPieceState.Hidden)],
            _ => [index],
        };
        // A range keeps the current piece as its anchor, so the next range starts from the same
        // place. Otherwise the clicked piece becomes current; after toggling it out, the last
        // selected piece becomes current, or -1 when none is left.
        if (mode != ClipSelect.Range)
            SelectedIndex = SelectedIndices.Contains(index) ? index : SelectedIndices.LastOrDefault(-1);
        RefreshPieceControls();
    }

    public void SelectAcross(double from, double to, ClipLane lane, bool add = false)
    {
        if (!CanEdit || lane == ClipLane.Music)
            return;
        // Each piece covers the stretch from the sum of the Lengths before it to that sum plus its
        // own Length. With lengths 3, 0, 4 and 2 and a drag from 5 back to 2, pieces 0 and 2 are
        // hit. Piece 1 is skipped for having no length, and piece 3 starts at 7.
        var low = Math.Min(from, to);
        var high = Math.Max(from, to);
        from = low;
        to = high;
        var hit = new List<int>();
        var at = 0.0;
        for (var i = 0; i < Pieces.Count; i++)
        {
            var length = Pieces[i].Length;
            if (length > 0 && at < to && at + length > from)
                hit.Add(i);
            at += length;
        }
        SelectedLane = lane;
        // With add, the hits join the existing selection, sorted and without duplicates.
        SelectedIndices = add
            ? [.. SelectedIndices.Union(hit).Order()]
            : hit;
        // The last hit becomes current. When nothing is hit, the current piece stays as it was.
        if (hit.Count > 0)
            SelectedIndex = hit[^1];
        RefreshPieceControls();
    }

    [RelayCommand]
    public void SelectAll()
    {
        if (!CanEdit)
            return;
        // Selects on the video lane and leaves out hidden pieces.
        SelectedLane = ClipLane.Video;
        SelectedIndices = [.. Enumerable.Range(0, Pieces.Count).Where(i => Pieces[i].State != ClipPieceState.Hidden)];
        RefreshPieceControls();
    }

    public bool CollapseSelection()
    {
        // Shrinks a multiple selection to the current piece alone. The result tells the caller
        // whether there was a selection to shrink.
        if (SelectedIndices.Count <= 1)
            return false;
        SelectedIndices = SelectedIndex >= 0 ? [SelectedIndex] : [];
        RefreshPieceControls();
        return true;
    }

    /// <summary>Refreshes the slider strings after the piece changed.</summary>
    private void RefreshPieceControls()
    {
        // _syncing stays set while the notifications go out, so a control that writes back the
        // value it just read does not count as an edit. The finally block clears it even when a
        // handler throws.
        _syncing = true;
        try
        {
            OnPropertyChanged(nameof(CurrentPiece));
            OnPropertyChanged(nameof(SelectedVolume));
            OnPropertyChanged(nameof(VolumeText));
            OnPropertyChanged(nameof(SelectedSpeed));
            OnPropertyChanged(nameof(DeleteText));
            OnPropertyChanged(nameof(IsCurrentMuted));
            OnPropertyChanged(nameof(Targets));
        }
        finally { _syncing = false; }
    }

    private void OnSelectedIndexChanged(int value)
    {
        RefreshPieceControls();
    }

    private void OnSelectedLaneChanged(ClipLane value) => RefreshPieceControls();

    public ClipWindowViewModel(IReadOnlyList<string> files, Pelritor.Core.Presets.Preset tool, ILocalizer loc, UserDataStore store,
        IVideoFrameSource frames, Func<string, string> targetFor, Action<string, Pelritor.Core.Presets.Preset> export, ILogger? log = null, bool ringtone = false)
    {
        _ringtone = ringtone;
        _files = files;
        _tool = tool;
        _loc = loc;
        _store = store;
        _frames = frames;
        _targetFor = targetFor;
        _export = export;
        _log = log;
        // Fast starts as the opposite of the tool's exact-cut setting.
        _isFast = !tool.Media.ExactCut;
        _hasMultipleFiles = files.Count > 1;
        // Ten hex characters of a new Guid keep each window's temporary files apart under the work
        // root.
        _workFolder = Path.Combine(JobQueue.DefaultWorkRoot, Guid.NewGuid().ToString("N")[..10]);
        loc.LanguageChanged += OnLanguageChanged;
        // The first file starts loading without being awaited, so the window opens while the file
        // is probed.
        _ = LoadFileAsync(0);
    }

    /// <summary>
    /// Opens the file at <paramref name="index"/> for cutting, or finishes when there is none left.
    /// </summary>
    public async Task LoadFileAsync(int index)
    {
        if (_closed)
            return;

        StopPlaying();

        // An index past either end ends the run. SaveAsync and SkipAsync get here by stepping past
        // the last file.
        if (index < 0 || index >= _files.Count)
        {
            Finish();
            return;
        }

        // Anything still reading the previous file must stop before its audio and thumbnails are removed.
        await _fileCts.CancelAsync();
        // The old source is disposed only after its cancellation has been delivered. The new token
        // then covers everything started for this file.
        _fileCts.Dispose();
        _fileCts = new CancellationTokenSource();
        var ct = _fileCts.Token;
        // A preview frame still pending from the old file is dropped too.
        _previewCts?.Cancel();

        // Editing is disabled while the next file opens, and the previous file's pictures and cut go
        // before the new one's answer comes.
        IsLoading = true;
        CurrentIndex = index;
        var path = _files[index];
        CurrentFileName = Path.GetFileName(path);
        CounterText = _loc.Format("crop.page_counter", index + 1, _files.Count);
        SaveText = _loc[index < _files.Count - 1 ? "clip.save_next" : "clip.save"];
        ClearPictures();
        // UseCutter(null) runs Sync, which empties the pieces, the range, the music and the undo
        // state while the new file is probed.
        UseCutter(null);
        Loudness = [];
        MusicLoudness = [];
        _detailWanted = (0, 0);
        var oldDetail = DetailThumbnails;
        DetailThumbnails = [];
        DetailLoudness = [];
        // Old detail pictures are disposed only after the bound property no longer refers to them.
        foreach (var picture in oldDetail)
            picture?.Dispose();

        VideoSummary video;
        try
        {
            Directory.CreateDirectory(_workFolder);
            video = await _frames.ProbeAsync(path, ct);
            // A length of zero or less is treated like an unreadable file.
            if (video.Duration <= 0)
                throw new InvalidDataException("The file doesn't say how long it is.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancelled because another file or the closing window took over, so there is nothing
            // to report.
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogWarning(ex, "Could not open {File} to cut a clip", path);
            if (_closed || ct.IsCancellationRequested)
                return;
            // An InvalidDataException, which includes the missing length above, is reported as an
            // unsupported file, and any other failure as a failed conversion. The next file is
            // then loaded, so a run of bad files is passed through one by one until one opens or
            // Finish is reached.
            AddProblem(path, ex is InvalidDataException ? "error.unsupported_source" : "error.conversion_failed");
            await LoadFileAsync(index + 1);
            return;
        }
        // The probe can finish normally even after its token was cancelled, so its answer is
        // checked again here.
        if (ct.IsCancellationRequested)
            return;

        _video = video;
        HasPicture = video.HasPicture;
        Duration = video.Duration;
        ViewEnd = video.Duration;
        SelectedLane = ClipLane.Video;
        SelectedIndices = [];
        // A video clip starts at the beginning; a ringtone starts where the tool says.
        var length = _ringtone ? Math.Clamp(_tool.Media.RingtoneLength, 1, 40) : FirstClipLength;
        var start = _ringtone ? Math.Clamp(_tool.Media.RingtoneStart, 0, Math.Max(0, video.Duration - length)) : 0;
        UseCutter(new ClipCutter(video.Duration, new(start, Math.Min(video.Duration, start + length))));
        // The preview begins on the clip's start while the playhead sits at 0.
        ActiveHandle = ClipHandle.Start;
        Playhead = 0;
        SelectedIndex = -1;
        IsLoading = false;
        SchedulePreview(immediately: true);
        // Loudness is read in the background. Only files with a picture then wait for their
        // timeline pictures.
        _ = ReadLoudnessAsync(path, video.Duration, ct);
        if (video.HasPicture)
            await FillTimelineAsync(path, video.Duration, ct);
    }

    /// <summary>Thumbnails in three at once and each shown as it arrives, so a long clip's timeline doesn't stand on nothing until the last one is taken.</summary>
    private async Task FillTimelineAsync(string path, double duration, CancellationToken ct)
    {
        // Each file gets its own numbered subfolder, so its pictures never share names with
        // another file's.
        var folder = Path.Combine(_workFolder, CurrentIndex.ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        // All sixteen tasks start at once, but the semaphore lets only ParallelThumbnails of them
        // write a frame at a time.
        using var gate = new SemaphoreSlim(ParallelThumbnails);
        var taking = Enumerable.Range(0, ThumbnailCount).Select(async i =>
        {
            await gate.WaitAsync(ct);
            string? output = null;
            try
            {
                var file = Path.Combine(folder, $"thumb_{i:00}.jpg");
                if (await _frames.WriteFrameAsync(path, VideoFrames.ThumbnailTime(i, ThumbnailCount, duration), file, ThumbnailHeight, ct))
                    output = file;
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                _log?.LogDebug(ex, "No timeline picture {Index} of {File}", i, path);
            }
            finally
            {
                // Released before the picture is loaded, so the next frame write can start
                // meanwhile.
                gate.Release();
            }
            if (output is null || ct.IsCancellationRequested || _closed)
                return;
            var bitmap = Load(output);
            if (bitmap is null)
                return;
            // Checked again after loading. ClearPictures without placeholders empties the list, so
            // the slot may be gone, and a picture that can't be placed is disposed here.
            if (ct.IsCancellationRequested || _closed || i >= Thumbnails.Count)
            {
                bitmap.Dispose();
                return;
            }
            // Thumbnails owns the pictures placed in it, and ClearPictures disposes them.
            Thumbnails[i] = bitmap;
            // The player shows the first picture to arrive until its own frame is taken.
            Preview ??= bitmap;
        });
        // A cancelled wait ends the fill quietly, and pictures already placed stay.
        try { await Task.WhenAll(taking); }
        catch (OperationCanceledException) { }
    }

    /// <summary>One long read of the file from <paramref name="path"/>, so the shape can arrive before the user thinks the program froze.</summary>
    private async Task ReadLoudnessAsync(string path, double duration, CancellationToken ct)
    {
        try
        {
            // One pass of LoudnessSteps values over the whole file. A failure leaves the waveform
            // empty and is only logged.
            var levels = await _frames.ReadLoudnessAsync(path, 0, duration, LoudnessSteps, _workFolder, ct);
            if (!ct.IsCancellationRequested && !_closed)
                Loudness = levels;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogDebug(ex, "No loudness of {File}", path);
        }
    }

    /// <summary>Points the screen at another cutter, or at none.</summary>
    private void UseCutter(ClipCutter? cutter)
    {
        // The old cutter is unhooked, so its later changes no longer reach the screen. Sync runs
        // even for null, to blank the controls.
        if (_cutter is not null)
            _cutter.Changed -= Sync;
        _cutter = cutter;
        if (cutter is not null)
            cutter.Changed += Sync;
        Sync();
    }

    /// <summary>
    /// Copies the cutter's state to the screen after every change to the cut.
    /// </summary>
    private void Sync()
    {
        _syncing = true;
        try
        {
            _edit = _cutter?.ToEdit();
            // Copied into a new list, so the bound property gets a new instance on every change.
            Pieces = [.. _cutter?.Pieces ?? Array.Empty<ClipPiece>()];
            Music = _cutter?.Music;
            Start = _cutter?.Start ?? 0;
            End = _cutter?.End ?? 0;
            Length = _cutter?.Length ?? 0;
            CanUndo = _cutter?.CanUndo ?? false;
            CanRedo = _cutter?.CanRedo ?? false;
            HasGaps = _cutter?.HasGaps ?? false;
            // With no cutter, fast cutting counts as possible. Otherwise it follows the edit's
            // IsPlainCut.
            CanFast = _cutter is null || _edit!.IsPlainCut;
            // Without refit, a zoomed view moves only when the clip has left it.
            FitView(false);
            SequencePlayhead = _edit?.ClipTimeAt(Playhead) ?? 0;
            // Only a moved range retakes the detail strip. Muting a piece or changing its speed
            // leaves the strip as it is.
            if (_cutter is not null && (_cutter.Start != _detailWanted.Start || _cutter.End != _detailWanted.End))
                ScheduleDetail();
            // An undo or a delete can shorten the piece list. A current index past its end moves
            // to the last piece, or to -1 when none are left, and selected indices past the end
            // are dropped.
            if (SelectedIndex >= Pieces.Count)
                SelectedIndex = Pieces.Count - 1;
            if (SelectedIndices.Any(i => i >= Pieces.Count))
                SelectedIndices = SelectedIndices.Where(i => i < Pieces.Count).ToList();
            // These values are read from the cutter rather than from fields set above, so they are
            // raised by hand.
            OnPropertyChanged(nameof(SelectedVolume));
            OnPropertyChanged(nameof(VolumeText));
            OnPropertyChanged(nameof(SelectedSpeed));
            OnPropertyChanged(nameof(HasFadeIn));
            OnPropertyChanged(nameof(HasFadeOut));
            OnPropertyChanged(nameof(DeleteText));
            OnPropertyChanged(nameof(CurrentPiece));
            OnPropertyChanged(nameof(IsCurrentMuted));
            OnPropertyChanged(nameof(IsMusicSelected));
        }
        finally { _syncing = false; }
    }

    /// <summary>Widens the view around the clip, or puts it back. Refits whenever the view is stale, and does nothing when it already shows the clip.</summary>
    [RelayCommand]
    public void ToggleZoom()
    {
        IsZoomed = !IsZoomed;
    }

    private void FitView(bool refit)
    {
        // With zoom off or no file loaded, the view is the whole duration.
        if (!IsZoomed || _cutter is null || Duration <= 0)
        {
            ViewStart = 0;
            ViewEnd = Duration;
            return;
        }
        var left = _cutter.Start;
        var right = _cutter.End;
        // Already looking at it comfortably, from inside: nothing to move (a refit always moves).
        if (!refit && left >= ViewStart - 1e-9 && right <= ViewEnd + 1e-9 && ViewEnd > ViewStart)
            return;
        // The margin is 15% of the clip's length, but at least 1 s, and the view stays inside the
        // file. A clip at 10..20 s gives a view of 8.5..21.5 s; a clip at 0..4 s gives 0..5 s.
        var margin = Math.Max((right - left) * .15, 1.0);
        ViewStart = Math.Max(0, left - margin);
        ViewEnd = Math.Min(Duration, right + margin);
    }

    /// <summary>
    /// Counts only while music exists, so removing the music also ends the music selection.
    /// </summary>
    public bool IsMusicSelected => SelectedLane == ClipLane.Music && HasMusic;

    /// <summary>The pieces the next edit reaches: every selected one, or just the current one.</summary>
    public IReadOnlyList<int> Targets => SelectedIndices.Count > 0
        ? [.. SelectedIndices.Where(i => i < Pieces.Count)]
        : CurrentPiece >= 0 ? [CurrentPiece] : [];

    /// <summary>The piece at the playhead, for the controls that edit a whole piece rather than its marks.</summary>
    public int CurrentPiece => SelectedIndex >= 0 && SelectedIndex < Pieces.Count
        ? SelectedIndex
        : _cutter?.IndexAt(Playhead) is > -1 and var i
            ? i
            : Pieces.Count > 0 ? 0 : -1;

    /// <summary>Moves the playhead to a time on the clip as it will be saved.</summary>
    public void MoveSequencePlayhead(double seconds)
    {
        // A non-finite time is ignored. Others are clamped to 0 through the saved clip's length,
        // then converted back to file time with SourceTimeAt.
        if (!CanEdit || _edit is null || !double.IsFinite(seconds))
            return;
        MovePlayhead(_edit.SourceTimeAt(Math.Clamp(seconds, 0, _edit.Length)));
    }

    /// <summary>Starts dragging one edge of a piece.</summary>
    public void BeginTrim(int index, bool end)
    {
        // Playback stops here, so played frames don't move the playhead during the drag. CanEdit
        // is checked later, in Trim.
        StopPlaying();
        _trimIndex = index;
        _trimEnd = end;
    }

    /// <summary>Moves the edge picked by <see cref="BeginTrim"/> and shows the frame beside it.</summary>
    public void Trim(double seconds)
    {
        if (!CanEdit || _cutter is null || _trimIndex < 0 || !double.IsFinite(seconds))
            return;
        // TrimEdge returns where the edge ended up, and a non-finite result is treated as no edge.
        var edge = _cutter.TrimEdge(_trimIndex, _trimEnd, seconds);
        if (!double.IsFinite(edge))
            return;
        // The trimmed piece may have moved in the list; follow it by its new edge.
        var pieces = _cutter.Pieces;
        var found = -1;
        // Looks for a kept piece whose dragged edge equals the returned edge within 1e-9, and the
        // last match wins. Without a match, the old index is kept.
        for (var i = 0; i < pieces.Count; i++)
        {
            if (Math.Abs((_trimEnd ? pieces[i].End : pieces[i].Start) - edge) < 1e-9 && pieces[i].IsKept)
                found = i;
        }
        if (found >= 0)
        {
            _trimIndex = found;
            SelectedIndex = found;
        }
        // After an end trim the playhead goes one frame before the edge, so the preview shows the
        // last kept frame. A start trim shows the edge itself.
        Playhead = _trimEnd ? Math.Max(0, edge - (_video?.FrameLength ?? 1.0 / 30)) : edge;
        ActiveHandle = ClipHandle.Playhead;
        SchedulePreview();
    }

    public void CloseGap(int index)
    {
        if (CanEdit && _cutter is not null)
        {
            StopPlaying();
            _cutter.CloseGap(index);
        }
    }

    public void SetPieceVolume(int index, double volume)
    {
        if (CanEdit && _cutter is not null)
        {
            StopPlaying();
            _cutter.SetVolume(index, volume);
        }
    }

    /// <summary>Moves the start, the end or the playhead to the given second.</summary>
    public void MoveHandle(ClipHandle handle, double seconds)
    {
        if (!CanEdit || _cutter is null || !double.IsFinite(seconds))
            return;
        StopPlaying();
        ActiveHandle = handle;
        switch (handle)
        {
            // A ringtone is never longer than 40 seconds.
            case ClipHandle.Start:
                // Keeps a ringtone to 40 s by limiting the moved handle. With End at 60, a start
                // dragged to 10 becomes 20. An end dragged beyond Start + 40 stops there.
                _cutter.MoveStart(_ringtone ? Math.Max(seconds, _cutter.End - 40) : seconds);
                break;
            case ClipHandle.End:
                _cutter.MoveEnd(_ringtone ? Math.Min(seconds, _cutter.Start + 40) : seconds);
                break;
            default:
                Playhead = Math.Clamp(seconds, 0, Duration);
                // Moving the playhead makes the piece under it current and drops a multiple
                // selection that doesn't include that piece. It also leaves the music lane, so the
                // controls edit the piece.
                SelectedIndex = _cutter.IndexAt(Playhead);
                if (SelectedIndices.Count > 0 && !SelectedIndices.Contains(SelectedIndex))
                    SelectedIndices = [];
                if (SelectedLane == ClipLane.Music)
                    SelectedLane = ClipLane.Video;
                break;
        }
        // The preview follows whichever handle is now active.
        SchedulePreview();
    }

    public void MovePlayhead(double seconds) => MoveHandle(ClipHandle.Playhead, seconds);

    /// <summary>Slides the whole clip, length and all, so the window behind the cut can be dragged.</summary>
    public void MoveClip(double start)
    {
        if (!CanEdit || _cutter is null || !double.IsFinite(start))
            return;
        StopPlaying();
        _cutter.Move(start);
        SchedulePreview();
    }

    /// <summary>The arrow keys move the active handle by the given seconds.</summary>
    public void Nudge(double seconds)
    {
        // Goes through MoveHandle, so the same clamps and ringtone limits apply. Start at 5 s
        // nudged by -0.1 moves to 4.9 s.
        var at = ActiveHandle switch { ClipHandle.Start => Start, ClipHandle.End => End, _ => Playhead };
        MoveHandle(ActiveHandle, at + seconds);
    }

    /// <summary>Shows the start or the end and aims the arrow keys at it.</summary>
    public void Activate(ClipHandle handle)
    {
        // Clicking the handle that is already active asks for no new frame.
        if (!CanEdit || ActiveHandle == handle)
            return;
        ActiveHandle = handle;
        SchedulePreview();
    }

    [RelayCommand]
    private void ActivateStart() => Activate(ClipHandle.Start);

    [RelayCommand]
    private void ActivateEnd() => Activate(ClipHandle.End);

    [RelayCommand]
    private void QuickLength(string? seconds)
    {
        // Parsed with the invariant culture, because LongLengthParameter writes it that way. Text
        // that doesn't parse does nothing.
        if (double.TryParse(seconds, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            SetLength(parsed);
    }

    /// <summary>The fixed lengths: the current start held, the end moved.</summary>
    public void SetLength(double seconds)
    {
        if (!CanEdit || _cutter is null || seconds <= 0)
            return;
        StopPlaying();
        // A ringtone is capped at 40 s. Afterwards the end becomes active, so the preview shows
        // the clip's new last frame.
        _cutter.SetLength(_ringtone ? Math.Min(seconds, 40) : seconds);
        ActiveHandle = ClipHandle.End;
        SchedulePreview();
    }

    /// <summary>Splits the clip where it is playing: the picture and the sound are cut at the same place, in what will actually be kept.</summary>
    [RelayCommand]
    public void Split()
    {
        if (!CanEdit || _ringtone || _cutter is null)
            return;
        StopPlaying();
        // After a successful split, the piece under the playhead becomes current. A false result
        // shows a message instead.
        if (_cutter.Split(Playhead))
        {
            SelectedIndex = _cutter.IndexAt(Playhead);
            return;
        }
        ShowMessage(_loc["clip.cannot_cut"]);
    }

    /// <summary>
    /// Deletes, restores or closes the selected pieces; on the audio lane it mutes or unmutes them instead,
    /// and with the music selected it removes the music.
    /// </summary>
    public void Delete(bool closeUp)
    {
        if (!CanEdit || _ringtone || _cutter is null)
            return;
        StopPlaying();
        if (IsMusicSelected)
        {
            RemoveMusic();
            return;
        }
        var targets = Targets;
        if (targets.Count == 0)
            return;
        // On the audio lane every target gets the opposite of the first target's mute, so a mix
        // ends up uniform: if the first piece is muted, all of them end up unmuted.
        var firstMute = Pieces[targets[0]].Muted;
        var refused = false;
        _cutter.Batch(() =>
        {
            // Each piece is handled by its own state. A removed piece has its gap closed and a
            // hidden one is restored. A kept piece is muted on the audio lane and removed on the
            // others, with closeUp passed on to Remove.
            foreach (var index in targets)
            {
                var piece = _cutter.Pieces[index];
                if (piece.State == ClipPieceState.Removed)
                    _cutter.CloseGap(index);
                else if (piece.State == ClipPieceState.Hidden)
                    _cutter.Restore(index);
                else if (SelectedLane == ClipLane.Audio)
                    _cutter.SetMuted(index, !firstMute);
                else if (!_cutter.Remove(index, closeUp))
                    refused = true;
            }
        });
        // A refused removal is reported once, after all targets have been handled.
        if (refused)
            ShowMessage(_loc["clip.last_piece"]);
        OnPropertyChanged(nameof(DeleteText));
    }

    [RelayCommand]
    private void DeleteSelected() => Delete(false);

    /// <summary>Back one change to the cut.</summary>
    [RelayCommand]
    public void Undo()
    {
        if (CanEdit && _cutter is not null)
        {
            StopPlaying();
            _cutter.Undo();
        }
    }

    [RelayCommand]
    public void Redo()
    {
        if (CanEdit && _cutter is not null)
        {
            StopPlaying();
            _cutter.Redo();
        }
    }

    [ObservableProperty]
    private bool _isMagnet = true;

    /// <summary>Closes every gap left between the pieces, pulling the rest of the video into it.</summary>
    [RelayCommand]
    public void CloseGaps()
    {
        if (!CanEdit || _ringtone || _cutter is null)
            return;
        StopPlaying();
        _cutter.CloseGaps();
    }

    /// <summary>
    /// Finds the quiet parts of the clip being cut and hides them. The quiet part does not have
    /// to be long: a breath taken in a spoken line is as unwanted as a pause before the song.
    /// </summary>
    [RelayCommand]
    public async Task RemoveSilenceAsync()
    {
        // The pattern puts the cutter into a local, so it can be compared with _cutter after the
        // await. A second call while a search is running is ignored.
        if (!CanEdit || _ringtone || _cutter is not { } cutter || IsFindingSilence)
            return;
        StopPlaying();
        var path = _files[CurrentIndex];
        var ct = _fileCts.Token;
        IsFindingSilence = true;
        try
        {
            var silences = await _frames.FindSilencesAsync(path, cutter.Start, cutter.End, ct);
            // Results are dropped when another file has replaced the cutter or the window has
            // closed.
            if (ct.IsCancellationRequested || _closed || cutter != _cutter)
                return;
            // The count of hidden parts picks the message, and zero shows the no-silence text.
            var removed = cutter.RemoveSilences(silences);
            ShowMessage(removed > 0
                ? _loc.Format("clip.silence_removed", removed)
                : _loc["clip.no_silence"]);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogWarning(ex, "Could not find the silences of {File}", path);
            // A failure shows the same text as finding nothing, and the log keeps the cause.
            ShowMessage(_loc["clip.no_silence"]);
        }
        finally
        {
            IsFindingSilence = false;
        }
    }

    /// <summary>
    /// Lays a sound file under the clip as music. Picking another file replaces the previous one
    /// rather than adding a second one. Ringtones get no music.
    /// </summary>
    public async Task AddMusicAsync(string path)
    {
        if (!CanEdit || _ringtone || _cutter is null)
            return;
        StopPlaying();
        // Kept so that, after each await, the work can tell whether a new file has replaced the
        // cutter.
        var cutter = _cutter;
        var ct = _fileCts.Token;
        IsAddingMusic = true;
        try
        {
            var length = await _frames.ReadSoundLengthAsync(path, ct);
            if (ct.IsCancellationRequested || cutter != _cutter)
                return;
            // A new ClipMusic replaces any earlier music in the cutter.
            cutter.SetMusic(new ClipMusic { Path = path, Length = length });
            SelectedLane = ClipLane.Music;
            RefreshPieceControls();
            // The old waveform is cleared until the new one arrives.
            MusicLoudness = [];
            // The same DetailLoudnessSteps as the clip's detail waveform.
            var music = await _frames.ReadLoudnessAsync(path, 0, length, DetailLoudnessSteps, _workFolder, ct);
            // Applied only while this file is still the music, so a later pick of another file
            // never gets this file's waveform.
            if (!ct.IsCancellationRequested && cutter.Music?.Path == path)
                MusicLoudness = music;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogWarning(ex, "Could not add {File} as music", path);
            ShowMessage(_loc["clip.no_music"]);
        }
        finally
        {
            IsAddingMusic = false;
        }
    }

    [RelayCommand]
    public void RemoveMusic()
    {
        if (!CanEdit || _cutter?.Music is null)
            return;
        StopPlaying();
        _cutter.SetMusic(null);
        // The waveform is cleared, and the video lane is selected so the controls point at a piece
        // again.
        MusicLoudness = [];
        SelectedLane = ClipLane.Video;
    }

    /// <summary>Slides the music under the clip.</summary>
    public void MoveMusic(double offset)
    {
        if (!CanEdit || _cutter is null)
            return;
        StopPlaying();
        _cutter.MoveMusic(offset);
    }

    public void SetMusicVolume(double volume)
    {
        if (!CanEdit || _cutter is null)
            return;
        StopPlaying();
        _cutter.SetMusicVolume(volume);
    }

    /// <summary>
    /// Takes the pictures and the loudness of the cut range again. Called from <see cref="Sync"/> only
    /// when the range moved, so muting a piece does not throw the pictures away.
    /// </summary>
    private void ScheduleDetail()
    {
        // Detail is taken only for files with a picture, and never for ringtones.
        if (_cutter is null || _closed || _video is not { HasPicture: true } || _ringtone)
            return;
        _detailWanted = (_cutter.Start, _cutter.End);
        _detailCts?.Cancel();
        _detailCts?.Dispose();
        // Linked to the file token, so loading another file or closing cancels it too. The
        // previous detail request is cancelled and disposed first.
        var detailCts = CancellationTokenSource.CreateLinkedTokenSource(_fileCts.Token);
        _detailCts = detailCts;
        // The first strip is taken at once. Later ones wait DetailDelay, and each new request
        // cancels the one still waiting, so a drag retakes pictures only once it rests.
        _ = TakeDetailAsync(
            _files[CurrentIndex],
            _detailWanted.Start,
            _detailWanted.End,
            DetailThumbnails.Count == 0 ? TimeSpan.Zero : DetailDelay,
            detailCts.Token);
    }

    private async Task TakeDetailAsync(string path, double start, double end, TimeSpan delay, CancellationToken ct)
    {
        try
        {
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, ct);
            // Each run gets its own numbered folder, so a cancelled run's files never share names
            // with a later one's.
            var folder = Path.Combine(_workFolder, "detail" + (++_detailNumber).ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);
            // The loudness is read while the pictures are taken; it covers the same range as the pictures.
            var loudness = _frames.ReadLoudnessAsync(path, start, end, DetailLoudnessSteps, folder, ct);
            var pictures = new Bitmap?[DetailCount];
            // Frames sit in the middle of DetailCount equal slices. A 10..24 s range gives 1 s
            // slices and frames at 10.5, 11.5 and so on up to 23.5 s. A frame that fails leaves
            // null in its slot.
            var span = (end - start) / DetailCount;
            IReadOnlyList<float> levels;
            try
            {
                for (var i = 0; i < DetailCount; i++)
                {
                    var output = Path.Combine(folder, $"d_{i:00}.jpg");
                    if (await _frames.WriteFrameAsync(path, start + span * (i + .5), output, ThumbnailHeight, ct))
                        pictures[i] = Load(output);
                }
                levels = await loudness;
            }
            catch
            {
                // A run that stops partway disposes the pictures it already took.
                foreach (var picture in pictures)
                    picture?.Dispose();
                throw;
            }
            // A cancelled run disposes what it took, so nothing is left on screen from an outdated
            // range.
            if (ct.IsCancellationRequested || _closed)
            {
                foreach (var picture in pictures)
                    picture?.Dispose();
                return;
            }
            var old = DetailThumbnails;
            DetailStart = start;
            DetailEnd = end;
            // The old pictures stay on screen until the new ones are all taken, then everything changes together.
            DetailThumbnails = pictures;
            DetailLoudness = levels;
            foreach (var picture in old)
                picture?.Dispose();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogDebug(ex, "No pictures of the clip of {File}", path);
        }
    }

    [RelayCommand]
    public void PlayPause()
    {
        if (IsPlaying)
        {
            StopPlaying();
            return;
        }
        _ = PlayAsync();
    }

    /// <summary>
    /// Plays the clip as it will be saved, from the playhead when it is inside the clip and
    /// from the beginning otherwise.
    /// </summary>
    private async Task PlayAsync()
    {
        if (!CanEdit || _cutter is null || _closed)
            return;

        // Playback is the clip as it will be saved, every piece at its own speed in its own order.
        var edit = _cutter.ToEdit();
        // Playback starts from the playhead's place in the saved clip when the playhead is
        // strictly inside the clip, otherwise from 0. Within 0.05 s of the end it starts over, so
        // a 12 s clip with the playhead at 11.97 s plays from 0.
        var from = Playhead > edit.Start && Playhead < edit.End ? edit.ClipTimeAt(Playhead) : 0;
        if (from >= edit.Length - .05)
            from = 0;
        // A pending still frame would otherwise replace the played frames.
        _previewCts?.Cancel();
        // Linked to the file token, so loading another file or closing also stops playback.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_fileCts.Token);
        _playCts = cts;
        IsPlaying = true;
        IsBuffering = true;
        ActiveHandle = ClipHandle.Playhead;
        Playhead = edit.SourceTimeAt(from);
        var path = _files[CurrentIndex];
        try
        {
            // Each frame comes with its time since this playback began. Adding from and converting
            // with SourceTimeAt gives the file time for the playhead: starting at 4 s, a frame 1.5
            // s in is at 5.5 s in the clip.
            await _frames.PlayAsync(path, edit.From(from), PlayHeight, (pixels, width, height, seconds) =>
                ShowFrame(pixels, width, height, edit.SourceTimeAt(from + seconds), cts.Token), cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Stopping is not an error, and the finally block still runs.
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogWarning(ex, "Could not play the clip of {File}", path);
            ShowMessage(_loc["clip.cannot_play"]);
        }
        finally
        {
            // Only the playback that is still current resets the flags, and only a natural end
            // brings back the still preview. A playback already replaced by StopPlaying or a newer
            // play leaves the state alone.
            if (ReferenceEquals(_playCts, cts))
            {
                _playCts = null;
                IsPlaying = false;
                IsBuffering = false;
                if (!_closed && !cts.IsCancellationRequested)
                    SchedulePreview(immediately: true);
            }
            // Disposed here in every case; StopPlaying only cancels it.
            cts.Dispose();
        }
    }

    public void StopPlaying()
    {
        // Clearing _playCts first makes PlayAsync's finally block see that it is no longer
        // current, so that block neither resets the flags again nor asks for a second preview.
        var playing = _playCts;
        if (playing is null)
            return;
        _playCts = null;
        playing.Cancel();
        IsPlaying = false;
        IsBuffering = false;
        if (!_closed)
            SchedulePreview(immediately: true);
    }

    /// <summary>
    /// Writes a played frame into whichever of the two buffers the player is not using and hands it
    /// over only once it is all there: showing a frame that is still being written would flash a torn one.
    /// </summary>
    private void ShowFrame(byte[] pixels, int width, int height, double sourceTime, CancellationToken ct)
    {
        // Frames arrive on the player's thread, so everything bound is changed through
        // Dispatcher.UIThread.
        if (ct.IsCancellationRequested || _closed)
            return;
        if (width <= 0 || height <= 0)
        {
            // A missing stream has no frame — the clock has still reached this moment, so the
            // line on the timeline has to follow on, or it would freeze a second short.
            Dispatcher.UIThread.Post(() =>
            {
                if (ct.IsCancellationRequested || _closed)
                    return;
                IsBuffering = false;
                Playhead = sourceTime;
            });
            return;
        }
        WriteableBitmap bitmap;
        lock (_playFramesLock)
        {
            // Writes into the buffer not written last, so the one on screen is left alone. A
            // buffer is reused when its size matches and replaced when the size changes.
            _playFrame = 1 - _playFrame;
            bitmap = _playFrames[_playFrame] is { PixelSize.Width: var w, PixelSize.Height: var h } existing && w == width && h == height
                ? existing
                : _playFrames[_playFrame] = new WriteableBitmap(new Avalonia.PixelSize(width, height),
                    new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            // Rows are copied one at a time because the bitmap's stride, buffer.RowBytes, can be
            // wider than the packed source rows of width × 4 bytes; a 640 pixel row is 2560 bytes.
            using var buffer = bitmap.Lock();
            var rowBytes = width * 4;
            for (var row = 0; row < height; row++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, row * rowBytes, buffer.Address + row * buffer.RowBytes, rowBytes);
        }
        Dispatcher.UIThread.Post(() =>
        {
            // Playback may have stopped or the file changed while the frame was on its way.
            if (ct.IsCancellationRequested || _closed)
                return;
            SetPreview(bitmap, own: false);
            IsBuffering = false;
            // The playhead follows the picture being played.
            Playhead = sourceTime;
        });
    }

    /// <summary>Hands the cut clip over to be converted and moves on to the next file.</summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        if (!CanEdit || _closed || _cutter is null || CurrentIndex >= _files.Count)
            return;
        StopPlaying();
        var path = _files[CurrentIndex];
        // The tool's own settings, but with the cut asked now.
        var asked = _tool.Clone();
        asked.Media.ExactCut = !IsFast;
        try
        {
            // The ringtone tool gets only which part of the file the phone keeps.
            _export(path, _ringtone ? AskedRingtone.Apply(_tool, _cutter.Start, _cutter.End - _cutter.Start)
                : ClipTool.ConversionOf(asked, _targetFor(path), _cutter.ToEdit()));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The window moves on either way: a file that cannot be cut should not keep the others waiting.
            _log?.LogError(ex, "Could not start cutting a clip of {File}", path);
            AddProblem(path, "error.conversion_failed");
        }
        // Moves to the next file whether or not the export started.
        await LoadFileAsync(CurrentIndex + 1);
    }

    /// <summary>Moves to the next file without cutting this one.</summary>
    [RelayCommand]
    public async Task SkipAsync()
    {
        if (IsFinished || _closed)
            return;
        await LoadFileAsync(CurrentIndex + 1);
    }

    [RelayCommand]
    public void Cancel()
    {
        // Background work is stopped before CloseRequested lets the window go.
        Shutdown();
        CloseRequested?.Invoke();
    }

    /// <summary>Asks for a frame after a moment, so a handle dragged across the file doesn't decode a hundred of them; the nearest thumbnail shows meanwhile.</summary>
    private void SchedulePreview(bool immediately = false)
    {
        // No frames are decoded for sound-only files or during playback, since played frames fill
        // the preview then.
        if (_closed || _video is not { HasPicture: true } || IsPlaying)
            return;
        var nearest = NearestThumbnail(PreviewTime);
        // While dragging, the nearest thumbnail shows at once. An immediate request skips it,
        // because the exact frame is asked for without delay anyway.
        if (nearest is not null && nearest != Preview && !immediately)
            SetPreview(nearest, own: false);
        // Each request cancels the previous one, so during a drag only the last position, 90 ms
        // after the movement stops, is decoded.
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_fileCts.Token);
        _previewCts = cts;
        _ = TakePreviewAsync(_files[CurrentIndex], PreviewTime, immediately ? TimeSpan.Zero : PreviewDelay, cts.Token);
    }

    private async Task TakePreviewAsync(string path, double seconds, TimeSpan delay, CancellationToken ct)
    {
        try
        {
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, ct);
            // Numbered names keep a cancelled request's file apart from a newer one's.
            var output = Path.Combine(_workFolder, $"frame_{++_previewNumber}.jpg");
            if (!await _frames.WriteFrameAsync(path, seconds, output, PreviewHeight, ct))
                return;
            if (ct.IsCancellationRequested || _closed)
                return;
            var bitmap = Load(output);
            if (bitmap is not null)
            {
                // Checked again after loading, because playback may have started meanwhile. A
                // frame that is kept becomes a preview this class owns.
                if (ct.IsCancellationRequested || _closed || IsPlaying)
                    bitmap.Dispose();
                else
                    SetPreview(bitmap, own: true);
            }
            // The frame file is deleted once it has been loaded. A request that ended before this
            // point leaves its file for Dispose to remove with the folder.
            TryDelete(output);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogDebug(ex, "No frame at {Seconds} s of {File}", seconds, path);
        }
    }

    /// <summary>The thumbnail at or beside <paramref name="seconds"/>, already on screen: the preview gets one as soon as the slider moves rather than after the exact frame has been decoded.</summary>
    private Bitmap? NearestThumbnail(double seconds)
    {
        if (Thumbnails.Count == 0 || Duration <= 0)
            return null;
        // Finds the box covering the time: 45 s in a 120 s file with 16 boxes is box 6. The search
        // then goes outward, checking 6, then 5 and 7, then 4 and 8, and returns the first loaded
        // picture, or null when none has arrived.
        var i = Math.Clamp((int)(seconds / Duration * Thumbnails.Count), 0, Thumbnails.Count - 1);
        for (var offset = 0; offset < Thumbnails.Count; offset++)
        {
            if (i - offset >= 0 && Thumbnails[i - offset] is { } before)
                return before;
            if (i + offset < Thumbnails.Count && Thumbnails[i + offset] is { } after)
                return after;
        }
        return null;
    }

    private void SetPreview(Bitmap? bitmap, bool own)
    {
        // Disposes the previously owned preview unless it is being shown again. Thumbnails and
        // play frames are never disposed here, since Thumbnails and _playFrames hold them.
        var previous = _ownPreview;
        Preview = bitmap;
        _ownPreview = own ? bitmap : null;
        if (previous is not null && previous != bitmap)
            previous.Dispose();
    }

    private static Bitmap? Load(string file)
    {
        // A picture that can't be read gives null, and every caller treats that as no picture.
        try { return new Bitmap(file); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Shown under the player: nothing of this is a registered job, so the queue
    /// would say nothing about a preview that failed or a region that can't be cut that way.
    /// </summary>
    private void ShowMessage(string text)
    {
        Message = text;
        _ = ClearMessageLaterAsync(text);
    }

    private async Task ClearMessageLaterAsync(string text)
    {
        // The wait runs on the file token, so loading another file or closing clears the message
        // at once. A newer message stays, because its text no longer matches.
        try { await Task.Delay(MessageTime, _fileCts.Token); }
        catch (OperationCanceledException) { }
        if (Message == text)
            Message = "";
    }

    /// <summary>A file that couldn't be opened is shown with its error instead of being skipped silently.</summary>
    private void AddProblem(string path, string key)
    {
        // The notice shows the latest problem, and Problems keeps them all for the summary.
        var item = Path.GetFileName(path) + ": " + _loc[key];
        Problems.Add(item);
        StatusNotice = item;
    }

    /// <summary>Ends the run: closes the window, or shows the problems if there were any.</summary>
    private void Finish()
    {
        // A run without problems closes straight away. With problems the window stays open on the
        // summary, with no pictures or file counter.
        if (Problems.Count == 0)
        {
            Cancel();
            return;
        }
        IsLoading = false;
        Summary = _loc.Format("toast.done_errors", Problems.Count, _files.Count);
        StatusNotice = "";
        HasMultipleFiles = false;
        ClearPictures(keepCount: false);
        IsFinished = true;
    }

    /// <summary>
    /// The picture strip: a fixed row of boxes, each the picture it should show or a placeholder
    /// until that picture has been looked for, so the row is complete from the start.
    /// </summary>
    private void ClearPictures(bool keepCount = true)
    {
        // With _video cleared, SchedulePreview and ScheduleDetail ask for nothing until the next
        // probe succeeds.
        _video = null;
        var ownPreview = _ownPreview;
        _ownPreview = null;
        // The preview is cleared before the picture is disposed, so nothing bound is left showing
        // a disposed bitmap.
        Preview = null;
        ownPreview?.Dispose();
        var old = Thumbnails.ToList();
        Thumbnails.Clear();
        if (keepCount)
            for (var i = 0; i < ThumbnailCount; i++)
                Thumbnails.Add(null);
        // Old pictures are disposed only after they have left the bound collection.
        foreach (var bitmap in old)
            bitmap?.Dispose();
    }

    private void Shutdown()
    {
        // Runs once. It only cancels the running work, and Dispose releases the rest.
        if (_closed)
            return;
        _closed = true;
        _playCts?.Cancel();
        _detailCts?.Cancel();
        _fileCts.Cancel();
        _previewCts?.Cancel();
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // The counter and the save text are rebuilt only while a file is loaded. The other texts
        // are read from _loc each time, so raising them is enough.
        if (!IsFinished && CurrentIndex < _files.Count)
        {
            CounterText = _loc.Format("crop.page_counter", CurrentIndex + 1, _files.Count);
            SaveText = _loc[CurrentIndex < _files.Count - 1 ? "clip.save_next" : "clip.save"];
        }
        OnPropertyChanged(nameof(PreviewLabel));
        OnPropertyChanged(nameof(Length15Text));
        OnPropertyChanged(nameof(Length30Text));
        OnPropertyChanged(nameof(Length60Text));
        OnPropertyChanged(nameof(PlayToolTip));
        OnPropertyChanged(nameof(FastToolTip));
        OnPropertyChanged(nameof(DeleteText));
        OnPropertyChanged(nameof(BusyText));
        OnPropertyChanged(nameof(SelectionText));
    }

    private static void TryDelete(string path)
    {
        // Best effort: a file that is locked or not allowed is left behind.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        // Stops all work first, then unhooks the language event and the cutter before disposing
        // pictures.
        Shutdown();
        _loc.LanguageChanged -= OnLanguageChanged;
        UseCutter(null);
        ClearPictures(keepCount: false);
        // Taken under the same lock ShowFrame uses while writing, so a frame still being written
        // is never disposed underneath it.
        lock (_playFramesLock)
        {
            foreach (var frame in _playFrames)
                frame?.Dispose();
            Array.Clear(_playFrames);
        }
        _detailCts?.Dispose();
        foreach (var picture in DetailThumbnails)
            picture?.Dispose();
        DetailThumbnails = [];
        _previewCts?.Dispose();
        _fileCts.Dispose();
        var folder = _workFolder;
        // Removes the work folder in the background: up to five tries one second apart, stopping
        // once the folder is gone.
        _ = Task.Run(async () =>
        {
            // FFmpeg or Magick can still release a preview/image handle immediately after token
            // cancellation. Retrying briefly avoids warning on a transient file lock.
            for (var attempt = 0; attempt < 5 && Directory.Exists(folder); attempt++)
            {
                try { Directory.Delete(folder, true); break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Task.Delay(TimeSpan.FromSeconds(1)); }
            }
        });
    }
}
