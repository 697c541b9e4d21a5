/*
 * Carries a rule-selection decision to relay or pass through, along with the relay endpoint,
 * channel and lookup details; only Conclusion must be set at creation.
 */
using System.Net;

namespace Solsarix.Network.Booster.Client.Booster;

public enum RuleSelectConclusionType
{
    UseRelay,
    Passthrough
}
public struct RuleSelectResult
{
    public required RuleSelectConclusionType Conclusion;
    public IPEndPoint RelayEndPoint;
    public ushort RelayChannel;
    public string RuleKey;
    public string RealDestinationCountryCode;
    public string ProcessName;
}
