using System.Collections.ObjectModel;
using System.Security.Cryptography;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Gallery;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels;

/// <summary>Details pane of the preset gallery: title, author, stats, images, the summary of the
/// preset list — computed by the app's own validator, never by the server — and the install action
/// with its integrity check and warning acknowledgement.</summary>
public sealed partial class PresetGalleryDetailViewModel : ObservableObject, IDisposable
{
    /// <summary>Images are decoded at this edge length on the client.</summary>
    public const int ImageEdge = 1280;

    private readonly PresetGalleryClient _client;
    private readonly UserDataStore _store;
    private readonly ILocalizer _loc;
    private readonly Func<Uri, Task> _open;
    private readonly Action<GalleryInstallResult> _installed;
    private readonly CancellationTokenSource _cancel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Description))]
    private GalleryText _text;

    /// <summary>The “by {0}” line; empty when the preset has no author.</summary>
    public string Byline { get; }

    /// <summary>The title, translated when there is a translation.</summary>
    public string Title => Text.Title;

    /// <summary>The description, translated when there is a translation.</summary>
    public string Description => Text.Description;

    /// <summary>Reads title and description again for the current language.</summary>
    public void ShowLanguage() => Text = GalleryText.Of(Entry, _loc);

    /// <summary>The tags exactly as shown (never translated, published by the author).</summary>
    public IReadOnlyList<string> Tags => Entry.Tags;

    /// <summary>“{0} likes · {1} downloads”; empty when the server delivers no counters.</summary>
    public string Stats { get; }

    /// <summary>True when the server delivers counters.</summary>
    public bool HasStats => Stats.Length > 0;

    /// <summary>The author's license line.</summary>
    public string License { get; }

    /// <summary>The images; rendered from the host asynchronously.</summary>
    public ObservableCollection<PresetGalleryImageViewModel> Images { get; } = [];

    /// <summary>The image shown large.</summary>
    [ObservableProperty]
    private PresetGalleryImageViewModel? _shownImage;

    /// <summary>True when there is more than one image (for the selection row).</summary>
    public bool HasSeveralImages => Images.Count > 1;

    /// <summary>The sentence with the new donut, null while it is being computed.</summary>
    [ObservableProperty]
    private string? _donut;

    /// <summary>The preset list, in file order.</summary>
    public ObservableCollection<PresetGallerySummary> Presets { get; } = [];

    /// <summary>True when the install action may be attempted.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private bool _installable;

    /// <summary>What keeps it from being installed (or the loading message), null when it may.</summary>
    [ObservableProperty]
    private string? _summaryNote;

    /// <summary>The state of the install button.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    [NotifyPropertyChangedFor(nameof(IsInstalling))]
    private GalleryInstallState _installState;

    /// <summary>The single status line below the button (success or error); replaces itself.</summary>
    [ObservableProperty]
    private string? _installMessage;

    /// <summary>True when the check reported any warnings.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHighWarnings))]
    private bool _hasWarnings;

    /// <summary>The non-blocking warnings, in the order the check reported them.</summary>
    public ObservableCollection<PresetGalleryWarning> Warnings { get; } = [];

    /// <summary>True when any warning is of high severity.</summary>
    public bool HasHighWarnings => Warnings.Any(static w => w.IsHigh);

    /// <summary>True while the install runs.</summary>
    public bool IsInstalling => InstallState == GalleryInstallState.Installing;

    /// <summary>True when the user has accepted the warnings.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private bool _warningsAccepted;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        InstallState = GalleryInstallState.Installing;
        byte[] bytes;
        try { bytes = await _client.GetPresetAsync(Entry, _cancel.Token); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or InvalidDataException)
        {
            InstallState = GalleryInstallState.Ready;
            InstallMessage = _loc["gallery.download_failed"];
            return;
        }

        // The installer checks the bytes against the register's SHA-256 before anything is saved.
        GalleryInstallResult installed = GalleryInstaller.Install(_store, bytes, Entry.Sha256, _loc.DisplayName, _loc.DisplayName);
        if (installed.Ok)
        {
            InstallState = GalleryInstallState.Done;
            InstallMessage = _loc.Format("gallery.installed", installed.Presets.Count);
            _installed(installed);
        }
        else
        {
            InstallState = GalleryInstallState.Failed;
            InstallMessage = _loc.Format("gallery.not_installable", installed.Errors[0].ToString());
        }
    }

    private bool CanInstall() => Installable
        && (!HasHighWarnings || WarningsAccepted)
        && InstallState is not (GalleryInstallState.Done or GalleryInstallState.Installing);

    [RelayCommand]
    private Task OpenCommentsAsync()
        => Entry.Discussion is { } id ? _open(PresetGalleryClient.DiscussionUri(id)) : Task.CompletedTask;

    [RelayCommand]
    private void ShowImage(PresetGalleryImageViewModel image) => ShownImage = image;

    internal PresetGalleryDetailViewModel(GalleryEntry entry, PresetGalleryClient client, UserDataStore store, ILocalizer loc,
        Func<Uri, Task> open, Action<GalleryInstallResult> installed, CancellationToken closing)
    {
        Entry = entry;
        _client = client;
        _store = store;
        _loc = loc;
        _open = open;
        _installed = installed;
        _cancel = CancellationTokenSource.CreateLinkedTokenSource(closing);

        Byline = entry.Author.Length == 0 ? "" : loc.Format("gallery.by", entry.Author);
        License = loc.Format("gallery.license", entry.Author.Length == 0 ? "?" : entry.Author);
        _text = GalleryText.Of(entry, loc);
        Stats = entry.HasStats
            ? string.Join(" · ", loc.Format("gallery.likes", entry.Stats.Likes.ToString("N0")),
                loc.Format("gallery.downloads", entry.Stats.Downloads.ToString("N0")))
            : "";
    }

    /// <summary>The gallery entry shown.</summary>
    public GalleryEntry Entry { get; }

    /// <summary>Builds the details: first the checks of the preset, then the images.</summary>
    public async Task LoadAsync()
    {
        CancellationToken token = _cancel.Token;
        SummaryNote = _loc["gallery.loading_details"];
        await LoadSummaryAsync(token);
        if (token.IsCancellationRequested) return;
        await LoadImagesAsync();
    }

    /// <summary>Reads the images offered for the language requested and replaces the set already
    /// on screen; decoding happens off the UI thread.</summary>
    public async Task LoadImagesAsync()
    {
        CancellationToken token = _cancel.Token;
        IReadOnlyList<string> paths = Entry.ImagesFor(_loc.Language);
        if (paths.SequenceEqual(_imagePaths) || token.IsCancellationRequested) return;
        _imagePaths = paths;

        int previous = ShownImage is { } shown ? Images.IndexOf(shown) : 0;
        foreach (PresetGalleryImageViewModel stale in Images) stale.Bitmap?.Dispose();
        Images.Clear();
        for (int i = 0; i < paths.Count; i++)
        {
            Images.Add(new PresetGalleryImageViewModel(_loc.Format("gallery.image", i + 1, paths.Count)));
        }
        ShownImage = Images.Count == 0 ? null : Images[Math.Clamp(previous, 0, Images.Count - 1)];
        OnPropertyChanged(nameof(HasSeveralImages));

        List<PresetGalleryImageViewModel> set = [.. Images];
        for (int i = 0; i < paths.Count && !token.IsCancellationRequested && ReferenceEquals(_imagePaths, paths); i++)
        {
            try
            {
                byte[] data = await _client.GetImageAsync(Entry, paths[i], token);
                Bitmap? bitmap = await Task.Run(() => GalleryBitmaps.Decode(data, ImageEdge), token);
                if (token.IsCancellationRequested || !ReferenceEquals(_imagePaths, paths)) bitmap?.Dispose();
                else set[i].Bitmap = bitmap;
            }
            // A failed image stays dashed; the rest keep coming.
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                or IOException or InvalidDataException or ArgumentException) { }
        }
    }

    IReadOnlyList<string> _imagePaths = [];

    private async Task LoadSummaryAsync(CancellationToken token)
    {
        byte[] bytes;
        try { bytes = await _client.GetPresetAsync(Entry, token); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or InvalidDataException)
        {
            SummaryNote = token.IsCancellationRequested ? null : _loc["gallery.download_failed"];
            return;
        }
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), Entry.Sha256, StringComparison.Ordinal))
        {
            SummaryNote = _loc["gallery.mismatch"];
            return;
        }

        PresetCheckResult check = Pelritor.Core.Gallery.SharedBundleCheck.Check(bytes);
        PresetBundle? bundle = check.Bundle;
        if (bundle is null)
        {
            SummaryNote = _loc.Format("gallery.not_installable", check.Errors.FirstOrDefault()?.ToString() ?? "");
            return;
        }
        foreach (Pelritor.Core.Presets.Preset preset in bundle.Presets) Presets.Add(GallerySummaries.Describe(preset, bundle.Presets, _loc));

        var profile = bundle.Profiles.FirstOrDefault();
        Donut = profile is null ? _loc["gallery.donut_none"]
            : _loc.Format("gallery.donut_new", _loc.DisplayName(profile),
                profile.Extensions.Count == 0 ? _loc["gallery.donut_mixed"]
                    : string.Join(", ", profile.Extensions.Take(8).Select(e => e.ToUpperInvariant())) + (profile.Extensions.Count > 8 ? " …" : ""));

        foreach (var warning in check.Derived?.Warnings ?? [])
            Warnings.Add(new PresetGalleryWarning(warning.Code, _loc["gallery.warning." + warning.Code], warning.Severity == "high"));
        HasWarnings = Warnings.Count > 0;
        OnPropertyChanged(nameof(HasHighWarnings));

        SummaryNote = null;
        Installable = true;
    }

    public void Dispose()
    {
        _cancel.Cancel();
        _cancel.Dispose();
        foreach (PresetGalleryImageViewModel image in Images) { image.Bitmap?.Dispose(); image.Bitmap = null; }
    }
}

public enum GalleryInstallState { Ready, Installing, Done, Failed }
