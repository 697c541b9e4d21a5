/*
 * Holds the frame constants and command and event codes shared with the native host. Each frame
 * starts with a 4-byte little-endian length that counts itself and the 1-byte type, hence a
 * HeaderSize of 5.
 */
namespace Solsarix.Network.Booster.WSK.Managed;

public static class WskNativeHostProtocol
{
    public const int HeaderSize = 5;
    /// <summary>
    /// The reader rejects any frame whose length lies outside HeaderSize to 128 KiB.
    /// </summary>
    public const int MaxMessageSize = 128 * 1024;
    public const int MaxAddressLength = 28;

    public enum CommandType : byte
    {
        Init = 0x01,
        Free = 0x02,
        SetProxyRules = 0x20,
        SetBypassPid = 0x21,
        EnableFakeIcmp = 0x22,
        TcpPostSend = 0x30,
        TcpPostReceive = 0x31,
        TcpClose = 0x32,
        TcpDisableFiltering = 0x33,
        UdpPostSend = 0x40,
        UdpPostReceive = 0x41,
        UdpDisableFiltering = 0x42,
        Shutdown = 0xFF
    }

    /// <summary>
    /// Event codes flow from the host to the client; the reader ignores FreeResult and Exiting.
    /// </summary>
    public enum EventType : byte
    {
        InitResult = 0x01,
        FreeResult = 0x02,
        Error = 0x0F,
        TcpConnectRequest = 0x30,
        TcpConnected = 0x31,
        TcpClosed = 0x32,
        TcpReceive = 0x33,
        TcpSend = 0x34,
        UdpCreated = 0x40,
        UdpConnectRequest = 0x41,
        UdpClosed = 0x42,
        UdpReceive = 0x43,
        UdpSend = 0x44,
        Ready = 0xFE,
        Exiting = 0xFF
    }
}
