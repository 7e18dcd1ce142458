using System.Net;
using System.Net.Sockets;

namespace VelteDor.Auth.Services;

/// <summary>Turns a client address into the key its rate limits count under.</summary>
public static class ClientAddressResolver
{
    /// <summary>
    /// The source network of an address: an IPv4 address as it is, an IPv6 address as its /64
    /// (one subscriber's network). Null when the input is empty or no address, which skips the limit.
    /// </summary>
    public static string? LimitKey(string? ip)
    {
        if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip.Trim(), out var address)) return null;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetworkV6) return address.ToString();

        var bytes = address.GetAddressBytes();
        Array.Clear(bytes, 8, 8);
        return new IPAddress(bytes) + "/64";
    }
}
