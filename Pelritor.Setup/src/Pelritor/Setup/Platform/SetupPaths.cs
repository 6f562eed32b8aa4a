namespace Pelritor.Setup.Platform;

/// <summary>
/// The machine's special folders, resolved once at startup. Everything that
/// touches a well-known location goes through here, so a test can stand up an
/// entire fake machine by handing Setup a different set of paths at launch.
/// </summary>
public sealed record SetupPaths(
    string ProgramFiles,    // e.g. C:\Program Files
    string UserPrograms,    // e.g. C:\Users\x\AppData\Local\Programs
    string CommonStartMenu, // Start Menu\Programs for every user
    string UserStartMenu,   // Start Menu\Programs for this user
    string CommonDesktop,
    string UserDesktop,
    string AppData,         // roaming, for settings
    string LocalAppData,    // local, for engines
    string Temp,
    string SystemFolder,    // C:\Windows\System32
    string SystemTemp)      // C:\Windows\Temp
{
    /// <summary>Where Bellaren keeps its settings for the current user.</summary>
    public string SettingsFolder => Path.Combine(AppData, "BellarenConverter");

    /// <summary>Where the engines land — per-user, beside the app's own data.</summary>
    public string EnginesFolder => Path.Combine(LocalAppData, "BellarenConverter", "engines");

    /// <summary>The shortcut folder for the chosen scope.</summary>
    public string StartMenu(InstallScope scope) => scope == InstallScope.User ? UserStartMenu : CommonStartMenu;

    /// <summary>
    /// Desktop shortcuts follow the same rule as the start menu: the user scope gets the user's own
    /// folder, and every other scope gets the shared one.
    /// </summary>
    public string Desktop(InstallScope scope) => scope == InstallScope.User ? UserDesktop : CommonDesktop;

    /// <summary>Where Bellaren is installed by default under the chosen scope.</summary>
    public string DefaultInstallFolder(InstallScope scope) =>
        Path.Combine(scope == InstallScope.User ? UserPrograms : ProgramFiles, "BellarenConverter");

    // ─── Factories ────────────────────────────────────────────────

    /// <summary>The folders this machine actually uses.</summary>
    public static SetupPaths Real()
    {
        // DoNotVerify returns the path even when the folder does not exist yet, so an empty string
        // only comes back for folders the system has no path for.
        static string Folder(Environment.SpecialFolder folder) =>
            Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);

        // Read once, because the per-user Programs folder is derived from it as well as stored as
        // LocalAppData.
        var localAppData = Folder(Environment.SpecialFolder.LocalApplicationData);

        // Temp comes from Path.GetTempPath, so it keeps that method's trailing separator, which
        // the other folders do not have.
        return new SetupPaths(
            ProgramFiles: Folder(Environment.SpecialFolder.ProgramFiles),
            UserPrograms: Path.Combine(localAppData, "Programs"),
            CommonStartMenu: Folder(Environment.SpecialFolder.CommonPrograms),
            UserStartMenu: Folder(Environment.SpecialFolder.Programs),
            CommonDesktop: Folder(Environment.SpecialFolder.CommonDesktopDirectory),
            UserDesktop: Folder(Environment.SpecialFolder.DesktopDirectory),
            AppData: Folder(Environment.SpecialFolder.ApplicationData),
            LocalAppData: localAppData,
            Temp: Path.GetTempPath(),
            SystemFolder: Environment.SystemDirectory,
            SystemTemp: Path.Combine(Folder(Environment.SpecialFolder.Windows), "Temp"));
    }

    /// <summary>
    /// A machine under <paramref name="root"/>: a Program Files, a user
    /// profile, a start menu. Structure only — it knows nothing of Windows.
    /// </summary>
    public static SetupPaths Sandbox(string root)
    {
        // The local function captures root itself, not its value, so the reassignment below
        // reaches every Sub call made after it.
        string Sub(string name) => Path.Combine(root, name);
        // Must run before the first Sub call; otherwise a relative root would leave every sandbox
        // path relative to the working directory.
        root = Path.GetFullPath(root);

        // SystemFolder is the one real path in the sandbox. Everything else is rooted under root,
        // e.g. root C:\t gives C:\t\Program Files.
        return new SetupPaths(
            ProgramFiles: Sub("Program Files"),
            UserPrograms: Sub(Path.Combine("LocalAppData", "Programs")),
            CommonStartMenu: Sub(Path.Combine("ProgramData", "Start Menu", "Programs")),
            UserStartMenu: Sub(Path.Combine("AppData", "Start Menu", "Programs")),
            CommonDesktop: Sub(Path.Combine("Public", "Desktop")),
            UserDesktop: Sub(@"Desktop"),
            AppData: Sub(@"AppData"),
            LocalAppData: Sub(@"LocalAppData"),
            Temp: Sub("Temp"),
            SystemFolder: Environment.SystemDirectory,
            SystemTemp: Sub(Path.Combine("Windows", "Temp")));
    }
}
