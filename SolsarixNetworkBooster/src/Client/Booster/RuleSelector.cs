/*
 * Maps a process id, destination and protocol to a routing decision: either passthrough, or a
 * relay endpoint and channel taken from the rule for that process. Decisions are cached per pid,
 * destination text and protocol. The cache is emptied whenever the rules manager returns a
 * different list object, and an entry is recomputed when the pid's current process name no longer
 * matches it. Private or loopback destinations, processes without a rule, unknown countries and
 * routes marked bypass all pass through.
 */
using Solsarix.Network.Booster.Client.Geo;
using Solsarix.Network.Booster.Client.Models;
using Solsarix.Network.Booster.Shared;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Solsarix.Network.Booster.Client.Booster
{
    public class RuleSelector
    {
        private IRulesManager rm;
        private IGeoProvider geo;
        private readonly ConcurrentDictionary<RuleSelectorInput, RuleSelectResult> cache;
        /// <summary>
        /// The list the cache was built from, compared by reference, so editing that same list in
        /// place does not clear the cache.
        /// </summary>
        private List<BoostRule>? cachedRules;
        public RuleSelector(IRulesManager rm, IGeoProvider geo)
        {
            this.rm = rm;
            this.geo = geo;
            this.cache = new();
        }

        /// <summary>
        /// A resolve is kept while the rule list stays the same and the pid keeps its program; a
        /// new rule list drops them all.
        /// </summary>
        public RuleSelectResult Resolve(uint pid, IPEndPoint from, IPEndPoint dest, bool isTcp)
        {
            var rules = rm.CurrentRules;
            // Replacing CurrentRules with a new list drops every cached result, even when the new
            // list has equal contents.
            if (!ReferenceEquals(rules, cachedRules))
            {
                cache.Clear();
                cachedRules = rules;
            }
            var key = new RuleSelectorInput { Pid = pid, Dest = dest.ToString(), IsTcp = isTcp };
            var result = cache.GetOrAdd(key, _ => InternalResolve(pid, from, dest, isTcp));
            // A pid now held by another program is resolved afresh.
            if (result.ProcessName != ProcessUtils.GetProcessName(pid))
                cache[key] = result = InternalResolve(pid, from, dest, isTcp);
            return result;
        }

        // CIDR parse. Network/prefix is big-endian (most significant byte first).
        internal static bool IsIPInCIDR(IPAddress ip, string cidr)
        {
            // Returns false instead of throwing for null, blank or malformed input, for mismatched
            // address families, and for prefixes outside 0 to the address bit length.
            if (ip == null) return false;
            if (string.IsNullOrWhiteSpace(cidr)) return false;
            var parts = cidr.Split('/');
            if (parts.Length != 2) return false;
            if (!IPAddress.TryParse(parts[0], out var network)) return false;
            if (!int.TryParse(parts[1], out var prefixLength)) return false;
            if (ip.AddressFamily != network.AddressFamily) return false;

            var ipBytes = ip.GetAddressBytes();
            var netBytes = network.GetAddressBytes();
            int bitCount = ipBytes.Length * 8;
            if (prefixLength < 0 || prefixLength > bitCount) return false;

            int fullBytes = prefixLength / 8;
            int remainderBits = prefixLength % 8;
            for (int i = 0; i < fullBytes; i++)
                if (ipBytes[i] != netBytes[i]) return false;
            // A whole-byte prefix such as /32 returns here, which also keeps the masked read below
            // from indexing past the array.
            if (remainderBits == 0) return true;
            // Netmask for the partial byte: top N bits, N = remainderBits.
            var mask = (byte)~(byte)(0xFF >> remainderBits);
            return (ipBytes[fullBytes] & mask) == (netBytes[fullBytes] & mask);
        }

        private RuleSelectResult InternalResolve(uint pid, IPEndPoint from, IPEndPoint dest, bool isTcp)
        {
            var processName = ProcessUtils.GetProcessName(pid);

            // This check runs before the rule lookup, so local traffic passes through even for
            // processes that have a rule.
            if (PrivateNetworkAddressUtils.IsPrivateOrLoopback(dest.Address))
            {
                return new RuleSelectResult { Conclusion = RuleSelectConclusionType.Passthrough, RuleKey = null, RelayEndPoint = null, RealDestinationCountryCode = "bypass", ProcessName = processName };
            }

            // Takes the first rule whose Process matches the name, ignoring case, so later
            // duplicates are never used.
            var rule = rm.CurrentRules.FirstOrDefault(x => x.Process.Equals(processName, StringComparison.OrdinalIgnoreCase));
            if (rule == null)
            {
                return new RuleSelectResult { Conclusion = RuleSelectConclusionType.Passthrough, RuleKey = null, RelayEndPoint = null, RealDestinationCountryCode = "bypass", ProcessName = processName };
            }

            var routes = isTcp ? rule.TcpRoutes : rule.UdpRoutes;

            // All() is true for an empty route table too. When no port range holds the port, the
            // flow passes through, as it does in the country branch.
            if (routes.All(x => x.Value.Count == 1 && x.Value.First().Key == "*"))
            {
                // Global route
                var ruleValue = routes.FirstOrDefault(x => PortRange.FromString(x.Key).From <= dest.Port && PortRange.FromString(x.Key).To >= dest.Port).Value?.First().Value ?? "bypass";
                return new RuleSelectResult { Conclusion = ruleValue == "bypass" ? RuleSelectConclusionType.Passthrough : RuleSelectConclusionType.UseRelay, RuleKey = "*", RealDestinationCountryCode = ruleValue == "bypass" ? "bypass" : "*", RelayEndPoint = ruleValue == "bypass" ? null : IPEndPoint.Parse(ruleValue.Split('|')[0]), RelayChannel = ruleValue == "bypass" ? (ushort)0 : ushort.Parse(ruleValue.Split('|')[1]), ProcessName = processName };
            }

            // Reached only when some port range has entries other than a lone "*".
            var countryCode = geo.GetCountry(dest.Address);

            if (countryCode == null)
            {
                return new RuleSelectResult { Conclusion = RuleSelectConclusionType.Passthrough, RuleKey = null, RelayEndPoint = null, RealDestinationCountryCode = "bypass", ProcessName = processName };
            }

            // A null relay or a bypass relay means passthrough. Otherwise Relay uses the same
            // relay|channel form parsed below.
            var route = routes.GetRoute(dest.Port, countryCode, dest.Address);
            if (route.Relay == null || route.Relay == "bypass")
            {
                return new RuleSelectResult { Conclusion = RuleSelectConclusionType.Passthrough, RuleKey = null, RelayEndPoint = null, RealDestinationCountryCode = "bypass", ProcessName = processName };
            }

            // Here RuleKey is the matched route code rather than the "*" of the global case, and
            // the interceptor shows it as the peer's route label.
            return new RuleSelectResult { Conclusion = RuleSelectConclusionType.UseRelay, RuleKey = route.Code, RelayEndPoint = IPEndPoint.Parse(route.Relay.Split('|')[0]), RelayChannel = ushort.Parse(route.Relay.Split('|')[1]), RealDestinationCountryCode = countryCode, ProcessName = processName };
        }
    }
}
