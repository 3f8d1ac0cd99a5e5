/*
 * Reports whether an address string is loopback, IPv6 link-, site- or unique-local, or in an IPv4
 * private or link-local range; unparsable input returns false.
 */
using System.Net;
using System.Net.Sockets;

namespace Jalteza.Core;

public static class IpAddressClassifier
{
    public static bool IsPrivateOrLocal(string address)
    {
        if (!IPAddress.TryParse(address, out var ip)) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        if (IPAddress.IsLoopback(ip) ||
            ip.IsIPv6LinkLocal ||
            ip.IsIPv6SiteLocal ||
            ip.IsIPv6UniqueLocal)
        {
            return true;
        }

        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;

        var bytes = ip.GetAddressBytes();
        return bytes[0] switch
        {
            10 => true,
            127 => true,
            169 when bytes[1] == 254 => true,
            172 when bytes[1] is >= 16 and <= 31 => true,
            192 when bytes[1] == 168 => true,
            _ => false,
        };
    }
}
