using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Pelritor.Core.Settings;

namespace Pelritor.Engines.Infrastructure;

/// <summary>
/// Where the engines' outside programs are: the user's own copy (chosen on the engines page), then
/// the copy Pelritor downloaded, then the one on PATH.
/// </summary>
public sealed class EngineEnvironment
{
    private static string _dataFolder = UserDataStore.DefaultDirectory;
    private static readonly ConcurrentDictionary<string, string?> SystemCopies = new(StringComparer.Ordinal);

    /// <summary>The programs each package brings, for finding them in a folder the user points at.</summary>
    private static readonly Dictionary<string, string[]> Programs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ffmpeg"] = ["ffmpeg.exe", "ffprobe.exe"],
        ["tesseract"] = ["tesseract.exe"],
        ["exiftool"] = ["exiftool.exe"],
        ["weasyprint"] = ["weasyprint.exe"],
        ["whisper"] = ["whisper-cli.exe"],
        ["upscayl-bin"] = ["upscayl-bin.exe"],
        ["libreoffice"] = ["soffice.exe"],
        ["7zip"] = ["7zz.exe", "7z.exe"],
        ["ghostscript"] = ["gswin64c.exe", "gs.exe"],
    };

    public EngineEnvironment(string dataFolder)
    {
        DataFolder = dataFolder;
        _dataFolder = dataFolder;
    }

    public string DataFolder { get; }

    /// <summary>The folder downloaded engines are installed in, one subfolder each.</summary>
    public static string DownloadRoot => Path.Combine(_dataFolder, "engines");

    /// <summary>The file name of a program on this system: <c>ffplay.exe</c> is <c>ffplay</c> off Windows.</summary>
    public static string ProgramName(string windowsName) =>
        OperatingSystem.IsWindows() || !windowsName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? windowsName
            : windowsName[..^4];

    /// <summary>The folder of the user's own copy of an engine, as set on the engines page.</summary>
    public static string? OwnCopyFolder(string id)
    {
        var settings = Path.Combine(_dataFolder, "settings.json");
        if (!File.Exists(settings)) return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(settings));
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!property.Name.Equals("EngineOwnCopies", StringComparison.OrdinalIgnoreCase)
                    || property.Value.ValueKind != JsonValueKind.Object) continue;
                foreach (var copy in property.Value.EnumerateObject())
                {
                    if (copy.Name.Equals(id, StringComparison.OrdinalIgnoreCase) && copy.Value.GetString() is { } folder)
                        return folder;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
        }
        return null;
    }

    /// <summary>The program in the user's own copy of an engine.</summary>
    public static string? OwnProgram(string id, string windowsName) =>
        OwnCopyFolder(id) is { } folder ? FindIn(folder, Names(id, windowsName)) : null;

    /// <summary>The downloaded copy's folder, or null when the engine was not downloaded.</summary>
    public static string? FindBundled(string id)
    {
        var folder = Path.Combine(DownloadRoot, id);
        return Directory.Exists(folder) ? folder : null;
    }

    /// <summary>The program in the copy Pelritor downloaded.</summary>
    public static string? BundledProgram(string id, string windowsName) =>
        FindBundled(id) is { } folder ? FindIn(folder, Names(id, windowsName)) : null;

    /// <summary>The program on PATH; remembered until <see cref="ForgetSystemCopies"/>.</summary>
    public static string? SystemProgram(string id, string windowsName) =>
        SystemCopies.GetOrAdd(id + "\0" + windowsName, _ =>
        {
            var folders = (Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var folder in folders)
            {
                foreach (var name in Names(id, windowsName))
                {
                    var path = Path.Combine(folder, name);
                    if (File.Exists(path)) return path;
                }
            }
            return null;
        });

    /// <summary>Whether the engine runs from the copy Pelritor downloaded (not an own copy).</summary>
    public static bool UsesFileesCopy(string id) => OwnCopyFolder(id) is null && FindBundled(id) is not null;

    /// <summary>Makes the next lookups search PATH again.</summary>
    public static void ForgetSystemCopies() => SystemCopies.Clear();

    /// <summary>The folder under <paramref name="path"/> that holds a package's programs, or null.</summary>
    public static string? FolderWithPrograms(string packageId, string path)
    {
        if (!Directory.Exists(path)) return null;
        var names = Programs.TryGetValue(packageId, out var known)
            ? known.SelectMany(name => Names(packageId, name)).Distinct().ToArray()
            : [ProgramName(packageId + ".exe")];
        return FindIn(path, names) is { } program ? Path.GetDirectoryName(program) : null;
    }

    public static string? FirstExisting(params string[] paths) => paths.FirstOrDefault(File.Exists);

    private static string[] Names(string id, string windowsName) =>
        OperatingSystem.IsWindows() ? [windowsName] : [ProgramName(windowsName), id];

    /// <summary>The first of the names in the folder or, as archives unpack, a few folders down.</summary>
    private static string? FindIn(string folder, string[] names)
    {
        if (!Directory.Exists(folder)) return null;
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true };
        foreach (var name in names)
        {
            var direct = Path.Combine(folder, name);
            if (File.Exists(direct)) return direct;
        }
        foreach (var name in names)
        {
            if (Directory.EnumerateFiles(folder, name, options).FirstOrDefault() is { } found) return found;
        }
        return null;
    }
}
