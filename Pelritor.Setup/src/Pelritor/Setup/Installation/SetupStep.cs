namespace Pelritor.Setup.Installation
{
    /// <summary>The parts of an install or an uninstall - and which one is under way,
    /// so the progress page can say what the installer is doing.</summary>
    public enum SetupStep
    {
        /// <summary>
        /// Listed in the order an install runs; RollingBack and Removing belong to failure and
        /// uninstall.
        /// </summary>
        Verifying,
        Closing,
        RemovingOld,
        Copying,
        ExplorerMenu,
        Finishing,
        RollingBack,
        Removing,
    }
}
