/*
 * Names the transport protocol, TCP or UDP, of a destination.
 */
namespace Solsarix.Network.Booster.Client.Utils;

public enum DestinationProtocol
{
    TCP,
    UDP
}
