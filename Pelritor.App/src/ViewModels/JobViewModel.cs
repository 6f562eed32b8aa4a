/*
 * One conversion job as its toast card shows it: the file, the progress while it runs, then the
 * result (the output's folder) or the error, with cancel, retry, open folder and dismiss.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Conversion;
using Pelritor.Core.Localization;
using Pelritor.Core.Platform;
using Pelritor.Core.Presets;

namespace Pelritor.App.ViewModels;

public sealed partial class JobViewModel : ObservableObject
{
    private readonly ConversionService _service;
    private readonly ILocalizer _loc;
    private readonly CancellationTokenSource _cancel = new();
    private ConversionJob? _job;

    public JobViewModel(ConversionService service, ILocalizer loc, Preset preset, IReadOnlyList<string> paths)
    {
        _service = service;
        _loc = loc;
        Preset = preset;
        Paths = paths;
        FileName = paths.Count == 1 ? Path.GetFileName(paths[0]) : $"{Path.GetFileName(paths[0])} (+{paths.Count - 1})";
        UnknownExtensions = FormatRequest.UnknownExtensions(paths);
        DismissJob = new RelayCommand(Dismiss);
        CancelJob = new RelayCommand(_cancel.Cancel);
        RetryJob = new RelayCommand(Retry);
        OpenFolder = new RelayCommand(RevealOutput);
    }

    public IRelayCommand DismissJob { get; }
    public IRelayCommand CancelJob { get; }
    public IRelayCommand RetryJob { get; }
    public IRelayCommand OpenFolder { get; }

    public Preset Preset { get; }
    public IReadOnlyList<string> Paths { get; }
    public CancellationToken Cancellation => _cancel.Token;
    public string FileName { get; }
    public IReadOnlyList<string> UnknownExtensions { get; }
    public bool CanRequestFormat => UnknownExtensions.Count > 0 && _job is not null;

    /// <summary>Whether the card is on screen; a finished card on screen leaves after a while.</summary>
    public bool IsVisible { get; set; }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasRetry), nameof(HasExternalResult), nameof(CanRequestFormat))]
    private bool _hasProgress = true;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _sizeLine = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError), nameof(HasRetry), nameof(NotificationText))]
    private string? _errorMessage;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasFinalMessage), nameof(NotificationText))]
    private string? _finalMessage;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMissingFonts), nameof(CanGetFonts), nameof(MissingFontsLine))]
    private IReadOnlyList<string> _missingFonts = [];

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasFinalMessage => !string.IsNullOrEmpty(FinalMessage);
    public bool HasRetry => !HasProgress && HasError;
    public bool HasExternalResult => !HasProgress && _job?.Outputs.Any() == true;
    public bool HasMissingFonts => MissingFonts.Count > 0;
    public bool CanGetFonts => MissingFonts.Any(f => FontSources.Url(f) is not null);
    public string MissingFontsLine => string.Join(", ", MissingFonts);
    public bool ShowSourceFeedback => false;
    public string SourceCaption => "";
    public string NotificationText => string.Join(Environment.NewLine,
        new[] { FileName, SizeLine, ErrorMessage, FinalMessage }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>Shows a row of the running job.</summary>
    public void Update(ConversionJob job)
    {
        _job = job;
        Progress = job.Files.Count == 0 ? 0 : job.Files.Average(f => f.State is FileState.Pending or FileState.Running ? f.Progress : 1) * 100;
        SizeLine = $"{job.Files.Count(f => f.State is not (FileState.Pending or FileState.Running))} / {job.Files.Count}";
    }

    /// <summary>Shows the ended job: its outputs or its failures.</summary>
    public void Finish(ConversionJob job)
    {
        Update(job);
        HasProgress = false;
        var failed = job.Files.Where(f => f.State == FileState.Failed).ToList();
        ErrorMessage = failed.Count == 0 ? null : string.Join(Environment.NewLine,
            failed.Select(f => $"{Path.GetFileName(f.SourcePath)}: {f.ErrorDetail ?? f.ErrorKey}"));
        FinalMessage = job.State == JobState.Cancelled ? _loc["toast.skipped"]
            : job.Outputs.FirstOrDefault() is { } output ? $"{_loc["toast.done"]}: {Path.GetFileName(output)}" : null;
        MissingFonts = job.Files.SelectMany(f => f.MissingFonts).Distinct().ToList();
        OnPropertyChanged(nameof(HasExternalResult));
    }

    /// <summary>Shows a job that could not be run at all.</summary>
    public void Fail(Exception error)
    {
        HasProgress = false;
        ErrorMessage = error.Message;
    }

    private void Dismiss() => _service.ToastJobs.Remove(this);

    private void Retry()
    {
        _service.ToastJobs.Remove(this);
        var failed = _job?.Files.Where(f => f.State == FileState.Failed).Select(f => f.SourcePath).ToList();
        _service.Start(Preset, failed is { Count: > 0 } ? failed : Paths);
    }

    private void RevealOutput()
    {
        if (_job?.Outputs.FirstOrDefault() is { } output)
            AppHost.Get<IPlatformServices>().RevealInFileManager(output);
    }
}
