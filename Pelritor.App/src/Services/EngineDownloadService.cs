/*
 * Downloads and installs the engine packages of EngineDownloads' catalogue into the data folder's
 * engines folder (EngineInstaller checks each file's SHA-256 before it is used), or from files the
 * user carried over, and keeps one EnginePackageState per package that the engines page and the
 * engine setup window show. The server is the one the PELRITOR_ENGINE_SERVER setting names.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.App.Services;

/// <summary>One package as the user sees it: whether it is ready, its install's progress and error.</summary>
public sealed partial class EnginePackageState(EnginePackage package, string title, string description, string capabilities) : ObservableObject
{
    public EnginePackage Package { get; } = package;
    public string Title { get; } = title;
    public string Description { get; } = description;
    public string CapabilitiesLabel { get; } = capabilities;

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private string? _detail;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEnabled))]
    private bool _isInstalling;

    [ObservableProperty]
    private bool _isReady;

    [ObservableProperty]
    private bool _isSelected;

    public bool IsEnabled => !IsInstalling;

    internal CancellationTokenSource? Cancellation { get; set; }

    /// <summary>"12.3 MB": an amount of bytes in the largest unit that keeps it above 1.</summary>
    public static string FormatAmount(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var unit = 0;
        while (bytes >= 1024 && unit < units.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }
        return (unit == 0 ? bytes.ToString("0", CultureInfo.CurrentCulture) : bytes.ToString("0.#", CultureInfo.CurrentCulture)) + " " + units[unit];
    }

    public static string FormatBytes(long bytes) => FormatAmount(bytes);
}

public sealed class EngineDownloadService
{
    private readonly ConverterCatalog _catalog;
    private readonly UserDataStore _store;
    private readonly ILocalizer _loc;
    private readonly ILogger<EngineDownloadService> _log;

    public EngineDownloadService(ConverterCatalog catalog, UserDataStore store, ILocalizer loc, ILogger<EngineDownloadService> log)
    {
        _catalog = catalog;
        _store = store;
        _loc = loc;
        _log = log;
        Packages = EngineDownloads.Packages.Select(p =>
        {
            var (name, description) = EngineDownloads.Describe(p);
            return new EnginePackageState(p, name, description,
                string.Join(", ", p.Engines) + " · " + EnginePackageState.FormatBytes(p.Size));
        }).ToList();
        RefreshStatus();
    }

    public IReadOnlyList<EnginePackageState> Packages { get; }

    private static EngineInstaller Installer(HttpClient http) => new(http, EngineEnvironment.DownloadRoot, EngineDownloads.Components);

    /// <summary>Downloads and installs a package, or installs it from the files given (nothing is downloaded
    /// then); either way each file's SHA-256 must match the catalogue's.</summary>
    public async Task InstallAsync(EnginePackageState package, IReadOnlyList<string>? files)
    {
        if (package.IsInstalling)
            return;
        package.Error = null;
        if (files is null && EngineDownloads.Server is null)
        {
            package.Error = _loc.Format("engines.no_server", EngineDownloads.ServerSetting);
            return;
        }
        using var cancellation = new CancellationTokenSource();
        package.Cancellation = cancellation;
        package.Progress = 0;
        package.IsInstalling = true;
        try
        {
            using var http = files is null ? EngineInstaller.CreateHttpClient(TimeSpan.FromMinutes(30)) : new HttpClient(new LocalFiles(files));
            var progress = new Progress<EngineInstallProgress>(p => package.Progress = p.Fraction * 100);
            await Installer(http).InstallAsync(package.Package, progress, cancellation.Token);
            _log.LogInformation("Engine package {Id} installed", package.Package.Id);
        }
        catch (OperationCanceledException)
        {
            package.Error = _loc["engines.cancelled"];
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _log.LogWarning("Engine package {Id} not installed: {Message}", package.Package.Id, e.Message);
            package.Error = _loc.Format("engines.install_failed", e.Message);
        }
        finally
        {
            package.Cancellation = null;
            package.IsInstalling = false;
            RefreshStatus();
            _catalog.Refresh();
        }
    }

    public void Cancel(EnginePackageState package) => package.Cancellation?.Cancel();

    /// <summary>Stops using the user's own copy when one is set, else removes the downloaded copy; says what was done.</summary>
    public string Uninstall(EnginePackageState package)
    {
        var id = package.Package.Id;
        string message;
        if (_store.Settings.EngineOwnCopies.Remove(id))
        {
            _store.SaveSettings();
            message = _loc.Format("engines.own_copy_dropped", package.Title);
        }
        else
        {
            try
            {
                using var http = new HttpClient();
                Installer(http).Uninstall(package.Package);
                message = _loc.Format("engines.removed", package.Title);
            }
            catch (EngineBusyException)
            {
                message = _loc.Format("engines.busy", package.Title);
            }
        }
        RefreshStatus();
        _catalog.Refresh();
        return message;
    }

    /// <summary>Reads again which packages are installed, or used from the user's own copy.</summary>
    public void RefreshStatus()
    {
        using var http = new HttpClient();
        var installer = Installer(http);
        foreach (var package in Packages)
        {
            var id = package.Package.Id;
            if (EngineEnvironment.OwnCopyFolder(id) is { } own)
            {
                package.IsReady = true;
                package.Status = _loc["engines.own_copy"];
                package.Detail = own;
            }
            else if (installer.IsInstalled(package.Package))
            {
                package.IsReady = true;
                package.Status = _loc.Format("engines.installed", EngineVersions.Component(id));
                package.Detail = EngineEnvironment.FindBundled(id);
            }
            else
            {
                package.IsReady = false;
                package.Status = _loc["engines.not_installed"];
                package.Detail = null;
            }
        }
    }

    /// <summary>Saves the package's files, checked, into a folder, for installing on a device without a connection.</summary>
    public async Task<(bool ok, string folder)> SaveFilesAsync(EnginePackageState package, string folder)
    {
        if (EngineDownloads.Server is null)
        {
            package.Error = _loc.Format("engines.no_server", EngineDownloads.ServerSetting);
            return (false, folder);
        }
        try
        {
            using var http = EngineInstaller.CreateHttpClient(TimeSpan.FromMinutes(30));
            Directory.CreateDirectory(folder);
            foreach (var id in package.Package.Components)
            {
                var component = EngineDownloads.Components[id];
                var file = Path.Combine(folder, Path.GetFileName(new Uri(component.Url).LocalPath));
                await using (var output = File.Create(file))
                    await (await http.GetStreamAsync(component.Url)).CopyToAsync(output);
                await using var saved = File.OpenRead(file);
                if (!Convert.ToHexString(await SHA256.HashDataAsync(saved)).Equals(component.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    await saved.DisposeAsync();
                    File.Delete(file);
                    throw new InvalidDataException($"{id}: the download's checksum does not match; it was not saved.");
                }
            }
            return (true, folder);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            package.Error = _loc.Format("engines.install_failed", e.Message);
            return (false, folder);
        }
    }

    /// <summary>Uses the copy of the package's programs in a folder the user points at; says what was done.</summary>
    public async Task<string> UseOtherCopyAsync(EnginePackageState package, string folder)
    {
        if (await Task.Run(() => EngineEnvironment.FolderWithPrograms(package.Package.Id, folder)) is not { } found)
            return _loc.Format("engines.own_copy_none", folder);
        _store.Settings.EngineOwnCopies[package.Package.Id] = found;
        _store.SaveSettings();
        RefreshStatus();
        _catalog.Refresh();
        return _loc.Format("engines.own_copy_used", found);
    }

    /// <summary>Serves a package's download from the files the user chose, by file name.</summary>
    private sealed class LocalFiles(IReadOnlyList<string> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var name = Path.GetFileName(request.RequestUri!.LocalPath);
            var file = files.FirstOrDefault(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(file is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(File.OpenRead(file)) });
        }
    }
}
