using System.Globalization;
using System.Net;

namespace Pelritor.Engines.Translation;

/// <summary>
/// The address of the Ollama backend, taken from the variable Ollama itself reads.
/// <para/>
/// Only a <em>local</em> address is honoured. A non-local value is ignored and reported,
/// never followed.
/// </summary>
public static class OllamaEndpoint
{
    public const string Variable = "OLLAMA_HOST";

    public const int DefaultPort = 11434;

    /// <summary>The Ollama API base, always loopback.</summary>
    public static readonly Uri DefaultBase = new($"http://127.0.0.1:{DefaultPort}");

    static readonly Lazy<(Uri Base, string? Ignored)> Resolved = new(() => Resolve(
        Environment.GetEnvironmentVariable(Variable)));

    /// <summary>The resolved base this process binds its clients to.</summary>
    public static Uri Base => Resolved.Value.Base;

    /// <summary>The resolved base as scheme, host and port.</summary>
    public static string Address => Base.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// The <see cref="Variable"/> value this process was told to leave alone because it named
    /// somewhere that is not this machine, or <c>null</c> when it was accepted or absent.
    /// </summary>
    public static string? IgnoredValue => Resolved.Value.Ignored;

    /// <summary>Resolves a raw value, returning the base and, when it was rejected, the raw value.</summary>
    public static (Uri Base, string? Ignored) Resolve(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (DefaultBase, null);

        Uri? parsed = Parse(value);
        return parsed is null ? (DefaultBase, value.Trim()) : (parsed, null);
    }

    /// <summary><c>null</c> when the value names anywhere other than this machine.</summary>
    public static Uri? Parse(string? value)
    {
        string? text = value?.Trim().Trim('"', '\'').Trim();

        // No value or a blank one: the default.
        if (string.IsNullOrEmpty(text))
            return DefaultBase;

        // The scheme is optional. When given, it sets the default port
        // (80 for http, 443 for https).
        string scheme = "http";
        int port = DefaultPort;
        int scheme_end = text.IndexOf("://", StringComparison.Ordinal);
        if (scheme_end >= 0)
        {
            scheme = text[..scheme_end].ToLowerInvariant();
            if (scheme is not ("http" or "https"))
                return null;
            port = scheme == "https" ? 443 : 80;
            text = text[(scheme_end + 3)..];
        }

        // A path is ignored.
        int slash = text.IndexOf('/');
        if (slash >= 0)
            text = text[..slash];

        if (!SplitHostPort(text, out string host, out string port_text))
            return null;

        int override_port = int.TryParse(
            port_text, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed_port) &&
            parsed_port is > 0 and <= 65535
                ? parsed_port
                : port;

        // `localhost` is this machine's loopback, named.
        IPAddress address;
        if (host.Length == 0 || host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            address = IPAddress.Loopback;
        }
        else if (!IPAddress.TryParse(host, out address!))
        {
            // A hostname other than localhost is somewhere else: refused.
            return null;
        }
        else if (address.Equals(IPAddress.Any))
        {
            // The addresses that mean every interface are reached through loopback.
            address = IPAddress.Loopback;
        }
        else if (address.Equals(IPAddress.IPv6Any))
        {
            address = IPAddress.IPv6Loopback;
        }
        else if (!IPAddress.IsLoopback(address))
        {
            return null;
        }

        string authority = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? $"[{address}]"
            : address.ToString();
        return new Uri($"{scheme}://{authority}:{override_port}");
    }

    static bool SplitHostPort(string text, out string host, out string port)
    {
        host = text;
        port = "";

        if (text.StartsWith('['))
        {
            int close = text.IndexOf(']');
            if (close < 0)
                return false;
            host = text[1..close];
            string rest = text[(close + 1)..];
            if (rest.Length == 0)
                return true;
            if (rest[0] != ':')
                return false;
            port = rest[1..];
            return true;
        }

        int colon = text.IndexOf(':');
        if (colon < 0)
            return true;

        // Only one colon is a host:port. More than one is a bare IPv6 address, with no port.
        if (text.IndexOf(':', colon + 1) >= 0)
            return true;

        host = text[..colon];
        port = text[(colon + 1)..];
        return true;
    }
}
