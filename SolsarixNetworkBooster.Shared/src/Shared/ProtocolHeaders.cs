using System.Net.Sockets;

namespace Solsarix.Network.Booster.Shared;

/// <summary>
/// Proxy request protocol header (8 bytes base).
/// </summary>
public class ProxyRequestHeaderBase
{
    /// <summary>Process ID of the target process.</summary>
    public uint ProcessId { get; set; }

    /// <summary>Whether the destination is IPv6.</summary>
    public byte IsIPv6 { get; set; }

    /// <summary>Reserved bytes.</summary>
    public byte Reserved1 { get; set; }
    public byte Reserved2 { get; set; }
    /// <summary>
    /// The reserved bytes fill the base header to 8 bytes, so the address starts at offset 8.
    /// </summary>
    public byte Reserved3 { get; set; }

    /// <summary>Determines if this is an IPv6 packet based on the IsIPv6 flag.</summary>
    public bool IsIPv6Packet() => IsIPv6 != 0;

    /// <summary>Gets the length of the base header.</summary>
    public static int GetLength() => 8;
}

/// <summary>
/// Proxy request with IPv4 (14 bytes including ProxyRequestHeaderBase).
/// </summary>
public class ProxyRequestHeaderIPv4 : ProxyRequestHeaderBase
{
    /// <summary>Destination IPv4 address.</summary>
    public IPv4 DestIPv4 { get; set; }

    /// <summary>Destination port.</summary>
    public ushort DestPort { get; set; }

    /// <summary>Gets the total length of the header.</summary>
    public static new int GetLength() => 14;
}

/// <summary>
/// Proxy request with IPv6 (26 bytes including ProxyRequestHeaderBase).
/// </summary>
public class ProxyRequestHeaderIPv6 : ProxyRequestHeaderBase
{
    /// <summary>Destination IPv6 address.</summary>
    public IPv6 DestIPv6 { get; set; }

    /// <summary>Destination port.</summary>
    public ushort DestPort { get; set; }

    /// <summary>Gets the total length of the header.</summary>
    public static new int GetLength() => 26;
}

/// <summary>
/// Proxy response header for IPv4 (6 bytes).
/// </summary>
public static class ProxyResponseHeaderIPv4
{
    public const int Size = 6; // IPv4(4) + Port(2)

    public static int GetLength() => Size;
}

/// <summary>
/// Proxy response header for IPv6 (18 bytes).
/// </summary>
public static class ProxyResponseHeaderIPv6
{
    public const int Size = 18; // IPv6(16) + Port(2)

    public static int GetLength() => Size;
}
