/*
 * Turns installer warnings and exceptions into text for the user by matching on their runtime type
 * and filling keyed templates from SetupTexts; types that are not matched fall back to a generic
 * form.
 */
using Pelritor.Setup.Installation;

namespace Pelritor.Setup.ViewModels;

/// <summary>
/// Turns events from the installer into words the user can read.
/// </summary>
public static class SetupMessages
{
    /// <summary>
    /// A runtime warning names each affected program by its file name, and each missing DLL, once
    /// each, ignoring case. Two entries for the same program missing the same DLL give one name in
    /// each list. Any other warning shows its ToString.
    /// </summary>
    public static string Warning(SetupTexts texts, SetupWarning warning) =>
        warning switch
        {
            ExplorerMenuWarning menu => texts.Format("installer.warning.explorer_menu", menu.Error),
            RuntimeWarning runtime   => texts.Format("installer.warning.runtime",
                 string.Join(", ", runtime.Missing.Select(m => Path.GetFileName(m.Program)).Distinct(StringComparer.OrdinalIgnoreCase)),
                 string.Join(", ", runtime.Missing.Select(m => m.Dll).Distinct(StringComparer.OrdinalIgnoreCase)),
                 "https://aka.ms/vs/17/release/vc_redist.x64.exe"),
            _ => warning.ToString()
        };

    /// <summary>
    /// The arms are tried from the top down, so a SetupException keeps its own key and arguments
    /// even if it also derives from a later type. Anything else is shown with its message under the
    /// unexpected-error text.
    /// </summary>
    public static string Error(SetupTexts texts, Exception error) =>
        error switch
        {
            SetupException failure      => texts.Format(failure.TextKey, failure.Arguments.ToArray()),
            InvalidDataException        => texts["installer.error.damaged"],
            UnauthorizedAccessException or IOException
                                        => texts.Format("installer.error.files", error.Message),
            _                           => texts.Format("installer.error.unexpected", error.Message)
        };
}
