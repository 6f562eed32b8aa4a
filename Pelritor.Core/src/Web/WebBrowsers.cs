/*
 * Recognizes web browsers by process name, checking names with or without an ".exe" suffix against
 * a fixed case-insensitive set.
 */
namespace Pelritor.Core.Web;

public static class WebBrowsers
{
    private static readonly HashSet<string> Processes = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "whale", "arc", "zen",
        "librewolf", "waterfox", "floorp", "chromium", "yandex", "firefox-esr", "firefox-bin",
        "google-chrome", "chromium-browser", "microsoft-edge", "brave-browser", "vivaldi-bin",
        "naver-whale", "Safari", "Google Chrome", "Microsoft Edge", "Brave Browser", "Naver Whale",
        "Chromium", "Zen Browser", "Firefox Developer Edition", "Firefox Nightly",
        "Google Chrome Canary", "Microsoft Edge Dev", "Orion",
    };

    /// <summary>
    /// "Chrome.EXE" loses its suffix to give "Chrome", which matches "chrome" because the set
    /// ignores case.
    /// </summary>
    public static bool IsBrowser(string? processName) => processName is not null &&
        Processes.Contains(processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? processName[..^4]
            : processName);
}
