using Pelritor.Setup.Platform;

namespace Pelritor.Setup.Installation;

/// <summary>
/// What the installer page flow collects from the user -
/// the product's destination, scope, optional tasks and engines. One
/// immutable record so the page hands the engine a complete value and the
/// engine can be unit-tested without any UI.
/// </summary>
public sealed record InstallChoices(string Folder, InstallScope Scope, SetupTasks Tasks, IReadOnlyList<string> Engines, string Language, bool LanguagePicked = false, bool NoIcons = false, bool Portable = false, bool ForceClose = true);

/// <summary>Real progress, not a timer - the engine reports what it is doing.</summary>
public sealed record SetupProgress(SetupStep Step, double Fraction);

/// <summary>
/// A non-fatal problem the installer keeps going past, such as a failed Explorer menu.
/// The Finish page names each of these so the user knows a chosen item missed
/// rather than finished.
/// </summary>
public abstract record SetupWarning;

/// <summary>The Explorer context-menu registration failed after the files were in place.</summary>
public sealed record ExplorerMenuWarning(string? Error) : SetupWarning;

/// <summary>
/// Runtimes this product needs that the system did not already have -
/// the Finish page says so.
/// </summary>
public sealed record RuntimeWarning(IReadOnlyList<MissingRuntime> Missing) : SetupWarning;

/// <summary>What the wizard does once a choice is confirmed - start the installed product.</summary>
public sealed record LaunchRequest(string Executable, string Arguments);

/// <summary>The installation failed in a way the user must see, not just a code branch.</summary>
public sealed class SetupException : Exception
{
    /// <summary>
    /// The message goes to the base Exception for logs; what the user sees is built from TextKey
    /// and Arguments, so the two can differ.
    /// </summary>
    public SetupException(string textKey, string message, params string[] arguments) : base(message)
    {
        TextKey = textKey;
        // The params array is kept as passed, so a caller who passes no values gets an empty list
        // rather than null.
        Arguments = arguments;
    }

    /// <summary>Localization key for the user-facing text.</summary>
    public string TextKey { get; }

    /// <summary>Formatting values for <see cref="TextKey"/>.</summary>
    public IReadOnlyList<string> Arguments { get; }
}

/// <summary>
/// Outcome of removing the product. Never a bare bool: what failed
/// and whether the folder survived matters to the user - the same contract as
/// <see cref="InstallResult"/>.
/// </summary>
public sealed record UninstallResult(Exception? Error = null, int DeletedAtRestart = 0,
    bool CleanupFailed = false, string? FilesLeftIn = null);

/// <summary>
/// Outcome of an install. Never a bare bool: a success with warnings is still a
/// success, and a failure the user must see carries the error verbatim.
/// </summary>
public sealed record InstallResult(LaunchRequest? Launch, IReadOnlyList<SetupWarning> Warnings,
    Exception? Error = null, bool RolledBack = false)
{
    /// <summary>
    /// Success depends only on Error: warnings and a rollback flag never turn a result into a
    /// failure, and a failed install can still carry warnings.
    /// </summary>
    public bool Succeeded => Error is null;
}

/// <summary>The bundled Inno uninstaller's three files.</summary>
public static class SetupNames
{
    /// <summary>
    /// These names are listed together so the uninstaller's executable, data and message files are
    /// handled as one set.
    /// </summary>
    public static readonly IReadOnlyList<string> InnoUninstallerFiles = ["unins000.exe", "unins000.dat", "unins000.msg"];
}
