/*
 * Switches on portable mode when a marker file sits beside the application, or beside its macOS
 * .app bundle. User data is then pointed at a folder through DataDirectory and the
 * PELRITOR_DATA_DIR variable. Initialize resolves that folder, sets both values, and tests that
 * the folder can be written. It returns a scope whose Dispose restores the earlier variable. If
 * the test fails, both values are rolled back and PortableStorageException is thrown.
 */
namespace Pelritor.Core.Settings;

/// <summary>Resolves the sibling-directory contract used by macOS .app and release artifacts.</summary>
public static class PortableMode
{
    public const string MarkerName = "pelritor.portable";
    public static string? DataDirectory { get; private set; }
    public static bool IsEnabled => DataDirectory is not null;

    /// <summary>Redirects user data into the portable folder when the marker is present
    /// and verifies that it is writable. Call once during host startup.</summary>
    public static IDisposable? Initialize(string? applicationDirectory = null)
    {
        var directory = Resolve(applicationDirectory ?? AppContext.BaseDirectory,
            UserDataStore.OverrideDirectory);
        if (directory is null) return null;
        // The earlier value is saved so that failure or disposal can restore it exactly, including
        // null.
        var previousData = Environment.GetEnvironmentVariable("PELRITOR_DATA_DIR");
        DataDirectory = directory;
        Environment.SetEnvironmentVariable("PELRITOR_DATA_DIR", directory);
        try
        {
            Validate(directory);
            return new DataScope(previousData);
        }
        catch
        {
            DataDirectory = null;
            Environment.SetEnvironmentVariable("PELRITOR_DATA_DIR", previousData);
            throw;
        }
    }

    internal static string? Resolve(string baseDirectory, string? explicitDirectory)
    {
        var portableRoot = new DirectoryInfo(Path.GetFullPath(baseDirectory));
        // Example: the base folder /Apps/Tool.app/Contents/MacOS makes /Apps the root where the
        // marker is looked for.
        if (portableRoot.Name == "MacOS" && portableRoot.Parent?.Name == "Contents" &&
            portableRoot.Parent.Parent?.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase) == true)
            portableRoot = portableRoot.Parent.Parent.Parent ?? portableRoot;
        // When the marker exists, a directory from UserDataStore.DirectoryFrom takes priority,
        // otherwise "data" under the root is used. Without the marker, null means not portable.
        return File.Exists(Path.Combine(portableRoot.FullName, MarkerName))
            ? UserDataStore.DirectoryFrom(explicitDirectory)
                ?? Path.Combine(portableRoot.FullName, "data")
            : null;
    }

    internal static void Validate(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // The probe file has a unique name, is opened exclusively and is deleted on close, so
            // a successful check leaves nothing behind.
            using var sentinel = new FileStream(
                Path.Combine(directory, ".pelritor-write-" + Guid.NewGuid().ToString("N")),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
                FileOptions.DeleteOnClose);
            sentinel.WriteByte(0);
            sentinel.Flush();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new PortableStorageException(directory, ex);
        }
    }

    /// <summary>
    /// This turns off start-with-system and the context menu in the given settings object.
    /// </summary>
    internal static void DisableIntegration(AppSettings settings)
    {
        settings.StartWithSystem = false;
        settings.ContextMenuEnabled = false;
    }

    private sealed class DataScope : IDisposable
    {
        private readonly string? _previousData;
        private bool _disposed;

        public DataScope(string? previousData) => _previousData = previousData;

        public void Dispose()
        {
            // A second Dispose does nothing, so the environment is restored only once.
            if (_disposed) return;
            _disposed = true;
            DataDirectory = null;
            Environment.SetEnvironmentVariable("PELRITOR_DATA_DIR", _previousData);
        }
    }
}

/// <summary>
/// The DataDirectory property keeps the failing folder, so callers can show it without parsing the
/// message.
/// </summary>
public sealed class PortableStorageException : IOException
{
    public PortableStorageException(string dataDirectory, Exception innerException)
        : base("The portable data folder can't be written: " + dataDirectory, innerException) => DataDirectory = dataDirectory;

    public string DataDirectory { get; }
}
