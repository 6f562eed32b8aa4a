using Avalonia.Interactivity;
using System.Resources;

namespace Pelritor.Setup.ViewModels
{
    /// <summary>Which page the window is on.</summary>
    public enum SetupPage
    {
        Welcome,
        Progress,
        Done,
        Failed,

        /// <summary>Choices for what to remove, then what was removed.</summary>
        Uninstall,
        /// <summary>
        /// Shown after an uninstall has finished; the install runs end on Done or Failed instead.
        /// </summary>
        Uninstalled,
    }
}
