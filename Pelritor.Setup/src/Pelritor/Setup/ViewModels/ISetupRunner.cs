using Pelritor.Setup.Installation;
using System;

namespace Pelritor.Setup.ViewModels
{
    /// <summary>What the installer runs for a button, and how far it reports as it goes -
    /// so the window can drive an install or an uninstall without knowing either.</summary>
    public interface ISetupRunner
    {
        /// <summary>
        /// Progress goes out through the IProgress passed in, so the caller decides where reports
        /// land.
        /// </summary>
        InstallResult Install(InstallChoices choices, IProgress<SetupProgress> progress);
        /// <summary>
        /// deleteSettings chooses whether user settings are removed along with the program.
        /// </summary>
        UninstallResult Uninstall(bool deleteSettings, IProgress<SetupProgress> progress);
    }
}
