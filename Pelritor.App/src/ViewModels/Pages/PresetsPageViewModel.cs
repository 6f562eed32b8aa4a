/*
 * Settings → Presets: the searchable list of the user's presets and the editor for the selected
 * one. Adding, duplicating and deleting change the store's library at once; the editor works on a
 * copy that Save validates and writes back, and Revert throws away.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.App.Views;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>One row of the preset list: its name and the format it makes.</summary>
public sealed class PresetListItem(Preset preset)
{
    public Preset Preset { get; } = preset;
    public string Name => Preset.Name;
    public string Summary => FormatRegistry.FindById(Preset.TargetFormat)?.DisplayName ?? Preset.TargetFormat;
}

/// <summary>A ready-made preset the add menu offers under its name.</summary>
public sealed record PlacePreset(string Name, Preset Preset);

public sealed partial class PresetsPageViewModel : ObservableObject
{
    private readonly UserDataStore _store;
    private readonly ILocalizer _loc;

    public PresetsPageViewModel(UserDataStore store, ILocalizer loc)
    {
        _store = store;
        _loc = loc;
        Refresh();
    }

    /// <summary>Raised when Save finds an error, so the page can scroll to it.</summary>
    public event EventHandler? ValidationFailed;

    /// <summary>The ready-made presets the add menu lists after "add empty".</summary>
    public IReadOnlyList<PlacePreset> PlacePresets { get; } = [];

    public ObservableCollection<PresetListItem> FilteredPresets { get; } = [];

    [ObservableProperty] public partial string SearchText { get; set; } = "";
    [ObservableProperty] public partial PresetListItem? SelectedItem { get; set; }
    [ObservableProperty] public partial PresetEditorViewModel? Editor { get; private set; }
    [ObservableProperty] public partial string? SaveError { get; private set; }
    /// <summary>Null until a save; then whether it went through.</summary>
    [ObservableProperty] public partial bool? SaveResult { get; private set; }

    public string SaveHint => _loc["presets.save"];

    partial void OnSearchTextChanged(string value) => Refresh();

    partial void OnSelectedItemChanged(PresetListItem? value)
    {
        SaveError = null;
        SaveResult = null;
        Editor = value is null ? null : new PresetEditorViewModel(value.Preset, _loc, AppHost.Get<PresetAvailability>(), AppHost.Get<ConverterCatalog>());
    }

    private void Refresh(Preset? select = null)
    {
        var keep = select ?? SelectedItem?.Preset;
        FilteredPresets.Clear();
        foreach (var preset in _store.Presets.Where(p => string.IsNullOrWhiteSpace(SearchText) || p.Name.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase)))
            FilteredPresets.Add(new PresetListItem(preset));
        SelectedItem = FilteredPresets.FirstOrDefault(i => i.Preset == keep);
    }

    private void Add(Preset preset)
    {
        _store.Presets.Add(preset);
        _store.SaveLibrary();
        SearchText = "";
        Refresh(preset);
    }

    [RelayCommand]
    private void AddPreset() => Add(new Preset { Name = _loc["presets.name"] });

    [RelayCommand]
    private void AddPlace(Preset? preset)
    {
        if (preset is null)
            return;
        var copy = preset.Clone();
        copy.Id = Preset.NewId();
        Add(copy);
    }

    [RelayCommand]
    private void DuplicatePreset()
    {
        if (SelectedItem is not { } item)
            return;
        var copy = item.Preset.Clone();
        copy.Id = Preset.NewId();
        Add(copy);
    }

    [RelayCommand]
    private void DeletePreset()
    {
        if (SelectedItem is not { } item)
            return;
        _store.Presets.Remove(item.Preset);
        foreach (var profile in _store.Profiles)
        {
            profile.PresetIds.Remove(item.Preset.Id);
            profile.BackPresetIds?.Remove(item.Preset.Id);
        }
        foreach (var group in _store.Presets.Where(p => p.IsGroup))
            group.SubPresetIds.Remove(item.Preset.Id);
        _store.SaveLibrary();
        SelectedItem = null;
        Refresh();
    }

    /// <summary>Opens the shared preset gallery; what it installs shows in the list at once.</summary>
    [RelayCommand]
    private void OpenGallery()
    {
        var model = new PresetGalleryViewModel(new PresetGalleryClient(), _store, _loc, PresetGalleryViewModel.CurrentVersion,
            OpenUriAsync, _ => Refresh());
        var window = new PresetGalleryWindow { DataContext = model };
        window.Closed += (_, _) => model.Dispose();
        Show(window);
        _ = model.LoadAsync();
    }

    /// <summary>Opens the export of presets for the gallery, the selected preset checked.</summary>
    [RelayCommand]
    private void ExportToGallery()
    {
        var window = new GalleryExportWindow();
        window.DataContext = new GalleryExportViewModel(_store, _loc, SelectedItem?.Preset, OpenUriAsync, async () =>
        {
            var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = "preset.json",
                DefaultExtension = "json",
            });
            return file?.TryGetLocalPath() ?? "";
        });
        Show(window);
    }

    private static void Show(Window window)
    {
        if (AppHost.Get<WindowService>().Main is { } main)
            window.Show(main);
        else
            window.Show();
    }

    private static async Task OpenUriAsync(Uri uri)
    {
        if (AppHost.Get<WindowService>().Main is { } main)
            await main.Launcher.LaunchUriAsync(uri);
    }

    [RelayCommand]
    private void Save()
    {
        if (Editor is not { } editor || SelectedItem is not { } item)
            return;
        SaveError = editor.Validate();
        if (SaveError is not null)
        {
            SaveResult = false;
            ValidationFailed?.Invoke(this, EventArgs.Empty);
            return;
        }
        var index = _store.Presets.IndexOf(item.Preset);
        var saved = editor.Result();
        if (index < 0)
            _store.Presets.Add(saved);
        else
            _store.Presets[index] = saved;
        _store.SaveLibrary();
        Refresh(saved);
        SaveResult = true;
    }

    [RelayCommand]
    private void Revert() => OnSelectedItemChanged(SelectedItem);
}
