using System;
using System.Collections.Generic;

namespace Pelritor.Setup.Platform
{
    /// <summary>The operating system as the setup uses it.</summary>
    public interface ISetupSystem
    {
        #region Explorer context menu

        /// <summary>Whether this build puts a command in right-click menus at all.</summary>
        bool ExplorerMenuSupported { get; }

        /// <summary>Whether any version of Pelritor is still registered to the menu.</summary>
        bool IsExplorerMenuRegistered();

        /// <summary>Whether the registered menu still names <paramref name="installFolder"/>.</summary>
        bool IsExplorerMenuCurrent(string installFolder);

        /// <summary>Registers the menu, removing any previous one first when asked.</summary>
        string RegisterExplorerMenu(string installFolder, bool removeFirst);

        /// <summary>Removes the menu.</summary>
        void UnregisterExplorerMenu();

        #endregion


        #region System

        /// <summary>Creates one shortcut (.lnk).</summary>
        void CreateShortcut(string path, string target, string workingFolder, string description);

        /// <summary>Tells every window that the environment changed.</summary>
        void BroadcastEnvironmentChange();

        /// <summary>Runs a program and waits for it.</summary>
        int RunAndWait(string executable, string arguments, TimeSpan timeout);

        /// <summary>Runs a program as the signed-in user and waits for it.</summary>
        int RunAsSignedInUser(string executable, string arguments, TimeSpan timeout);

        /// <summary>Every program running out of a folder.</summary>
        IReadOnlyList<RunningProgram> ProgramsIn(string folder);

        /// <summary>Whether a program draws no window.</summary>
        bool RunsOutOfSight(string programName);

        /// <summary>Stops a program that would not close.</summary>
        void Kill(int processId);

        /// <summary>Marks a path to delete when the computer next restarts.
        /// Returns whether Windows accepted the mark.</summary>
        bool DeleteAtRestart(string path);

        #endregion
    }
}
