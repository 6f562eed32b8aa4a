/*
 * Presents the conversion engines and their offline packages as one page. The constructor copies
 * the four office-suite switches from settings, subscribes to the catalog's Changed event and
 * builds the Engines rows in catalog order. Package actions pass straight through to the download
 * service. Own-copy paths, priority order and switches are written into settings and saved at
 * once. Dispose must be called to drop the catalog subscription, because the catalog's event
 * otherwise keeps this view model reachable and rebuilding rows.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Conversion;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Translation;

namespace Pelritor.App.ViewModels.Pages;

public sealed partial class EnginesPageViewModel : ObservableObject, IDisposable
{
    private readonly UserDataStore _store;
    private readonly ConverterCatalog _catalog;
    private readonly ILocalizer _loc;
    private readonly EngineDownloadService _downloads;
    public ObservableCollection<EngineItemViewModel> Engines { get; } = [];

    public EnginesPageViewModel(UserDataStore store, ConverterCatalog catalog, ILocalizer loc, EngineDownloadService downloads)
    {
        _store = store;
        _catalog = catalog;
        _loc = loc;
        _downloads = downloads;
        // The backing fields are assigned directly rather than through the generated properties,
        // so the On…Changed handlers do not run and settings are not saved again during
        // construction.
        _libreOfficeForSlides = store.Settings.LibreOfficeForSlides;
        _libreOfficeForHwp = store.Settings.LibreOfficeForHwp;
        _libreOfficeForDocuments = store.Settings.LibreOfficeForDocuments;
        _libreOfficeForSheets = store.Settings.LibreOfficeForSheets;
        // The subscription must come before Reload so that a change raised after the first build
        // still refreshes the rows.
        catalog.Changed += OnCatalogChanged;
        Reload();
    }

    /// <summary>
    /// These are the download service's own state objects, so progress and status changes made
    /// there show here without copying.
    /// </summary>
    public IReadOnlyList<EnginePackageState> Packages => _downloads.Packages;

    // Several packages can be installed at once (OCR and the translator, for
    // instance); cancelling one must not be able to stop another.
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task Install(EnginePackageState package) => _downloads.InstallAsync(package, null);

    [RelayCommand]
    private void Cancel(EnginePackageState package) => _downloads.Cancel(package);

    /// Install a package that is carried on a USB stick, from the files the
    /// user chose. Nothing is downloaded in that case.
    public Task InstallFromFilesAsync(EnginePackageState package, IReadOnlyList<string> files) => _downloads.InstallAsync(package, files);

    /// Offline packages: save copies of the download files to a folder the
    /// user chooses, so they can be put on a USB stick.
    public Task<(bool ok, string folder)> SaveFilesAsync(EnginePackageState package, string folder) => _downloads.SaveFilesAsync(package, folder);

    /// The plain addresses behind an offline package, for the selectable text
    /// box shown on touch devices (where dragging links does not work).
    public static string DownloadLinks(EnginePackageState package) => EngineDownloads.DownloadList(package.Package, EngineDownloads.Components);

    /// Remove the package's copy Pelritor installed, or stop using a copy it
    /// found on this device.
    public string Remove(EnginePackageState package) => _downloads.Uninstall(package);

    /// The secondary rescue action, offered next to Remove.
    public Task<string> UseOtherCopyAsync(EnginePackageState package, string folder) => _downloads.UseOtherCopyAsync(package, folder);

    /// Ask Pelritor to use a copy already on this device, found by looking in
    /// the folder the user points at. Returns false when that folder holds
    /// none of the package's programmes.
    public bool UseOwnCopy(EnginePackageState package, string path)
    {
        // A null result means the folder holds none of the package's programs, and nothing is
        // recorded in that case.
        if (EngineEnvironment.FolderWithPrograms(package.Package.Id, path) is null)
        {
            return false;
        }
        // The indexer replaces any path chosen earlier for the same package id, so each package
        // has at most one own copy.
        _store.Settings.EngineOwnCopies[package.Package.Id] = path;
        _store.SaveSettings();
        return true;
    }

    public void StopUsingOwnCopy(EnginePackageState package)
    {
        // Remove returns false when no own copy was recorded, and the settings file is then left
        // untouched.
        if (_store.Settings.EngineOwnCopies.Remove(package.Package.Id))
        {
            _store.SaveSettings();
        }
    }

    /// <summary>
    /// Reload clears and refills a bound collection, so it is posted to the UI dispatcher rather
    /// than run on whatever thread raised the event.
    /// </summary>
    private void OnCatalogChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(Reload);

    public void Dispose() => _catalog.Changed -= OnCatalogChanged;

    private void Reload()
    {
        // Every row is rebuilt, so row objects held from before a reload are no longer in Engines.
        // MoveTo then finds them at index -1 and refuses them.
        Engines.Clear();
        foreach (var converter in _catalog.Ordered)
        {
            Engines.Add(new EngineItemViewModel(converter, _catalog.StatusOf(converter), _loc));
        }
    }

    // Priority is decided by position alone (first claim wins), so moving a
    // row is the whole mechanism.
    [RelayCommand]
    private void MoveUp(EngineItemViewModel item) => Move(item, -1);

    [RelayCommand]
    private void MoveDown(EngineItemViewModel item) => Move(item, 1);

    // Forgets the known system copies, refreshes the package states and
    // rescans the converters. When animations are on, the command runs for at
    // least a short moment so the spinning button is noticed.
    [RelayCommand]
    private async Task Recheck()
    {
        // The delay starts before the work so the two overlap. With 900 ms and animations on, a
        // recheck whose work takes 300 ms still ends after 900 ms, and with animations off it ends
        // as soon as the work is started.
        var shown = Task.Delay(Motion.Enabled ? MinimumRecheckTime : TimeSpan.Zero);
        // Known system copies are forgotten before the package states are refreshed, so the
        // refresh does not work from the old list.
        EngineEnvironment.ForgetSystemCopies();
        _downloads.RefreshStatus();
        // The translator's scan is off the startup path, so a recheck runs it
        // itself.
        _ = Task.Run(TranslatorConverter.PerformCheck);
        _catalog.Refresh();
        // This check is not awaited, so the command finishes after the minimum time even while the
        // background check is still running.
        _catalog.CheckInBackgroundAsync();
        await shown;
    }

    private void Move(EngineItemViewModel item, int delta)
    {
        // An out-of-range target makes MoveTo return false, and no save follows. The first row
        // moved up gives -1, and the last row moved down gives Count.
        if (MoveTo(item, Engines.IndexOf(item) + delta))
        {
            SavePriority();
        }
    }

    /// Move a row to an index, without saving; a drag can pass over several
    /// rows, and saving each step would thrash the settings file.
    public bool MoveTo(EngineItemViewModel item, int index)
    {
        var from = Engines.IndexOf(item);
        // This rejects a row not in the list, a target outside 0..Count-1 and a move onto the
        // row's own position.
        if (from < 0 || index < 0 || index >= Engines.Count || index == from)
        {
            return false;
        }
        Engines.Move(from, index);
        return true;
    }

    public void SavePriority()
    {
        // The saved priority is the converter ids in current row order, replacing the whole
        // previous list.
        _store.Settings.EnginePriority = Engines.Select(e => e.Converter.Id).ToList();
        _store.SaveSettings();
    }

    [ObservableProperty]
    private bool _libreOfficeForSlides;

    [ObservableProperty]
    private bool _libreOfficeForHwp;

    [ObservableProperty]
    private bool _libreOfficeForDocuments;

    [ObservableProperty]
    private bool _libreOfficeForSheets;

    // Each switch is saved as soon as it changes.
    partial void OnLibreOfficeForSlidesChanged(bool value)
    {
        _store.Settings.LibreOfficeForSlides = value;
        _store.SaveSettings();
    }

    partial void OnLibreOfficeForHwpChanged(bool value)
    {
        _store.Settings.LibreOfficeForHwp = value;
        _store.SaveSettings();
    }

    partial void OnLibreOfficeForDocumentsChanged(bool value)
    {
        _store.Settings.LibreOfficeForDocuments = value;
        _store.SaveSettings();
    }

    partial void OnLibreOfficeForSheetsChanged(bool value)
    {
        _store.Settings.LibreOfficeForSheets = value;
        _store.SaveSettings();
    }

    /// <summary>
    /// Used only when animations are enabled.
    /// </summary>
    private static readonly TimeSpan MinimumRecheckTime = TimeSpan.FromMilliseconds(900);
}
