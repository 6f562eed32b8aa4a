namespace Pelritor.Core.Platform;

/// <summary>What the program asks of the operating system it runs on: its entry in the file manager's context menu, starting with the system, showing a file in the file manager.</summary>
public interface IPlatformServices
{
    /// <summary>Adds or removes the file manager's context-menu command that hands the chosen files to <paramref name="executablePath"/>.</summary>
    /// <param name="enabled">Whether the command should be there.</param>
    /// <param name="executablePath">The program the command runs.</param>
    /// <param name="title">The command's text.</param>
    void SetContextMenu(bool enabled, string executablePath, string title);

    /// <summary>Adds or removes the entry that starts <paramref name="executablePath"/> when the user signs in.</summary>
    void SetStartWithSystem(bool enabled, string executablePath);

    /// <summary>Opens the file manager on <paramref name="path"/>: a folder itself, a file in its folder.</summary>
    void RevealInFileManager(string path);
}
