/*
 * Looks for a newer release when created, offers it, downloads it with its signature, checks the
 * signature against the project's public key (UpdateSignature) and starts the downloaded setup.
 * The release list is read from the server the PELRITOR_UPDATE_SERVER setting names (the
 * project's release server when unset); Step, LatestVersion and DownloadPercent drive
 * UpdateProgressWindow.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Pelritor.App.Views;
using Pelritor.Core.Localization;

namespace Pelritor.App.Services;

/// <summary>Where an update stands.</summary>
public enum UpdateStep { Idle, Downloading, Installing, Cancelled, Failed }

/// <summary>How strongly a release asks to be installed; ordered so the strictest is the highest.</summary>
public enum UpdateLevel { Optional, Recommended, Required }

/// <summary>Which of the service's properties the update texts are made from.</summary>
public static class UpdateTexts
{
    public static bool Affects(string? property) =>
        property is null or nameof(UpdateService.Step) or nameof(UpdateService.DownloadPercent) or nameof(UpdateService.LatestVersion);
}

public sealed partial class UpdateService : ObservableObject
{
    /// <summary>The running version, as three parts.</summary>
    public static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The project's repository (issues, format requests).</summary>
    public const string RepositoryUrl = "https://github.com/pelritor/pelritor";

    /// <summary>The setting that points the service at another release server (e.g. the stand-in in stubs/update-server).</summary>
    public const string ServerSetting = "PELRITOR_UPDATE_SERVER";

    /// <summary>The key the releases are signed with: base64 of a DER SubjectPublicKeyInfo (P-256).
    /// The first commit held no release key: this is the public half of the TEST key in
    /// stubs/update-server/test-key.pem, which the stand-in server signs with. Put the project's
    /// release key here before shipping; any other key's signature is refused.</summary>
    internal const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzi2zhDJzfXJR/NmmByilifpLIVf9eqeaTM5BvtaH9p3WNEQrvXV2VoBXDe6Xm86O4pl+lRGQHIKJmO2J4sj4Vg==";

    readonly ILocalizer _loc;
    readonly ILogger<UpdateService> _log;
    CancellationTokenSource? _download;
    Release? _release;

    [ObservableProperty] private string? _latestVersion;
    [ObservableProperty] private UpdateStep _step;
    [ObservableProperty] private int _downloadPercent;
    [ObservableProperty] private UpdateLevel _level = UpdateLevel.Recommended;
    [ObservableProperty] private IReadOnlyList<ReleaseNote> _notes = [];

    public UpdateService(LocalizationService loc, ILogger<UpdateService> log)
    {
        _loc = loc;
        _log = log;
        _ = CheckAndOfferAsync();
    }

    /// <summary>The release list's address.</summary>
    internal static string ReleasesUrl =>
        (Environment.GetEnvironmentVariable(ServerSetting) is { Length: > 0 } server
            ? server
            : RepositoryUrl.Replace("https://github.com/", "https://api.github.com/repos/")).TrimEnd('/') + "/releases";

    /// <summary>Parses "v1.2.3", "1.2" or "1.2.3-beta" into a version; the suffix is ignored.</summary>
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;
        var plain = text.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        if (!Version.TryParse(plain, out var parsed)) return false;
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return true;
    }

    /// <summary>Whether <paramref name="candidate"/> parses and is newer than <paramref name="current"/>.</summary>
    public static bool IsNewer(string? candidate, string? current) =>
        TryParse(candidate, out var c) && (!TryParse(current, out var now) || c > now);

    async Task CheckAndOfferAsync()
    {
        try
        {
            if (await CheckAsync() is not { } latest) return;
            Dispatcher.UIThread.Post(() =>
            {
                var caption = _loc.Format("general.update_available", latest)
                    + string.Concat(Notes.SelectMany(n => n.In(_loc.Language)).Select(r => "\n• " + r));
                new EngineUpdateNoticeWindow(caption, () => _ = InstallAsync()).Show();
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
        {
            _log.LogInformation("No update check: {Message}", ex.Message);
        }
    }

    /// <summary>Reads the release list; the newest release newer than this one, or null.</summary>
    public async Task<string?> CheckAsync(CancellationToken ct = default)
    {
        using var http = Client();
        var releases = await http.GetFromJsonAsync<List<Release>>(ReleasesUrl, ct) ?? [];
        var newest = releases.Where(r => !r.Draft && IsNewer(r.Tag, CurrentVersion))
            .OrderByDescending(r => TryParse(r.Tag, out var v) ? v : new Version()).FirstOrDefault();
        if (newest is null) return null;
        _release = newest;
        TryParse(newest.Tag, out var version);
        Notes = ReleaseNotes.Between(releases.Select(r => (r.Tag, r.Body)), CurrentVersion, newest.Tag);
        Level = ReleaseNotes.Highest(Notes);
        LatestVersion = version.ToString(3);
        _log.LogInformation("Update {Version} offered ({Level})", LatestVersion, Level);
        return LatestVersion;
    }

    /// <summary>Shows the progress window, downloads the offered release, checks its signature and starts it.</summary>
    public async Task InstallAsync()
    {
        // The window closes itself while the step is Idle.
        Step = UpdateStep.Downloading;
        DownloadPercent = 0;
        new UpdateProgressWindow(this, _loc).Show();
        _download = new CancellationTokenSource();
        try
        {
            var path = await DownloadAsync(_download.Token);
            Step = UpdateStep.Installing;
            _log.LogInformation("Update saved to {Path}; starting it", path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (OperationCanceledException)
        {
            Step = UpdateStep.Cancelled;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _log.LogWarning(ex, "The update failed");
            Step = UpdateStep.Failed;
        }
    }

    /// <summary>Downloads the offered release's file and its signature; the saved file's path.
    /// Throws <see cref="UpdateVerificationException"/> when the signature is not the project's.</summary>
    public async Task<string> DownloadAsync(CancellationToken ct = default)
    {
        var asset = _release?.Assets.FirstOrDefault(a => !a.Name.EndsWith(UpdateSignature.Extension, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("No update file is offered");
        var signature = _release.Assets.FirstOrDefault(a => a.Name.Equals(asset.Name + UpdateSignature.Extension, StringComparison.OrdinalIgnoreCase))
            ?? throw new UpdateVerificationException($"{asset.Name} comes without a signature");

        using var http = Client();
        using var response = await http.GetAsync(asset.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? asset.Size;
        var data = new MemoryStream();
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                data.Write(buffer, 0, read);
                if (total > 0) DownloadPercent = (int)Math.Min(100, data.Length * 100 / total);
            }
        }
        var sig = await http.GetStringAsync(signature.Url, ct);
        if (!UpdateSignature.Verify(data.ToArray(), sig, PublicKey))
            throw new UpdateVerificationException($"The signature of {asset.Name} is not the project's");

        var folder = Path.Combine(Path.GetTempPath(), "Pelritor-update");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(asset.Name));
        await File.WriteAllBytesAsync(path, data.ToArray(), ct);
        return path;
    }

    /// <summary>Stops a running download.</summary>
    public void Cancel() => _download?.Cancel();

    static HttpClient Client()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Pelritor/" + CurrentVersion);
        return http;
    }

    internal sealed record Release(
        [property: JsonPropertyName("tag_name")] string Tag,
        [property: JsonPropertyName("body")] string? Body,
        [property: JsonPropertyName("draft")] bool Draft,
        [property: JsonPropertyName("assets")] List<Asset> Assets);

    internal sealed record Asset(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("browser_download_url")] string Url);
}
