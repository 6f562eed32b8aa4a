using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelritor.Setup.Installation;

/// <summary>
/// The optional parts of a setup, by their Inno Setup task names. A silent run picks them by
/// their names.
/// </summary>
/// <param name="ContextMenu">The right-click command, with its submenu of actions</param>
/// <param name="ModernMenu">
/// The same actions in the new right-click menu. A part of the menu command: without it there is
/// no such menu at all.
/// </param>
/// <param name="Startup">Opening when the user signs in</param>
/// <param name="Cli">A pelritor command for a terminal, added to PATH</param>
/// <param name="DesktopIcon">An icon on the desktop</param>
public sealed record SetupTasks(bool ContextMenu, bool ModernMenu, bool Startup, bool Cli, bool DesktopIcon)
{
    public bool ContextMenu { get; } = ContextMenu;

    public bool Startup { get; } = Startup;

    // The task names as the installer knows them.
    public static readonly IReadOnlyList<string> Names =
        ["contextmenu", "contextmenu\\top", "startup", "cli", "desktopicon"];

    /// <summary>What /MERGETASKS= adds to /TASKS=</summary>
    public static SetupTasks FromCommandLine(string? tasks, string? mergeTasks)
    {
        // With no /TASKS= the defaults are the starting point; with one, only what it names is
        // selected, and /MERGETASKS= then adds to or removes from either.
        var selected = tasks is null ? Defaults.ToSet() : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Apply(selected, tasks);
        Apply(selected, mergeTasks);
        return FromSet(selected);
    }

    /// <summary>
    /// Reads a task list as Inno Setup writes it. Unknown names are ignored.
    /// </summary>
    public static SetupTasks FromInnoString(string? value)
    {
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Apply(selected, value);
        return FromSet(selected);
    }

    /// <summary>Names the list holds that this build does not know</summary>
    public static IEnumerable<string> UnknownNames(string? list) =>
        Split(list).Select(n => n.TrimStart('!', '*')).Where(n => !Names.Contains(n, StringComparer.OrdinalIgnoreCase));

    // A plain name selects itself and the levels above it; with a '*' also everything below it.
    // A '!' deselects the name and everything below it. Unknown names are skipped.
    private static void Apply(HashSet<string> selected, string? list)
    {
        foreach (var item in Split(list))
        {
            var name = item.TrimStart('!', '*');
            if (!Names.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            // Names one level down, so "!contextmenu" also drops "contextmenu\top" while
            // "!contextmenu\top" leaves "contextmenu" alone.
            var below = Names.Where(n => n.StartsWith(name + '\\', StringComparison.OrdinalIgnoreCase)).ToList();
            if (item.StartsWith('!'))
            {
                selected.Remove(name);
                below.ForEach(n => selected.Remove(n));
            }
            else
            {
                selected.Add(name);
                if (item.StartsWith('*'))
                {
                    below.ForEach(n => selected.Add(n));
                }
                // Walks up the backslash levels: "contextmenu\top" also selects "contextmenu",
                // since a child task cannot stand without its parent.
                for (var i = name.LastIndexOf('\\'); i > 0; i = name.LastIndexOf('\\', i - 1))
                {
                    selected.Add(name[..i]);
                }
            }
        }
    }

    /// <summary>
    /// Commas, semicolons and spaces all separate names; empty or null input gives no names and
    /// leaves the set unchanged.
    /// </summary>
    private static IEnumerable<string> Split(string? list) =>
        (list ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private HashSet<string> ToSet()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ContextMenu)
        {
            set.Add("contextmenu");
        }
        // The modern menu counts only together with the menu command, the same rule FromSet
        // applies when reading.
        if (ContextMenu && ModernMenu)
        {
            set.Add("contextmenu\\top");
        }
        if (Startup)
        {
            set.Add("startup");
        }
        if (Cli)
        {
            set.Add("cli");
        }
        if (DesktopIcon)
        {
            set.Add("desktopicon");
        }
        return set;
    }

    /// <summary>The selected task names as Inno Setup writes them, e.g. "contextmenu,startup,cli".</summary>
    public string ToInnoString()
    {
        var set = ToSet();
        return string.Join(',', Names.Where(set.Contains));
    }

    /// <summary>
    /// Comparisons here stay case-insensitive because every set is built with OrdinalIgnoreCase.
    /// </summary>
    private static SetupTasks FromSet(HashSet<string> set) =>
        new(set.Contains("contextmenu"), set.Contains("contextmenu") && set.Contains("contextmenu\\top"),
            set.Contains("startup"), set.Contains("cli"), set.Contains("desktopicon"));

    // What the task list says when nothing was passed: all but the desktop icon.
    public static SetupTasks Defaults { get; } = new(true, true, true, true, false);
}
