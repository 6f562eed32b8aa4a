namespace Pelritor.Setup.Platform
{
    /// <summary>Which hive an entry belongs in - machine-wide, or the signed-in user's.</summary>
    public enum Hive
    {
        /// <summary>HKEY_LOCAL_MACHINE.</summary>
        LocalMachine,
        /// <summary>HKEY_CURRENT_USER.</summary>
        CurrentUser,
    }
}
