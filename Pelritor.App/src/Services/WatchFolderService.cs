/*
 * Watch folders: a watcher for each enabled rule of the settings. A file that lands in a watched
 * folder and matches the rule's patterns is converted, once it is complete, with the rule's preset
 * into the rule's output folder under the rule's names; its original is then kept, moved to the
 * "originals" folder or sent to the Trash, as the rule says. What the watcher wrote itself is
 * remembered (GeneratedWatchOutputs) and never picked up. Each run is kept in the history under
 * the rule's id, from which WatchResults tells what the rule has done and which files failed.
 */
using System.IO.Enumeration;
using Microsoft.Extensions.Logging;
using Pelritor.Core.Conversion;
using Pelritor.Core.History;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Core.Watching;

namespace Pelritor.App.Services;

public sealed class WatchFolderService : IDisposable
{
    /// <summary>How long a file's size and date must stay the same before it counts as complete.</summary>
    private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(1);

    private readonly UserDataStore _store;
    private readonly ConversionService _conversion;
    private readonly ILogger<WatchFolderService> _log;
    private readonly List<Watch> _watches = [];

    public WatchFolderService(UserDataStore store, ConversionService conversion, ILogger<WatchFolderService> log)
    {
        _store = store;
        _conversion = conversion;
        _log = log;
        Apply();
    }

    /// <summary>Raised, with the rule's id, when a run for a rule ended.</summary>
    public event Action<string>? ResultsChanged;

    /// <summary>Watches the folders of the enabled rules in the settings, in place of those watched so far.</summary>
    public void Apply()
    {
        lock (_watches)
        {
            foreach (var watch in _watches)
                watch.Dispose();
            _watches.Clear();
            foreach (var rule in _store.Settings.WatchRules.Where(r => r.Enabled && Directory.Exists(r.Folder)))
            {
                try
                {
                    _watches.Add(new Watch(this, rule));
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or System.Text.Json.JsonException)
                {
                    _log.LogWarning(ex, "Could not watch {Folder}", rule.Folder);
                }
            }
        }
    }

    /// <summary>What the rule has converted and which files failed, from the history.</summary>
    public WatchResults ResultsOf(WatchRule rule) => WatchResults.Of(_store.History, rule.Id);

    /// <summary>Converts the rule's failed files that are still there again, with the preset they failed with.</summary>
    public async Task RetryAsync(WatchRule rule)
    {
        Watch? watch;
        lock (_watches)
            watch = _watches.FirstOrDefault(w => w.Rule == rule);
        var outputs = watch?.Outputs ?? new GeneratedWatchOutputs(rule);
        if (watch is null)
            outputs.Load();
        await (watch?.Gate.WaitAsync() ?? Task.CompletedTask);
        try
        {
            foreach (var failure in ResultsOf(rule).Failures.Where(f => File.Exists(f.Failure.Source)))
                if ((failure.Preset ?? _store.FindPreset(rule.PresetId)) is { } preset)
                    await ConvertAsync(rule, preset, failure.Failure.Source, outputs);
        }
        finally
        {
            watch?.Gate.Release();
        }
    }

    public void Dispose()
    {
        lock (_watches)
            foreach (var watch in _watches)
                watch.Dispose();
    }

