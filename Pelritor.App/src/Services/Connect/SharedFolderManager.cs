using Microsoft.Extensions.Logging;
using Pelritor.Core.Settings;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Pelritor.App.Services.Connect;

public sealed class SharedFolderManager
{
    /// <summary>
    /// The per-file cap is enforced against the bytes actually read from the stream, so a caller
    /// that declares a smaller expectedLength is still stopped once the real data passes 500 MB.
    /// </summary>
    public const long MaxFileSize = 500L * 1024 * 1024; // 500 MB
    /// <summary>
    /// This cap is checked against committed sizes plus the reservations held by uploads still in
    /// progress, not against committed sizes alone.
    /// </summary>
    public const long MaxTotalStorage = 2048L * 1024 * 1024; // 2 GB
    public const int MaxFiles = 5000;

    private readonly ILogger<SharedFolderManager> _log;
    private readonly string _storageDir;
    private readonly string _tempDir;
    /// <summary>
    /// This is the in-memory index keyed by the GUID id. It is reset together with _totalStorage
    /// and _reservedBytes, and all three are only read or changed while _lock is held.
    /// </summary>
    private readonly Dictionary<string, SharedFileItem> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    /// <summary>
    /// This is the sum of Size over the items in _files. SaveStreamAsync adds to it on commit and
    /// DeleteFile subtracts from it.
    /// </summary>
    private long _totalStorage;
    /// <summary>
    /// This holds bytes claimed by uploads that have not yet been committed. Each upload adds its
    /// reservation here and hands the whole amount back when it finishes or fails.
    /// </summary>
    private long _reservedBytes;

    public string StorageDirectory => _storageDir;

    public long StorageLimitRemaining
    {
        get
        {
            // Reservations count as used, and the clamp keeps the value from going negative. For
            // example, 1.5 GB stored plus 600 MB reserved exceeds 2 GB, so this returns 0 rather
            // than a negative value.
            lock (_lock) return Math.Max(0, MaxTotalStorage - (_totalStorage + _reservedBytes));
        }
    }

    public SharedFolderManager(ILogger<SharedFolderManager> log, UserDataStore? store = null, string? storageDir = null, string? tempDir = null)
    {
        _log = log;
        var baseDir = store?.Directory ?? UserDataStore.DefaultDirectory;
        _storageDir = storageDir ?? Path.Combine(baseDir, "ConnectShared");
        // The GUID suffix makes the staging directory unique to this instance. Initialize relies
        // on that suffix pattern to find and delete staging directories from other runs.
        _tempDir = tempDir ?? Path.Combine(Path.GetTempPath(), "PelritorConnect_" + Guid.NewGuid().ToString("N"));
    }

    public SharedFolderManager(ILogger<SharedFolderManager> log, string? storageDir, string? tempDir)
        : this(log, null, storageDir, tempDir)
    {
    }

    /// <summary>
    /// Call this before SaveStreamAsync, because the constructor creates no directories. Staging a
    /// file under a missing _tempDir, or moving one into a missing _storageDir, would throw.
    /// </summary>
    public void Initialize()
    {
        lock (_lock)
        {
            // Deliberate reset on every fresh Connect session: shared files are meant to
            // live only for the lifetime of a session and must not survive a restart. Wipe
            // the canonical storage dir AND every leftover PelritorConnect_<guid> temp dir
            // from prior (possibly crashed) runs.
            if (Directory.Exists(_storageDir))
            {
                try
                {
                    // Each entry has its own try/catch, so one locked or undeletable file does not
                    // stop the rest of the wipe.
                    foreach (var f in Directory.EnumerateFiles(_storageDir)) { try { File.Delete(f); } catch { } }
                    foreach (var d in Directory.EnumerateDirectories(_storageDir)) { try { Directory.Delete(d, true); } catch { } }
                }
                catch { }
            }
            Directory.CreateDirectory(_storageDir);

            if (Directory.Exists(_tempDir))
            {
                try { Directory.Delete(_tempDir, true); } catch { }
            }
            Directory.CreateDirectory(_tempDir);

            // Reap orphan PelritorConnect_* temp dirs left by earlier crashed/killed sessions
            // (both the storage dir and the upload staging dirs are recreated per session).
            try
            {
                foreach (var d in Directory.EnumerateDirectories(Path.GetTempPath(), "PelritorConnect_*"))
                {
                    // This skips this instance's own staging directory, which was recreated just
                    // above.
                    if (string.Equals(d, _tempDir, StringComparison.OrdinalIgnoreCase)) continue;
                    try { Directory.Delete(d, true); } catch { }
                }
            }
            catch { }

            // The index and counters are reset after the disk wipe, so the usage figures start
            // from zero to match the emptied directory.
            _files.Clear();
            _totalStorage = 0;
            _reservedBytes = 0;
        }
    }

