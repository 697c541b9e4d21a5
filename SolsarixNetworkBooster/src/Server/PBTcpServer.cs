/*
 * Runs a loopback TCP endpoint on port 7100 that takes a per-connection request header, picks a
 * route through RuleSelector, and then pumps bytes between the local client and either the real
 * destination or a relay. Each accepted socket is handled on its own fire-and-forget AcceptAsync
 * task. That task reads the header, connects the peer, sends the relay's opening bytes, registers
 * a RelayInfo and runs two CopyStreamAsync pumps that share one linked cancellation source.
 * Traffic counts go to StatManager, the RelayInfo and the global TrafficStat counter. The set
 * exposed through RelayInfo holds only tunnels whose pumps are still running.
 */
using ConcurrentCollections;
using Microsoft.Extensions.Logging;
using Solsarix.Network.Booster.Client.Booster;
using Solsarix.Network.Booster.Client.Utils;
using Solsarix.Network.Booster.Shared;
using System.Buffers;
using System.Net;
using System.Net.Sockets;

namespace Solsarix.Network.Booster.Server;

public class PBTcpServer : IDisposable
{
    private TcpListener serverV4;
    private TcpListener? serverV6;
    private readonly ILogger<PBTcpServer> logger;
    public IEnumerable<RelayInfo> RelayInfo => relayInfo;
    /// <summary>
    /// Concurrent set because many AcceptAsync tasks add and remove entries at once while callers
    /// enumerate it through the RelayInfo property.
    /// </summary>
    private ConcurrentHashSet<RelayInfo> relayInfo = new();
    private readonly IAuthenticator authenticator;
    private readonly RuleSelector rs;
    private readonly StatManager sm;

    public PBTcpServer(RuleSelector rs, IAuthenticator authenticator, StatManager sm, ILogger<PBTcpServer> logger)
    {
        this.authenticator = authenticator;
        this.rs = rs;
        this.sm = sm;
        this.logger = logger;
        // If the IPv6 loopback listener cannot be created, serverV6 stays null and the server runs
        // on IPv4 only.
        try
        {
            serverV6 = new TcpListener(IPEndPoint.Parse("[::1]:7100"));
            serverV6.Server.NoDelay = true;
        }
        catch
        {
            serverV6 = null;
        }
        serverV4 = new TcpListener(new IPEndPoint(IPAddress.Loopback, 7100));
        serverV4.Server.NoDelay = true;
    }

    public async ValueTask StartAsync(CancellationToken cancellationToken)
    {
        serverV4.Start();
        serverV6?.Start();

        logger.LogInformation($"Starting TCP booster server on {serverV4.Server.LocalEndPoint}...");
        if (serverV6 != null)
        {
            logger.LogInformation($"Starting TCP booster server on {serverV6.Server.LocalEndPoint}...");
        }
        // LoopAsync returns at once for a null listener, so WhenAll still works when IPv6 is
        // unavailable. An exception or cancellation in either accept loop ends up in this await.
        await Task.WhenAll(LoopAsync(serverV4, cancellationToken), LoopAsync(serverV6, cancellationToken));
    }

    private async Task LoopAsync(TcpListener? server, CancellationToken cancellationToken)
    {
        if (server == null)
            return;

        // The loop has no exit of its own. It ends only when AcceptTcpClientAsync throws, for
        // example on cancellation or when the listener is disposed.
        while (true)
        {
            var r = await server.AcceptTcpClientAsync(cancellationToken);
            // Not awaited, so one slow handshake does not block further accepts. AcceptAsync
            // catches its own network errors.
            _ = AcceptAsync(r, cancellationToken);
        }
    }

