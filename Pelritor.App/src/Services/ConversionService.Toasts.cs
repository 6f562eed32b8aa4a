/*
 * The conversion service's toasts: each job started from the donut gets a card in ToastJobs
 * (newest first) that follows the job; the toast window says which cards are on screen, and a
 * finished card on screen leaves after a while unless it shows an error.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Pelritor.App.ViewModels;
using Pelritor.Core.Conversion;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;

namespace Pelritor.App.Services;

public sealed partial class ConversionService
{
    private static readonly TimeSpan FinishedCardTime = TimeSpan.FromSeconds(8);

    public ObservableCollection<JobViewModel> ToastJobs { get; } = [];

    public void SetToastVisible(JobViewModel job, bool visible)
    {
        job.IsVisible = visible;
        if (visible && !job.HasProgress && !job.HasError)
            DismissLater(job);
    }

    /// <summary>Runs <paramref name="preset"/> over <paramref name="paths"/> with a toast card following the job.</summary>
    public void Start(Preset preset, IReadOnlyList<string> paths)
    {
        var card = new JobViewModel(this, AppHost.Get<ILocalizer>(), preset, paths);
        ToastJobs.Insert(0, card);
        _ = FollowAsync(card);
    }

    private async Task FollowAsync(JobViewModel card)
    {
        void Changed(ConversionJob job, FileResult _)
        {
            if (ReferenceEquals(job.Sources, card.Paths))
                Dispatcher.UIThread.Post(() => card.Update(job));
        }

        FileChanged += Changed;
        try
        {
            var job = await RunAsync(card.Preset, card.Paths, card.Cancellation);
            Dispatcher.UIThread.Post(() =>
            {
                card.Finish(job);
                if (card.IsVisible && !card.HasError) DismissLater(card);
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Dispatcher.UIThread.Post(() => card.Fail(ex));
        }
        finally
        {
            FileChanged -= Changed;
        }
    }

    private void DismissLater(JobViewModel card) =>
        DispatcherTimer.RunOnce(() => ToastJobs.Remove(card), FinishedCardTime);
}
