using System.Net;
using System.Net.Sockets;

namespace Solsarix.Network.Booster.Shared;

/// <summary>
/// Shared utilities for detecting private and loopback network addresses.
/// </summary>
public static class PrivateNetworkAddressUtils
{
    /// <summary>
    /// Determines if the specified IP address is private or loopback.
    /// </summary>
    /// <param name="ipAddress">The IP address to check.</param>
    /// <returns>True if the address is private or loopback.</returns>
    public static bool IsPrivateOrLoopback(IPAddress? ipAddress)
    {
        if (ipAddress is null)
        {
            // A null address counts as private, so callers treat it like a local address.
            return true; // Treat unknown addresses as private for safety
        }

        // An IPv4-mapped address, as dual-mode sockets report, is checked as the IPv4 address.
        if (ipAddress.IsIPv4MappedToIPv6)
        {
            ipAddress = ipAddress.MapToIPv4();
        }

        // Check for loopback first (handles all loopback cases)
        if (IPAddress.IsLoopback(ipAddress))
        {
            return true;
        }

        // Manual private IP checks for robustness
        if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
        {
            // IPv4 private ranges:
            // 10.0.0.0/8
            // 172.16.0.0/12
            // 192.168.0.0/16
            // 169.254.0.0/16 (link-local)
            if (IsPrivateIPv4(ipAddress))
            {
                return true;
            }
        }
        else if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // IPv6 private ranges:
            // fe80::/10 (link-local)
            // fc00::/7 (unique local-address)
            // fec0::/10 (site-local)
            if (IsPrivateIPv6(ipAddress))
            {
                return true;
            }
        }

        // Addresses that are not private fall through to the multicast check, so multicast is
        // reported as "private" too.
        return IsMulticastAddress(ipAddress);
    }

    /// <summary>
    /// Checks if an IPv4 address is in a private range.
    /// </summary>
    private static bool IsPrivateIPv4(IPAddress ipAddress)
    {
        byte[] bytes = ipAddress.GetAddressBytes();

        // 10.0.0.0/8
        if (bytes[0] == 10)
        {
            return true;
        }

        // 172.16.0.0/12 (172.16.0.0 - 172.31.255.255)
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
        {
            return true;
        }

        // 192.168.0.0/16
        if (bytes[0] == 192 && bytes[1] == 168)
        {
            return true;
        }

        // 169.254.0.0/16 (link-local)
        if (bytes[0] == 169 && bytes[1] == 254)
        {
            return true;
        }

        // This repeats the link-local test above, so at this point it is always false.
        return bytes[0] == 169 && bytes[1] == 254;
    }

    /// <summary>
    /// Checks if an IPv6 address is in a private range.
    /// </summary>
    private static bool IsPrivateIPv6(IPAddress ipAddress)
    {
        byte[] bytes = ipAddress.GetAddressBytes();

        // Link-local: fe80::/10
        if (bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0x80)
        {
            return true;
        }

        // Unique local-address: fc00::/7
        if ((bytes[0] & 0xFE) == 0xFC)
        {
            return true;
        }

        // Site-local: fec0::/10
        return bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0xC0;
    }

    /// <summary>
    /// Checks if an address is multicast.
    /// </summary>
    private static bool IsMulticastAddress(IPAddress ipAddress)
    {
        if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
        {
            // IPv4 multicast: 224.0.0.0/4
            byte[] bytes = ipAddress.GetAddressBytes();
            return bytes.Length >= 1 && bytes[0] >= 224 && bytes[0] <= 239;
        }
        else if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // IPv6 multicast: ff00::/8
            if (ipAddress.IsIPv4MappedToIPv6)
            {
                // Convert IPv4-mapped IPv6 to IPv4 for multicast check
                IPAddress ipv4 = ipAddress.MapToIPv4();
                byte[] mappedBytes = ipv4.GetAddressBytes();
                return mappedBytes.Length >= 1 && mappedBytes[0] >= 224 && mappedBytes[0] <= 239;
            }
            byte[] bytes = ipAddress.GetAddressBytes();
            return bytes.Length >= 1 && bytes[0] == 255;
        }

        return false;
    }
}
