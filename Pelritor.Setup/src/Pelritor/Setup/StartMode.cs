namespace Pelritor.Setup
{
    /// <summary>What the setup starts as.</summary>
    internal enum StartMode
    {
        /// <summary>
        /// Damaged and Incomplete are starts outside a plain install or uninstall.
        /// </summary>
        Install,
        Uninstall,
        Damaged,
        Incomplete,
    }
}
