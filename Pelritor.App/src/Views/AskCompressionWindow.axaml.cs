/*
 * Shows a window that asks how strongly to compress a set of files and returns the user's answer.
 * AskAsync builds the view model with an estimate callback, shows the window and waits until it
 * closes. OnStart stores the view model's answer in Result before closing, while cancelling or
 * closing the window any other way leaves Result null. EstimateAsync converts one sample file with
 * the chosen settings into a throwaway folder and scales its output size up to all the sources.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.Core.Conversion;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;

namespace Pelritor.App.Views;

public partial class AskCompressionWindow : Window
{
    public AskCompressionWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        UiZoom.Track(this, false);

        // Focus the first visible option when the window opens, falling back
        // to the start button.
        Opened += (_, _) =>
        {
            IInputElement first =
                QualitySlider.IsEffectivelyVisible ? QualitySlider :
                VideoQuality.IsEffectivelyVisible ? VideoQuality :
                AudioBitrate.IsEffectivelyVisible ? AudioBitrate :
                PdfLevel.IsEffectivelyVisible ? PdfLevel :
                StartCompression;
            first.Focus();
        };
    }

    /// <summary>
    /// Set only by OnStart, so it stays null when the window closes without Start.
    /// </summary>
    public CompressionAnswer? Result { get; private set; }

    /// <summary>Asks how much to compress <paramref name="files"/>; null when the user cancelled.</summary>
    public static async Task<CompressionAnswer?> AskAsync(Preset preset, IReadOnlyList<string> files)
    {
        var sourceBytes = files.Sum(f => new FileInfo(f).Length);
        // The view model lives until the window has closed and the result has been read, and is
        // disposed when AskAsync returns.
        using var vm = new AskCompressionViewModel(preset, files, sourceBytes,
            (choice, token) => EstimateAsync(preset, choice, files, sourceBytes, token), AppHost.Get<ILocalizer>());
        var window = new AskCompressionWindow { DataContext = vm };
        // Show is not modal, so the Closed event completing this source is what makes AskAsync
        // wait for the user.
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        await closed.Task;
        return window.Result;
    }

    /// <summary>What the files would take: the first one the question is about is converted with the
    /// choice into a work folder, and its share of the sources scales the result.</summary>
    private static async Task<long?> EstimateAsync(Preset preset, CompressionChoice choice, IReadOnlyList<string> files, long sourceBytes, CancellationToken token)
    {
        if (files.FirstOrDefault(f => AskedCompression.KindOf(preset, f) is not null) is not { } sample)
            return null;
        // A fresh GUID-named folder keeps concurrent estimates from sharing or deleting each
        // other's output.
        var folder = Path.Combine(JobQueue.DefaultWorkRoot, "estimate-" + Guid.NewGuid().ToString("N"));
        var trial = AskedCompression.Apply(preset, choice);
        trial.Output = new OutputRule { Location = OutputLocation.CustomFolder, CustomFolder = folder };
        var job = new ConversionJob { Preset = trial, PresetDisplayName = preset.Name, Sources = [sample], Files = [new FileResult { SourcePath = sample }] };
        try
        {
            var catalog = AppHost.Get<ConverterCatalog>();
            await new ConversionJobExecutor(catalog.Planner(), JobQueue.DefaultWorkRoot, [], false, catalog.Ordered).RunAsync(job, null, token);
            token.ThrowIfCancellationRequested();
            if (!job.Outputs.Any()) return null;
            var encoded = job.Outputs.Sum(o => new FileInfo(o).Length);
            var sampleBytes = new FileInfo(sample).Length;
            // For example, a 10 MB sample that encodes to 4 MB, out of 50 MB of sources, gives 4 ×
            // 50 / 10 = 20 MB; an empty sample is not scaled, avoiding a division by zero.
            var scaled = sampleBytes > 0 ? (long)(encoded * ((double)sourceBytes / sampleBytes)) : encoded;
            return AskedCompression.Result(sourceBytes, scaled, 0, preset.Output.OnlyIfSmaller);
        }
        finally
        {
            // The folder may never have been created if the run failed or was cancelled early, so
            // its absence is ignored.
            try { Directory.Delete(folder, true); } catch (DirectoryNotFoundException) { }
        }
    }

    private void OnStart(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AskCompressionViewModel vm)
            return;
        // Result must be set before Close, because AskAsync reads it as soon as Closed fires.
        Result = vm.Answer();
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
