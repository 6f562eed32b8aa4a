using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.Core.Localization;
using Microsoft.Extensions.Logging;
using Pelritor.App.Services;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Engines.Magick;
using ImageMagick;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Pelritor.App.ViewModels;

/// <summary>Puts a background behind each picture, one file at a time, with a live preview and a chance to skip a file.</summary>
public sealed partial class BackgroundViewModel : ObservableObject, IDisposable
{
    public ObservableCollection<string> Problems { get; } = new();

    private readonly IReadOnlyList<string> _files;
    private readonly Preset _tool;
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    private readonly Action<string, Preset> _export;
    private readonly ILogger? _log;
    private readonly BackdropOptions[] _looks;
    private readonly Dictionary<string, (Bitmap? Bitmap, (DateTime Written, long Length) Stamp)> _backgroundPictures = new();
    private readonly List<Bitmap> _retired = new();
    private readonly HashSet<string> _reading = new();
    /// <summary>Reads the picture to put behind, at most the given size.</summary>
    internal static Func<string, int, int, MagickImage?> ReadPictureBehind { get; set; } =
        (path, width, height) => BackdropComposer.ReadPictureBehind(path, width, height);
    private readonly CropItemState?[] _outcomes;
    private int _originalWidth;
    private int _originalHeight;
    private bool _closed;
    private bool _syncing;
    private readonly List<int> _problemFiles = new();

    internal const double PreviewSide = 1000;

    /// <summary>Gradients shown as sets of stops.</summary>
    public IReadOnlyList<BackdropSwatch> Gradients { get; }
    /// <summary>Plain colours.</summary>
    public IReadOnlyList<BackdropSwatch> Colors { get; }

