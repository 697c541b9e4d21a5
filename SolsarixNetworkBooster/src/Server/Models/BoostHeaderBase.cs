/*
 * Fixed byte lengths for the booster's base, request and response headers, each given both as a
 * const Size and by GetLength, which returns that constant. Each IPv6 request and response size is
 * 12 bytes larger than its IPv4 counterpart.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace Solsarix.Network.Booster.Server.Models
{
    public static class BoostHeaderBase
    {
        public const int Size = 8;
        public static int GetLength()
        {
            return Size;
        }
    }


    public static class BoostRequestHeaderIPv4
    {
        public const int Size = 14;
        public static int GetLength()
        {
            return Size;
        }
    }
    public static class BoostRequestHeaderIPv6
    {
        public const int Size = 26;
        public static int GetLength()
        {
            return Size;
        }
    }

    public static class BoostResponseHeaderIPv4
    {
        public const int Size = 6;
        public static int GetLength()
        {
            return Size;
        }
    }
    public static class BoostResponseHeaderIPv6
    {
        public const int Size = 18;
        public static int GetLength()
        {
            return Size;
        }
    }


}
