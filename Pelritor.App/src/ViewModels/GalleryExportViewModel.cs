/*
 * Lists every stored preset as a checkable row, plus a toolbar profile picker whose first entry
 * means none. Each change to a row's check or to the profile rebuilds the export file, putting
 * errors into Problems and warnings into Warnings. Saving is enabled only when the built file's
 * check passes. The save command asks for a path, writes the file built by the last recheck, and
 * reports the result in Status, while a second command hands the submission address to the
 * supplied open callback.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.Core.Gallery;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels;

/// <summary>내보낼 프리셋 목록의 한 줄.</summary>
public sealed partial class GalleryExportChoice(Preset preset, string name, bool chosen) : ObservableObject
{
    public Preset Preset { get; } = preset;
    public string Name { get; } = name;

    [ObservableProperty]
    private bool _isChosen = chosen;
}

/// <summary>
/// 고른 프리셋(과 선택한 도넛 프로필)을 검사해 갤러리 제출용 파일로 저장하는 창.
/// </summary>
public sealed partial class GalleryExportViewModel : ObservableObject
{
    public static readonly Uri SubmitUri =
        new("https://github.com/SolvaTor/Pelritor-Presets/issues/new?template=submit-preset.yml");

    private readonly UserDataStore _store;
    private readonly ILocalizer _loc;
    private readonly Func<Uri, Task> _open;
    private readonly Func<Task<string>> _pickPath;
    /*
     * 고른 것이 없으면 null이고, 그때는 아무것도 저장하지 않는다.
     */
    private GalleryExportFile? _file;

    public GalleryExportViewModel(UserDataStore store, ILocalizer loc,
        Preset? selected,
        Func<Uri, Task> open, Func<Task<string>> pickPath)
    {
        _store = store;
        _loc = loc;
        _open = open;
        _pickPath = pickPath;

        foreach (var preset in store.Presets)
        {
            // Only the preset equal to the one passed in starts checked; a null selection leaves
            // every row unchecked.
            var choice = new GalleryExportChoice(preset, loc.DisplayName(preset), preset == selected);
            // Rows report every property change, but OnChoiceChanged rechecks only on IsChosen.
            choice.PropertyChanged += OnChoiceChanged;
            Presets.Add(choice);
        }
        // The null entry goes first, so picking the first entry below starts with no profile.
        List<Choice<ToolbarProfile?>> donuts = [new(null, loc["gallery.export_no_donut"])];
        donuts.AddRange(store.Profiles.Select(p => new Choice<ToolbarProfile?>(p, loc.DisplayName(p))));
        Donuts = [.. donuts];
        // Assigning the backing field skips OnDonutChanged, so Recheck is called once explicitly
        // afterwards.
        _donut = Donuts[0];
        Recheck();
    }

    public IReadOnlyList<Choice<ToolbarProfile?>> Donuts { get; }
    public ObservableCollection<GalleryExportChoice> Presets { get; } = [];
    public ObservableCollection<string> Problems { get; } = [];
    /// <summary>경고(저장을 막지 않는다).</summary>
    public ObservableCollection<PresetGalleryWarning> Warnings { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _canSave;

    [ObservableProperty]
    private Choice<ToolbarProfile?> _donut = null!;

    [ObservableProperty] private bool _hasProblems;
    [ObservableProperty] private bool _hasWarnings;
    [ObservableProperty] private string _status;

    partial void OnDonutChanged(Choice<ToolbarProfile?> value)
        => Recheck();

    private void OnChoiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GalleryExportChoice.IsChosen))
            Recheck();
    }

    private void Recheck()
    {
        Problems.Clear();
        Warnings.Clear();
        var chosen = Presets.Where(c => c.IsChosen).Select(c => c.Preset).ToList();
        // With nothing to export, clearing _file makes SaveAsync return early and saving is
        // disabled.
        if (chosen.Count == 0 && Donut.Value == null)
        {
            _file = null;
            HasProblems = false;
            HasWarnings = false;
            CanSave = false;
            Status = _loc["gallery.export_none"];
            return;
        }
        // Build receives the full preset list as well as the chosen presets and the profile, which
        // may be null.
        _file = GalleryExport.Build(_store.Presets, chosen, Donut.Value, _loc.Language);
        foreach (var error in _file.Check.Errors)
            Problems.Add(error.Path.Length == 0 ? error.Message : error.Path + ": " + error.Message);
        foreach (var warning in _file.Check.Derived?.Warnings ?? [])
            Warnings.Add(new PresetGalleryWarning(warning.Code, _loc["gallery.warning." + warning.Code], warning.Severity == "high"));
        HasProblems = Problems.Count > 0;
        HasWarnings = Warnings.Count > 0;
        // Warnings never block saving; only the check's Ok flag decides.
        CanSave = _file.Check.Ok;
        Status = CanSave ? _loc.Format("gallery.export_ok", _file.Presets.Count) : _loc["gallery.export_problems"];
    }

    /*
     * 사용자가 고른 곳에 저장한다.
     */
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // The file is captured before the await, so a recheck while the path picker is open does
        // not change what gets written.
        var file = _file;
        if (file == null)
            return;
        var path = await _pickPath();
        // A cancelled or empty path ends silently and leaves Status unchanged.
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            GalleryExport.Save(path, file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = _loc.Format("gallery.export_failed", ex.Message);
            return;
        }
        Status = _loc.Format("gallery.export_done", file.Presets.Count, path);
    }

    [RelayCommand]
    private Task OpenFormAsync()
        => _open(SubmitUri);
}
