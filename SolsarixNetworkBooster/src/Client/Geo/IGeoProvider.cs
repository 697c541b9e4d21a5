/*
 * Contract for resolving an IP address to a country string.
 */
namespace Solsarix.Network.Booster.Client.Geo;

public interface IGeoProvider
{
    string GetCountry(System.Net.IPAddress ip);
}
