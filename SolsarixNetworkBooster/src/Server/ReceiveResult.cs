/*
 * The outcome of a receive: byte count and optional sender endpoint.
 */
namespace Solsarix.Network.Booster.Server;

public struct ReceiveResult
{
    public int ReceivedBytes;
    public System.Net.IPEndPoint? RemoteEndPoint;
}
