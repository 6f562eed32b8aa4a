/*
 * The home page's history: the jobs the store kept, newest first, one card per job (HomePage's
 * BuildHistoryCard) with its first output, open file / open with / open folder, undo of what the
 * job wrote, and its failed files with a retry; the search filters by file or preset name; the
 * history can be cleared.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Conversion;
using Pelritor.Core.History;
using Pelritor.Core.Localization;
using Pelritor.Core.Platform;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels.Pages;

public sealed partial class HomePageViewModel
{
    private readonly List<HistoryEntry> _history = [];
    private UserDataStore? _store;
    private ConversionService? _conversions;

    [ObservableProperty] private string _historySearchTerm = "";

    partial void OnHistorySearchTermChanged(string value) => ShowHistory();

    private void LoadHistory(UserDataStore store, ConversionService conversions)
    {
        _store = store;
        _conversions = conversions;
        _history.AddRange(store.History);
        conversions.JobEnded += job => Dispatcher.UIThread.Post(() =>
        {
            if (!store.Settings.KeepHistory) return;
            // The store's own entry, so an undo from the card is written back with the history.
            _history.Insert(0, store.History.FirstOrDefault(e => e.JobId == job.Id) ?? HistoryEntry.From(job));
            ShowHistory();
        });
        ShowHistory();
    }

    private void ShowHistory()
    {
        var term = HistorySearchTerm.Trim();
        Results.Clear();
        foreach (var entry in _history.Where(e => e.Sources.Count > 0))
        {
            var item = new HistoryItemViewModel(entry, _loc, _store!, _conversions!);
            if (term.Length > 0 && !item.Title.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                && !entry.PresetName.Contains(term, StringComparison.CurrentCultureIgnoreCase))
                continue;
            Results.Add(item);
        }
        OnPropertyChanged(nameof(IsHistoryEmpty));
        OnPropertyChanged(nameof(ShowNoMatches));
    }

    [RelayCommand]
    private void ClearHistory()
    {
        _store?.ClearHistory();
        _history.Clear();
        ShowHistory();
    }
}

/// <summary>One history card: the job's first source and output, what can be done with them, and its failures.</summary>
public sealed partial class HistoryItemViewModel : ObservableObject
{
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    private readonly ConversionService _conversions;

    public HistoryItemViewModel(HistoryEntry entry, ILocalizer loc, UserDataStore store, ConversionService conversions)
    {
        Entry = entry;
        _loc = loc;
        _store = store;
        _conversions = conversions;
        var source = entry.Sources[0];
        Title = entry.Sources.Count == 1 ? Path.GetFileName(source) : $"{Path.GetFileName(source)} (+{entry.Sources.Count - 1})";
        Detail = entry.PresetNameKey is { } key ? loc[key] : entry.PresetName;
        TimeText = entry.FinishedAt.ToString("g", CultureInfo.CurrentCulture);
        Output = entry.Outputs.FirstOrDefault();
        BadgeText = Output is null ? "" : Path.GetExtension(Output).TrimStart('.').ToUpperInvariant();
        // Failures as they were shown live (a key that is no text key is the engine's own outcome
        // value, shown as the generic failure); an older entry kept only "name: diagnostic" lines.
        Failures = entry.Failures.Count > 0
            ? entry.Failures.Select(f => new FailureItem(Path.GetFileName(f.Source), FailureText.Reason(loc,
                f.ErrorKey?.StartsWith("error.", StringComparison.Ordinal) == true ? f.ErrorKey : null, f.ErrorDetail))).ToList()
            : entry.Errors.Select(line => FailureText.FromLegacy(loc, line)).ToList();
        if (entry.Undone)
            Message = loc["home.undone"];
        if (Output is not null && HistoryThumbnails.CanShow(Output))
            _ = LoadThumbnailAsync(Output);
    }

    public HistoryEntry Entry { get; }

    public string Title { get; }

    /// <summary>The preset the job ran.</summary>
    public string Detail { get; }

    public string TimeText { get; }

    private string? Output { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private Bitmap? _thumbnail;

    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>The output's extension, shown while there is no picture of it.</summary>
    public string BadgeText { get; }

    public bool HasBadgeText => BadgeText.Length > 0;

    public bool HasErrors => Failures.Count > 0 || Entry.State == JobState.Failed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))]
    private string? _message;

    public bool HasMessage => !string.IsNullOrEmpty(Message);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorText;

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public IReadOnlyList<FailureItem> Failures { get; }

    public bool HasFailures => Failures.Count > 0;

    public string FailureSummary => _loc.Format("home.failures", Failures.Count);

    [ObservableProperty] private bool _isFailuresExpanded;

    public bool CanOpenFile => !Entry.Undone && Output is not null && File.Exists(Output);

    /// <summary>The system's "Open with" chooser is Windows'.</summary>
    public bool CanOpenWith => CanOpenFile && OperatingSystem.IsWindows();

    public bool CanUndo => !Entry.Undone && Entry.Undoable.Count > 0;

    /// <summary>Only the job's failed files are run again, with the settings kept for them.</summary>
    public bool CanRetry => Entry.Failures.Count > 0 && RetryPreset is not null;

    public bool HasActions => Output is not null || Entry.Sources.Count > 0;

    private Pelritor.Core.Presets.Preset? RetryPreset => Entry.Preset ?? _store.FindPreset(Entry.PresetId);

    private async Task LoadThumbnailAsync(string path) =>
        Thumbnail = HistoryThumbnails.Cached(path) ?? await Task.Run(() => HistoryThumbnails.Load(path));

    [RelayCommand]
    private void OpenFile()
    {
        if (CanOpenFile)
            using (Process.Start(new ProcessStartInfo(Output!) { UseShellExecute = true })) { }
    }

    [RelayCommand]
    private void OpenWith()
    {
        if (CanOpenWith)
            using (Process.Start("rundll32.exe", ["shell32.dll,OpenAs_RunDLL", Output!])) { }
    }

    [RelayCommand]
    private void OpenFolder() =>
        AppHost.Get<IPlatformServices>().RevealInFileManager(CanOpenFile ? Output! : Entry.Sources[0]);

    [RelayCommand]
    private void ToggleFailures() => IsFailuresExpanded = !IsFailuresExpanded;

    [RelayCommand]
    private void Retry()
    {
        if (RetryPreset is { } preset)
            _conversions.Start(preset, Entry.Failures.Select(f => f.Source).ToList());
    }

    /// <summary>Deletes what the job wrote and keeps that it was undone.</summary>
    [RelayCommand]
    private void Undo()
    {
        var kept = HistoryUndo.Run(Entry);
        _store.SaveHistory();
        Message = _loc["home.undone"];
        ErrorText = kept.Count == 0 ? null : _loc.Format("home.undo_kept", string.Join(", ", kept.Select(Path.GetFileName)));
        Thumbnail = null;
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanOpenFile));
        OnPropertyChanged(nameof(CanOpenWith));
    }
}
