namespace Pelritor.Setup
{
    /// <summary>Whether Pelritor is installed for the whole machine or for one user.</summary>
    public enum InstallScope
    {
        /// <summary>
        /// Machine writes to the machine-wide hive; User writes to the current user's.
        /// </summary>
        Machine,
        User,
    }
}
