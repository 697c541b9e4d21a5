/*
 * Proxy command for one process: TCP, UDP and IPv6-disable switches, all false unless set.
 */
namespace Solsarix.Network.Booster.Client.Models;

public class ProxyCommandJsonL
{
    public string Process { get; set; }

    public bool ProxyTcp { get; set; } = false;

    public bool ProxyUdp { get; set; } = false;

    public bool DisableIPv6 { get; set; } = false;
}
