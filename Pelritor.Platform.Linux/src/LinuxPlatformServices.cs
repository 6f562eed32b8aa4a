/*
 * The program's integration with a Linux desktop, all of it in the user's own XDG folders: an
 * autostart entry, a command in the file managers' context menus (a Dolphin service menu, a
 * Nautilus script, a Thunar custom action) and the file manager opened on a folder. Every file
 * written carries LinuxProductIdentity.ManagedMarker, and only files carrying it are removed, so an
 * entry the user wrote under the same name is left alone.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Pelritor.Core;
using Pelritor.Core.Platform;

namespace Pelritor.Platform.Linux;

/// <summary>The platform services of a Linux desktop.</summary>
public sealed class LinuxPlatformServices : IPlatformServices
{
    /// <inheritdoc />
    public void SetStartWithSystem(bool enabled, string executablePath)
    {
        var entry = LinuxIntegrationFiles.AutostartEntry;
        if (!enabled)
        {
            LinuxIntegrationFiles.DeleteIfManaged(entry);
            return;
        }

        LinuxIntegrationFiles.WriteManaged(entry, $"""
            [Desktop Entry]
            Type=Application
            Name={ProductIdentity.DisplayName}
            Exec={LinuxIntegrationFiles.ExecCommand(executablePath)} --background
            Terminal=false
            NoDisplay=true
            X-GNOME-Autostart-enabled=true
            {LinuxProductIdentity.ManagedMarker}

            """);
    }

    /// <inheritdoc />
    public void SetContextMenu(bool enabled, string executablePath, string title)
    {
        // The three file managers read three kinds of files; each is written or removed alike.
        if (!enabled)
        {
            LinuxIntegrationFiles.DeleteIfManaged(LinuxIntegrationFiles.ServiceMenu);
            foreach (var script in LinuxIntegrationFiles.ManagedScripts()) File.Delete(script);
            LinuxIntegrationFiles.RemoveThunarAction();
            return;
        }

        if (string.IsNullOrWhiteSpace(title)) title = ProductIdentity.DefaultContextMenuTitle;
        LinuxIntegrationFiles.WriteManaged(LinuxIntegrationFiles.ServiceMenu, $"""
            [Desktop Entry]
            Type=Service
            MimeType=all/allfiles;inode/directory;
            Actions=convert;
            X-KDE-ServiceTypes=KonqPopupMenu/Plugin
            {LinuxProductIdentity.ManagedMarker}

            [Desktop Action convert]
            Name={title}
            Exec={LinuxIntegrationFiles.ExecCommand(executablePath)} --convert %F

            """, executable: true);

        // A Nautilus script is named by its menu text, so one left from an earlier title goes first.
        foreach (var script in LinuxIntegrationFiles.ManagedScripts()) File.Delete(script);
        var name = string.Concat(title.Split(Path.GetInvalidFileNameChars()));
        LinuxIntegrationFiles.WriteManaged(Path.Combine(LinuxIntegrationFiles.ScriptsFolder, name),
            LinuxIntegrationFiles.ScriptText(executablePath), executable: true);

        LinuxIntegrationFiles.WriteThunarAction(executablePath, title);
    }

    /// <inheritdoc />
    public void RevealInFileManager(string path)
    {
        // The file manager is opened on the folder: a file's own, or the folder itself.
        var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(folder)) return;
        var start = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
        start.ArgumentList.Add(folder);
        using var _ = Process.Start(start);
    }

    /// <summary>Sets Thunar's keyboard shortcut for the program's custom action (a GTK accelerator such
    /// as <c>&lt;Primary&gt;&lt;Alt&gt;c</c>), or removes it with <c>null</c>.</summary>
    public void SetThunarShortcut(string? accelerator)
    {
        var accels = LinuxIntegrationFiles.ThunarAccels;
        var path = $"\"<Actions>/ThunarActions/uca-action-{LinuxProductIdentity.ThunarActionId}\"";
        var lines = File.Exists(accels) ? File.ReadAllLines(accels).Where(l => !l.Contains(path, StringComparison.Ordinal)).ToList() : [];
        if (accelerator is not null)
            lines.Add($"(gtk_accel_path {path} \"{accelerator}\")");
        else if (!File.Exists(accels))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(accels)!);
        File.WriteAllLines(accels, lines);
    }
}

/// <summary>Where the integration files live and how they are written, read and recognised.</summary>
internal static class LinuxIntegrationFiles
{
    /// <summary>$XDG_CONFIG_HOME when it names an absolute folder, else ~/.config.</summary>
    internal static string ConfigHome => XdgHome("XDG_CONFIG_HOME", ".config");

    /// <summary>$XDG_DATA_HOME when it names an absolute folder, else ~/.local/share.</summary>
    internal static string DataHome => XdgHome("XDG_DATA_HOME", Path.Combine(".local", "share"));

    internal static string AutostartEntry => Path.Combine(ConfigHome, "autostart", LinuxProductIdentity.IntegrationFileName);
    internal static string ServiceMenu => Path.Combine(DataHome, "kio", "servicemenus", LinuxProductIdentity.IntegrationFileName);
    internal static string ScriptsFolder => Path.Combine(DataHome, "nautilus", "scripts");
    internal static string ThunarActions => Path.Combine(ConfigHome, "Thunar", "uca.xml");
    internal static string ThunarAccels => Path.Combine(ConfigHome, "Thunar", "accels.scm");

    private static string XdgHome(string variable, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        return Path.IsPathFullyQualified(value ?? "")
            ? value!
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), fallback);
    }

    /// <summary>The executable as the first word of a desktop entry's Exec key: quoted, with the
    /// characters the specification reserves escaped, and the backslashes doubled once more for the
    /// string value.</summary>
    internal static string ExecCommand(string executable) => "\"" + executable
        .Replace("\\", "\\\\\\\\", StringComparison.Ordinal).Replace("\"", "\\\\\"", StringComparison.Ordinal)
        .Replace("`", "\\\\`", StringComparison.Ordinal).Replace("$", "\\\\$", StringComparison.Ordinal)
        .Replace("%", "%%", StringComparison.Ordinal) + "\"";

    /// <summary>Single-quotes a value for the shell; an embedded quote becomes '"'"'.</summary>
    internal static string ShellQuote(string value) => "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";

    internal static string ScriptText(string executable) =>
        $"#!/bin/sh\n# {LinuxProductIdentity.ManagedMarker}\nexec {ShellQuote(executable)} --convert \"$@\"\n";

    internal static string ThunarCommand(string executable) => ShellQuote(executable) + " --convert %F";

    internal static bool IsManaged(string path) =>
        File.Exists(path) && File.ReadLines(path).Any(l => l.Trim().EndsWith(LinuxProductIdentity.ManagedMarker, StringComparison.Ordinal));

    internal static IEnumerable<string> ManagedScripts() =>
        Directory.Exists(ScriptsFolder) ? Directory.GetFiles(ScriptsFolder).Where(IsManaged) : [];

    internal static void WriteManaged(string path, string text, bool executable = false)
    {
        // A file of that name the user wrote is not ours to replace.
        if (File.Exists(path) && !IsManaged(path))
            throw new IOException($"{path} exists and was not written by {ProductIdentity.DisplayName}.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        if (executable)
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                                       | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    internal static void DeleteIfManaged(string path)
    {
        if (IsManaged(path)) File.Delete(path);
    }

    /// <summary>The program's action in Thunar's uca.xml, found by its unique id.</summary>
    internal static XElement? ThunarAction(XDocument actions) => actions.Root?.Elements("action")
        .FirstOrDefault(a => (string?)a.Element("unique-id") == LinuxProductIdentity.ThunarActionId);

    internal static void WriteThunarAction(string executable, string title)
    {
        var actions = File.Exists(ThunarActions) ? XDocument.Load(ThunarActions) : new XDocument(new XElement("actions"));
        ThunarAction(actions)?.Remove();
        actions.Root!.Add(new XElement("action",
            new XElement("icon", ""), new XElement("name", title), new XElement("submenu", ""),
            new XElement("unique-id", LinuxProductIdentity.ThunarActionId),
            new XElement("command", ThunarCommand(executable)), new XElement("description", ""),
            new XElement("range", ""), new XElement("patterns", "*"), new XElement("directories"),
            new XElement("audio-files"), new XElement("image-files"), new XElement("other-files"),
            new XElement("text-files"), new XElement("video-files")));
        Directory.CreateDirectory(Path.GetDirectoryName(ThunarActions)!);
        actions.Save(ThunarActions);
    }

    internal static void RemoveThunarAction(string? executable = null)
    {
        if (!File.Exists(ThunarActions)) return;
        var actions = XDocument.Load(ThunarActions);
        if (ThunarAction(actions) is not { } action
            || executable is not null && (string?)action.Element("command") != ThunarCommand(executable))
            return;
        action.Remove();
        actions.Save(ThunarActions);
    }
}
