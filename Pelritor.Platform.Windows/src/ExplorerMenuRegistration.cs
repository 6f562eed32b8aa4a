/*
 * The Windows 11 Explorer menu: a sparse MSIX package (ProductIdentity.ExplorerPackageFileName) whose
 * COM handler (ProductIdentity.ExplorerDllFileName) stays in the install folder, its external
 * location. Registering and removing go through PowerShell's Appx cmdlets; finding the registered
 * package goes through the package API of kernel32.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Pelritor.Core;
using Pelritor.Core.Platform;

namespace Pelritor.Platform.Windows;

/// <summary>How the registered Explorer menu package stands against the one in an install folder.</summary>
public enum ModernContextMenuState
{
    /// <summary>No package is registered.</summary>
    NotRegistered,

    /// <summary>The registered package is the folder's, at its version and this machine's architecture.</summary>
    Current,

    /// <summary>A package is registered, but another version or architecture than the folder's.</summary>
    Outdated,
}

/// <summary>A registered Explorer menu package.</summary>
/// <param name="FullName">The package full name: name_version_architecture_resource_publisher.</param>
/// <param name="Version">The package version.</param>
/// <param name="Architecture">x64, arm64, x86 or neutral.</param>
public sealed record ExplorerMenuPackage(string FullName, string Version, string Architecture);

/// <summary>Finding, registering and removing the Windows 11 Explorer menu package.</summary>
public static partial class ExplorerMenuRegistration
{
    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    private const int ERROR_CANCELLED = 1223;
    private const string ManifestNamespace = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";

    /// <summary>The modern menu exists from Windows 11 on.</summary>
    public static bool IsSupportedOs => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

    /// <summary>Whether the install folder holds the package and its handler.</summary>
    public static bool HasFiles(string folder) =>
        File.Exists(Path.Combine(folder, ProductIdentity.ExplorerPackageFileName))
        && File.Exists(Path.Combine(folder, ProductIdentity.ExplorerDllFileName));

    /// <summary>The package registered for the current user, or null.</summary>
    public static unsafe ExplorerMenuPackage? Find()
    {
        uint count = 0, length = 0;
        var result = GetPackagesByPackageFamily(ProductIdentity.ExplorerPackageFamilyName, ref count, null, ref length, null);
        if (result != ERROR_INSUFFICIENT_BUFFER || count == 0)
        {
            return null;
        }

        var names = new nint[count];
        var buffer = new char[length];
        fixed (nint* namePointers = names)
        fixed (char* text = buffer)
        {
            if (GetPackagesByPackageFamily(ProductIdentity.ExplorerPackageFamilyName, ref count, namePointers, ref length, text) != 0)
            {
                return null;
            }

            var fullName = new string((char*)names[0]);
            var parts = fullName.Split('_');
            return parts.Length < 3 ? null : new ExplorerMenuPackage(fullName, parts[1], parts[2]);
        }
    }

    /// <summary>Whether the registered package and the folder's package file are the same version, for this machine.</summary>
    public static ModernContextMenuState GetState(string installFolder)
    {
        if (Find() is not { } package)
        {
            return ModernContextMenuState.NotRegistered;
        }

        var file = Path.Combine(installFolder, ProductIdentity.ExplorerPackageFileName);
        return File.Exists(file) && package.Version == VersionOf(file)
               && !IsOtherArchitecture(package, RuntimeInformation.OSArchitecture.ToString())
            ? ModernContextMenuState.Current
            : ModernContextMenuState.Outdated;
    }

    /// <summary>Whether the package was built for another processor than <paramref name="architecture"/>.</summary>
    public static bool IsOtherArchitecture(ExplorerMenuPackage package, string architecture) =>
        !package.Architecture.Equals("neutral", StringComparison.OrdinalIgnoreCase)
        && !package.Architecture.Equals(architecture, StringComparison.OrdinalIgnoreCase);

    /// <summary>A script registering the package with the install folder as its external location, writing why it failed to <paramref name="errorFile"/>.</summary>
    /// <param name="forceApplicationShutdown">Whether Windows may close the programs (Explorer) holding the old package.</param>
    public static string BuildAddScript(string package, string installFolder, string errorFile, bool forceApplicationShutdown) =>
        Guarded($"Add-AppxPackage -Path {Quote(package)} -ExternalLocation {Quote(installFolder)}"
                + (forceApplicationShutdown ? " -ForceApplicationShutdown" : ""), errorFile);

    /// <summary>A script removing the package for the current user, writing why it failed to <paramref name="errorFile"/>.</summary>
    public static string BuildRemoveScript(string errorFile) =>
        Guarded($"Get-AppxPackage -Name {Quote(ProductIdentity.ExplorerPackageName)} | Remove-AppxPackage", errorFile);

    /// <summary>How to run a script in PowerShell, hidden, or elevated through the consent prompt.</summary>
    public static ProcessStartInfo CreateStartInfo(string script, bool elevated)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                        + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
            UseShellExecute = elevated,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        if (elevated)
        {
            start.Verb = "runas";
        }

        return start;
    }

    /// <summary>Removes the package; a declined consent prompt is a cancellation, not a failure.</summary>
    public static Task<ModernContextMenuResult> RemoveAsync(bool elevated) => Task.Run(async () =>
    {
        var errorFile = Path.Combine(Path.GetTempPath(), $"Pelritor-explorer-menu-{Guid.NewGuid():N}.txt");
        try
        {
            using var process = Process.Start(CreateStartInfo(BuildRemoveScript(errorFile), elevated));
            if (process is null)
            {
                return new ModernContextMenuResult(false, Error: "PowerShell did not start.");
            }

            await process.WaitForExitAsync().ConfigureAwait(false);
            if (process.ExitCode == 0)
            {
                return new ModernContextMenuResult(true);
            }

            var detail = File.Exists(errorFile) ? ShortenDeploymentError(await File.ReadAllTextAsync(errorFile).ConfigureAwait(false)) : "";
            return new ModernContextMenuResult(false, Error: detail.Length > 0 ? detail : $"PowerShell exit code {process.ExitCode}.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
        {
            return new ModernContextMenuResult(false, Cancelled: true);
        }
        catch (Win32Exception ex)
        {
            return new ModernContextMenuResult(false, Error: ex.Message);
        }
        finally
        {
            try
            {
                File.Delete(errorFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    });

    /// <summary>The deployment error's own sentences, without the pointer to the event log that follows them.</summary>
    public static string ShortenDeploymentError(string text)
    {
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .TakeWhile(line => !line.StartsWith("NOTE:", StringComparison.OrdinalIgnoreCase));
        var shortened = string.Join(" ", lines);
        return shortened.Length > 400 ? shortened[..400] + "…" : shortened;
    }

    private static string Guarded(string command, string errorFile) =>
        $"$ErrorActionPreference = 'Stop'\ntry {{ {command}; exit 0 }}\n"
        + $"catch {{ Set-Content -LiteralPath {Quote(errorFile)} -Value $_.Exception.Message -Encoding UTF8; exit 1 }}";

    /// <summary>A PowerShell single-quoted string.</summary>
    private static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    private static string? VersionOf(string package)
    {
        using var archive = ZipFile.OpenRead(package);
        using var manifest = archive.GetEntry("AppxManifest.xml")?.Open();
        return manifest is null ? null : (string?)XDocument.Load(manifest).Root?.Element(XName.Get("Identity", ManifestNamespace))?.Attribute("Version");
    }

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial int GetPackagesByPackageFamily(string familyName, ref uint count, nint* fullNames, ref uint bufferLength, char* buffer);
}