    /// <summary>
    /// Unlike Initialize, this deletes _tempDir and does not recreate it, so new uploads can only
    /// be staged after Initialize has run again.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _files.Clear();
            _totalStorage = 0;
            _reservedBytes = 0;
            if (Directory.Exists(_storageDir))
            {
                try
                {
                    foreach (var f in Directory.EnumerateFiles(_storageDir))
                    {
                        try { File.Delete(f); } catch { }
                    }
                    foreach (var d in Directory.EnumerateDirectories(_storageDir))
                    {
                        try { Directory.Delete(d, true); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Could not completely clear shared storage directory {Dir}", _storageDir);
                }
            }

            if (Directory.Exists(_tempDir))
            {
                try { Directory.Delete(_tempDir, true); } catch { }
            }
        }
    }

    /// <summary>
    /// The path is normalised by turning backslashes into slashes, trimming outer slashes, spaces
    /// and tabs, and collapsing empty segments. For example, "\docs\\a.txt " becomes "docs/a.txt".
    /// Null or blank input throws, and so does any ".." substring, including one inside a name such
    /// as "a..b.txt".
    /// </summary>
    public static string CleanRelativePath(string input)
    {
        var path = (input ?? "").Replace('\\', '/').Trim('/', ' ', '\t');
        if (string.IsNullOrWhiteSpace(path) || path.Contains("..")) 
            throw new ArgumentException("Invalid path");
        
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries)
                        .ToArray();
        return string.Join('/', parts);
    }

    /// <summary>
    /// Reads the source stream directly to disk (memory-efficient).
    /// Respects per-file (500 MB) and total storage (2 GB) caps.
    /// </summary>
    public async Task<SharedFileItem> SaveStreamAsync(Stream source, string fileName, string relativePath, string sender, string? mimeType, long? expectedLength = null)
    {
        // A non-blank relativePath takes precedence, and fileName is only the fallback. Either
        // way, the display name is the last segment of the cleaned path.
        var name = string.IsNullOrWhiteSpace(relativePath) ? fileName : relativePath;
        var clean = CleanRelativePath(name);
        var fileNameOnly = Path.GetFileName(clean);
        // A declared length is clamped to the per-file cap; otherwise 1 MB is reserved and grown
        // later. For example, an expectedLength of 700 MB reserves 500 MB, and null or 0 reserves
        // 1 MB.
        var reserve = expectedLength is > 0
            ? Math.Min(expectedLength.Value, MaxFileSize)
            : 1024L * 1024L; // 1 MB initial reservation for chunked uploads

        // Reserve space up-front so concurrent uploads can't jointly blow past the cap
        // while the slower disk write is in flight.
        lock (_lock)
        {
            // This limit counts only committed files. Uploads that are still streaming are not
            // included in _files.Count.
            if (_files.Count >= MaxFiles)
                throw new InvalidOperationException($"Shared folder limit of {MaxFiles} files reached.");
            if (_totalStorage + _reservedBytes + reserve > MaxTotalStorage)
                throw new InvalidOperationException("Shared storage limit (2 GB) reached.");
            _reservedBytes += reserve;
        }

        var id = Guid.NewGuid().ToString("N");
        var tmpPath = Path.Combine(_tempDir, id + ".upload");
        long written = 0;

        try
        {
            // Pre-allocate nothing; stream directly (avoids 2x memory copy).
            await using var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            int read;
            // Each chunk is counted before it is written, so both the per-file check and the pool
            // check fail before the offending bytes reach disk.
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                written += read;
                if (written > MaxFileSize)
                    throw new InvalidOperationException($"File exceeds the {MaxFileSize / 1024 / 1024} MB limit.");
                lock (_lock)
                {
                    // If the chunked upload was larger than the initial reservation,
                    // grab more from the pool against the global cap.
                    if (written > reserve)
                    {
                        var extra = written - reserve;
                        if (_totalStorage + _reservedBytes + extra > MaxTotalStorage)
                            throw new InvalidOperationException("Shared storage limit (2 GB) reached.");
                        _reservedBytes += extra;
                        reserve = written;
                    }
                }
                await fs.WriteAsync(buffer.AsMemory(0, read));
            }
            // The stream is closed explicitly so the staging file is no longer held open when
            // File.Move runs below.
            await fs.DisposeAsync();
            // Zero bytes is only detected after the loop. The catch block then releases the
            // reservation and deletes the empty staging file.
            if (written == 0) throw new InvalidOperationException("Empty files cannot be shared.");

            var safeExec = FileExecutionSafety.IsSafeToOpenDirectly(fileNameOnly);
            var ext = Path.GetExtension(fileNameOnly);
            // The on-disk name is built only from the GUID and, for files judged safe to open
            // directly, their extension. Any other file gets a ".bin" extension. The user-supplied
            // name survives only in the metadata.
            var storedFileName = safeExec ? id + ext : id + ".bin";
            var dest = Path.Combine(_storageDir, storedFileName);
            var metaPath = Path.Combine(_storageDir, id + ".meta.json");

            File.Move(tmpPath, dest, overwrite: true);

            // Mark anything that arrived from another device as received content.
            // Local files (sender == "pc") keep owner trust.
            if (sender != "pc")
                FileExecutionSafety.MarkReceivedFile(dest, _log);

            var item = new SharedFileItem(
                Id: id,
                Name: fileNameOnly,
                RelativePath: clean,
                Size: written,
                Sender: sender,
                MimeType: mimeType ?? GuessMimeType(fileNameOnly),
                CreatedAt: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                DiskName: storedFileName,
                DiskPath: dest);

            // The metadata is written as a sidecar "<id>.meta.json" next to the stored file, and
            // DeleteFile removes both.
            var metaJson = JsonSerializer.Serialize(item.ToMetadata(), new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(metaPath, metaJson);

            // The reservation is swapped for the actual size inside one lock, so
            // StorageLimitRemaining never counts the file twice. For example, if 500 MB was
            // reserved for a 300 MB file, the reserved total drops by 500 MB and the stored total
            // rises by 300 MB.
            lock (_lock)
            {
                // The clamp stops the counter from going negative if Clear or Initialize zeroed
                // the reservations while this upload was in flight.
                _reservedBytes = Math.Max(0, _reservedBytes - reserve);
                _files[item.Id] = item;
                _totalStorage += item.Size;
            }
            return item;
        }
        catch
        {
            // Only this upload's own reservation is returned. The staging file is removed, and the
            // exception is rethrown unchanged.
            lock (_lock) { _reservedBytes = Math.Max(0, _reservedBytes - reserve); }
            if (File.Exists(tmpPath)) { try { File.Delete(tmpPath); } catch { } }
            throw;
        }
    }

    /// <summary>
    /// The file's length is passed as expectedLength, so space for the whole file, up to 500 MB, is
    /// reserved before any bytes are copied. A blank relativePath falls back to the local file
    /// name.
    /// </summary>
    public async Task<SharedFileItem> AddLocalFileAsync(string localPath, string relativePath)
    {
        var fi = new FileInfo(localPath);
        if (!fi.Exists) throw new FileNotFoundException("Local file not found", localPath);
        
        await using var fs = File.OpenRead(localPath);
        return await SaveStreamAsync(fs, fi.Name, relativePath, "pc", GuessMimeType(fi.Name), fi.Length);
    }

    public SharedFileItem? GetFile(string id)
    {
        // Lookup is by exact id, ignoring case, and returns null when the id is unknown.
        lock (_lock) return _files.TryGetValue(id, out var f) ? f : null;
    }

    public IReadOnlyList<SharedFileMetadata> GetFiles()
    {
        // Files are ordered newest first by CreatedAt and returned as a new list of metadata, so
        // callers never enumerate the guarded dictionary.
        lock (_lock) return _files.Values.OrderByDescending(f => f.CreatedAt).Select(f => f.ToMetadata()).ToList();
    }

    public StorageUsage GetUsage()
    {
        // This reports committed bytes only. Reservations for in-flight uploads are left out here,
        // unlike in StorageLimitRemaining.
        lock (_lock) return new StorageUsage(_totalStorage, MaxTotalStorage, _files.Count, MaxFiles);
    }

    public bool DeleteFile(string id)
    {
        lock (_lock)
        {
            // The entry is removed from the index and counters before the disk deletes. A failed
            // File.Delete is swallowed, so the call still returns true even if the file remains on
            // disk.
            if (!_files.Remove(id, out var f)) return false;
            _totalStorage = Math.Max(0, _totalStorage - f.Size);
            try { File.Delete(f.DiskPath); } catch { }
            try { File.Delete(Path.Combine(_storageDir, id + ".meta.json")); } catch { }
            return true;
        }
    }

    /// <summary>
    /// This matches both a file whose path equals the folder path and everything below it. The
    /// trailing slash means "docs" matches "docs/a.txt" but not "docsX/a.txt". It returns only the
    /// count this call actually removed.
    /// </summary>
    public int DeleteFolder(string folderPath)
    {
        var clean = CleanRelativePath(folderPath);
        var prefix = clean + "/";

        // Snapshot under the lock so a concurrent upload/delete mutating _files
        // can't invalidate this loop. DeleteFile acquires the same lock.
        List<string> toDelete;
        lock (_lock)
        {
            toDelete = new List<string>();
            foreach (var kvp in _files)
            {
                if (kvp.Value.RelativePath.Equals(clean, StringComparison.OrdinalIgnoreCase) ||
                    kvp.Value.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    toDelete.Add(kvp.Key);
                }
            }
        }

        var count = 0;
        // DeleteFile is called outside the snapshot lock and takes the lock itself. An id already
        // removed by another caller returns false and is not counted.
        foreach (var id in toDelete) if (DeleteFile(id)) count++;
        return count;
    }

    /// <summary>
    /// Only files strictly below the folder are included, and entry names are made relative to it.
    /// For example, with folder "docs", the file "docs/sub/a.txt" becomes the entry "sub/a.txt".
    /// </summary>
    public void WriteFolderZip(string folderPath, Stream outputStream)
    {
        var clean = CleanRelativePath(folderPath);
        var prefix = clean + "/";
        List<SharedFileItem> files;
        // Snapshot under the lock, then read off disk without holding it.
        lock (_lock) files = _files.Values.Where(f => f.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();

        // leaveOpen keeps the caller's stream usable. The archive's central directory is written
        // when it is disposed at the end of the method.
        using var zip = new System.IO.Compression.ZipArchive(outputStream, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true);
        foreach (var file in files)
        {
            var entryPath = file.RelativePath[prefix.Length..];
            if (string.IsNullOrWhiteSpace(entryPath)) continue;
            var entry = zip.CreateEntry(entryPath, System.IO.Compression.CompressionLevel.Fastest);
            // The entry timestamp is the time the file was shared, not the source file's own
            // modification time.
            entry.LastWriteTime = DateTimeOffset.FromUnixTimeMilliseconds(file.CreatedAt);
            using var entryStream = entry.Open();
            // If the file was deleted after the snapshot, opening it throws and ends the write
            // partway through the archive.
            using var src = File.OpenRead(file.DiskPath);
            src.CopyTo(entryStream);
        }
    }

    /// <summary>
    /// This does the same as WriteFolderZip, but the token is checked before each entry and passed
    /// to the open and copy calls.
    /// </summary>
    public async Task WriteFolderZipAsync(string folderPath, Stream outputStream, CancellationToken ct = default)
    {
        var clean = CleanRelativePath(folderPath);
        var prefix = clean + "/";
        List<SharedFileItem> files;
        lock (_lock) files = _files.Values.Where(f => f.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();

        await using var zip = await System.IO.Compression.ZipArchive.CreateAsync(outputStream, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var entryPath = file.RelativePath[prefix.Length..];
            if (string.IsNullOrWhiteSpace(entryPath)) continue;

            var entry = zip.CreateEntry(entryPath, System.IO.Compression.CompressionLevel.Fastest);
            entry.LastWriteTime = DateTimeOffset.FromUnixTimeMilliseconds(file.CreatedAt);
            await using var entryStream = await entry.OpenAsync(ct).ConfigureAwait(false);
            // FileShare.ReadWrite lets other opens of the file proceed while it is copied. The
            // buffer is 81920 bytes, the same size as the upload buffer.
            await using var src = new FileStream(file.DiskPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096 * 20, FileOptions.Asynchronous);
            await src.CopyToAsync(entryStream, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every indexed file is written under its full relative path. Two uploads that share a
    /// relative path produce two entries with the same name, because only their ids differ.
    /// </summary>
    public async Task WriteAllZipAsync(Stream outputStream, CancellationToken ct = default)
    {
        List<SharedFileItem> files;
        lock (_lock) files = _files.Values.ToList();

        await using var zip = await System.IO.Compression.ZipArchive.CreateAsync(outputStream, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var entryPath = file.RelativePath;
            if (string.IsNullOrWhiteSpace(entryPath)) continue;

            var entry = zip.CreateEntry(entryPath, System.IO.Compression.CompressionLevel.Fastest);
            entry.LastWriteTime = DateTimeOffset.FromUnixTimeMilliseconds(file.CreatedAt);
            await using var entryStream = await entry.OpenAsync(ct).ConfigureAwait(false);
            await using var src = new FileStream(file.DiskPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096 * 20, FileOptions.Asynchronous);
            await src.CopyToAsync(entryStream, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The lookup tries the id first, then the first file whose display name matches ignoring case,
    /// then a plain path under the storage directory. That last path is returned whether or not the
    /// file exists.
    /// </summary>
    public string GetFullPath(string fileNameOrId)
    {
        lock (_lock)
        {
            if (_files.TryGetValue(fileNameOrId, out var f)) return f.DiskPath;
            var byName = _files.Values.FirstOrDefault(f => string.Equals(f.Name, fileNameOrId, StringComparison.OrdinalIgnoreCase));
            if (byName is not null) return byName.DiskPath;
            return Path.Combine(_storageDir, fileNameOrId);
        }
    }

    public static string GuessMimeType(string fileName)
    {
        // Only the lowercased extension is used, so ".PNG" maps to image/png. A missing or
        // unlisted extension yields application/octet-stream.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".svg" => "image/svg+xml",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            ".json" => "application/json",
            ".xml" => "application/xml",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".mp4" => "video/mp4",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
    }
}
