/*
 * Edits the trigger settings. TriggersPageViewModel wraps each stored gesture, the flip options
 * and the excluded-program list in child view models that all share one Save; Save writes the
 * settings, makes TriggerService reload them and refreshes the count of enabled triggers. The
 * hook's warning and permission state are read from TriggerService and notified again whenever it
 * raises PropertyChanged. ExcludedAppsViewModel edits the settings' list in place and keeps its
 * visible tags in step. It offers process names from a snapshot taken when LoadRunningApps runs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services.Triggers;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>Settings → Triggers: the gestures that open the donut, the donut's flip key and the
/// programs where triggers stay quiet. Every change is saved and handed to the trigger service.</summary>
public sealed partial class TriggersPageViewModel : ObservableObject
{
    private readonly UserDataStore _store;
    private readonly TriggerService _triggers;
    private readonly ILocalizer _loc;

    public TriggersPageViewModel(UserDataStore store, TriggerService triggers, ILocalizer loc)
    {
        _store = store;
        _triggers = triggers;
        _loc = loc;
        // Every row edits its gesture object inside the settings list and shares this page's Save.
        Gestures = new(store.Settings.Triggers.Select(g => new TriggerGestureViewModel(g, loc, Save)));
        Flip = new FlipOptionsViewModel(store, loc, Save);
        Excluded = new ExcludedAppsViewModel(store.Settings.TriggerExcludedApps, Save);
        // The platform note is chosen once, when the page is built.
        PlatformNote = loc[TriggerService.UsesGnomeBridge ? "triggers.platform_gnome" : "triggers.platform_hook"];
        triggers.PropertyChanged += OnTriggersChanged;
    }

    public ObservableCollection<TriggerGestureViewModel> Gestures { get; }

    public FlipOptionsViewModel Flip { get; }

    public ExcludedAppsViewModel Excluded { get; }

    /// <summary>
    /// Only enabled triggers are counted.
    /// </summary>
    public string StatusText => _loc.Format("triggers.status", _store.Settings.Triggers.Count(t => t.IsEnabled));

    public string PlatformNote { get; }

    public string? HookWarning => _triggers.HookWarning;

    public bool NeedsAccessibilityPermission => _triggers.NeedsAccessibilityPermission;

    public bool CanRetryHook => _triggers.CanRetryHook;

    public IRelayCommand RetryHookCommand => _triggers.RetryHookCommand;

    [RelayCommand]
    private void AddTrigger()
    {
        // A new trigger starts as a middle-button mouse trigger and is saved at once.
        var gesture = new TriggerGesture { Kind = TriggerKind.MouseButton, Button = TriggerMouseButton.Middle };
        _store.Settings.Triggers.Add(gesture);
        Gestures.Add(new TriggerGestureViewModel(gesture, _loc, Save));
        Save();
    }

    [RelayCommand]
    private void RemoveTrigger(TriggerGestureViewModel gesture)
    {
        // The gesture leaves both the settings list and the rows before the save.
        _store.Settings.Triggers.Remove(gesture.Gesture);
        Gestures.Remove(gesture);
        Save();
    }

    [RelayCommand]
    private static void OpenAccessibilitySettings() =>
        Process.Start(new ProcessStartInfo("x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility") { UseShellExecute = true })?.Dispose();

    private void Save()
    {
        _store.SaveSettings();
        // Reload runs after the write, so the service picks up the settings just saved.
        _triggers.Reload();
        OnPropertyChanged(nameof(StatusText));
    }

    private void OnTriggersChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Whatever property of the service changed, all three hook properties are notified again.
        OnPropertyChanged(nameof(HookWarning));
        OnPropertyChanged(nameof(CanRetryHook));
        OnPropertyChanged(nameof(NeedsAccessibilityPermission));
    }
}

/// <summary>The programs (process names) where triggers stay quiet, with the running ones to pick from.</summary>
public sealed partial class ExcludedAppsViewModel : ObservableObject
{
    private readonly List<string> _apps;
    private readonly Action _save;
    /// <summary>
    /// Stays empty until LoadRunningApps takes a snapshot; it is not refreshed on its own.
    /// </summary>
    private IReadOnlyList<string> _running = [];

    public ExcludedAppsViewModel(List<string> apps, Action save)
    {
        _apps = apps;
        _save = save;
        Tags = new(apps);
    }

    public ObservableCollection<string> Tags { get; }

    /// <summary>The running programs not excluded yet.</summary>
    public IReadOnlyList<string> Suggestions => _running.Where(name => !_apps.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Suggestions are filtered by the trimmed search text without regard to case; a blank search
    /// shows them all.
    /// </summary>
    public IReadOnlyList<string> RunningApps => Suggestions
        .Where(name => string.IsNullOrWhiteSpace(SearchText) || name.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    public bool HasNoRunningApps => RunningApps.Count == 0;

    [ObservableProperty]
    private string? _text;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RunningApps), nameof(HasNoRunningApps))]
    private string? _searchText;

    [RelayCommand]
    private void Add(string? name)
    {
        // A passed name takes precedence over the typed text. The text box is cleared even when
        // the name is rejected, such as "Code" when "code" is already excluded.
        name = (name ?? Text)?.Trim();
        Text = null;
        if (string.IsNullOrEmpty(name) || _apps.Contains(name, StringComparer.OrdinalIgnoreCase))
            return;
        _apps.Add(name);
        Tags.Add(name);
        Changed();
    }

    [RelayCommand]
    private void Remove(string name)
    {
        // The settings list drops every case-insensitive match, while Tags drops only an exact
        // match.
        _apps.RemoveAll(app => string.Equals(app, name, StringComparison.OrdinalIgnoreCase));
        Tags.Remove(name);
        Changed();
    }

    [RelayCommand]
    private void LoadRunningApps()
    {
        // Windows tells the programs with a window apart; elsewhere every process is offered.
        _running = Process.GetProcesses()
            .Where(p => !OperatingSystem.IsWindows() || p.MainWindowHandle != 0)
            .Select(p => p.ProcessName).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
        // Notifying with an empty name makes every list and flag on this view model be read again.
        OnPropertyChanged(string.Empty);
    }

    private void Changed()
    {
        // The list is saved first; then the suggestion lists are refreshed so a newly excluded
        // program leaves them and a removed one comes back.
        _save();
        OnPropertyChanged(nameof(Suggestions));
        OnPropertyChanged(nameof(RunningApps));
        OnPropertyChanged(nameof(HasNoRunningApps));
    }
}
