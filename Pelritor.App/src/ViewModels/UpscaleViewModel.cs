using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Upscale;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.ViewModels;

/// <summary>
/// Backs the Upscale dialog: model and target choice, the optional model
/// download, and the conversion handoff. The selected model is saved onto the
/// tool (and, for a saved preset, the preset) so future runs inherit it.
///
/// By default the target matches the picture's own format.
/// </summary>
public sealed partial class UpscaleViewModel : ObservableObject, IDisposable
{
    private readonly Preset _tool;
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    private readonly Func<string, (int Width, int Height)?> _pictureSize;
    private readonly Action<IReadOnlyList<string>, Preset> _start;
    private readonly ILogger<UpscaleViewModel>? _log;
    private CancellationTokenSource? _cts;
    private (int Width, int Height)? _initialDimensions;

    public UpscaleViewModel(IReadOnlyList<string> pictures, Preset tool, ILocalizer loc,
        UserDataStore store, Func<string, (int, int)?> pictureSize,
        Action<IReadOnlyList<string>, Preset> start, ILogger<UpscaleViewModel>? log = null)
    {
        Pictures = pictures;
        _tool = tool;
        _loc = loc;
        _store = store;
        _pictureSize = pictureSize;
        _start = start;
        _log = log;

        Heading = pictures.Count == 1
            ? Path.GetFileName(pictures[0])
            : loc.Format("home.files", pictures.Count);
        HeadingTip = pictures.Count == 1 ? pictures[0] : string.Join('\n', pictures);
        if (pictures.Count > 0)
            _initialDimensions = _pictureSize(pictures[0]);

        // Keep the tool's multiplier; clamp it to the upscaler's range.
        Scale = tool.Upscale.Scale is >= 2 and <= 4 ? tool.Upscale.Scale : 4;

        InitTargets();
        RefreshModels();

        // Explain up front when the upscaler is missing and this platform
        // cannot download it.
        var package = EngineDownloads.Packages.FirstOrDefault(p => p.Id == "upscayl-bin");
        if (UpscalerConverter.LocateExecutable() is null && package is not null && !EngineDownloads.CanDownload(package))
        {
            HasError = true;
            StatusMessage = loc["engine.reason.unsupported_platform"];
        }
    }

    public IReadOnlyList<string> Pictures { get; }
    public string Heading { get; }
    public string HeadingTip { get; }

