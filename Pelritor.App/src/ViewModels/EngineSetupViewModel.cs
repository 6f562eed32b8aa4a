/*
 * The engine setup window: the download service's packages with those asked for ticked (the
 * setup's --install-engines), an Install command that installs the ticked ones that are not ready,
 * and how far that has come. Release drops the window's hold on the packages' events.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Localization;

namespace Pelritor.App.ViewModels;

public sealed partial class EngineSetupViewModel : ObservableObject
{
    private readonly EngineDownloadService _downloads;
    private readonly ILocalizer _loc;

    public EngineSetupViewModel(EngineDownloadService downloads, ILocalizer loc, IEnumerable<string> selected)
    {
        _downloads = downloads;
        _loc = loc;
        var wanted = selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var package in Packages)
        {
            package.IsSelected = wanted.Contains(package.Package.Id) && !package.IsReady;
            package.PropertyChanged += OnPackageChanged;
        }
    }

    public IReadOnlyList<EnginePackageState> Packages => _downloads.Packages;

    public event EventHandler? CloseRequested;

    /// <summary>Install stays offered while a package is not ready and none is being installed.</summary>
    public bool ShowInstall => Packages.Any(p => !p.IsReady) && !Packages.Any(p => p.IsInstalling);

    /// <summary>While packages download, closing leaves them downloading.</summary>
    public string CloseLabel => Packages.Any(p => p.IsInstalling) ? _loc["setup.background"] : _loc["common.close"];

    public string ProgressLabel => _loc.Format("setup.progress", Packages.Count(p => p.IsReady), Packages.Count);

    [RelayCommand]
    private Task Install() =>
        Task.WhenAll(Packages.Where(p => p.IsSelected && !p.IsReady).Select(p => _downloads.InstallAsync(p, null)));

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    public void Release()
    {
        foreach (var package in Packages)
            package.PropertyChanged -= OnPackageChanged;
    }

    private void OnPackageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(EnginePackageState.IsReady) or nameof(EnginePackageState.IsInstalling))
        {
            OnPropertyChanged(nameof(ShowInstall));
            OnPropertyChanged(nameof(CloseLabel));
            OnPropertyChanged(nameof(ProgressLabel));
        }
    }
}
