namespace Pelritor.Core.Platform;

/// <summary>The platform services of a system the program has no integration for: nothing to register, nothing to open.</summary>
public sealed class NullPlatformServices : IPlatformServices
{
    public void SetContextMenu(bool enabled, string executablePath, string title) { }

    public void SetStartWithSystem(bool enabled, string executablePath) { }

    public void RevealInFileManager(string path) { }
}
