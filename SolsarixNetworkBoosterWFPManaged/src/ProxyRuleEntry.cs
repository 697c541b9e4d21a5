using System.Runtime.InteropServices;

namespace Solsarix.Network.Booster.WFP.Managed;

/// <summary>
/// One rule of WfpNativeHostClient.SetProxyRules, sent to the host as 8 raw bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ProxyRuleEntry
{
    public uint ProcessId;
    public uint Flags;
}
