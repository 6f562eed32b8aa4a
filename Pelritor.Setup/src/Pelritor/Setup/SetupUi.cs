namespace Pelritor.Setup
{
    /// <summary>How much of the setup is shown while it runs.</summary>
    public enum SetupUi
    {
        /// <summary>
        /// Wizard shows every page; the two silent modes show less.
        /// </summary>
        Wizard,
        Silent,
        VerySilent,
    }
}
