/*
 * Settings → Watch folders: one card per watch rule of the settings. Every change is written to
 * the settings at once and the watcher told to watch the rules as they now are; each card shows
 * what its rule has done (from the history) and runs its failed files again on Retry.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Formats;
using Pelritor.Core.History;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Core.Watching;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>A preset in a rule's preset list, shown by its name.</summary>
public sealed record WatchPresetChoice(Preset Preset)
{
    /// <summary>
    /// Lists and combo boxes that show the record without a template display this name.
    /// </summary>
    public override string ToString() => Preset.Name;
}

/// <summary>What happens to the originals, shown in words.</summary>
public sealed record OriginalsChoice(AfterConversion Mode, string Text)
{
    public override string ToString() => Text;
}

public sealed partial class WatchFoldersViewModel : ObservableObject
{
    private readonly UserDataStore _store;
    private readonly WatchFolderService _watcher;

    /// <summary>
    /// Each saved rule gets a card, in the settings' order, and the card wraps the stored rule
    /// object itself, so its edits change the settings directly.
    /// </summary>
    public WatchFoldersViewModel(UserDataStore store, WatchFolderService watcher, ILocalizer loc)
    {
        _store = store;
        _watcher = watcher;
        Loc = loc;
        foreach (var rule in store.Settings.WatchRules)
            Rules.Add(new WatchRuleViewModel(rule, this));
        // Any add or remove on Rules raises IsEmpty, since it is computed from the count.
        Rules.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
        // The refresh is posted to the UI thread whatever thread raises the event; an id with no
        // matching card is ignored.
        watcher.ResultsChanged += id => Dispatcher.UIThread.Post(() => Rules.FirstOrDefault(r => r.Rule.Id == id)?.RefreshResults());
    }

    internal ILocalizer Loc { get; }

    internal UserDataStore Store => _store;

    internal WatchFolderService Watcher => _watcher;

    public ObservableCollection<WatchRuleViewModel> Rules { get; } = [];

    public bool IsEmpty => Rules.Count == 0;

    [RelayCommand]
    private void AddRule()
    {
        // The new rule takes the first preset, or an empty id when there are none, in which case
        // its card's SelectedPreset finds nothing and HasPreview is false.
        var rule = new WatchRule { PresetId = _store.Presets.FirstOrDefault()?.Id ?? "" };
        _store.Settings.WatchRules.Add(rule);
        Rules.Add(new WatchRuleViewModel(rule, this));
        Save();
    }

    internal void Remove(WatchRuleViewModel rule)
    {
        // The same object is removed from the settings and the card from Rules, then the settings
        // are saved.
        _store.Settings.WatchRules.Remove(rule.Rule);
        Rules.Remove(rule);
        Save();
    }

    /// <summary>Writes the rules and has the watcher follow them.</summary>
    internal void Save()
    {
        // Every card edit ends here, so each change is written and the watcher re-applied at once,
        // settings first.
        _store.SaveSettings();
        _watcher.Apply();
    }
}

/// <summary>One watch rule's card.</summary>
public sealed partial class WatchRuleViewModel : ObservableObject
{
    private readonly WatchFoldersViewModel _owner;
    /// <summary>
    /// A snapshot from the watcher; the results properties read it until RefreshResults replaces
    /// it.
    /// </summary>
    private WatchResults _results;

    public WatchRuleViewModel(WatchRule rule, WatchFoldersViewModel owner)
    {
        Rule = rule;
        _owner = owner;
        // Built once, so presets added later show only on cards created after them.
        Presets = owner.Store.Presets.Select(p => new WatchPresetChoice(p)).ToList();
        // One choice per AfterConversion value, labelled by "watch.originals_" plus the value's
        // lowercase name; Loc reads _owner, so _owner must be set before this line.
        OriginalsModes = Enum.GetValues<AfterConversion>().Select(m => new OriginalsChoice(m, Loc["watch.originals_" + m.ToString().ToLowerInvariant()])).ToList();
        // A null include list starts the card with no tags.
        IncludeTags = new ObservableCollection<string>(rule.Include ?? []);
        _results = owner.Watcher.ResultsOf(rule);
    }

    public WatchRule Rule { get; }

    private ILocalizer Loc => _owner.Loc;

    public bool IsEnabled
    {
        get => Rule.Enabled;
        set => Set(Rule.Enabled, value, (r, v) => r.Enabled = v);
    }

    public string Folder
    {
        get => Rule.Folder;
        set => Set(Rule.Folder, value, (r, v) => r.Folder = v);
    }

    public string? OutputFolder
    {
        get => Rule.OutputFolder;
        // Blank or whitespace-only text is stored as null, so clearing the box leaves the rule
        // with no output folder of its own.
        set => Set(Rule.OutputFolder, string.IsNullOrWhiteSpace(value) ? null : value, (r, v) => r.OutputFolder = v);
    }

    public bool IncludeSubfolders
    {
        get => Rule.IncludeSubfolders;
        set => Set(Rule.IncludeSubfolders, value, (r, v) => r.IncludeSubfolders = v);
    }

    public IReadOnlyList<WatchPresetChoice> Presets { get; }

    public WatchPresetChoice? SelectedPreset
    {
        // Null when no listed preset has the rule's PresetId, such as an empty id.
        get => Presets.FirstOrDefault(p => p.Preset.Id == Rule.PresetId);
        set
        {
            // A null selection is ignored, so the rule's preset id is never blanked from here.
            if (value is not null)
                Set(Rule.PresetId, value.Preset.Id, (r, v) => r.PresetId = v);
        }
    }

    public IReadOnlyList<OriginalsChoice> OriginalsModes { get; }

    public OriginalsChoice? Originals
    {
        get => OriginalsModes.FirstOrDefault(m => m.Mode == Rule.Originals);
        set
        {
            if (value is not null)
                Set(Rule.Originals, value.Mode, (r, v) => r.Originals = v);
        }
    }

    /// <summary>
    /// With no folder the card shows the no-folder text; otherwise the on or off text with the
    /// folder and preset name, or a dash when the preset is not found.
    /// </summary>
    public string Summary => string.IsNullOrWhiteSpace(Folder)
        ? Loc["watch.summary_no_folder"]
        : Loc.Format(IsEnabled ? "watch.summary_on" : "watch.summary_off", Folder, SelectedPreset?.ToString() ?? "–");

    [ObservableProperty] public partial bool OptionsOpen { get; set; }

    [RelayCommand]
    private void ToggleOptions() => OptionsOpen = !OptionsOpen;

    [RelayCommand]
    private void Remove() => _owner.Remove(this);

    // Patterns a file must match.

    public ObservableCollection<string> IncludeTags { get; }

    /// <summary>A pattern for each extension the program knows.</summary>
    public IReadOnlyList<string> IncludeSuggestions { get; } =
        FormatRegistry.Known.Where(f => f.UserVisible).SelectMany(f => f.Extensions).Distinct().Select(e => "*." + e).ToList();

    [ObservableProperty] public partial string? IncludeText { get; set; }

    [ObservableProperty] public partial string? IncludeError { get; private set; }

    /// <summary>
    /// Null once any tag exists, so the note only shows while the rule has no patterns.
    /// </summary>
    public string? IncludeNote => IncludeTags.Count == 0 ? Loc["watch.include_all"] : null;

    [RelayCommand]
    private void AddInclude(string? text)
    {
        // A command parameter wins over the typed text; null, empty or all-space input stops here.
        var pattern = (text ?? IncludeText)?.Trim();
        if (string.IsNullOrEmpty(pattern))
            return;
        // Any character Path.GetInvalidFileNameChars lists on this platform, or either slash,
        // refuses the pattern; the typed text stays in the box with the error.
        if (pattern.IndexOfAny(Path.GetInvalidFileNameChars().Concat(['/', '\\']).ToArray()) >= 0)
        {
            IncludeError = Loc.Format("watch.include_error", pattern);
            return;
        }
        IncludeError = null;
        IncludeText = "";
        // Duplicates are found ignoring case, so "*.PNG" after "*.png" adds nothing, though the
        // box is still cleared and the rule saved.
        if (!IncludeTags.Contains(pattern, StringComparer.OrdinalIgnoreCase))
            IncludeTags.Add(pattern);
        SaveIncludes();
    }

    [RelayCommand]
    private void RemoveInclude(string? pattern)
    {
        // Removal matches the tag exactly, with the default comparer.
        if (pattern is not null && IncludeTags.Remove(pattern))
            SaveIncludes();
    }

    private void SaveIncludes()
    {
        // No tags are stored as null; otherwise as a new collection, so the rule does not hold the
        // observable one.
        Rule.Include = IncludeTags.Count == 0 ? null : [.. IncludeTags];
        OnPropertyChanged(nameof(IncludeNote));
        Changed();
    }

    // The results' names.

    public string RenameSummary => Rule.FileNamePattern is { } pattern
        ? Loc.Format("watch.rename_pattern", pattern)
        : Loc["watch.rename_preset"];

    /// <summary>
    /// Blank steps are skipped; the rest are worded with the regex or plain key and their find and
    /// replace texts, rebuilt on each read.
    /// </summary>
    public IReadOnlyList<string> RenamePatterns => (Rule.Renames ?? []).Where(s => !s.IsBlank)
        .Select(s => Loc.Format(s.Kind == RenameKind.Regex ? "watch.rename_step_regex" : "watch.rename_step", s.Find, s.Replace)).ToList();

    public bool HasRenamePatterns => RenamePatterns.Count > 0;

    /// <summary>The rename tool, loaded with the rule's names or else the preset's.</summary>
    public RenameToolViewModel CreateRenameTool()
    {
        // The pattern and the steps fall back separately: the rule's own, else the selected
        // preset's, else "{name}" and no steps.
        var output = SelectedPreset?.Preset.Output;
        return new RenameToolViewModel(Rule.FileNamePattern ?? output?.FileNamePattern ?? "{name}", Rule.Renames ?? output?.Renames ?? []);
    }

    /// <summary>Takes the rename tool's name pattern and steps as the rule's.</summary>
    public void SetNaming(string pattern, List<RenameStep> renames)
    {
        // Once set, the rule's own pattern and steps take the place of the preset's in PreviewName
        // and CreateRenameTool.
        Rule.FileNamePattern = pattern;
        Rule.Renames = renames;
        OnPropertyChanged(nameof(RenameSummary));
        OnPropertyChanged(nameof(RenamePatterns));
        OnPropertyChanged(nameof(HasRenamePatterns));
        Changed();
    }

    // What a file landing would become.

    public bool HasPreview => SelectedPreset is not null && !string.IsNullOrWhiteSpace(Folder);

    public string? PreviewName
    {
        get
        {
            if (SelectedPreset?.Preset is not { } preset)
                return null;
            // The sample takes the first tag's extension when the registry gives a non-empty one
            // without a wildcard; with no tags it is "photo.png".
            var sample = "photo." + (IncludeTags.FirstOrDefault() is { } tag && FormatRegistry.ExtensionOf(tag) is { Length: > 0 } ext && !ext.Contains('*') ? ext : "png");
            // Counter 1 and DateTime.Now, so a date in the pattern shows the moment of reading.
            var tokens = new OutputPathResolver.Tokens(sample, preset.Name, 1, DateTime.Now);
            // The pattern is expanded, the rename steps run over it, then it is sanitized; the
            // rule's pattern and steps each override the preset's.
            var name = OutputPathResolver.Sanitize(OutputPathResolver.Rename(OutputPathResolver.ExpandPattern(Rule.FileNamePattern ?? preset.Output.FileNamePattern, tokens), Rule.Renames ?? preset.Output.Renames), tokens.Name);
            // The target format's primary extension, or the raw format id when the registry does
            // not know it.
            return $"{sample} → {name}.{FormatRegistry.FindById(preset.TargetFormat)?.PrimaryExtension ?? preset.TargetFormat}";
        }
    }

    public string PreviewDetail => Loc.Format("watch.preview_detail", Rule.ResolvedOutputFolder,
        Loc.Format("watch.preview_originals_" + Rule.Originals.ToString().ToLowerInvariant(), Rule.OriginalsFolder));

    // What the rule has done.

    public bool HasResults => !_results.IsEmpty;

    public string ResultsSummary => Loc.Format("watch.results_summary", _results.Converted, _results.Failures.Count);

    public bool HasFailures => _results.Failures.Count > 0;

    public string FailuresLabel => Loc.Format("watch.failures", _results.Failures.Count);

    /// <summary>
    /// Each failure shows only its file name, with the detail, else the error key, else the generic
    /// conversion-failed text.
    /// </summary>
    public IReadOnlyList<FailureItem> Failures => _results.Failures
        .Select(f => new FailureItem(Path.GetFileName(f.Failure.Source), f.Failure.ErrorDetail ?? f.Failure.ErrorKey ?? Loc["error.conversion_failed"])).ToList();

    [ObservableProperty] public partial bool FailuresOpen { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRetry))]
    public partial bool IsRetrying { get; private set; }

    public bool CanRetry => HasFailures && !IsRetrying;

    [RelayCommand]
    private void ToggleFailures() => FailuresOpen = !FailuresOpen;

    [RelayCommand]
    private async Task RetryAsync()
    {
        // The finally block clears the flag and re-reads the results even when the retry throws,
        // so the button comes back while the exception still reaches the command.
        IsRetrying = true;
        try
        {
            await _owner.Watcher.RetryAsync(Rule);
        }
        finally
        {
            IsRetrying = false;
            RefreshResults();
        }
    }

    internal void RefreshResults()
    {
        _results = _owner.Watcher.ResultsOf(Rule);
        // Every property that reads _results is raised, CanRetry included since HasFailures may
        // have changed.
        foreach (var name in new[] { nameof(HasResults), nameof(ResultsSummary), nameof(HasFailures), nameof(FailuresLabel), nameof(Failures), nameof(CanRetry) })
            OnPropertyChanged(name);
    }

    private void Set<T>(T oldValue, T newValue, Action<WatchRule, T> write, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // SetProperty writes through the callback and raises the caller's property name only when
        // the value differs by the default comparer; only then are dependents raised and the
        // settings saved.
        if (SetProperty(oldValue, newValue, Rule, write, name))
            Changed();
    }

    // Saves the rules and shows what follows from the change.
    private void Changed()
    {
        // These texts read several rule fields, so all are raised on any change before the owner
        // saves and re-applies.
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(PreviewName));
        OnPropertyChanged(nameof(PreviewDetail));
        _owner.Save();
    }
}
