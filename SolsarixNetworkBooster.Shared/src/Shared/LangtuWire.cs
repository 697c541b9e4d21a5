using System.Buffers.Binary;
using System.Net;

namespace Solsarix.Network.Booster.Shared;

/// <summary>
/// UDP tunnel wire format helpers. All multi-byte fields big-endian.
/// </summary>
public static class LangtuWire
{
    public static bool Enabled { get; private set; }
    public static int Port { get; private set; }

    public static void Configure(string wire, int port)
    {
        // Only the value "oem" (ignoring case) disables this format; any other string, including
        // an empty one, enables it.
        Enabled = !string.Equals(wire, "oem", StringComparison.OrdinalIgnoreCase);
        Port = port;
    }

    /// <summary>Write a first packet with IPv4 destination. Returns bytes written.</summary>
    public static int WriteFirstV4(Span<byte> dst, ushort channel, uint token, IPAddress dest, ushort port, uint session)
    {
        BinaryPrimitives.WriteUInt16BigEndian(dst, channel);
        dst[2] = 0x10;
        dst[3] = 0x00;
        BinaryPrimitives.WriteUInt32BigEndian(dst[4..], token);
        // Assumes dest is IPv4; the port at offset 12 is written regardless of how many bytes were
        // written here. Total is 2+1+1+4+4+2+4 = 18.
        _ = dest.TryWriteBytes(dst[8..], out _); // 4
        BinaryPrimitives.WriteUInt16BigEndian(dst[12..], port);
        BinaryPrimitives.WriteUInt32BigEndian(dst[14..], session);
        return 18;
    }

    /// <summary>Write a first packet with IPv6 destination. Returns bytes written.</summary>
    public static int WriteFirstV6(Span<byte> dst, ushort channel, uint token, IPAddress dest, ushort port, uint session)
    {
        BinaryPrimitives.WriteUInt16BigEndian(dst, channel);
        dst[2] = 0x11;
        dst[3] = 0x00;
        BinaryPrimitives.WriteUInt32BigEndian(dst[4..], token);
        // IPv6 layout: the address takes bytes 8 to 23, the port 24 to 25 and the session 26 to
        // 29, which gives 30 bytes.
        _ = dest.TryWriteBytes(dst[8..], out _); // 16
        BinaryPrimitives.WriteUInt16BigEndian(dst[24..], port);
        BinaryPrimitives.WriteUInt32BigEndian(dst[26..], session);
        return 30;
    }

    /// <summary>Write a continue packet for an established session. Returns bytes written.</summary>
    public static int WriteContinue(Span<byte> dst, uint session)
    {
        dst[0] = 0x4C;
        dst[1] = 0x02;
        dst[2] = 0xFF;
        // The session starts at offset 3, right after the 3-byte marker, and is not 4-byte
        // aligned.
        BinaryPrimitives.WriteUInt32BigEndian(dst[3..], session);
        return 7;
    }

    /// <summary>
    /// Parse a first-packet response with IPv4 source (marker 4C 03 FF).
    /// </summary>
    public static bool TryReadResponseV4(ReadOnlySpan<byte> src, out uint session, out IPAddress from, out ushort port)
    {
        session = 0; from = null!; port = 0;
        // 13 = 3 marker bytes + session(4) + IPv4(4) + port(2).
        if (src.Length < 13 || src[0] != 0x4C || src[1] != 0x03 || src[2] != 0xFF) return false;
        session = BinaryPrimitives.ReadUInt32BigEndian(src[3..]);
        from = new IPAddress(src.Slice(7, 4));
        port = BinaryPrimitives.ReadUInt16BigEndian(src[11..]);
        return true;
    }
}
