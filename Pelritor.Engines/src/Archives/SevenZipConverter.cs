/*
 * Unpacks archives to a folder and packs a folder into an archive by running the 7-Zip program as
 * a separate process, working in a scratch folder that is removed afterwards. Unpacking lists the
 * archive first and parses that listing into entries; encrypted entries, links and paths that are
 * rooted or climb with ".." are refused before extraction starts. Packing runs 7-Zip inside the
 * folder picked for the target format and moves the result to the output path. The program's
 * location is found by GetStatus and kept for ConvertAsync, which looks it up again if GetStatus
 * was not called.
 */
using System.Globalization;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Archives;

/// <summary>
/// Archives through 7-Zip: an archive (or a game pack, which is a zip) unpacked to a folder, and a
/// folder packed into a ZIP, a 7z or a game pack. What an archive holds is listed first
/// (<c>7zz l -slt</c>), and one with encrypted entries, links or paths that climb out is refused
/// before anything is written.
/// </summary>
public sealed class SevenZipConverter : IConverter
{
    /// <summary>
    /// The time limit given to every 7-Zip run, both the listing and the extraction or packing.
    /// </summary>
    internal static readonly TimeSpan MaxDuration = TimeSpan.FromHours(2);
    internal static readonly string[] Archives = ["zip", "7z", "rar", "tar", "gz", "tgz", "bz2", "xz", "cab", "iso", "dmg", "img", "alz", "egg", "cbz", "cbr", "cb7", "cbt"];

    public string Id => "7zip";
    public string DisplayName => "7-Zip";
    public int MaxParallelism => 2;

    /// <summary>
    /// Each archive and game-pack format opens to "folder", and a folder packs back only to zip, 7z
    /// or a game pack, all at a cost of 10.
    /// </summary>
    public IReadOnlyList<ConversionEdge> Edges { get; } =
    [
        .. Archives.Concat(GamePacks.Formats).Select(f => new ConversionEdge(f, "folder", 10)),
        .. new[] { "zip", "7z" }.Concat(GamePacks.Formats).Select(f => new ConversionEdge("folder", f, 10)),
    ];

    /// <summary>
    /// Set by GetStatus; stays null when 7-Zip was not found, so ConvertAsync tries Locate again.
    /// </summary>
    private string? _executable;

    public EngineStatus GetStatus()
    {
        _executable = Locate();
        return _executable is null
            ? EngineStatus.Unavailable("engine.reason.not_installed")
            : EngineStatus.Available(_executable, EngineEnvironment.UsesFileesCopy("7zip") ? EngineVersions.Component("7zip") : null);
    }

    /// <summary>
    /// The app's own copy is preferred, then the bundled one, then one found on the system.
    /// </summary>
    internal static string? Locate() =>
        EngineEnvironment.OwnProgram("7zip", "7z.exe")
            ?? EngineEnvironment.BundledProgram("7zip", "7z.exe")
            ?? EngineEnvironment.SystemProgram("7zz", "7z.exe");

    public async Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var executable = _executable ?? Locate() ?? throw new InvalidOperationException("7-Zip is not installed.");
        // Each call gets its own scratch folder named with 8 hex digits, so parallel runs (up to
        // 2) never share files; the finally block deletes it even when a step throws.
        var work = Directory.CreateDirectory(Path.Combine(step.WorkDirectory, "7z-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        try
        {
            return step.To == "folder"
                ? await Unpack(executable, step, work, progress, cancellationToken)
                : await Pack(executable, step, work, progress, cancellationToken);
        }
        finally
        {
            ArchiveFiles.TryDeleteFolder(work);
        }
    }

    private static async Task<IReadOnlyList<string>> Unpack(string executable, ConversionStep step, string work,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // The bare "-p" gives 7-Zip an empty password; listing runs before any extraction so the
        // checks below can refuse an archive while nothing has been written.
        var listing = await ProcessRunner.RunAsync(executable, ["l", "-slt", "-ba", "-p", step.InputPath], MaxDuration, cancellationToken, work);
        if (listing.ExitCode != 0)
            throw new InvalidOperationException($"7-Zip could not read the archive (exit {listing.ExitCode}). {listing.StandardError.Trim()}");
        var entries = Parse(listing.StandardOutput);
        if (entries.Any(e => e.IsEncrypted))
            throw new ConversionRefusedException("error.archive_encrypted");
        if (entries.FirstOrDefault(e => e.IsSymbolicLink || !string.IsNullOrEmpty(e.HardLink)) is { } link)
            throw new ConversionRefusedException("error.archive_link", link.Path);
        // Backslashes are turned into slashes before splitting, so both "a\..\x" and "a/../x" show
        // a ".." segment and are refused.
        if (entries.FirstOrDefault(e => Path.IsPathRooted(e.Path) || e.Path.Replace('\\', '/').Split('/').Contains("..")) is { } outside)
            throw new ConversionRefusedException("error.archive_path", outside.Path);
        progress?.Report(0.1);

        var staging = Path.Combine(work, "out");
        // Extraction goes into a staging folder inside the scratch folder, and only the folder
        // GamePacks.Root picks from it is moved to the output.
        var result = await ProcessRunner.RunAsync(executable, ["x", "-y", "-p", "-o" + staging, step.InputPath], MaxDuration, cancellationToken, work);
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"7-Zip could not unpack the archive (exit {result.ExitCode}). {result.StandardError.Trim()}");
        // Makes sure the staging folder exists even when the extraction created nothing, so there
        // is always a folder to move.
        Directory.CreateDirectory(staging);
        var output = step.Output.Allocate("", null);
        // A null output path ends the step with no results.
        if (output is null) return [];
        ArchiveFiles.MoveFolder(GamePacks.Root(staging, step.From), output);
        progress?.Report(1);
        return [output];
    }

