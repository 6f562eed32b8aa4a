/*
 * The home page: the queue of staged files (selection, order, removal), the notices shown above
 * the drop zone and the history (HomePageViewModel.History.cs). The queue mirrors StagedFiles, so files added from anywhere appear here.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.App.Services.Triggers;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels.Pages;

public sealed partial class HomePageViewModel : ObservableObject
{
    private readonly StagedFiles _staged;
    private readonly ILocalizer _loc;
    private readonly ElevationService _elevation;
    private readonly TriggerService _triggers;

    public HomePageViewModel(StagedFiles staged, ILocalizer loc, ElevationService elevation, TriggerService triggers,
        UserDataStore store, ConversionService conversions)
    {
        _staged = staged;
        _loc = loc;
        _elevation = elevation;
        _triggers = triggers;
        _staged.Changed += (_, _) => Rebuild();
        _loc.LanguageChanged += (_, _) => OnPropertyChanged(nameof(DropHint));
        Rebuild();
        LoadHistory(store, conversions);
    }

    public ObservableCollection<StagedFileViewModel> Queue { get; } = new();

    public IReadOnlyList<string> QueuedPaths => Queue.Select(f => f.Path).ToList();

    public bool HasSelection => Queue.Count > 0;

    public string DropHint => _loc["home.drop_select"];

    /// <summary>Pelritor runs elevated and the shell cannot hand files to it.</summary>
    public bool NeedsElevation => _elevation.ShellCannotReachPelritor;

    public bool ElevatedError => _elevation.RestartFailed;

    /// <summary>The global triggers need the system's accessibility permission.</summary>
    public bool NeedsAccessibilityElevation => _triggers.NeedsAccessibilityPermission;

    /// <summary>The conversion history shown under the drop zone.</summary>
    public ObservableCollection<object> Results { get; } = new();

    public bool IsHistoryEmpty => _history.Count == 0;

    /// <summary>There is history, but the search leaves none of it.</summary>
    public bool ShowNoMatches => _history.Count > 0 && Results.Count == 0;

    public void AddToQueue(IEnumerable<string> paths) => _staged.Add(paths);

    /// <summary>Selects only the card at <paramref name="index"/>.</summary>
    public void SelectQueued(int index)
    {
        for (var i = 0; i < Queue.Count; i++)
            Queue[i].IsSelected = i == index;
    }

    public void MoveQueued(int from, int to) => _staged.Move(from, to);

    /// <summary>Moves the selected cards one place up or down, keeping them selected.</summary>
    public void MoveSelectedQueued(int step)
    {
        var selected = Queue.Where(f => f.IsSelected).Select(f => f.Path).ToHashSet();
        var order = step > 0 ? Enumerable.Range(0, Queue.Count).Reverse() : Enumerable.Range(0, Queue.Count);
        foreach (var index in order.ToList())
        {
            var to = index + step;
            if (Queue[index].IsSelected && to >= 0 && to < Queue.Count && !Queue[to].IsSelected)
                _staged.Move(index, to);
        }
        foreach (var file in Queue)
            file.IsSelected = selected.Contains(file.Path);
    }

    /// <summary>Moves the selection by <paramref name="offset"/> cards.</summary>
    public void SelectNeighbour(int offset)
    {
        if (Queue.Count == 0) return;
        var current = Queue.ToList().FindIndex(f => f.IsSelected);
        SelectQueued(current < 0 ? 0 : Math.Clamp(current + offset, 0, Queue.Count - 1));
    }

    [RelayCommand]
    private void SelectLeft() => SelectNeighbour(-1);

    [RelayCommand]
    private void SelectRight() => SelectNeighbour(1);

    [RelayCommand]
    private void DeleteSelected()
    {
        foreach (var file in Queue.Where(f => f.IsSelected).ToList())
            _staged.Remove(file.Path);
    }

    [RelayCommand]
    private void MoveUp(StagedFileViewModel file) => MoveQueued(Queue.IndexOf(file), Queue.IndexOf(file) - 1);

    [RelayCommand]
    private void MoveDown(StagedFileViewModel file) => MoveQueued(Queue.IndexOf(file), Queue.IndexOf(file) + 1);

    [RelayCommand]
    private void ClearQueue() => _staged.Clear();

    [RelayCommand]
    private void RestartAsAdmin() => _elevation.RestartWithoutAdministratorRights();

    /// <summary>The queue went to the donut: its cards stay until a conversion starts.</summary>
    public void MarkSentToDonut()
    {
        foreach (var file in Queue)
            file.IsSelected = false;
    }

    /// <summary>A conversion of the queue started: the queue is emptied.</summary>
    public void ConversionStarted() => _staged.Clear();

    private void Rebuild()
    {
        var kept = Queue.ToDictionary(f => f.Path);
        var next = new List<StagedFileViewModel>();
        foreach (var path in _staged.Paths)
        {
            if (kept.Remove(path, out var existing))
            {
                next.Add(existing);
                continue;
            }
            var file = new StagedFileViewModel(path, FormatRegistry.Detect(path)!, f => _staged.Remove(f.Path), _loc);
            _ = file.LoadPreviewAsync();
            next.Add(file);
        }
        foreach (var gone in kept.Values)
            gone.Dispose();

        Queue.Clear();
        for (var i = 0; i < next.Count; i++)
        {
            next[i].Position = i + 1;
            next[i].SetSize = next.Count;
            Queue.Add(next[i]);
        }
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(QueuedPaths));
    }
}
