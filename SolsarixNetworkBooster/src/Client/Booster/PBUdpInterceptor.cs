/*
 * Handles each intercepted outbound UDP datagram. It resolves a rule for the owning process and
 * destination, finds or creates a pooled peer keyed by source endpoint, and sends the data in one
 * of three ways: directly, as a framed stream to a relay, or with its header rewritten to a relay.
 * Three paths touch the shared concurrent peer map: ReceiveAsync adds peers, the native host's
 * UDP-closed event removes the loopback entries for a port, and a background loop removes peers
 * idle for more than five minutes. Every received buffer is disposed once it has been handled.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Solsarix.Network.Booster.Client.Geo;
using Solsarix.Network.Booster.Client.Utils;
using Solsarix.Network.Booster.Server;
using Solsarix.Network.Booster.Shared;
using Solsarix.Network.Booster.WSK.Managed;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Solsarix.Network.Booster.Client.Booster
{
    public class PBUdpInterceptor : IUdpInterceptor
    {
        private readonly RuleSelector rs;
        private readonly IServiceProvider services;
        private readonly ILogger<PBUdpInterceptor> logger;
        private readonly IAuthenticator authenticator;
        private readonly IGeoProvider geo;

        private readonly StatManager sm;
        ConcurrentDictionary<string, PBUdpPeer> peers = [];

        public PBUdpInterceptor(RuleSelector rs, IServiceProvider services, IAuthenticator authenticator, IGeoProvider geo, ILogger<PBUdpInterceptor> logger)
        {
            this.rs = rs;
            this.services = services;
            this.logger = logger;
            this.authenticator = authenticator;
            this.geo = geo;
            sm = services.GetRequiredService<StatManager>();
            var host = services.GetRequiredService<PBWskNativeHostEventHandler>();

            // The event gives only a port, so both the IPv4 and IPv6 loopback keys for that port
            // are tried.
            host.UdpClosedEvent += (port) =>
            {
                var key = "127.0.0.1:" + port;
                if (peers.TryRemove(key, out var peerv4))
                {
                    peerv4.Dispose();
                }
                key = "[::1]:" + port;
                if (peers.TryRemove(key, out var peerv6))
                {
                    peerv6.Dispose();
                }
            };
            // Fire-and-forget: the loop runs for the object's lifetime and catches its own errors
            // on each pass.
            _ = RecycleAsync();
        }

        /// <summary>
        /// Live peers exposed as RelayInfo, which requires PBUdpPeer to derive from RelayInfo.
        /// </summary>
        public IEnumerable<RelayInfo> RelayInfo => peers.Values;

        private async ValueTask RecycleAsync()
        {
            while (true)
            {
                try
                {
                    foreach (var item in peers)
                    {
                        var lastActive = item.Value.LastActiveAt;
                        // A peer last active at t becomes eligible after t plus five minutes and
                        // goes on the next one-minute pass, so an idle peer lives five to six
                        // minutes. TryRemove makes sure that only one path disposes a peer that is
                        // being removed concurrently.
                        if (lastActive.AddMinutes(5) < DateTime.UtcNow && peers.TryRemove(item.Key, out var peer))
                        {
                            logger.LogInformation($"UDP tunnel {peer.Source} is not active, recycling...");
                            peer.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error in UDP peer recycling");
                }

                await Task.Delay(60000);
            }
        }
        public async ValueTask ReceiveAsync(UdpInterceptorResult receiveResult, CancellationToken cancellationToken)
        {
            try
            {
                RuleSelectResult rule;

                // The result is cached per pid, destination and protocol until the rule list is
                // replaced.
                rule = rs.Resolve(receiveResult.ProcessId, receiveResult.SourceEndPoint, receiveResult.Destination, false);


                var relayEndPoint = rule.RelayEndPoint;
                // Peers are per source endpoint, so one local socket serves every destination of
                // that source. Destination state on the peer is updated on each call.
                var key = receiveResult.SourceEndPoint.ToString();
                // The GetOrAdd factory can run more than once under a race; only the peer that was
                // stored is new, and one built for a lost race is disposed.
                PBUdpPeer? created = null;
                var peer = peers.GetOrAdd(key, (key) =>
                {
                    PomeUdpClient local;
                    // The socket family is fixed by the rule seen when the peer is created. Only
                    // IPv6 passthrough binds IPv6 Any, and all other cases bind IPv4 Any on an
                    // ephemeral port. A later rule change updates Bypass but does not rebind.
                    if (receiveResult.IsIPv6 && rule.Conclusion == RuleSelectConclusionType.Passthrough)
                    {
                        local = new PomeUdpClient(true);
                        local.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
                    }
                    else
                    {
                        local = new PomeUdpClient(false);
                        local.Bind(new IPEndPoint(IPAddress.Any, 0));
                    }

                    logger.LogInformation("[{ProcessId}] [{RuleKey}] UDP booster tunnel established from {Source}, uses route [{Route}]...", receiveResult.ProcessId, rule.RuleKey, receiveResult.SourceEndPoint, rule.RuleKey);
                    var udpServer = services.GetRequiredService<PBUdpServer>();
                    PomeUdpClient remote;
                    // IPv6 flows use the IPv6 server socket when there is one and otherwise fall
                    // back to the IPv4 server.
                    if (receiveResult.IsIPv6)
                    {
                        remote = udpServer.ServerV6 ?? udpServer.ServerV4;
                    }
                    else
                    {
                        remote = udpServer.ServerV4;
                    }

                    // Random.Next(1, int.MaxValue) gives 1 to int.MaxValue - 1, so the session id
                    // is never 0. The framed IPv4 path puts it in every frame of this peer.
                    return created = new PBUdpPeer(local, remote, receiveResult.SourceEndPoint, services.GetRequiredService<StatManager>(), rule.ProcessName, receiveResult.Destination.ToString()) { LangtuSession = (uint)Random.Shared.Next(1, int.MaxValue), PortKey = receiveResult.PortKey, Bypass = rule.Conclusion is RuleSelectConclusionType.Passthrough, Relay = relayEndPoint };
                });

                // Reference equality tells whether this call's factory result was the one stored.
                // Forwarding therefore starts only from the call that stored the peer.
                var isNewPeer = peer == created;
                if (created != null && !isNewPeer)
                    created.Dispose();
                if (isNewPeer)
                {
                    peer.StartForwardAsync();
                }

                // These are refreshed on every packet, so rule changes made after creation reach
                // an existing peer. A null RuleKey, as in passthrough, shows as "bypass".
                peer.Bypass = rule.Conclusion is RuleSelectConclusionType.Passthrough;
                peer.Country = rule.RuleKey ?? "bypass";
                peer.RouteCountryCode = rule.RuleKey ?? "bypass";
                peer.LastActiveAt = DateTime.UtcNow;

                // Gives the channel's pinned token if there is one, else the connection default.
                // Passthrough results carry channel 0.
                var token = authenticator.GetToken(rule.RelayChannel);

                peer.ProcessName = rule.ProcessName;
                peer.PID = (int)receiveResult.ProcessId;

                // Header plus body. For example, a 20-byte header and a 100-byte body give 120,
                // which the header-rewrite path sends as one buffer.
                var length = receiveResult.HeaderLength + receiveResult.bodyLength;

                var headerLength = receiveResult.HeaderLength;
                var bodyLength = receiveResult.bodyLength;
                var dest = receiveResult.Destination;

                if (rule.Conclusion != RuleSelectConclusionType.Passthrough)
                {
                    // Boost mode: write relay channel and token into the header.
                    BinarySerializer.WriteBoostHeader(receiveResult.memoryOwner.Memory.Span, rule.RelayChannel, receiveResult.IsIPv6, token);
                }

                // Passthrough sends only the body straight to the original destination, without
                // the intercepted header. A socket error drops the datagram silently.
                if (rule.Conclusion == RuleSelectConclusionType.Passthrough)
                {
                    try
                    {
                        await peer.Client.SendAsync(receiveResult.memoryOwner.Memory.Slice(headerLength, bodyLength), dest, cancellationToken);
                    }
                    catch (SocketException)
                    {
                    }
                }
                else if (LangtuWire.Enabled && !receiveResult.IsIPv6)
                {
                    // LTWIRE opaque rule (IPv4). Strip the LT1 slot header, SBOX-invert
                    // the payload; the first v4 packet of a flow also carries our
                    // destination, the rest is framed as a flow continuation.
                    var langtuRelay = relayEndPoint;
                    if (LangtuWire.Port > 0 && langtuRelay != null) langtuRelay = new IPEndPoint(langtuRelay.Address, LangtuWire.Port);
                    // The first frame, the first to each new destination, and then at least one
                    // every 30 s, carries the full destination in an 18-byte header. The other
                    // frames carry a 7-byte continuation header.
                    var first = peer.LangtuFreshUntil <= DateTime.UtcNow || !dest.Equals(peer.Destination);
                    // A 100-byte body becomes a 118-byte full frame or a 107-byte continuation
                    // frame.
                    var hdrLen = first ? 18 : 7;
                    // The pool may return a larger array, so only the first hdrLen + bodyLength
                    // bytes are sent. The array is returned in finally even when the send fails.
                    var frame = ArrayPool<byte>.Shared.Rent(hdrLen + bodyLength);
                    try
                    {
                        if (first)
                        {
                            LangtuWire.WriteFirstV4(frame, rule.RelayChannel, token, dest.Address, (ushort)dest.Port, peer.LangtuSession);
                            // This renews the 30-second window. A change of destination also
                            // forces a full header, because peer.Destination is compared before it
                            // is updated at the end of the method.
                            peer.LangtuFreshUntil = DateTime.UtcNow.AddSeconds(30);
                        }
                        else
                        {
                            LangtuWire.WriteContinue(frame, peer.LangtuSession);
                        }
                        var span = receiveResult.memoryOwner.Memory.Span.Slice(headerLength, bodyLength);
                        span.CopyTo(frame.AsSpan(hdrLen));
                        // The byte transform runs on the copy, so the intercepted buffer stays
                        // unchanged on this path.
                        for (var i = 0; i < bodyLength; i++) frame[hdrLen + i] = PBUdpServer.UdpSbox.Invert(frame[hdrLen + i]);
                        await peer.Client.SendAsync(frame.AsMemory(0, hdrLen + bodyLength), langtuRelay, cancellationToken);
                    }
                    catch (SocketException) { }
                    finally { ArrayPool<byte>.Shared.Return(frame); }
                }
                else
                {
                    // LT1 (boost) path: SBOX-invert the payload in place;
                    // the header is preserved.
                    var wholeBuffer = receiveResult.memoryOwner.Memory.Slice(0, length);
                    // This is the same region as wholeBuffer minus the header. Its bytes are
                    // changed in place in the intercepted buffer, which is disposed at the end
                    // anyway.
                    var payload = receiveResult.memoryOwner.Memory.Slice(0, length).Slice(headerLength);
                    for (var i = 0; i < payload.Length; i++)
                    {
                        payload.Span[i] = PBUdpServer.UdpSbox.Invert(payload.Span[i]);
                    }

                    try
                    {
                        await peer.Client.SendAsync(wholeBuffer, relayEndPoint, cancellationToken);

                        // Package-loss mitigation: extra duplicate uplink copies.
                        var extra = TransferMode.ExtraUplinkCopies;
                        // Each extra copy is added to TrafficStat here, while the first send is
                        // counted below with the other paths. The copies are not counted in
                        // StatManager or peer.Traffic.
                        for (var i = 0; i < extra; i++)
                        {
                            await peer.Client.SendAsync(wholeBuffer, relayEndPoint, cancellationToken);
                            Interlocked.Add(ref TrafficStat.Traffic, length);
                        }
                    }
                    catch (SocketException) { }
                }

                // Peers are pooled by 5-tuple; overwrite the destination with the current one
                peer.Destination = dest;
                // The whole intercepted buffer length is counted, not the bytes actually sent, so
                // the framed path's different frame size is not reflected.
                sm.SetTraffic(rule.ProcessName, peer.CachedDestination, receiveResult.WholeBuffer.Length);
                peer.Traffic += receiveResult.WholeBuffer.Length;
                Interlocked.Add(ref TrafficStat.Traffic, receiveResult.WholeBuffer.Length);
            }
            finally
            {
                // Runs on every exit, including rule or send errors other than SocketException,
                // which still propagate to the caller.
                receiveResult.Dispose();
            }
        }
    }

    /// <summary>
    /// Per-tunnel fields exposed through RelayInfo. ConnectionId and LastActiveAt default to a new
    /// id and the current UTC time when an instance is constructed.
    /// </summary>
    public class RelayInfo
    {
        public Guid ConnectionId { get; set; } = Guid.NewGuid();
        public IPEndPoint Source { get; set; }
        public IPEndPoint Destination { get; set; }
        public DateTime LastActiveAt { get; set; } = DateTime.UtcNow;
        public string RouteCountryCode { get; set; }
        public IPEndPoint Relay { get; set; }
        public long Traffic { get; set; }
        public bool IsTcp { get; set; }
        public string ProcessName { get; set; }
        public int PID { get; set; }
    }

    /// <summary>
    /// Mirror of RelayInfo with endpoints held as strings. ConnectionId is not generated here and
    /// stays Guid.Empty unless it is set.
    /// </summary>
    public class RelayInfo2
    {
        public Guid ConnectionId { get; set; }
        public string Source { get; set; }
        public string Destination { get; set; }
        public DateTime LastActiveAt { get; set; } = DateTime.UtcNow;
        public string RouteCountryCode { get; set; }
        public string Relay { get; set; }
        public long Traffic { get; set; }
        public bool IsTcp { get; set; }
        public string ProcessName { get; set; }
        public int PID { get; set; }
    }
}
