using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pelritor.Platform.Windows;

/// <summary>One <c>ShellWindows</c> entry: a registered top-level window and, for a tab, the tab itself.</summary>
/// <param name="TopLevel">The window shown on screen; for a tab group, the group itself.</param>
/// <param name="Tab">
///     The tab's own window, or 0 when the entry is an ordinary window (or Explorer could not say).
/// </param>
internal readonly record struct ShellWindowEntry(nint TopLevel, nint Tab);

/// <summary>A tab window and whether its content can be seen right now.</summary>
internal readonly record struct TabWindow(nint Handle, bool Visible);

/// <summary>
///     Finding the Explorer window and tab behind a recorded site, through Explorer's own record rather than
///     class-name guesswork. A tab group nests each tab's window inside the group, so a <c>FindWindowEx</c> walk
///     from the group finds whichever tab happens to lead it; <c>ShellWindows</c> records the tab itself.
/// </summary>
internal static class ExplorerTabs
{
    /// <summary>The shell's tab window class.</summary>
    private const string TabWindowClass = "ShellTabWindowClass";

    /// <summary>
    ///     Of a window's tab windows, the one with the content on screen, else the first.
    /// </summary>
    public static nint PickActiveTab(IEnumerable<TabWindow> tabs)
    {
        nint fallback = 0;
        foreach (var tab in tabs)
        {
            if (tab.Visible)
            {
                return tab.Handle;
            }

            fallback = fallback != 0 ? fallback : tab.Handle;
        }

        return fallback;
    }

    /// <summary>Indexes of the entries that belong to <paramref name="foreground" />, or only the active tab's entry when it is found.</summary>
    public static IReadOnlyList<int> Candidates(IReadOnlyList<ShellWindowEntry> entries, nint foreground, nint activeTab)
    {
        var matching = new List<int>();
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].TopLevel != foreground)
            {
                continue;
            }

            if (activeTab != 0 && entries[i].Tab == activeTab)
            {
                return [i];
            }

            matching.Add(i);
        }

        return matching;
    }

    /// <summary>The visible tab of a tab group: the child window on screen, else the first one noticed.</summary>
    [SupportedOSPlatform("windows")]
    public static nint ActiveTabOf(nint topLevel) => PickActiveTab(TabWindowsOf(topLevel));

    [SupportedOSPlatform("windows")]
    private static IEnumerable<TabWindow> TabWindowsOf(nint topLevel)
    {
        for (var child = NativeMethods.FindWindowEx(topLevel, 0, TabWindowClass, null);
             child != 0;
             child = NativeMethods.FindWindowEx(topLevel, child, TabWindowClass, null))
        {
            yield return new TabWindow(child, NativeMethods.IsWindowVisible(child));
        }
    }

    /// <summary>The tab window behind a <c>ShellWindows</c> entry, or 0 for an ordinary window.</summary>
    [SupportedOSPlatform("windows")]
    public static nint TabOf(object window)
    {
        object? browser = null;
        try
        {
            if (window is not ShellInterop.IServiceProvider provider)
            {
                return 0;
            }

            var stopLevel = ShellInterop.SID_STopLevelBrowser;
            var iid = typeof(ShellInterop.IShellBrowser).GUID;
            browser = provider.QueryService(ref stopLevel, ref iid);
            if (browser is not ShellInterop.IShellBrowser shellBrowser ||
                shellBrowser.GetWindow(out var tab) < 0)
            {
                return 0;
            }

            return tab;
        }
        catch (COMException)
        {
            // An Explorer that yields no browser to that service is an ordinary window, not an error.
            return 0;
        }
        catch (InvalidCastException)
        {
            return 0;
        }
        finally
        {
            if (browser is not null && Marshal.IsComObject(browser))
            {
                _ = Marshal.ReleaseComObject(browser);
            }
        }
    }
}