    public ObservableCollection<UpscaleModel> Models { get; } = [];
    public ObservableCollection<Choice<string>> Targets { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResolutionPreview))]
    private int _scale = 4;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectedModelInstalled), nameof(ModelStatusText))]
    private UpscaleModel? _selectedModel;

    [ObservableProperty] private Choice<string>? _target;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _hasError;

    /// <summary>Whether the selected model's weights are already on disk.</summary>
    public bool IsSelectedModelInstalled => SelectedModel is not null && UpscaleModels.IsInstalled(SelectedModel.Id);

    /// <summary>
    /// One line under the model picker: ready, or how large the download is.
    /// Recomputed when the selection changes or <see cref="NotifyModelStatusChanged"/> is called.
    /// </summary>
    public string ModelStatusText
    {
        get
        {
            if (SelectedModel is null)
                return "";
            if (UpscaleModels.IsInstalled(SelectedModel.Id))
                return _loc["upscale.model_ready"];

            var megabytes = (SelectedModel.TotalSize / 1_000_000.0)
                .ToString("0.0", CultureInfo.InvariantCulture);
            return _loc.Format("upscale.model_download_size", megabytes);
        }
    }

    /// <summary>
    /// The input and output sizes when the picture's size is known,
    /// otherwise just the multiplier. Recomputed whenever <see cref="Scale"/>
    /// changes.
    /// </summary>
    public string ResolutionPreview
    {
        get
        {
            if (_initialDimensions is { } dimensions)
            {
                var (width, height) = dimensions;
                var outWidth = width * Scale;
                var outHeight = height * Scale;
                return _loc.Format("upscale.resolution_preview", width, height, outWidth, outHeight, Scale);
            }

            return $"{Scale}×";
        }
    }

    /// <summary>
    /// Raised when the conversion has been handed off and the dialog may close.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Re-raise the model status after a download finishes, so the picker's
    /// status line drops the size note for the installed model.
    /// </summary>
    public void NotifyModelStatusChanged()
    {
        OnPropertyChanged(nameof(IsSelectedModelInstalled));
        OnPropertyChanged(nameof(ModelStatusText));
    }

    [RelayCommand]
    public async Task StartUpscaleAsync()
    {
        if (IsProcessing || SelectedModel is null || Pictures.Count == 0)
            return;

        if (UpscalerConverter.LocateExecutable() is null)
        {
            HasError = true;
            var package = EngineDownloads.Packages.FirstOrDefault(p => p.Id == "upscayl-bin");
            StatusMessage = package is not null && !EngineDownloads.CanDownload(package)
                ? _loc["engine.reason.unsupported_platform"]
                : _loc["error.upscale_needs_engine"];
            return;
        }

        IsProcessing = true;
        HasError = false;
        StatusMessage = "";
        ProgressValue = 0;
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        var chosenTarget = Target!.Value;
        var model = SelectedModel;
        var currentScale = Math.Clamp(Scale, 2, 4);
        try
        {
            // 1. The model weights, fetched on demand.
            if (!UpscaleModels.IsInstalled(model.Id))
            {
                ProgressText = _loc["upscale.downloading_model"];
                var download = new Progress<EngineInstallProgress>(p => Dispatcher.UIThread.Post(() =>
                {
                    var percent = (int)Math.Clamp(p.Fraction * 100, 0, 100);
                    ProgressValue = percent;
                    ProgressText = _loc["upscale.downloading_model"] + $" ({percent}%)";
                }));
                await UpscaleModels.EnsureAsync(model.Id, download, token);

                // The model status flips from "download N MB" to "model ready".
                NotifyModelStatusChanged();
            }

            // 2. Remember the pick on the tool (and a saved preset).
            Remember(model.Id, currentScale);

            // 3. Hand off one conversion per target format.
            foreach (var group in Pictures.GroupBy(path =>
                         UpscaleTool.TargetFor(FormatRegistry.Detect(path)?.Id ?? "", chosenTarget)))
            {
                _start([.. group], UpscaleTool.ConversionOf(_tool, group.Key, model.Id, currentScale));
            }

            CloseRequested?.Invoke();
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "";
            ProgressText = "";
        }
        catch (Exception ex)
        {
            HasError = true;
            StatusMessage = _loc.Format("error.upscale_failed", ex.Message);
            _log?.LogError(ex, "Upscaling failed");
        }
        finally
        {
            IsProcessing = false;
        }
    }

    /// <summary>
    /// Save the chosen model and multiplier on the tool, mirroring it onto the
    /// saved preset when the tool belongs to one, so the next run inherits both.
    /// </summary>
    private void Remember(string modelId, int scale)
    {
        _tool.Upscale.Model = modelId;
        _tool.Upscale.Scale = scale;

        var existing = _store.FindPreset(_tool.Id);
        if (existing is not null && existing.IsUpscaleTool)
        {
            existing.Upscale.Model = modelId;
            existing.Upscale.Scale = scale;
            try { _store.SaveLibrary(); }
            catch (Exception ex) { _log?.LogWarning(ex, "Could not save upscale tool settings"); }
        }
    }

    [RelayCommand]
    public void Cancel()
    {
        // Abort a model download in progress. The dialog stays open so
        // the user can try again or close it themselves.
        if (IsProcessing && _cts is not null)
            _cts.Cancel();
    }

    public void Dispose()
    {
        // Cancel a download in progress; the run then ends quietly in
        // OperationCanceledException.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private void InitTargets()
    {
        Targets.Clear();
        var sourceExtension = Pictures.Count > 0
            ? FormatRegistry.Detect(Pictures[0])?.Id ?? "png"
            : "png";
        var sameLabel = UpscaleTool.TargetFor(sourceExtension, "*");
        Targets.Add(new Choice<string>("*", _loc.Format("upscale.format_same", sameLabel)));
        Targets.Add(new Choice<string>("png", "PNG (.png)"));
        Targets.Add(new Choice<string>("jpg", "JPEG (.jpg)"));
        Targets.Add(new Choice<string>("webp", "WebP (.webp)"));
        Targets.Add(new Choice<string>("avif", "AVIF (.avif)"));
        Targets.Add(new Choice<string>("bmp", "BMP (.bmp)"));
        Targets.Add(new Choice<string>("tiff", "TIFF (.tiff)"));
        Targets.Add(new Choice<string>("ico", "ICO (.ico)"));
        Target = Targets[0];
    }

    /// <summary>(Re)fill the model list, keeping the selection across a refresh.</summary>
    public void RefreshModels()
    {
        Models.Clear();
        foreach (var model in UpscaleModels.All)
            Models.Add(model);

        var initialId = !string.IsNullOrWhiteSpace(_tool.Upscale.Model)
            ? _tool.Upscale.Model
            : "4x_NMKD-Superscale-SP_178000_G";
        SelectedModel = Models.FirstOrDefault(m => string.Equals(m.Id, initialId, StringComparison.OrdinalIgnoreCase))
                        ?? Models.FirstOrDefault();
        OnPropertyChanged(nameof(IsSelectedModelInstalled));
        OnPropertyChanged(nameof(ModelStatusText));
    }
}
