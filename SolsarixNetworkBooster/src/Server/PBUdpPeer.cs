/*
 * Relays the return path of one UDP association. Datagrams received on Client are counted and then
 * sent back to Source through Server, with a proxy response header in front of the payload.
 * StartForwardAsync receives at offset 18 of a pooled buffer, so an IPv6 or IPv4 response header
 * can be written in place before the payload. Three modes are used: bypass, LangtuWire relay
 * responses, and plain relay responses, where payload bytes are passed through
 * PBUdpServer.UdpSbox.Permute. Dispose cancels the loop and closes Client.
 */
using Solsarix.Network.Booster.Client.Booster;
using Solsarix.Network.Booster.Client.Utils;
using Solsarix.Network.Booster.Shared;
using System.Buffers;
using System.Net;
using System.Net.Sockets;

namespace Solsarix.Network.Booster.Server;

public class PBUdpPeer : RelayInfo, IDisposable
{
    public PBUdpPeer(PomeUdpClient client, PomeUdpClient server, IPEndPoint source, StatManager statManager, string processName, string realDest)
    {
        Client = client;
        Server = server;
        sm = statManager;
        this.processName = processName;
        Source = source;
        this.realDest = new Destination()
        {
            EndPoint = realDest,
            Protocol = DestinationProtocol.UDP
        };
    }

    /// <summary>
    /// Excluded from Newtonsoft serialization so that serializing this RelayInfo does not try to
    /// serialize the sockets.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public PomeUdpClient Client { get; init; }
    [Newtonsoft.Json.JsonIgnore]
    public PomeUdpClient Server { get; init; }
    private StatManager sm;
    private string processName;
    private Destination realDest;
    public Destination CachedDestination => realDest;

    internal bool Bypass { get; set; }
    internal uint LangtuSession { get; set; }
    internal DateTime LangtuFreshUntil { get; set; }

    public string Country { get; set; }
    public int PortKey { get; set; }

    private readonly CancellationTokenSource cts = new();

    public async ValueTask StartForwardAsync()
    {
        using var mo = MemoryPool<byte>.Shared.Rent(PomeUdpClient.MaxUDPSize);
        while (true)
        {
            ReceiveResult r;
            try
            {
                cts.Token.ThrowIfCancellationRequested();
                // The first 18 bytes are left free so a response header can be written directly in
                // front of the payload without copying it.
                r = await Client.ReceiveAsync(mo.Memory[18..], cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            {
                // Counted before the datagram is checked, so datagrams dropped further down still
                // add to the totals.
                sm.SetTraffic(processName, realDest, r.ReceivedBytes);
                Traffic += r.ReceivedBytes;
                Interlocked.Add(ref TrafficStat.Traffic, r.ReceivedBytes);
                LastActiveAt = DateTime.UtcNow;
            }

            try
            {
                if (Bypass)
                {
                    if (r.RemoteEndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                    {
                        mo.Memory.Span.WriteProxyResponseIPv6(r.RemoteEndPoint.Address, (ushort)r.RemoteEndPoint.Port);
                        await Server.SendAsync(mo.Memory[..(r.ReceivedBytes + 18)], Source);
                    }
                    else
                    {
                        // The 6-byte IPv4 header is written at offset 12 so that it ends exactly
                        // where the payload starts. For example, a 100-byte datagram is sent as
                        // bytes 12 to 117, which is 106 bytes.
                        mo.Memory[12..].Span.WriteProxyResponseIPv4(r.RemoteEndPoint.Address, (ushort)r.RemoteEndPoint.Port);
                        await Server.SendAsync(mo.Memory.Slice(12, r.ReceivedBytes + 6), Source);
                    }
                }
                else if (LangtuWire.Enabled)
                {
                    var payload = mo.Memory.Slice(18, r.ReceivedBytes);
                    // Datagrams that TryReadResponseV4 rejects are dropped silently. Otherwise its
                    // reported address and port are used to build the reply header.
                    if (!LangtuWire.TryReadResponseV4(payload.Span, out _, out var reportedIp, out var reportedPort))
                    {
                        continue;
                    }
                    // The 13 bytes before the payload are stripped here. For example, a 50-byte
                    // datagram leaves 37 payload bytes, which become a 43-byte reply once the
                    // 6-byte header is added.
                    var wirePayload = payload.Slice(13);
                    for (var idx = 0; idx < wirePayload.Length; idx++)
                        wirePayload.Span[idx] = PBUdpServer.UdpSbox.Permute(wirePayload.Span[idx]);

                    // ArrayPool can return a larger array, so the send is sliced to the exact 6
                    // plus payload length.
                    var outDatagram = ArrayPool<byte>.Shared.Rent(6 + wirePayload.Length);
                    try
                    {
                        outDatagram.AsSpan().WriteProxyResponseIPv4(reportedIp, reportedPort);
                        wirePayload.Span.CopyTo(outDatagram.AsSpan(6));
                        await Server.SendAsync(outDatagram.AsMemory(0, 6 + wirePayload.Length), Source);
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(outDatagram);
                    }
                }
                else
                {
                    var payload = mo.Memory.Slice(18, r.ReceivedBytes);
                    var payloadSpan = payload.Span;
                    if (payloadSpan.Length < 3)
                    {
                        continue;
                    }
                    // The header length is chosen by the address family of the cached destination.
                    // That endpoint string is parsed again for every datagram.
                    var isV6 = IPEndPoint.Parse(CachedDestination.EndPoint).AddressFamily == AddressFamily.InterNetworkV6;
                    var dataStart = isV6
                        ? ProxyResponseHeaderIPv6.GetLength()
                        : ProxyResponseHeaderIPv4.GetLength();
                    if (payload.Length < dataStart)
                    {
                        continue;
                    }
                    var data = payload.Slice(dataStart);

                    for (var idx = 0; idx < data.Length; idx++)
                        data.Span[idx] = PBUdpServer.UdpSbox.Permute(data.Span[idx]);

                    // Here the relay's own response header is forwarded unchanged, and only the
                    // data after it has been permuted in place.
                    await Server.SendAsync(mo.Memory.Slice(18, r.ReceivedBytes), Source);
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        // Cancelling ends the pending ReceiveAsync and makes StartForwardAsync leave its loop.
        // Only Client is disposed here; Server is not.
        cts.Cancel();
        cts.Dispose();
        Client.Dispose();
    }
}