    [ObservableProperty] private int _currentIndex;
    [ObservableProperty] private bool _hasMultipleFiles;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing))] private bool _isFinished;
    [ObservableProperty] private int _doneCount;
    [ObservableProperty] private int _skippedCount;
    [ObservableProperty] private int _failedCount;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _isBusy;

    public bool IsEditing => !IsFinished;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(IsGradient), nameof(IsColor), nameof(IsPicture))]
    private BackdropKind _kind;
    [ObservableProperty] private bool _sameLook = true;   // every file gets the same background, unless it is taken apart
    [ObservableProperty] private Color _fromColor;
    [ObservableProperty] private Color _toColor;
    [ObservableProperty] private Color _fillColor;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PictureName), nameof(HasPicture)), NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string? _picture;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PaddingText))] private int _padding;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CornersText))] private int _corners;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShadowText))] private int _shadow;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAuto), nameof(IsSquare), nameof(IsLandscape), nameof(IsPortrait))] private BackdropCanvas _canvas;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private Bitmap? _pictureImage;
    [ObservableProperty] private string _currentFileName = "";
    [ObservableProperty] private string _counterText = "";
    [ObservableProperty] private double _canvasWidth = PreviewSide;
    [ObservableProperty] private double _canvasHeight = PreviewSide;
    [ObservableProperty] private Thickness _pictureMargin;
    [ObservableProperty] private double _pictureWidth;
    [ObservableProperty] private double _pictureHeight;
    [ObservableProperty] private CornerRadius _pictureCorners;
    [ObservableProperty] private IBrush? _backgroundBrush;
    [ObservableProperty] private IEffect? _shadowEffect;
    [ObservableProperty] private string _sizeText = "";
    [ObservableProperty] private string _statusNotice = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _pictureUnreadable;
    [ObservableProperty] private string _pictureNotice = "";
    [ObservableProperty] private string _summary = "";

    public bool IsGradient => Kind == BackdropKind.Gradient;
    public bool IsColor => Kind == BackdropKind.Color;
    public bool IsPicture => Kind == BackdropKind.Picture;
    public bool IsAuto => Canvas == BackdropCanvas.Auto;
    public bool IsSquare => Canvas == BackdropCanvas.Square;
    public bool IsLandscape => Canvas == BackdropCanvas.Landscape;
    public bool IsPortrait => Canvas == BackdropCanvas.Portrait;

    partial void OnPictureUnreadableChanged(bool value) => PictureNotice = value ? _loc["background.picture_unreadable"] : "";

    partial void OnSameLookChanged(bool value)
    {
        if (!value) return;   // taking the files apart: each keeps its own look, from the one being edited
        for (var i = 0; i < _looks.Length; i++) _looks[i] = _looks[CurrentIndex].Clone();
    }

    partial void OnKindChanged(BackdropKind value) => Change(look => look.Kind = value);
    partial void OnFromColorChanged(Color value) => Change(look => look.From = Hex(value));
    partial void OnToColorChanged(Color value) => Change(look => look.To = Hex(value));
    partial void OnFillColorChanged(Color value) => Change(look => look.Color = Hex(value));
    partial void OnPictureChanged(string? value) => Change(look => look.Picture = value);
    partial void OnPaddingChanged(int value) => Change(look => look.Padding = value);
    partial void OnCornersChanged(int value) => Change(look => look.Corners = value);
    partial void OnShadowChanged(int value) => Change(look => look.Shadow = value);
    partial void OnCanvasChanged(BackdropCanvas value) => Change(look => look.Canvas = value);

    /// <summary>What is chosen, filed with the rest, so the same window comes back with the same background.</summary>
    private BackdropOptions? _remembered;

    /// <summary>Raised when the window should close.</summary>
    public event Action? CloseRequested;

    public string PicturesFilterName => _loc["profile.images"];

    public BackgroundViewModel(IReadOnlyList<string> files, Preset tool, ILocalizer loc, UserDataStore store,
        Action<string, Preset> export, ILogger? log = null)
    {
        _files = files;
        _tool = tool;
        _loc = loc;
        _store = store;
        _export = export;
        _log = log;
        var look = BackgroundTool.LookOf(tool);
        _remembered = tool.Image.BackdropLook is null ? null : look.Clone();
        _looks = files.Select(_ => look.Clone()).ToArray();   // every file gets the same look to begin with
        _outcomes = new CropItemState?[files.Count];
        HasMultipleFiles = files.Count > 1;

        var gradients = new List<BackdropSwatch>();
        gradients.AddRange(GradientPresets.Select(g => new BackdropSwatch(g.From, g.To, g.Key, this) { Name = loc[g.Key] }));
        Gradients = new AvaloniaList<BackdropSwatch>(gradients);
        var colors = new List<BackdropSwatch>();
        colors.AddRange(ColorPresets.Select(c => new BackdropSwatch(c.Hexadecimal, c.Hexadecimal, c.Key, this) { Name = loc[c.Key] }));
        Colors = new AvaloniaList<BackdropSwatch>(colors);
        loc.LanguageChanged += OnLanguageChanged;

        ShowLook();
        _ = LoadFileAsync(0);
    }

    /// <summary>The look of the file being edited.</summary>
    internal BackdropOptions Look => _looks[CurrentIndex];

    /// <summary>Puts the look of the file on show into the controls, without it counting as a change.</summary>
    private void ShowLook()
    {
        _syncing = true;
        var look = _looks[CurrentIndex];
        Kind = look.Kind;
        FromColor = ParseColor(look.From);
        ToColor = ParseColor(look.To);
        FillColor = ParseColor(look.Color);
        Picture = look.Picture;
        Padding = look.Padding;
        Corners = look.Corners;
        Shadow = look.Shadow;
        Canvas = look.Canvas;
        _syncing = false;
        UpdateSwatches();
    }

    /// <summary>Applies a change to every file's look, or only to the one on show when each keeps its own.</summary>
    private void Change(Action<BackdropOptions> change)
    {
        if (_syncing) return;   // a file appearing, not the user choosing
        foreach (var look in SameLook ? _looks : [_looks[CurrentIndex]]) change(look);
        UpdateSwatches();
        OnPropertyChanged(nameof(CornersText));
        ShowPreview();
    }

    [RelayCommand]
    private void SetKind(BackdropKind kind) => Kind = kind;

    [RelayCommand]
    private void SetCanvas(BackdropCanvas canvas) => Canvas = canvas;

    /// <summary>Choosing a swatch is choosing both a colour and what it is.</summary>
    internal void Choose(BackdropSwatch swatch)
    {
        if (Gradients.Contains(swatch)) { Kind = BackdropKind.Gradient; FromColor = ParseColor(swatch.From); ToColor = ParseColor(swatch.To); return; }
        Kind = BackdropKind.Color; FillColor = ParseColor(swatch.From);
    }

    [RelayCommand]
    private async Task ChoosePictureAsync()
    {
        if (PickPicture is null) return;
        var picked = await PickPicture();
        if (picked is null) return;
        Forget(picked);
        Picture = picked;
        Kind = BackdropKind.Picture;
        ShowPreview();
    }

    public Func<Task<string?>>? PickPicture { get; set; }

    private void UpdateSwatches()
    {
        var look = _looks[CurrentIndex];
        foreach (var swatch in Gradients) swatch.IsSelected = look.Kind == BackdropKind.Gradient && Same(swatch.From, look.From) && Same(swatch.To, look.To);
        foreach (var swatch in Colors) swatch.IsSelected = look.Kind == BackdropKind.Color && Same(swatch.From, look.Color);
    }

    private static bool Same(string a, string b) => string.Equals(a.TrimStart('#'), b.TrimStart('#'), StringComparison.OrdinalIgnoreCase);

    internal static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    // Tolerant: one odd colour in the data does not leave the picker empty.
    private static Color ParseColor(string text) => Color.TryParse(text, out var color) ? color : Avalonia.Media.Colors.White;

    /// <summary>Opens a file and shows the background on it, or the reason Pelritor could not.</summary>
    public async Task LoadFileAsync(int index)
    {
        if (_closed) return;
        if (index >= _files.Count) { Finish(); return; }
        IsBusy = true;
        CurrentIndex = index;
        var path = _files[index];
        CurrentFileName = Path.GetFileName(path);
        CounterText = _loc.Format("crop.page_counter", index + 1, _files.Count);
        OnPropertyChanged(nameof(SaveText));
        ShowLook();
        try
        {
            var (preview, width, height) = await HideService.LoadPreviewAsync(path, _tool);
            using (preview)
            {
                var bitmap = await Task.Run(() =>
                {
                    BackdropComposer.ToSrgb(preview);
                    return HideService.ToBitmap(preview);
                });
                if (_closed) { bitmap.Dispose(); return; }   // they closed the window while it was loading
                var old = PictureImage;
                _originalWidth = width;
                _originalHeight = height;
                PictureImage = bitmap;
                old?.Dispose();
                OnPropertyChanged(nameof(CornersText));   // in pixels, and now the picture has its dimensions
                ShowPreview();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogInformation(ex, "Could not open {File} to add a background", CurrentFileName);
            AddProblem(index, ex is NotSupportedException ? "error.unsupported_source" : "error.conversion_failed");
            IsBusy = false;
            await LoadFileAsync(index + 1);   // the others should not wait for this one
            return;
        }
        IsBusy = false;
    }

    /// <summary>How this file will be laid out, with its own geometry — the same one the export makes, so the preview shows it.</summary>
    private BackdropComposer.Layout FileLayout()
    {
        var look = Look.Clamped();
        var (pictureWidth, pictureHeight) = BackdropComposer.PictureSizeOn(_originalWidth, _originalHeight, look);
        return BackdropComposer.LayoutOf(pictureWidth, pictureHeight, look);
    }

    private void ShowPreview()
    {
        if (_originalWidth == 0 || _closed) return;
        var look = Look.Clamped();
        var layout = FileLayout();
        var (pictureWidth, pictureHeight) = BackdropComposer.PictureSizeOn(_originalWidth, _originalHeight, look);
        var scale = PreviewSide / Math.Max(layout.Width, layout.Height);
        CanvasWidth = layout.Width * scale;
        CanvasHeight = layout.Height * scale;
        PictureMargin = new Thickness(layout.X * scale, layout.Y * scale, 0, 0);
        PictureWidth = pictureWidth * scale;
        PictureHeight = pictureHeight * scale;
        PictureCorners = new CornerRadius(Math.Min(layout.Radius, Math.Min(pictureWidth, pictureHeight) / 2) * scale);
        if (look.Shadow == 0) ShadowEffect = null;
        else
        {
            var shadow = BackdropComposer.ShadowOf(pictureWidth, pictureHeight, look.Shadow);
            ShadowEffect = new DropShadowEffect
            {
                BlurRadius = Math.Max(0, (shadow.Sigma * scale - 0.5) / 0.288675),   // sigma/0.2887, halved, is ImageMagick's sigma
                OffsetX = 0,
                OffsetY = shadow.Drop * scale,
                Color = Avalonia.Media.Colors.Black,
                Opacity = shadow.Opacity,
            };
        }
        BackgroundBrush = BrushOf(look);
        // A background brush, and a picture image, still being drawn from. Releasing earlier could still produce an empty frame.
        foreach (var retired in _retired) retired.Dispose();
        _retired.Clear();
        SizeText = $"{layout.Width} × {layout.Height} px · PNG";
        SaveCommand.NotifyCanExecuteChanged();   // whether it can be saved may have changed with the picture behind
    }

    private IBrush BrushOf(BackdropOptions look)
    {
        var unreadable = false;
        var behind = look.Kind == BackdropKind.Picture ? BackgroundPicture(look.Picture, out unreadable) : null;
        PictureUnreadable = unreadable;
        if (look.Kind == BackdropKind.Color) return new SolidColorBrush(ParseColor(look.Color));
        if (behind is not null)
        {
            // Centred and filled, like the picture itself: what the export does.
            return new ImageBrush(behind) { Stretch = Stretch.UniformToFill };
        }
        // Still reading it: a plain white in the meantime.
        if (look.Kind == BackdropKind.Picture && look.Picture is not null && _reading.Contains(look.Picture)) return new SolidColorBrush(Avalonia.Media.Colors.White);
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        };
        brush.GradientStops.Add(new GradientStop(ParseColor(look.From), 0));
        brush.GradientStops.Add(new GradientStop(ParseColor(look.To), 1));
        return brush;
    }

    /// <summary>The picture behind the background, read once and only when it is asked for — so a picked file nobody sees is
    /// not decoded. Until it is read the background shows plain white.</summary>
    private Bitmap? BackgroundPicture(string? path, out bool unreadable)
    {
        unreadable = false;
        if (string.IsNullOrEmpty(path)) return null;
        if (_backgroundPictures.TryGetValue(path, out var entry))
        {
            unreadable = entry.Bitmap is null && !_reading.Contains(path);   // read, and it did not work
            return entry.Bitmap;
        }
        Prune();
        // It is stamped when it is read, and again when they save, so a file that changed is picked up — and no longer counts
        // as unreadable, since the new one may be what they meant.
        _backgroundPictures[path] = (null, (DateTime.MinValue, 0L));
        _reading.Add(path);
        _ = Task.Run(() =>
        {
            Bitmap? picture = null;
            var written = StampOf(path);
            try
            {
                using var image = ReadPictureBehind(path, BehindSide, BehindSide);
                if (image is not null)
                {
                    // The same cap the export has.
                    if (Math.Max(image.Width, image.Height) > BehindLongest) image.Resize(new MagickGeometry(BehindLongest, BehindLongest) { Greater = true });
                    picture = HideService.ToBitmap(image);
                }
            }
            // Behind is decoration, like the picture on the preview: anything wrong with it leaves a plain background.
            catch (Exception ex) { _log?.LogInformation(ex, "Could not read the picture to put behind"); }
            Dispatcher.UIThread.Post(() =>
            {
                if (_closed) { picture?.Dispose(); return; }
                _reading.Remove(path);
                _backgroundPictures[path] = (picture, written);
                ShowPreview();
                SaveCommand.NotifyCanExecuteChanged();
            });
        });
        return null;
    }

    /// <summary>When the file was last changed, so one replaced between two edits — or while the preview is open — is picked up again.</summary>
    private static (DateTime Written, long Length) StampOf(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (DateTime.MinValue, -1);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (DateTime.MinValue, -1);
        }
    }

    /// <summary>Drops a picture from the cache, so choosing it again reads it again rather than keeping the old one.
    /// Retired rather than disposed where it might still be on screen, so it is released at the next preview.</summary>
    private void Forget(string path)
    {
        if (_reading.Contains(path) || !_backgroundPictures.Remove(path, out var entry) || entry.Bitmap is null) return;   // a read still to come keeps its place
        _retired.Add(entry.Bitmap);   // released at the next change, with the rest
    }

    /// <summary>Drops the pictures no file's look uses any more — the decoded pixels are the heavy part, not the path.</summary>
    private void Prune()
    {
        foreach (var path in _backgroundPictures.Keys.Where(p => _looks.All(look => look.Picture != p)).ToList()) Forget(path);
    }

    /// <summary>True once the file and every picture behind it have been read and the background is set — what the preview can show.</summary>
    internal bool IsPreviewCurrent => PictureImage is not null && BackgroundBrush is not null && _reading.Count == 0;

    private bool CanSave() => !IsBusy && PictureImage is not null && (!IsPicture || (HasPicture && !PictureUnreadable && _reading.Count == 0));

    /// <summary>Saves this file into its place and moves to the next.</summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        var file = _files[CurrentIndex];
        var look = Look.Clone();
        if (look.Kind == BackdropKind.Picture && look.Picture is { } picturePath && _backgroundPictures.TryGetValue(picturePath, out var read))
        {
            // The stamp of the picture on show goes with the export. When the file changed since it was read, the preview
            // shows the old one, so it is read again instead of saving.
            var stamp = StampOf(picturePath);
            if (stamp != read.Stamp)
            {
                Forget(picturePath);
                ShowPreview();
                return;
            }
            look.PictureWritten = read.Stamp.Written;
            look.PictureLength = read.Stamp.Length;
        }
        Remember();
        try
        {
            _export(file, BackgroundTool.ConversionOf(_tool, look));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // It could not be handed over: the file counts as failed.
            _log?.LogError(ex, "Could not start adding a background to {File}", CurrentFileName);
            AddProblem(CurrentIndex, "error.conversion_failed");
            return;
        }
        _outcomes[CurrentIndex] = CropItemState.Done;
        ClearProblems(CurrentIndex);
        await LoadFileAsync(CurrentIndex + 1);
    }

    private const int BehindSide = 1600;   // behind the picture is blurred away, so it need not be read at full size
    private const int BehindLongest = 4096;

    /// <summary>Leaves this one as it is and moves to the next.</summary>
    [RelayCommand]
    private async Task SkipAsync()
    {
        // Nothing to skip while a file is loading or once it is over.
        if (IsBusy || IsFinished) return;
        _outcomes[CurrentIndex] ??= CropItemState.Skipped;   // a failed one stays failed
        await LoadFileAsync(CurrentIndex + 1);
    }

    public string SaveText => _loc[CurrentIndex < _files.Count - 1 ? "background.save_next" : "background.save"];

    /// <summary>The bounds the options are kept within, once here and on every page that offers them.</summary>
    public int MaxPadding => BackdropOptions.MaxPadding;
    public int MaxCorners => BackdropOptions.MaxCorners;
    public int MaxShadow => BackdropOptions.MaxShadow;

    /// <summary>Notes a file that could not be handled, in the list of problems and in the status line.</summary>
    private void AddProblem(int index, string key)
    {
        _outcomes[index] = CropItemState.Failed;
        var line = Path.GetFileName(_files[index]) + ": " + _loc[key];
        Problems.Add(line);
        _problemFiles.Add(index);
        StatusNotice = line;
    }

    private void ClearProblems(int index)
    {
        for (var i = _problemFiles.Count - 1; i >= 0; i--)
        {
            if (_problemFiles[i] != index) continue;
            _problemFiles.RemoveAt(i);
            Problems.RemoveAt(i);
        }
        StatusNotice = Problems.LastOrDefault() ?? "";
    }

    private void Finish()
    {
        if (Problems.Count == 0) { Close(); return; }   // nothing to tell them
        Remember();   // the settings of a session are kept, even one that ended with problems
        FailedCount = _outcomes.Count(o => o == CropItemState.Failed);
        DoneCount = _outcomes.Count(o => o == CropItemState.Done);
        SkippedCount = _outcomes.Count(o => o == CropItemState.Skipped);
        Summary = _loc.Format("toast.done_errors", FailedCount, _files.Count);
        StatusNotice = "";
        // The counter and its bar and buttons only mean something while files remain, and the summary fits one line.
        HasMultipleFiles = false;
        IsBusy = false;
        var old = PictureImage;
        PictureImage = null;
        old?.Dispose();
        IsFinished = true;
    }

    [RelayCommand]
    private void Close()
    {
        Remember();
        CloseRequested?.Invoke();
    }

    /// <summary>Keeps what is chosen for the next window — in the session, and in the same tool if the profile is still here.</summary>
    private void Remember()
    {
        var look = Look.Clamped();
        if (Same(_remembered, look)) return;
        _remembered = look.Clone();
        BackgroundTool.Remember(_tool, look);
        var preset = _store.FindPreset(_tool.Id);
        if (preset is null || !preset.IsBackgroundTool) return;   // the tool was edited away since: the session's is enough
        BackgroundTool.Remember(preset, look);
        try { _store.SaveLibrary(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _log?.LogWarning(ex, "Could not remember the background look"); }
    }

    private static bool Same(BackdropOptions? a, BackdropOptions b) => a is not null && a.Kind == b.Kind && a.From == b.From
        && a.To == b.To && a.Color == b.Color && a.Picture == b.Picture && a.Padding == b.Padding
        && a.Corners == b.Corners && a.Shadow == b.Shadow && a.Canvas == b.Canvas;

    /// <summary>Called when the language changes without restarting.</summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (CurrentIndex < _files.Count) CounterText = _loc.Format("crop.page_counter", CurrentIndex + 1, _files.Count);
        OnPropertyChanged(nameof(SaveText));
        OnPropertyChanged(nameof(ShadowText));
        OnPropertyChanged(nameof(PictureName));
        if (PictureUnreadable) PictureNotice = _loc["background.picture_unreadable"];
        foreach (var swatch in Gradients.Concat(Colors)) swatch.Name = _loc[swatch.NameKey];
    }

    public string PictureName => HasPicture ? Path.GetFileName(Picture!) : _loc["background.no_picture"];

    public string PaddingText => $"{Padding} %";
    public string CornersText => _originalWidth == 0 ? $"{Corners} %" : $"{FileLayout().Radius} px";   // the rounding is in pixels, and the number has to know them to tell
    public string ShadowText => Shadow == 0 ? _loc["background.shadow_none"] : Shadow >= 40 ? Shadow >= 75 ? _loc["background.shadow_strong"] : _loc["background.shadow_soft"] : _loc["background.shadow_light"];

    public bool HasPicture => !string.IsNullOrEmpty(Picture);

    public void Dispose()
    {
        if (!_closed) Remember();   // a window closed any way other than the buttons still keeps its choice
        _closed = true;
        _loc.LanguageChanged -= OnLanguageChanged;
        PictureImage?.Dispose();
        PictureImage = null;
        // Every picture still held to put behind, on screen or not.
        foreach (var entry in _backgroundPictures.Values) entry.Bitmap?.Dispose();
        _backgroundPictures.Clear();
        foreach (var retired in _retired) retired.Dispose();
        _retired.Clear();
    }

    // Hexadecimal, so they serialise like any other colour.
    public static readonly (string From, string To, string Key)[] GradientPresets =
    {
        ("#F6B26B", "#E06C9F", "background.gradient_sunset"),
        ("#8EC5FC", "#E0C3FC", "background.gradient_sky"),
        ("#43E97B", "#38F9D7", "background.gradient_mint"),
        ("#FA709A", "#FEE140", "background.gradient_peach"),
        ("#30CFD0", "#330867", "background.gradient_ocean"),
        ("#A18CD1", "#FBC2EB", "background.gradient_lilac"),
    };

    public static readonly (string Hexadecimal, string Key)[] ColorPresets =
    {
        ("#FFFFFF", "background.color_white"),
        ("#F2F0EB", "background.color_paper"),
        ("#1E1E1E", "background.color_charcoal"),
        ("#2D3A8C", "background.color_navy"),
        ("#E8D5C4", "background.color_sand"),
        ("#C9E4DE", "background.color_sage"),
    };
}
