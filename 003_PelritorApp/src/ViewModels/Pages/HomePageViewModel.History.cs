/*
 * The home page's history: the jobs the store kept, newest first, one card per job with its first
 * source and output, a failed file's error under it; the search filters by file or preset name;
 * the history can be cleared.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.History;
using Pelritor.Core.Platform;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>One history card: the job's first source and output; the caption says the preset or the error.</summary>
public sealed record HistoryRow(string InputFileName, string InputPath, string? OutputPath, string Caption, HistoryEntry Entry);

public sealed partial class HomePageViewModel
{
    private readonly List<HistoryEntry> _history = [];
    private UserDataStore? _store;

    [ObservableProperty] private string _historySearchTerm = "";

    partial void OnHistorySearchTermChanged(string value) => ShowHistory();

    private void LoadHistory(UserDataStore store, ConversionService conversions)
    {
        _store = store;
        _history.AddRange(store.History);
        conversions.JobEnded += job => Dispatcher.UIThread.Post(() =>
        {
            if (!store.Settings.KeepHistory) return;
            _history.Insert(0, HistoryEntry.From(job));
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
            var source = entry.Sources[0];
            var name = entry.Sources.Count == 1 ? Path.GetFileName(source) : $"{Path.GetFileName(source)} (+{entry.Sources.Count - 1})";
            if (term.Length > 0 && !name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                && !entry.PresetName.Contains(term, StringComparison.CurrentCultureIgnoreCase))
                continue;
            var failure = entry.Failures.FirstOrDefault();
            var caption = failure is null ? $"{entry.PresetName} · {source}"
                : $"{Path.GetFileName(failure.Source)}: {failure.ErrorDetail ?? failure.ErrorKey}";
            Results.Add(new HistoryRow(name, source, entry.Outputs.FirstOrDefault(), caption, entry));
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

    [RelayCommand]
    private void RunOpenFile(string? path)
    {
        if (path is not null && File.Exists(path))
            using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true })) { }
    }

    [RelayCommand]
    private void RunOpenFolder(string? path)
    {
        if (path is not null)
            AppHost.Get<IPlatformServices>().RevealInFileManager(path);
    }
}