    private static async Task<IReadOnlyList<string>> Pack(string executable, ConversionStep step, string work,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var root = GamePacks.Root(Path.GetFullPath(step.InputPath), step.To);
        // Game packs are packed as zip, so only a 7z target gets the .7z name.
        var packed = Path.Combine(work, "packed." + (step.To == "7z" ? "7z" : "zip"));
        // Run inside the folder so its contents, not the folder itself, sit at the archive's root.
        var result = await ProcessRunner.RunAsync(executable,
            ["a", step.To == "7z" ? "-t7z" : "-tzip", "-mx=5", "-y", packed, "*"], MaxDuration, cancellationToken, root);
        // A zero exit with no archive written is treated as a failure as well.
        if (result.ExitCode != 0 || !File.Exists(packed))
            throw new InvalidOperationException($"7-Zip could not pack the folder (exit {result.ExitCode}). {result.StandardError.Trim()}");
        var output = step.Output.Allocate(step.To);
        if (output is null) return [];
        File.Move(packed, output, overwrite: true);
        progress?.Report(1);
        return [output];
    }

    /// <summary>The entries of a <c>7zz l -slt</c> listing: one block of "Name = value" lines each.</summary>
    internal static List<SevenZipEntry> Parse(string listing)
    {
        var entries = new List<SevenZipEntry>();
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // An empty line is appended so the last block is closed even when the listing has no blank
        // line at its end.
        foreach (var raw in listing.Split('\n').Append(""))
        {
            var line = raw.TrimEnd('\r');
            // Only a separator after the first character counts; a later "Name = value" line with
            // the same name overwrites the earlier one.
            var separator = line.IndexOf(" = ", StringComparison.Ordinal);
            if (separator > 0)
            {
                fields[line[..separator]] = line[(separator + 3)..];
                continue;
            }
            // A blank line closes a block; blocks without a Path field, such as the archive's own
            // header, are skipped and add no entry.
            if (line.Length > 0 || !fields.TryGetValue("Path", out var path)) continue;
            // Traced, "Path = a.txt", "Size = 5" and then a blank line give an entry named a.txt
            // with size 5; a Size that does not parse becomes 0, and "Folder = +" or Attributes
            // beginning with 'D' mark a folder.
            entries.Add(new SevenZipEntry(path,
                fields.GetValueOrDefault("Folder") == "+" || fields.GetValueOrDefault("Attributes", "").StartsWith('D'),
                long.TryParse(fields.GetValueOrDefault("Size"), CultureInfo.InvariantCulture, out var size) ? size : 0,
                fields.GetValueOrDefault("Encrypted") == "+",
                fields.GetValueOrDefault("Symbolic Link") is { Length: > 0 } symbolic ? symbolic : null,
                fields.GetValueOrDefault("Hard Link") is { Length: > 0 } hard ? hard : null)
            {
                Mode = fields.GetValueOrDefault("Attributes"),
                Modified = DateTime.TryParse(fields.GetValueOrDefault("Modified"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out var modified) ? modified : null,
            });
            // Cleared after each entry so no field leaks into the next block.
            fields.Clear();
        }
        return entries;
    }
}
