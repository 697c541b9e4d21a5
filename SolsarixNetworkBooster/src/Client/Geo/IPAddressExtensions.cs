/*
 * Converts an IPv4 or IPv6 address to its unsigned numeric value so that addresses can be compared
 * by order; other families throw NotSupportedException.
 */
using System.Net;
namespace Solsarix.Network.Booster.Client.Geo;

public static class IPAddressExtensions
{
    public static UInt128 GetAddressIntegerValue(this IPAddress self)
    {
        if (self.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var bytes = self.GetAddressBytes();
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes);
        }

        if (self.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            var bytes = self.GetAddressBytes();
            Array.Reverse(bytes);
            return new UInt128(BitConverter.ToUInt64(bytes.Skip(8).Take(8).ToArray()), BitConverter.ToUInt64(bytes.Take(8).ToArray()));
        }

        throw new NotSupportedException($"{self.AddressFamily} is not supported");
    }
}
