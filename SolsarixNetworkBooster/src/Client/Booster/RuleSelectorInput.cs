namespace Solsarix.Network.Booster.Client.Booster;

/// <summary>
/// Input for choosing a rule for a process and destination.
/// </summary>
public struct RuleSelectorInput
{
    /// <summary>
    /// PID must be provided 
    /// </summary>
    public required uint Pid;
    /// <summary>
    /// Only hostname or IP is accepted, port will be ignored
    /// </summary>
    public required string Dest;
    /// <summary>
    /// False by default, which treats the destination as UDP.
    /// </summary>
    public bool IsTcp;
}
