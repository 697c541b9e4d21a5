/*
 * Constants and type codes of the frame protocol NdisNativeHost speaks: a 5-byte header of 4-byte
 * length plus type byte, frames capped at 1 << 17 = 131072 bytes, command codes sent and event
 * codes received.
 */
namespace Solsarix.Network.Booster.NDIS.Managed;

internal static class NdisProtocol
{
    public const int HeaderSize = 5;
    public const int MaxMessageSize = 1 << 17;

    public enum CommandType : byte
    {
        Start = 0x01,
        Stop = 0x02,
        SetToken = 0x10,
        SetRule = 0x11,
        SetRefreshToken = 0x12,
        ResetTraffic = 0x13,
        SetDNS = 0x14,
        SetChannelToken = 0x15,
        Shutdown = 0xFF
    }

    public enum EventType : byte
    {
        StartResult = 0x01,
        StopResult = 0x02,
        Error = 0x0F,
        TrafficReport = 0x10,
        StatisticsReport = 0x11,
        Ready = 0xFE,
        Exiting = 0xFF
    }
}
