using System;
using System.Runtime.InteropServices;

namespace Pelritor.Platform.Windows;

/// <summary>The user's known folders, as the shell reports them: the Downloads location moves under OneDrive Known Folder Move, so hardcoded paths are wrong for a sizeable share of users.</summary>
internal static partial class KnownFolders
{
    /// <summary>FOLDERID_Downloads.</summary>
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>The Downloads folder, or null where the shell does not report one.</summary>
    public static string? Downloads => Path(DownloadsId);

    /// <summary>A known folder's file-system path for the current user, or null if the shell does not know it.</summary>
    private static string? Path(Guid id)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var result = SHGetKnownFolderPath(in id, 0, 0, out var pointer);
        try
        {
            return result == 0 ? Marshal.PtrToStringUni(pointer) : null;
        }
        finally
        {
            Marshal.FreeCoTaskMem(pointer);
        }
    }

    /// <summary>SHGetKnownFolderPath.</summary>
    [LibraryImport("shell32.dll")]
    private static partial int SHGetKnownFolderPath(in Guid folderId, uint flags, nint token, out nint path);
}
