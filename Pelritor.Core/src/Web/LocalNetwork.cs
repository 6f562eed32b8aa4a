using System.Buffers.Binary;
using System.Net.Sockets;

namespace Pelritor.Core.Web;

/// <summary>
/// Classifies whether a host targets the machine itself or its local network (loopback, RFC 1918
/// and unique-local private addresses, shared address space, link-local, multicast, reserved, and
/// local name suffixes such as mDNS `.local`).
/// </summary>
public static class LocalNetwork {
    private static readonly string[] LocalSuffixes = [".localhost", ".local", ".home.arpa", ".internal"];

    /// <summary>
    /// Whether <paramref name="host"/> (a requested host name, any case, optionally with a trailing
    /// dot) names this machine. `localhost` and common local suffixes qualify; anything
    /// else (including the machine's own arbitrary hostname) does not.
    /// </summary>
    public static bool IsLocalName(string host) {
        var name = host.TrimEnd('.');
        return name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || LocalSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether <paramref name="address"/> targets the machine or its local network rather than the
    /// open internet. IPv4-mapped (`::ffff:a.b.c.d`), SIIT (`::ffff:0:a.b.c.d`), NAT64 and 6to4 IPv6
    /// forms are unwrapped and classified as their embedded IPv4 address.
    /// </summary>
    public static bool IsLocal(System.Net.IPAddress address) {
        if (address.AddressFamily == AddressFamily.InterNetwork) {
            return IsLocalV4(BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()));
        }

        if (address.AddressFamily != AddressFamily.InterNetworkV6) {
            return true;
        }

        Span<byte> bytes = stackalloc byte[16];
        address.TryWriteBytes(bytes, out _);
        var hi = BinaryPrimitives.ReadUInt64BigEndian(bytes);
        var lo = BinaryPrimitives.ReadUInt64BigEndian(bytes[8..]);
        var v4 = (uint)lo;
        if (hi == 0 && (lo >> 32) is 0 or 0xFFFF) {
            return IsLocalV4(v4); // :: (unspecified) or ::ffff:a.b.c.d (IPv4-mapped)
        }

        if (hi == 0 && lo >> 32 == 0xFFFF_0000) {
            return IsLocalV4(v4); // ::ffff:0:0/96 (SIIT)
        }

        if (hi == 0x0064_FF9B_0000_0000 && lo >> 32 == 0) {
            return IsLocalV4(v4); // 64:ff9b::/96 (NAT64 well-known prefix)
        }

        if (hi >> 16 == 0x0064_FF9B_0001) {
            return true; // 64:ff9b:1::/48 (NAT64 local-use translation prefix)
        }

        if (hi >> 48 == 0x2002) {
            return IsLocalV4((uint)(hi >> 16)); // 6to4 (2002::/16): embeds the IPv4 address after the prefix
        }

        var first = bytes[0];
        return first is >= 0xFC and <= 0xFD                                   // fc00::/7 unique-local (ULA)
            || first == 0xFF                                                  // ff00::/8 multicast
            || (first == 0xFE && ((bytes[1] & 0xC0) is 0x80 or 0xC0));        // fe80::/10 link-local + fec0::/10 deprecated site-local
    }

    private static bool IsLocalV4(uint address) => (address >> 24) switch {
        0 or 10 or 127 => true,                  // unspecified/this-network, RFC 1918 10.0.0.0/8, loopback
        100 when (address & 0x_FFC0_0000) == 0x6440_0000 => true, // shared address space 100.64.0.0/10
        169 when (address & 0x_FFFF_0000) == 0xA9FE_0000 => true, // link-local 169.254.0.0/16
        172 when (address & 0x_FFF0_0000) == 0xAC10_0000 => true, // RFC 1918 172.16.0.0/12
        192 when (address & 0x_FFFF_0000) == 0xC0A8_0000 => true, // RFC 1918 192.168.0.0/16
        _ => address >= 0xE000_0000,             // 224.0.0.0/4 multicast and 240.0.0.0/4 reserved (incl. limited broadcast)
    };
}
