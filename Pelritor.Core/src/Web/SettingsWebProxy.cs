/*
 * Acts as an IWebProxy that reads the setting delegate on every call and re-parses only when the
 * text changes. When the setting gives no address, it defers to the wrapped system proxy.
 * Credentials are resolved the same way, so they follow the setting.
 */
using System.Net;

namespace Pelritor.Core.Web;

public sealed class SettingsWebProxy : IWebProxy
{
    private readonly IWebProxy? _system;
    /// <summary>
    /// The null Text differs from any non-null setting, so the first call parses.
    /// </summary>
    private Parsed _parsed = new(null, null, null);

    public SettingsWebProxy(Func<string> setting, IWebProxy? system)
    {
        Setting = setting;
        _system = system;
        Credentials = new CurrentCredentials(this);
    }

    internal Func<string> Setting { get; set; }

    public ICredentials? Credentials { get; set; }

    public Uri? Configured => Current().Address;

    public Uri? GetProxy(Uri destination)
    {
        var proxy = Current();
        if (proxy.Address is null)
        {
            return _system?.GetProxy(destination);
        }

        // Local destinations connect directly; everything else goes through the configured proxy.
        return IsLocal(destination) ? null : proxy.Address;
    }

    public bool IsBypassed(Uri host)
    {
        // With no configured address and no system proxy, every host counts as bypassed.
        return Current().Address is null ? _system?.IsBypassed(host) ?? true : IsLocal(host);
    }

    internal static bool IsLocal(Uri address)
    {
        if (address.IsLoopback)
        {
            return true;
        }

        var host = address.IdnHost.Trim('[', ']');
        if (System.Net.IPAddress.TryParse(host, out var ip))
        {
            return LocalNetwork.IsLocal(ip);
        }

        // A dotless name such as "printer" or "printer." is treated as local.
        return LocalNetwork.IsLocalName(host) || !host.TrimEnd('.').Contains('.', StringComparison.Ordinal);
    }

    private Parsed Current()
    {
        var text = Setting();
        // The record is replaced whole and never mutated, so concurrent callers at worst parse
        // twice.
        var cached = _parsed;
        if (string.Equals(cached.Text, text, StringComparison.Ordinal))
        {
            return cached;
        }

        var address = ProxySetting.TryParse(text, out var proxy) && proxy is not null
            ? new Parsed(text, ProxySetting.WithoutCredentials(proxy), ProxySetting.CredentialsOf(proxy))
            : new Parsed(text, null, null);
        _parsed = address;
        return address;
    }

    private sealed record Parsed(string? Text, Uri? Address, NetworkCredential? Credential);

    private sealed class CurrentCredentials(SettingsWebProxy owner) : ICredentials
    {
        public NetworkCredential? GetCredential(Uri uri, string authType)
        {
            var proxy = owner.Current();
            return proxy.Address is not null ? proxy.Credential : owner._system?.Credentials?.GetCredential(uri, authType);
        }
    }
}