    /// <summary>
    /// Pumps one direction until the source reaches end of stream, the source disconnects,
    /// cancellation is requested or one of the caught exceptions occurs. When sbox is set, upstream
    /// bytes (client to peer) go through Permute and downstream bytes through Invert, so each
    /// direction undoes the other's mapping. Returning ends the task, which lets AcceptAsync tear
    /// down the other direction.
    /// </summary>
    private async Task CopyStreamAsync(TcpClient src, TcpClient dest, bool isUpstream, Sbox? sbox, RelayInfo ri, Destination cachedDest, CancellationToken cancellationToken)
    {
        using var buffer = MemoryPool<byte>.Shared.Rent(65536);

        try
        {
            var srcStream = src.GetStream();
            var destStream = dest.GetStream();

            while (true)
            {
                if (!src.Connected || cancellationToken.IsCancellationRequested)
                    break;

                var c = await srcStream.ReadAsync(buffer.Memory, cancellationToken);

                // A zero-byte read means the remote side closed its send direction.
                if (c == 0)
                    break;

                var mem = buffer.Memory.Slice(0, c);

                if (sbox != null)
                {
                    var span = mem.Span;
                    if (isUpstream)
                    {
                        for (int i = 0; i < span.Length; i++)
                            span[i] = sbox.Permute(span[i]);
                    }
                    else
                    {
                        for (int i = 0; i < span.Length; i++)
                            span[i] = sbox.Invert(span[i]);
                    }
                }

                // Traffic is counted only after a write that completed, so bytes read while dest
                // is disconnected are dropped and not counted.
                if (dest.Connected)
                {
                    await destStream.WriteAsync(mem, cancellationToken);
                    sm.SetTraffic(ri.ProcessName, cachedDest, c);
                    // The upstream and downstream pumps share ri, so the read-modify-write on
                    // Traffic is locked.
                    lock (ri) ri.Traffic += c;
                    Interlocked.Add(ref TrafficStat.Traffic, c);
                    ri.LastActiveAt = DateTime.UtcNow;
                }
            }
        }
        catch (SocketException)
        {
            return;
        }
        catch (IOException)
        {
            return;
        }
        catch (TaskCanceledException)
        {
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
    }

    /// <summary>
    /// Handles one accepted connection from header to teardown. The header is a base part with the
    /// process id and an IPv6 flag, followed by an IPv4 or IPv6 destination part. Resolve then
    /// decides between Passthrough, which connects straight to the destination, and a relay
    /// connection. The outer catches swallow network and cancellation failures during setup, and
    /// the finally always removes the RelayInfo and disposes both sockets.
    /// </summary>
    private async ValueTask AcceptAsync(TcpClient client, CancellationToken cancellationToken)
    {
        TcpClient? peer = null;
        RelayInfo? ri = null;
        try
        {
            client.Client.NoDelay = true;

            var stream = client.GetStream();

            // Sized for the IPv6 header and used for both forms. The base part is read first and
            // the rest is appended after it in the same buffer.
            using var headerMo = MemoryPool<byte>.Shared.Rent(ProxyRequestHeaderIPv6.GetLength());

            await stream.ReadExactlyAsync(headerMo.Memory[..ProxyRequestHeaderBase.GetLength()], cancellationToken);
            var processId = headerMo.Memory.Span.ReadProcessId();
            var isIPv6 = headerMo.Memory.Span.ReadIsIPv6();
            int destPort = 0;
            IPAddress? relay = null;
            int relayPort = 0;

            bool bypass = false;
            string country = "*";

            IPAddress dest;
            string processName;
            RuleSelectResult rule;

            if (isIPv6)
            {
                await stream.ReadExactlyAsync(headerMo.Memory.Slice(ProxyRequestHeaderBase.GetLength(), ProxyRequestHeaderIPv6.GetLength() - ProxyRequestHeaderBase.GetLength()), cancellationToken);
                dest = headerMo.Memory.Span.ReadDestIPv6();
                destPort = headerMo.Memory.Span.ReadDestPortIPv6();

                rule = rs.Resolve(processId, client.Client.RemoteEndPoint as IPEndPoint, new IPEndPoint(dest, destPort), true);
                processName = rule.ProcessName;
                bypass = rule.Conclusion == RuleSelectConclusionType.Passthrough;
                // Passthrough rules carry no relay, so relayEp is left null and only dereferenced
                // when bypass is false.
                var relayEp = bypass ? null : rule.RelayEndPoint;
                country = rule.RuleKey;

                if (!bypass)
                {
                    relay = relayEp!.Address;
                    relayPort = relayEp.Port;
                }

                peer = new TcpClient(bypass ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
                peer.Client.NoDelay = true;

                if (bypass)
                    await peer.ConnectAsync(new IPEndPoint(dest, destPort));
                else
                {
                    // With LangtuWire enabled and a positive port, only the port of the rule's
                    // relay is replaced and the address is kept. The logged and recorded relay
                    // values follow that replacement.
                    if (LangtuWire.Enabled && LangtuWire.Port > 0)
                    {
                        relayEp = new IPEndPoint(relayEp!.Address, LangtuWire.Port);
                        relay = relayEp.Address;
                        relayPort = relayEp.Port;
                    }

                    await peer.ConnectAsync(relayEp!);
                    if (LangtuWire.Enabled)
                    {
                        var buf = new byte[30];
                        // Next(1, int.MaxValue) yields 1 to int.MaxValue - 1, so the session is
                        // never zero.
                        var session = (uint)Random.Shared.Next(1, int.MaxValue);
                        LangtuWire.WriteFirstV6(buf, rule.RelayChannel, authenticator.GetToken(rule.RelayChannel), dest, (ushort)destPort, session);
                        await peer.GetStream().WriteAsync(buf, cancellationToken);
                    }
                    else
                    {
                        // Without LangtuWire, the received header is rewritten in place with the
                        // channel and token and then forwarded at its full IPv6 length.
                        headerMo.Memory.Span.WriteBoostHeader(rule.RelayChannel, true, authenticator.GetToken(rule.RelayChannel));
                        await peer.GetStream().WriteAsync(headerMo.Memory[..ProxyRequestHeaderIPv6.GetLength()], cancellationToken);
                    }
                }
            }
            else
            {
                await stream.ReadExactlyAsync(headerMo.Memory.Slice(ProxyRequestHeaderBase.GetLength(), ProxyRequestHeaderIPv4.GetLength() - ProxyRequestHeaderBase.GetLength()), cancellationToken);
                dest = headerMo.Memory.Span.ReadDestIPv4();
                destPort = headerMo.Memory.Span.ReadDestPortIPv4();

                rule = rs.Resolve(processId, client.Client.RemoteEndPoint as IPEndPoint, new IPEndPoint(dest, destPort), true);
                processName = rule.ProcessName;
                bypass = rule.Conclusion == RuleSelectConclusionType.Passthrough;
                var relayEp = bypass ? null : rule.RelayEndPoint;
                country = rule.RuleKey;
                if (!bypass)
                {
                    relay = relayEp!.Address;
                    relayPort = relayEp.Port;
                }
                else
                {
                    // Only the IPv4 path relabels a passthrough route as "bypass". The IPv6 path
                    // keeps rule.RuleKey.
                    country = "bypass";
                }
                peer = new TcpClient();
                peer.Client.NoDelay = true;
                if (bypass)
                    await peer.ConnectAsync(new IPEndPoint(dest, destPort));
                else
                {
                    if (LangtuWire.Enabled && LangtuWire.Port > 0)
                    {
                        relayEp = new IPEndPoint(relayEp!.Address, LangtuWire.Port);
                        relay = relayEp.Address;
                        relayPort = relayEp.Port;
                    }

                    await peer.ConnectAsync(relayEp!);
                    if (LangtuWire.Enabled)
                    {
                        var buf = new byte[18];
                        var session = (uint)Random.Shared.Next(1, int.MaxValue);
                        LangtuWire.WriteFirstV4(buf, rule.RelayChannel, authenticator.GetToken(rule.RelayChannel), dest, (ushort)destPort, session);
                        await peer.GetStream().WriteAsync(buf, cancellationToken);
                    }
                    else
                    {
                        // Same in-place rewrite as the IPv6 path, but with the flag false and only
                        // the IPv4 header length sent.
                        headerMo.Memory.Span.WriteBoostHeader(rule.RelayChannel, false, authenticator.GetToken(rule.RelayChannel));
                        await peer.GetStream().WriteAsync(headerMo.Memory[..ProxyRequestHeaderIPv4.GetLength()], cancellationToken);
                    }
                }
            }

            logger.LogInformation($"[{processId}] [{country}] [{dest}] [Relay {relay}] TCP booster tunnel established from {client.Client.RemoteEndPoint}...");

            // Keyed by the same channel token that was sent to the relay. Passthrough tunnels get
            // no Sbox, so CopyStreamAsync forwards their bytes unchanged.
            Sbox? sbox = bypass ? null : new Sbox(authenticator.GetToken(rule.RelayChannel));

            // The header bytes are counted as traffic up front, so a new IPv4 tunnel starts at the
            // IPv4 header length before any payload moves.
            var size = isIPv6 ? ProxyRequestHeaderIPv6.GetLength() : ProxyRequestHeaderIPv4.GetLength();

            ri = new RelayInfo()
            {
                IsTcp = true,
                Destination = new IPEndPoint(dest, destPort),
                Source = client.Client.RemoteEndPoint as IPEndPoint,
                Relay = bypass ? null : new IPEndPoint(relay!, relayPort),
                RouteCountryCode = country,
                Traffic = size,
                ProcessName = processName,
                PID = (int)processId
            };
            // Built once per tunnel so CopyStreamAsync can pass the same Destination to SetTraffic
            // for every chunk.
            var cachedDest = new Destination()
            {
                EndPoint = ri.Destination.ToString(),
                Protocol = DestinationProtocol.TCP
            };

            Interlocked.Add(ref TrafficStat.Traffic, size);
            sm.SetTraffic(processName, cachedDest, size);
            relayInfo.Add(ri);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var upstream = CopyStreamAsync(client, peer, true, sbox, ri, cachedDest, cts.Token);
            var downstream = CopyStreamAsync(peer, client, false, sbox, ri, cachedDest, cts.Token);

            // Either direction finishing ends the tunnel. For example, the client closing its
            // socket makes upstream return, and downstream is then cancelled below.
            await Task.WhenAny(upstream, downstream);

            try
            {
                cts.Cancel();
                // The empty continuations absorb faults and cancellation of the pump tasks, so
                // this await does not throw from them.
                await Task.WhenAll(
                    upstream.ContinueWith(t => { }),
                    downstream.ContinueWith(t => { })
                );
            }
            catch (OperationCanceledException)
            {
                //Ignored.
            }
            finally
            {
                cts.Dispose();
                client.Dispose();
                peer?.Dispose();
            }

        }
        catch (SocketException)
        {
            return;
        }
        catch (IOException)
        {
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        finally
        {
            // Removing the entry here covers both normal teardown and setup failures that happen
            // after ri was created.
            if (ri != null)
                relayInfo.TryRemove(ri);

            client.Dispose();
            peer?.Dispose();
        }
    }

    /// <summary>
    /// Only the listeners are disposed here; tunnels that are already open are not touched.
    /// </summary>
    public void Dispose()
    {
        serverV4.Dispose();
        serverV6?.Dispose();
    }
}
