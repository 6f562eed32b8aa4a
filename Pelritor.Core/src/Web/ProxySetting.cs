/*
 * Parses a proxy string typed by a user into a checked absolute URI and splits out any credentials
 * embedded in it. It also installs a settings-backed proxy as HttpClient's process-wide default.
 * When that proxy is already installed, Use only swaps its setting delegate, so repeated calls do
 * not stack wrappers.
 */
using System.Net;

namespace Pelritor.Core.Web;

public static class ProxySetting
{
    private static readonly string[] Schemes = ["http", "https", "socks4", "socks4a", "socks5"];
    private static readonly Lock Gate = new();

    public static bool TryParse(string text, out Uri? proxy)
    {
        // Blank input succeeds with a null proxy, which means no proxy is set; only malformed text
        // returns false.
        proxy = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var value = text.Trim();
        // A bare "host:8080" gets an http scheme so that Uri can parse it as absolute.
        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "http://" + value;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var address) || address.HostNameType == UriHostNameType.Unknown)
        {
            return false;
        }

        // socks5h is renamed to socks5 so that it passes the Schemes check.
        if (address.Scheme == "socks5h")
        {
            address = new UriBuilder(address) { Scheme = "socks5" }.Uri;
        }

        if (!Schemes.Contains(address.Scheme) || address.Port <= 0 ||
            address.AbsolutePath != "/" || address.Query.Length > 0 || address.Fragment.Length > 0)
        {
            return false;
        }

        proxy = address;
        return true;
    }

    public static Uri WithoutCredentials(Uri proxy) => proxy.UserInfo.Length == 0
        ? proxy
        : new UriBuilder(proxy) { UserName = "", Password = "" }.Uri;

    public static NetworkCredential? CredentialsOf(Uri proxy)
    {
        if (proxy.UserInfo.Length == 0)
        {
            return null;
        }

        // The split is at the first colon, so the password may itself contain colons, and both
        // halves are percent-decoded.
        var separator = proxy.UserInfo.IndexOf(':', StringComparison.Ordinal);
        return separator < 0
            ? new NetworkCredential(Uri.UnescapeDataString(proxy.UserInfo), "")
            : new NetworkCredential(Uri.UnescapeDataString(proxy.UserInfo[..separator]),
                Uri.UnescapeDataString(proxy.UserInfo[(separator + 1)..]));
    }

    /// <summary>
    /// Authority leaves out user info, so credentials never appear in the result.
    /// </summary>
    public static string Describe(Uri proxy) => proxy.Scheme + "://" + proxy.Authority;

    public static void Use(Func<string> setting)
    {
        // The gate serializes the read, check and write of the static DefaultProxy.
        using var _ = Gate.EnterScope();
        if (System.Net.Http.HttpClient.DefaultProxy is SettingsWebProxy proxy)
        {
            proxy.Setting = setting;
        }
        else
        {
            // The previous default is kept as the fallback for when the setting yields no address.
            System.Net.Http.HttpClient.DefaultProxy = new SettingsWebProxy(setting, System.Net.Http.HttpClient.DefaultProxy);
        }
    }
}
