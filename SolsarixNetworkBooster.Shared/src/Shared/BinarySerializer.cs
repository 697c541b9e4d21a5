using System.Buffers.Binary;
using System.Net;
using System.Runtime.CompilerServices;

namespace Solsarix.Network.Booster.Shared;

/// <summary>
/// High-performance binary serializer/deserializer using Span&lt;byte&gt; and BinaryPrimitives.
/// All methods are inlined for maximum performance on the packet path.
/// </summary>
public static class BinarySerializer
{
    // Header sizes
    public const int ProxyRequestHeaderBaseSize = 8;
    /// <summary>
    /// Layout: PID(4), IPv6 flag(1), reserved(3), then address and port, all big-endian. For IPv4
    /// that is 8+4+2 = 14 bytes.
    /// </summary>
    public const int ProxyRequestHeaderIPv4Size = 14; // base + IPv4(4) + Port(2)
    /// <summary>
    /// 8+16+2 = 26 bytes.
    /// </summary>
    public const int ProxyRequestHeaderIPv6Size = 26; // base + IPv6(16) + Port(2)

    /// <summary>
    /// The response has no base part: the source address comes first, then the port.
    /// </summary>
    public const int ProxyResponseHeaderIPv4Size = 6;  // IPv4(4) + Port(2)
    public const int ProxyResponseHeaderIPv6Size = 18; // IPv6(16) + Port(2)

    /// <summary>
    /// Boost layout: channel(2), IPv6 flag(1), reserved(1), token(4).
    /// </summary>
    public const int BoostHeaderBaseSize = 8;

    // ==================== PROXY REQUEST HEADER ====================

    /// <summary>
    /// Read ProcessId from proxy request header buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint ReadProcessId(this ReadOnlySpan<byte> buffer)
        => BinaryPrimitives.ReadUInt32BigEndian(buffer);

    /// <summary>
    /// Read IsIPv6 flag from proxy request header buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool ReadIsIPv6(this ReadOnlySpan<byte> buffer)
        => buffer[4] == 1;

    /// <summary>
    /// Get the total header length for proxy request based on IPv6 flag.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetProxyRequestHeaderLength(bool isIPv6)
        => isIPv6 ? ProxyRequestHeaderIPv6Size : ProxyRequestHeaderIPv4Size;

    /// <summary>
    /// Read destination IPv4 from proxy request header buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IPv4 ReadDestIPv4(this ReadOnlySpan<byte> buffer)
        => new(buffer.Slice(ProxyRequestHeaderBaseSize, 4));

    /// <summary>
    /// Read destination IPv6 from proxy request header buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IPv6 ReadDestIPv6(this ReadOnlySpan<byte> buffer)
        => new(buffer.Slice(ProxyRequestHeaderBaseSize, 16));

    /// <summary>
    /// Read destination port from proxy request header buffer (IPv4 layout).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort ReadDestPortIPv4(this ReadOnlySpan<byte> buffer)
        => BinaryPrimitives.ReadUInt16BigEndian(buffer[(ProxyRequestHeaderBaseSize + 4)..]);

    /// <summary>
    /// Read destination port from proxy request header buffer (IPv6 layout).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort ReadDestPortIPv6(this ReadOnlySpan<byte> buffer)
        => BinaryPrimitives.ReadUInt16BigEndian(buffer[(ProxyRequestHeaderBaseSize + 16)..]);

    /// <summary>
    /// Read destination endpoint (IP + port) from proxy request header buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IPEndPoint ReadDestEndPoint(ReadOnlySpan<byte> buffer, bool isIPv6)
    {
        // The caller must pass the IPv6 flag read from byte 4 (ReadIsIPv6), and the buffer must
        // hold at least GetProxyRequestHeaderLength bytes, or Slice throws.
        return isIPv6
            ? new IPEndPoint(ReadDestIPv6(buffer), ReadDestPortIPv6(buffer))
            : new IPEndPoint(ReadDestIPv4(buffer), ReadDestPortIPv4(buffer));
    }

    // ==================== PROXY RESPONSE HEADER ====================

    /// <summary>
    /// Write proxy response IPv4 header to buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void WriteProxyResponseIPv4(this Span<byte> buffer, IPAddress fromIP, ushort fromPort)
    {
        // The TryWriteBytes result is ignored, so fromIP must already be IPv4 and the buffer at
        // least 4 bytes; if the write fails, the old address bytes stay in place while the port is
        // still written.
        _ = fromIP.TryWriteBytes(buffer, out _);
        BinaryPrimitives.WriteUInt16BigEndian(buffer[4..], fromPort);
    }

    /// <summary>
    /// Write proxy response IPv6 header to buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void WriteProxyResponseIPv6(this Span<byte> buffer, IPAddress fromIP, ushort fromPort)
    {
        // Same rule as the IPv4 writer: fromIP must be a 16-byte address.
        _ = fromIP.TryWriteBytes(buffer, out _);
        BinaryPrimitives.WriteUInt16BigEndian(buffer[16..], fromPort);
    }

    /// <summary>
    /// Read IPv4 from proxy response buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IPv4 ReadFromIPv4(ReadOnlySpan<byte> buffer)
        => new(buffer.Slice(0, 4));

    /// <summary>
    /// Read port from IPv4 proxy response buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort ReadFromPortIPv4(ReadOnlySpan<byte> buffer)
        => BinaryPrimitives.ReadUInt16BigEndian(buffer[4..]);

    /// <summary>
    /// Read IPv6 from proxy response buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IPv6 ReadFromIPv6(ReadOnlySpan<byte> buffer)
        => new(buffer.Slice(0, 16));

    /// <summary>
    /// Read port from IPv6 proxy response buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort ReadFromPortIPv6(ReadOnlySpan<byte> buffer)
        => BinaryPrimitives.ReadUInt16BigEndian(buffer[16..]);

    // ==================== BOOST PACKET HEADER ====================

    /// <summary>
    /// Write boost packet header to buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void WriteBoostHeader(this Span<byte> buffer, ushort channelId, bool isIPv6, uint token)
    {
        BinaryPrimitives.WriteUInt16BigEndian(buffer, channelId);
        // Readers test for exactly 1, so any other value means IPv4.
        buffer[2] = (byte)(isIPv6 ? 1 : 0);
        buffer[3] = 0; // reserved
        BinaryPrimitives.WriteUInt32BigEndian(buffer[4..], token);
    }

    /// <summary>
    /// Read channel ID from boost packet header.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort ReadChannelId(ReadOnlySpan<byte> buffer)
        => BinaryPrimitives.ReadUInt16BigEndian(buffer);

    /// <summary>
    /// Read IsIPv6 flag from boost packet header.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool ReadBoostIsIPv6(ReadOnlySpan<byte> buffer)
        => buffer[2] == 1;

    /// <summary>
    /// Read token from boost packet header.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint ReadToken(ReadOnlySpan<byte> buffer)
        => BinaryPrimitives.ReadUInt32BigEndian(buffer[4..]);
}