    // A file the watcher heard of: converted once complete, unless the rule leaves it out or the
    // watcher wrote it itself. The rule's files go one at a time, so that a run's outputs are
    // remembered before the next file is looked at.
    private async Task LandedAsync(Watch watch, string path)
    {
        var rule = watch.Rule;
        if (!watch.Pending.Add(path))
            return;
        try
        {
            if (!await CompleteAsync(path))
                return;
            await watch.Gate.WaitAsync();
            try
            {
                if (watch.Stopped || !File.Exists(path) || watch.Outputs.Contains(path))
                    return;
                if (_store.FindPreset(rule.PresetId) is not { } preset)
                {
                    _log.LogWarning("The watch rule for {Folder} has no preset", rule.Folder);
                    return;
                }
                await ConvertAsync(rule, preset, path, watch.Outputs);
            }
            finally
            {
                watch.Gate.Release();
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Watching {Folder}: {File} could not be handled", rule.Folder, path);
        }
        finally
        {
            watch.Pending.Remove(path);
        }
    }

    private async Task ConvertAsync(WatchRule rule, Preset preset, string source, GeneratedWatchOutputs outputs)
    {
        var run = preset.Clone();
        run.Output.Location = OutputLocation.CustomFolder;
        run.Output.CustomFolder = rule.ResolvedOutputFolder;
        run.Output.KeepFoldersFrom = null;
        run.Output.AskEveryTime = false;
        run.Output.ReplaceOriginal = false;
        run.Output.TrashOriginalAfterConvert = false;
        if (rule.FileNamePattern is { } pattern)
            run.Output.FileNamePattern = pattern;
        if (rule.Renames is { } renames)
            run.Output.Renames = renames.Select(r => r.Clone()).ToList();

        var job = await _conversion.RunAsync(run, [source], watchRuleId: rule.Id);
        outputs.Remember(rule.ResolvedOutputFolder);
        foreach (var output in job.Outputs)
            outputs.Remember(output);
        if (job.Files.All(f => f.State == FileState.Done && f.Saved))
        {
            if (rule.Originals == AfterConversion.Move)
            {
                Directory.CreateDirectory(rule.OriginalsFolder);
                outputs.Remember(rule.OriginalsFolder);
                File.Move(source, FreePath(Path.Combine(rule.OriginalsFolder, Path.GetFileName(source))));
            }
            else if (rule.Originals == AfterConversion.Trash)
            {
                MoveToTrash(source);
            }
        }
        outputs.Save();
        _log.LogInformation("Watching {Folder}: {File} {State}", rule.Folder, source, job.State);
        ResultsChanged?.Invoke(rule.Id);
    }

    // Whether the file is there and done being written: its size and date hold still and nobody
    // else has it open for writing.
    private static async Task<bool> CompleteAsync(string path)
    {
        var before = new FileInfo(path);
        while (true)
        {
            await Task.Delay(SettleTime);
            var now = new FileInfo(path);
            if (!now.Exists)
                return false;
            if (now.Length == before.Length && now.LastWriteTimeUtc == before.LastWriteTimeUtc)
            {
                try
                {
                    using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        return true;
                }
                catch (IOException)
                {
                }
            }
            before = now;
        }
    }

    // The path, or the first "name (n).ext" beside it that is free.
    internal static string FreePath(string path)
    {
        var candidate = path;
        for (var n = 2; File.Exists(candidate) || Directory.Exists(candidate); n++)
            candidate = Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");
        return candidate;
    }

    // The Recycle Bin on Windows, ~/.Trash on macOS, the freedesktop.org Trash elsewhere.
    private static void MoveToTrash(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            return;
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
        {
            File.Move(path, FreePath(Path.Combine(home, ".Trash", Path.GetFileName(path))));
            return;
        }
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg : Path.Combine(home, ".local", "share");
        var files = Directory.CreateDirectory(Path.Combine(data, "Trash", "files")).FullName;
        var info = Directory.CreateDirectory(Path.Combine(data, "Trash", "info")).FullName;
        var target = FreePath(Path.Combine(files, Path.GetFileName(path)));
        var escaped = string.Join('/', Path.GetFullPath(path).Split('/').Select(Uri.EscapeDataString));
        File.WriteAllText(Path.Combine(info, Path.GetFileName(target) + ".trashinfo"),
            $"[Trash Info]\nPath={escaped}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        File.Move(path, target);
    }

    /// <summary>One watched folder: its watcher, what it wrote, and the files waiting.</summary>
    private sealed class Watch : IDisposable
    {
        private readonly FileSystemWatcher _watcher;

        public Watch(WatchFolderService owner, WatchRule rule)
        {
            Rule = rule;
            Outputs = new GeneratedWatchOutputs(rule);
            Outputs.Load();
            _watcher = new FileSystemWatcher(rule.Folder)
            {
                IncludeSubdirectories = rule.IncludeSubfolders,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
            };
            _watcher.Created += (_, e) => Heard(owner, e.FullPath);
            _watcher.Renamed += (_, e) => Heard(owner, e.FullPath);
            _watcher.EnableRaisingEvents = true;
        }

        public WatchRule Rule { get; }

        public GeneratedWatchOutputs Outputs { get; }

        public SemaphoreSlim Gate { get; } = new(1);

        public PendingSet Pending { get; } = new();

        public bool Stopped { get; private set; }

        private void Heard(WatchFolderService owner, string path)
        {
            var name = Path.GetFileName(path);
            // The watcher's own state file, folders and files the patterns leave out.
            if (name.StartsWith(".pelritor-watch-", StringComparison.Ordinal) || Directory.Exists(path))
                return;
            if (Rule.Include is { Count: > 0 } include && !include.Any(p => FileSystemName.MatchesSimpleExpression(p, name, ignoreCase: true)))
                return;
            _ = owner.LandedAsync(this, path);
        }

        public void Dispose()
        {
            Stopped = true;
            _watcher.Dispose();
        }
    }

    /// <summary>The paths a watch is handling, so that the several events of one file start one run.</summary>
    private sealed class PendingSet
    {
        private readonly HashSet<string> _paths = new(Core.Platform.FileSystemPaths.Comparer);

        public bool Add(string path)
        {
            lock (_paths)
                return _paths.Add(path);
        }

        public void Remove(string path)
        {
            lock (_paths)
                _paths.Remove(path);
        }
    }
}
