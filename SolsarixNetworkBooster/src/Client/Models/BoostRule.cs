/*
 * Per-process routing rules, keyed by port range, plus a lookup that picks a relay for one
 * connection. GetRoute first finds the first port-range entry that contains the port. Within that
 * entry it tries a matching destination CIDR, then the country code, then the "*" wildcard, and
 * otherwise falls back to "bypass".
 */
using System.Net;
using Solsarix.Network.Booster.Client.Booster;

namespace Solsarix.Network.Booster.Client.Models;

public class BoostRule
{
    public string Process { get; set; }

    // key: port, value: {country code, route}
    public Dictionary<string, Dictionary<string, string>> TcpRoutes { get; set; }

    public Dictionary<string, Dictionary<string, string>> UdpRoutes { get; set; }

    public bool DisableIPv6 { get; set; }
}

public static class BoostRuleExtensions
{
    public static (string Code, string Relay) GetRoute(this Dictionary<string, Dictionary<string, string>> self,
        int port,
        string country,
        IPAddress dest)
    {
        // country must not be null, because ToLower throws on it.
        country = country.ToLower();

        if (country == "bypass") // special
            return (null, "bypass");

        // When port ranges overlap, dictionary order decides the winner; with no match,
        // FirstOrDefault returns a default pair whose Value is null.
        var countries = self.FirstOrDefault(x =>
        {
            var range = PortRange.FromString(x.Key);
            return range.From <= port && (range.To >= port);
        }).Value;

        if (countries == null || countries.Count == 0)
            return (null, null);

        // A key that RuleSelector.IsIPInCIDR matches against the destination takes priority over
        // the country and wildcard keys.
        var cidr = countries.Keys
            .Where(x => RuleSelector.IsIPInCIDR(dest, x))
            .FirstOrDefault();

        if (cidr != null)
            return (cidr, countries[cidr]);

        if (countries.ContainsKey(country))
            return (country, countries[country]);

        if (countries.ContainsKey("*"))
            return ("*", countries["*"]);

        // A port that matches an entry but finds no usable key goes to "bypass", whereas an
        // unmatched port returns a null relay.
        return (null, "bypass");
    }
}

/// <summary>
/// Inclusive port bounds parsed from "*" (0..65535), "a-b" or a single port; for example,
/// "27015-27030" gives 27015..27030 and "80" gives 80..80, while non-numeric text throws from
/// Convert.ToInt32.
/// </summary>
public struct PortRange
{
    public int From { get; set; }
    public int To { get; set; }

    public static PortRange FromString(string range)
    {
        if (range == "*")
            return new()
            {
                From = 0,
                To = 65535
            };

        if (range.Contains('-'))
        {
            var parts = range.Split('-');
            return new()
            {
                From = Convert.ToInt32(parts[0]),
                To = Convert.ToInt32(parts[1])
            };
        }
        else
        {
            return new()
            {
                From = Convert.ToInt32(range),
                To = Convert.ToInt32(range)
            };
        }
    }
}
