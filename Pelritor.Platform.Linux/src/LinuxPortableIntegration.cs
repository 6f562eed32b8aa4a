/*
 * Checks whether the autostart entry and the file-manager commands under the user's XDG folders
 * point at a given executable, and deletes the ones that do. An entry is owned only when it carries
 * the managed marker and runs exactly that executable; a Thunar action is owned when its command is
 * exactly the one written for it.
 */
namespace Pelritor.Platform.Linux;

/// <summary>The integration a portable copy of the program left on a Linux desktop.</summary>
public sealed class LinuxPortableIntegration
{
    public static LinuxPortableIntegration Current => new();

    public bool HasOwnedEntries(string executable) => OwnedFiles(executable).Any() || OwnsThunarAction(executable);

    public void RemoveOwnedEntries(string executable)
    {
        foreach (var file in OwnedFiles(executable).ToList()) File.Delete(file);
        LinuxIntegrationFiles.RemoveThunarAction(executable);
    }

    static IEnumerable<string> OwnedFiles(string executable)
    {
        var exec = "Exec=" + LinuxIntegrationFiles.ExecCommand(executable) + " ";
        foreach (var entry in new[] { LinuxIntegrationFiles.AutostartEntry, LinuxIntegrationFiles.ServiceMenu })
            if (LinuxIntegrationFiles.IsManaged(entry) && File.ReadLines(entry).Any(l => l.StartsWith(exec, StringComparison.Ordinal)))
                yield return entry;
        foreach (var script in LinuxIntegrationFiles.ManagedScripts())
            if (File.ReadAllText(script) == LinuxIntegrationFiles.ScriptText(executable))
                yield return script;
    }

    static bool OwnsThunarAction(string executable) =>
        File.Exists(LinuxIntegrationFiles.ThunarActions)
        && LinuxIntegrationFiles.ThunarAction(System.Xml.Linq.XDocument.Load(LinuxIntegrationFiles.ThunarActions)) is { } action
        && (string?)action.Element("command") == LinuxIntegrationFiles.ThunarCommand(executable);
}
