/*
 * Downloads engine packages into one root folder, checks each file's SHA-256, puts it in place,
 * and records its version. InstallAsync walks the package's components in order. For each one it
 * skips any already recorded at the listed version and present on disk. Otherwise it calls
 * DownloadAsync into a ".part" file, CheckAsync on that file, then Place. It writes the version
 * record only after Place succeeds. IsInstalled and Uninstall use the same Target path and the
 * same record folder, so all three agree on what "installed" means.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace Pelritor.Engines.Infrastructure;

/// <summary>
/// Downloads engine packages into a folder, checks each file against its SHA-256 before it is used, and records
/// what is installed at which version. A zip component unpacks into <c>root/&lt;id&gt;</c>; a data file goes to
/// <c>root/&lt;name&gt;/&lt;name.ext&gt;</c>, named as the server names it.
/// </summary>
public sealed class EngineInstaller(HttpClient http, string root, IReadOnlyDictionary<string, EngineComponent> components)
{
    /// <summary>
    /// Folder under the root holding one text file per component id; each file contains the
    /// installed version.
    /// </summary>
    private const string Records = ".installed";

    public static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        // Sends "Pelritor/" plus the assembly's three-part version as the user agent; with no
        // assembly version the text is just "Pelritor/".
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Pelritor/" + typeof(EngineInstaller).Assembly.GetName().Version?.ToString(3));
        return client;
    }

    /// <summary>Every component of the package is on disk at the version listed now.</summary>
    public bool IsInstalled(EnginePackage package) =>
        package.Components.All(id => components.TryGetValue(id, out var component)
            && InstalledVersion(root, id) == component.Version
            && (File.Exists(Target(component)) || Directory.Exists(Target(component))));

    /// <summary>The version recorded for an installed component, or null.</summary>
    internal static string? InstalledVersion(string root, string componentId)
    {
        var record = Path.Combine(root, Records, componentId);
        try
        {
            // Trimmed so that a trailing newline in the record still compares equal to the
            // catalogue version; an I/O error reads as "not installed".
            return File.Exists(record) ? File.ReadAllText(record).Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public async Task InstallAsync(EnginePackage package, IProgress<EngineInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        // An id the component map lacks throws KeyNotFoundException here, before anything is
        // downloaded.
        var wanted = package.Components.Select(id => components[id]).ToList();
        // Math.Max keeps the divisor at least 1, so a catalogue listing zero sizes still gives
        // fractions rather than a division by zero.
        long total = Math.Max(1, wanted.Sum(c => c.Size));
        long done = 0;
        var downloads = Directory.CreateDirectory(Path.Combine(root, ".download")).FullName;
        foreach (var component in wanted)
        {
            if (InstalledVersion(root, component.Id) == component.Version
                && (File.Exists(Target(component)) || Directory.Exists(Target(component))))
            {
                // Skipped components still count toward progress; with sizes 100 and 200 and the
                // first already present, the bar starts at 100/300.
                done += component.Size;
                continue;
            }

            var file = Path.Combine(downloads, component.Id + ".part");
            try
            {
                long before = done;
                await DownloadAsync(component, file, bytes =>
                {
                    // The download reports its own byte count, added to what was done before it:
                    // 100 done plus 40 received gives 140/300, about 0.47.
                    done = before + bytes;
                    progress?.Report(new EngineInstallProgress(EngineInstallStage.Downloading, component.Id,
                        Math.Min(1, done / (double)total), done, total));
                }, cancellationToken);
                await CheckAsync(component, file, cancellationToken);
                progress?.Report(new EngineInstallProgress(
                    component.Kind == "zip" ? EngineInstallStage.Unpacking : EngineInstallStage.Copying,
                    component.Id, Math.Min(1, done / (double)total), done, total));
                Place(package, component, file);
            }
            finally
            {
                // The partial file is removed whether the download, check or placing failed or
                // succeeded.
                File.Delete(file);
            }

            Directory.CreateDirectory(Path.Combine(root, Records));
            // Written last and not cancellable, so a cancel cannot leave a placed component
            // without its record; a failed step leaves no record, and the component downloads
            // again next time.
            await File.WriteAllTextAsync(Path.Combine(root, Records, component.Id), component.Version, CancellationToken.None);
        }
        // Final report at full progress, under the package id rather than a component id.
        progress?.Report(new EngineInstallProgress(EngineInstallStage.Copying, package.Id, 1, total, total));
    }

    /// <summary>Removes the package's components; files held open by a running engine throw <see cref="EngineBusyException"/>.</summary>
    public void Uninstall(EnginePackage package)
    {
        foreach (var id in package.Components)
        {
            if (!components.TryGetValue(id, out var component)) continue;
            try
            {
                // The record goes first, so a delete that fails partway leaves the component
                // counted as not installed.
                File.Delete(Path.Combine(root, Records, id));
                var target = Target(component);
                // A data file lives alone in root/<name>/, so its whole parent folder is removed.
                if (component.Kind == "zip") DeleteFolder(target);
                else DeleteFolder(Path.GetDirectoryName(target)!);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new EngineBusyException(package.Id, e);
            }
        }
    }

    /// <summary>Deletes a folder with everything in it, read-only files too; a missing folder is nothing to do.</summary>
    public static void DeleteFolder(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            // Directory.Delete refuses read-only files, so every file's attributes are cleared
            // first.
            File.SetAttributes(file, FileAttributes.Normal);
        }
        Directory.Delete(folder, recursive: true);
    }

    private string Target(EngineComponent component)
    {
        if (component.Kind == "zip") return Path.Combine(root, component.Id);
        var name = Path.GetFileName(new Uri(component.Url).LocalPath);
        // A data file's folder is its server file name without extension: a URL ending "voice.bin"
        // gives root/voice/voice.bin.
        return Path.Combine(root, Path.GetFileNameWithoutExtension(name), name);
    }

    private async Task DownloadAsync(EngineComponent component, string file, Action<long> report,
        CancellationToken cancellationToken)
    {
        // Returns once the headers arrive, so the body is streamed to disk in chunks instead of
        // being held in memory.
        using var response = await http.GetAsync(component.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = File.Create(file);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
        {
            received += read;
            // A listed size of 0 turns off the cap; otherwise the download stops as soon as it
            // passes the listed size.
            if (component.Size > 0 && received > component.Size)
                throw new InvalidDataException($"{component.Id}: the server sent more than its {component.Size} bytes.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            report(received);
        }
    }

    private static async Task CheckAsync(EngineComponent component, string file, CancellationToken cancellationToken)
    {
        await using var content = File.OpenRead(file);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(content, cancellationToken));
        // Convert.ToHexString yields upper case, so the comparison ignores case to accept
        // lower-case catalogue hashes.
        if (!hash.Equals(component.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{component.Id}: the download's checksum does not match; it was not installed.");
    }

    private void Place(EnginePackage package, EngineComponent component, string file)
    {
        var target = Target(component);
        try
        {
            if (component.Kind == "zip")
            {
                // Unpacking goes to a side folder first, so the old copy stays whole until the new
                // one has fully extracted; a staging folder left by an earlier stopped run is
                // cleared first.
                var staging = target + ".new";
                DeleteFolder(staging);
                ZipFile.ExtractToDirectory(file, staging);
                DeleteFolder(target);
                Directory.Move(staging, target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }
        }
        catch (UnauthorizedAccessException e)
        {
            // Access refused while replacing usually means a running engine holds a file, reported
            // as EngineBusyException.
            throw new EngineBusyException(package.Id, e);
        }
    }
}
