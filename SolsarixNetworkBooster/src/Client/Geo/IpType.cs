/*
 * Distinguishes the IPv4 and IPv6 address families.
 */
namespace Solsarix.Network.Booster.Client.Geo;

public enum IpType
{
    IPv4,
    IPv6
}
