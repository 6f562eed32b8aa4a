/*
 * Backs the dialog that offers to compress files before a preset runs. Its controls start from the
 * preset's own settings, and only the sections for the media kinds found in the files are shown.
 * Each control change cancels the running estimate and calls the injected estimate function with
 * the current choice. The quality slider waits for a settle delay first, while the lists estimate
 * at once. The returned size is compared with SourceBytes to build the estimate text, and Result
 * and Answer read the controls when the dialog closes.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.Core.Localization;
using Pelritor.App.ViewModels.Pages;
using Pelritor.Core.Presets;

namespace Pelritor.App.ViewModels;

/// The offer's answer: the chosen settings plus whether to keep them for this preset.
public sealed record CompressionAnswer(CompressionChoice Choice, bool Remember);

/// The "Compress first?" offer, starting from the preset's own settings.
public sealed partial class AskCompressionViewModel : ObservableObject, IDisposable
{
    /// How long the sliders settle before we re-encode a sample. Dragging fires a change every frame and each change encodes a sample, so without this the number chases the finger.
    internal static readonly TimeSpan EstimateDelay = TimeSpan.FromMilliseconds(250);

    private readonly ILocalizer _loc;
    /// <summary>
    /// Returns the estimated output size in bytes, or null when it can't tell. Its token is
    /// cancelled when a newer estimate starts or the dialog is disposed.
    /// </summary>
    private readonly Func<CompressionChoice, CancellationToken, Task<long?>> _estimate;
    private readonly TimeSpan _delay;
    /// <summary>
    /// Source for the newest estimate only. The finally block of EstimateAsync compares against it
    /// by reference.
    /// </summary>
    private CancellationTokenSource? _pending;

    public AskCompressionViewModel(Preset preset, IReadOnlyList<string> files, long sourceBytes,
        Func<CompressionChoice, CancellationToken, Task<long?>> estimate, ILocalizer loc, TimeSpan? delay = null)
    {
        _loc = loc;
        _estimate = estimate;
        // Passing TimeSpan.Zero makes slider moves estimate immediately.
        _delay = delay ?? EstimateDelay;

        var kinds = AskedCompression.KindsOf(preset, files);
        ShowImage = kinds.Contains(CompressionKind.Image);
        ShowVideo = kinds.Contains(CompressionKind.Video);
        ShowAudio = kinds.Contains(CompressionKind.Audio);
        ShowPdf = kinds.Contains(CompressionKind.Pdf);

        OnlyIfSmaller = preset.Output.OnlyIfSmaller;
        SourceBytes = sourceBytes;
        // A single file shows its name, and several show a count, so three files format
        // compression.files with 3.
        FilesText = files.Count == 1 ? Path.GetFileName(files[0]) : loc.Format("compression.files", files.Count);
        SizeNowText = loc.Format("compression.size_now", AskedCompression.SizeText(sourceBytes));
        HintText = loc[ShowVideo ? "compression.estimate_hint_video" : "compression.estimate_hint"];

        var start = CompressionChoice.Of(preset);
        // Quality is held to 1..100, so a preset value of 0 starts at 1 and 120 starts at 100.
        _quality = Math.Clamp(start.ImageQuality, 1, 100);

        VideoQualities = Enum.GetValues<MediaQuality>()
            .Select(v => new Choice<MediaQuality>(v, loc[$"presets.media_quality.{v}"])).ToList();
        _videoQuality = VideoQualities.First(q => q.Value == start.VideoQuality);

        var bitrates = new List<Choice<int>>();
        // The preset's own bitrate is appended and Distinct drops it if it is already a step. That
        // way the list always contains the starting value and the First below finds it. A value of
        // 0 is labelled as auto.
        foreach (var k in PresetEditorViewModel.BitrateSteps.Append(start.AudioBitrateKbps).Distinct())
            bitrates.Add(new Choice<int>(k, k == 0 ? loc["presets.audio_bitrate.auto"] : $"{k} kbps"));
        AudioBitrates = bitrates;
        _audioBitrate = AudioBitrates.First(b => b.Value == start.AudioBitrateKbps);

        PdfLevels = Enum.GetValues<PdfCompression>()
            .Where(v => v != PdfCompression.None)
            .Select(v => new Choice<PdfCompression>(v, loc[$"presets.pdf_compression.{v}"])).ToList();
        // None is left out of the list, so a preset whose PDF setting is None, or is otherwise not
        // listed, starts at Medium.
        _pdfLevel = PdfLevels.FirstOrDefault(l => l.Value == start.Pdf) ?? PdfLevels.First(l => l.Value == PdfCompression.Medium);

        // The first number, for the starting settings, right away.
        _ = EstimateAsync(TimeSpan.Zero);
    }

    public string FilesText { get; }
    public string SizeNowText { get; }
    public long SourceBytes { get; }
    public bool OnlyIfSmaller { get; }

    public bool ShowImage { get; }
    public bool ShowVideo { get; }
    public bool ShowAudio { get; }
    public bool ShowPdf { get; }
    public string HintText { get; }

    public IReadOnlyList<Choice<MediaQuality>> VideoQualities { get; }
    public IReadOnlyList<Choice<int>> AudioBitrates { get; }
    public IReadOnlyList<Choice<PdfCompression>> PdfLevels { get; }

    /// The choice as the controls currently set it.
    public CompressionChoice Result() => new(Quality, VideoQuality.Value, AudioBitrate.Value, PdfLevel.Value);

    /// The offer's answer: the chosen settings plus whether to remember them for this preset.
    public CompressionAnswer Answer() => new(Result(), Remember);

    [ObservableProperty] private int _quality;
    [ObservableProperty] private Choice<MediaQuality> _videoQuality;
    [ObservableProperty] private Choice<int> _audioBitrate;
    [ObservableProperty] private Choice<PdfCompression> _pdfLevel;

    [ObservableProperty]
    private long? estimatedBytes;

    [ObservableProperty] private bool isEstimating;
    [ObservableProperty] private string estimateText = "";
    [ObservableProperty] private bool remember;

    /// <summary>
    /// Only the slider is delayed, because dragging it raises a change for every step.
    /// </summary>
    partial void OnQualityChanged(int value) => _ = EstimateAsync(_delay);

    partial void OnVideoQualityChanged(Choice<MediaQuality>? oldValue, Choice<MediaQuality> newValue)
    {
        // A fresh estimate starts only when Choices.Restore returns false.
        if (!Choices.Restore(oldValue, newValue, v => VideoQuality = v))
            _ = EstimateAsync(TimeSpan.Zero);
    }

    partial void OnAudioBitrateChanged(Choice<int>? oldValue, Choice<int> newValue)
    {
        if (!Choices.Restore(oldValue, newValue, v => AudioBitrate = v))
            _ = EstimateAsync(TimeSpan.Zero);
    }

    partial void OnPdfLevelChanged(Choice<PdfCompression>? oldValue, Choice<PdfCompression> newValue)
    {
        if (!Choices.Restore(oldValue, newValue, v => PdfLevel = v))
            _ = EstimateAsync(TimeSpan.Zero);
    }

    internal async Task EstimateAsync(TimeSpan delay)
    {
        _pending?.Cancel();
        _pending?.Dispose();
        var tokens = _pending = new CancellationTokenSource();
        // The choice is taken before any await, so later control moves can't change what this call
        // estimates.
        var choice = Result();

        IsEstimating = true;
        // Clearing the number keeps the previous setting's size from showing while the new one is
        // computed.
        EstimatedBytes = null;
        EstimateText = _loc["compression.estimating"];
        try
        {
            // A newer call cancels this delay, which throws OperationCanceledException and skips
            // the encode entirely.
            if (delay > TimeSpan.Zero) await Task.Delay(delay, tokens.Token);

            var bytes = await _estimate(choice, tokens.Token);
            // Drops a result that arrives after a newer call started, even if the estimate
            // function ignored the token.
            if (tokens.IsCancellationRequested) return;

            EstimatedBytes = bytes;
            EstimateText = Describe(bytes);
        }
        catch (OperationCanceledException)
        {
            // The slider moved again; the newer caller owns EstimateText and IsEstimating.
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure shows the unknown text, unless a newer call has already taken over.
            if (!tokens.IsCancellationRequested) EstimateText = _loc["compression.unknown"];
        }
        finally
        {
            // Only the newest call clears the busy flag. An older call that ends late leaves it
            // set for the newer one.
            if (ReferenceEquals(tokens, _pending)) IsEstimating = false;
        }
    }

    private string Describe(long? estimate)
    {
        // With no estimate, or a source size of zero or below, no percentage can be computed.
        if (estimate is not { } bytes || SourceBytes <= 0) return _loc["compression.unknown"];

        var freed = AskedCompression.PercentSmaller(SourceBytes, bytes);
        if (freed > 0)
            return _loc.Format("compression.estimate", AskedCompression.SizeText(bytes), freed);
        // When the output would not be smaller, the text depends on OnlyIfSmaller: it either says
        // the original is kept or shows the larger size.
        return OnlyIfSmaller
            ? _loc["compression.not_smaller_kept"]
            : _loc.Format("compression.not_smaller", AskedCompression.SizeText(bytes));
    }

    /// Cancels a pending estimate when the window closes.
    public void Dispose()
    {
        _pending?.Cancel();
        _pending?.Dispose();
        // Clearing the field also means a call still finishing no longer matches _pending, so it
        // leaves IsEstimating alone.
        _pending = null;
    }
}
