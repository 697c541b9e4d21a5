/*
 * Boost settings for one process: UDP and TCP switches, both off by default, and a route table
 * that starts as null.
 */
namespace Solsarix.Network.Booster.Client.Models;

public class BoostConfig
{
    public string Process { get; set; }

    public bool Udp { get; set; } = false;

    public bool Tcp { get; set; } = false;

    public Dictionary<string,string> Routes { get; set; } = null;
}
