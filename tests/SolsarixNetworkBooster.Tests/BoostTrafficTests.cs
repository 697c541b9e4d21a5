/*
 * Drives game traffic through the TCP server and the UDP interceptor, built by TestSetup with a
 * rule that sends everything to a local relay. The tests check the exact bytes the relay receives
 * in the default wire form and in the "oem" form, and that replies reach the game unchanged. They
 * also check that loopback destinations go direct, that a UDP close removes its tunnel, and that
 * stats add up. LangtuWire and TransferMode hold global state, so each test sets the mode it needs
 * before sending.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Solsarix.Network.Booster.Client;
using Solsarix.Network.Booster.Client.Booster;
using Solsarix.Network.Booster.Client.Models;
using Solsarix.Network.Booster.Client.Utils;
using Solsarix.Network.Booster.Server;
using Solsarix.Network.Booster.Shared;
using Solsarix.Network.Booster.WSK.Managed;
using Xunit;

namespace Solsarix.Network.Booster.Tests;

/// <summary>
/// A local socket plays the game and another the relay; the public destination is never contacted.
/// </summary>
public class BoostTrafficTests
{
    /// <summary>
    /// Checked against the token field of every relay header.
    /// </summary>
    const uint Token = 0x1234ABCD;
    static readonly IPEndPoint Public = IPEndPoint.Parse("8.8.8.8:443");
    static readonly IPEndPoint Server = new(IPAddress.Loopback, 7100);

    /// <summary>
    /// Builds services with a rule that routes every process to the given relay port and sets the
    /// authenticator's token, the same two steps StartBoost takes.
    /// </summary>
    static ServiceProvider Boosting(int relayPort)
    {
        var services = TestSetup.Services();
        services.GetRequiredService<IRulesManager>().CurrentRules = [TestSetup.RuleForAll($"127.0.0.1:{relayPort}|5")];
        ((HashAuthenticator)services.GetRequiredService<IAuthenticator>()).Token = Token;
        return services;
    }

    /// <summary>The capture driver's proxy request header (pid, destination), then the body.</summary>
    static byte[] ProxyRequest(IPEndPoint dest, byte[] body)
    {
        var packet = new byte[14 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)Environment.ProcessId);
        dest.Address.TryWriteBytes(packet.AsSpan(8), out _);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(12), (ushort)dest.Port);
        body.CopyTo(packet, 14);
        return packet;
    }

    static async Task<byte[]> Read(TcpClient client, int count)
    {
        var buffer = new byte[count];
        // Waiting is capped at 10 seconds, so a frame that never arrives fails the test instead of
        // hanging it.
        await client.GetStream().ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return buffer;
    }

    static async Task<byte[]> Receive(UdpClient socket) =>
        (await socket.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10))).Buffer;

    /// <summary>Sends a datagram from the game and hands it to the interceptor as PBUdpServer's loop does.</summary>
    static async Task Feed(ServiceProvider services, UdpClient game, IPEndPoint dest, byte[] body)
    {
        // Reads the raw datagram from the server's IPv4 socket itself; the body length excludes
        // the proxy header, and the source port becomes PortKey, the key the close test later
        // drops.
        var server = services.GetRequiredService<PBUdpServer>().ServerV4;
        await game.SendAsync(ProxyRequest(dest, body), Server);
        var mo = MemoryPool<byte>.Shared.Rent(65536);
        // The rented buffer is passed on inside the result and is not disposed here.
        var r = await server.ReceiveAsync(mo.Memory).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        var result = new UdpInterceptorResult
        {
            bodyLength = r.ReceivedBytes - ProxyRequestHeaderIPv4.GetLength(),
            memoryOwner = mo,
            SourceEndPoint = r.RemoteEndPoint!,
            PortKey = r.RemoteEndPoint!.Port,
        };
        await services.GetRequiredService<IUdpInterceptor>().ReceiveAsync(result, CancellationToken.None);
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, which PortOf then reads back.
    /// </summary>
    static UdpClient LocalUdp() => new(new IPEndPoint(IPAddress.Loopback, 0));
    static int PortOf(UdpClient socket) => ((IPEndPoint)socket.Client.LocalEndPoint!).Port;

    /// <summary>
    /// Polls every 50 ms, so the default 100 tries wait about 5 seconds, then asserts once more to
    /// report failure.
    /// </summary>
    static async Task Until(Func<bool> condition, int tries = 100)
    {
        for (var i = 0; i < tries && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task Tcp_goes_to_the_relay_in_ltwire_or_oem_form_and_private_destinations_go_direct()
    {
        using var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        using var services = Boosting(((IPEndPoint)relay.LocalEndpoint).Port);
        _ = services.GetRequiredService<PBTcpServer>().StartAsync(CancellationToken.None);
        var sbox = new Sbox(Token);

        // Only 127.0.0.1 takes the game's traffic; another address of this machine is refused.
        using (var stranger = new TcpClient())
            await Assert.ThrowsAnyAsync<SocketException>(() => stranger.ConnectAsync(IPAddress.Parse("127.0.0.2"), 7100));

        // The default form adds an 18-byte header: the body length (5), 0x10 at byte 2, the token
        // at 4, the destination at 8–13, a non-zero 4-byte value at 14, and then the body permuted
        // by Sbox(Token).
        LangtuWire.Configure("", 0);
        using (var game = new TcpClient())
        {
            await game.ConnectAsync(Server);
            await game.GetStream().WriteAsync(ProxyRequest(Public, "hello"u8.ToArray()));
            using var upstream = await relay.AcceptTcpClientAsync();
            var got = await Read(upstream, 18 + 5);
            Assert.Equal(5, BinaryPrimitives.ReadUInt16BigEndian(got));
            Assert.Equal(0x10, got[2]);
            Assert.Equal(Token, BinaryPrimitives.ReadUInt32BigEndian(got.AsSpan(4)));
            Assert.Equal(Public, new IPEndPoint(new IPAddress(got.AsSpan(8, 4)), BinaryPrimitives.ReadUInt16BigEndian(got.AsSpan(12))));
            Assert.NotEqual(0u, BinaryPrimitives.ReadUInt32BigEndian(got.AsSpan(14)));
            Assert.Equal("hello"u8.ToArray().Select(sbox.Permute), got[18..]);

            // The relay's reply is permuted the same way and reaches the game as plain text.
            await upstream.GetStream().WriteAsync("world"u8.ToArray().Select(sbox.Permute).ToArray());
            Assert.Equal("world"u8.ToArray(), await Read(game, 5));
        }

        // In the oem form the 14-byte header is the game's own proxy request header, rewritten in
        // place by WriteBoostHeader with the body length and token.
        LangtuWire.Configure("oem", 0);
        using (var game = new TcpClient())
        {
            await game.ConnectAsync(Server);
            await game.GetStream().WriteAsync(ProxyRequest(Public, "hello"u8.ToArray()));
            // Each game connection opens its own connection to the relay.
            using var upstream = await relay.AcceptTcpClientAsync();
            var got = await Read(upstream, 14 + 5);
            var expected = ProxyRequest(Public, []);
            expected.AsSpan().WriteBoostHeader(5, false, Token);
            Assert.Equal(expected, got[..14]);
            Assert.Equal("hello"u8.ToArray().Select(sbox.Permute), got[14..]);
        }

        using var direct = new TcpListener(IPAddress.Loopback, 0);
        direct.Start();
        // A loopback destination is not sent to the relay; bytes pass through unchanged in both
        // directions.
        using (var game = new TcpClient())
        {
            await game.ConnectAsync(Server);
            await game.GetStream().WriteAsync(ProxyRequest((IPEndPoint)direct.LocalEndpoint, "hello"u8.ToArray()));
            using var peer = await direct.AcceptTcpClientAsync();
            Assert.Equal("hello"u8.ToArray(), await Read(peer, 5));
            await peer.GetStream().WriteAsync("world"u8.ToArray());
            Assert.Equal("world"u8.ToArray(), await Read(game, 5));
        }
    }

    [Fact]
    public async Task Udp_goes_to_the_relay_as_ltwire_frames_or_oem_copies_and_private_destinations_go_direct()
    {
        using var relay = LocalUdp();
        using var services = Boosting(PortOf(relay));

        LangtuWire.Configure("", 0);
        using (var game = LocalUdp())
        {
            await Feed(services, game, Public, "ping"u8.ToArray());
            var frame = await relay.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var got = frame.Buffer;
            Assert.Equal(5, BinaryPrimitives.ReadUInt16BigEndian(got));
            Assert.Equal(Token, BinaryPrimitives.ReadUInt32BigEndian(got.AsSpan(4)));
            Assert.Equal(Public.Address, new IPAddress(got.AsSpan(8, 4)));
            // UDP bodies use the fixed UdpSbox inverse, not the token-keyed Sbox used for TCP.
            Assert.Equal("ping"u8.ToArray().Select(PBUdpServer.UdpSbox.Invert), got[18..]);

            // The relay's reply has a 13-byte header: three fixed bytes, then the 4 bytes from
            // offset 14 of the request frame, then the source address and port, then the inverted
            // body.
            var response = new byte[13 + 4];
            response[0] = 0x4C; response[1] = 0x03; response[2] = 0xFF;
            got.AsSpan(14, 4).CopyTo(response.AsSpan(3));
            Public.Address.TryWriteBytes(response.AsSpan(7), out _);
            BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(11), (ushort)Public.Port);
            "pong"u8.ToArray().Select(PBUdpServer.UdpSbox.Invert).ToArray().CopyTo(response, 13);
            await relay.SendAsync(response, frame.RemoteEndPoint);

            // The game receives a 6-byte prefix with the original destination's address and port,
            // then the plain payload.
            var back = await Receive(game);
            Assert.Equal(Public.Address, new IPAddress(back.AsSpan(0, 4)));
            Assert.Equal(Public.Port, BinaryPrimitives.ReadUInt16BigEndian(back.AsSpan(4)));
            Assert.Equal("pong"u8.ToArray(), back[6..]);

            // A second destination from the same socket gets a first frame of its own.
            var other = IPEndPoint.Parse("8.8.4.4:53");
            await Feed(services, game, other, "ping"u8.ToArray());
            var next = await Receive(relay);
            // The second destination's frame carries the same 0x10 byte at offset 2 that the first
            // frame of a tunnel carries.
            Assert.Equal(0x10, next[2]);
            Assert.Equal(other, new IPEndPoint(new IPAddress(next.AsSpan(8, 4)), BinaryPrimitives.ReadUInt16BigEndian(next.AsSpan(12))));
        }

        LangtuWire.Configure("oem", 0);
        // In lossless mode each datagram is sent twice, which is why the same bytes are expected
        // from two receives.
        TransferMode.Apply("lossless");
        try
        {
            using var game = LocalUdp();
            await Feed(services, game, Public, "ping"u8.ToArray());
            var expected = ProxyRequest(Public, "ping"u8.ToArray().Select(PBUdpServer.UdpSbox.Invert).ToArray());
            expected.AsSpan().WriteBoostHeader(5, false, Token);
            var copy = await relay.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(expected, copy.Buffer);
            Assert.Equal(expected, await Receive(relay));

            // 1.1.1.1 has 1 as its third byte, yet the reply is IPv4, as the game's destination is.
            var reply = new byte[6 + 4];
            IPAddress.Parse("1.1.1.1").TryWriteBytes(reply, out _);
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(4), 53);
            "pong"u8.ToArray().Select(PBUdpServer.UdpSbox.Invert).ToArray().CopyTo(reply, 6);
            await relay.SendAsync(reply, copy.RemoteEndPoint);
            var back = await Receive(game);
            Assert.Equal(reply[..6], back[..6]);
            Assert.Equal("pong"u8.ToArray(), back[6..]);
        }
        finally
        {
            // TransferMode is global, so "fast" is restored even if an assert fails, to keep other
            // tests unaffected.
            TransferMode.Apply("fast");
        }

        using (var game = LocalUdp())
        using (var direct = LocalUdp())
        {
            var directEndPoint = (IPEndPoint)direct.Client.LocalEndPoint!;
            // A loopback destination again bypasses the relay, and the reply comes back with the
            // 6-byte address prefix.
            await Feed(services, game, directEndPoint, "ping"u8.ToArray());
            var datagram = await direct.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("ping"u8.ToArray(), datagram.Buffer);
            await direct.SendAsync("pong"u8.ToArray(), datagram.RemoteEndPoint);

            var back = await Receive(game);
            Assert.Equal(directEndPoint, new IPEndPoint(new IPAddress(back.AsSpan(0, 4)), BinaryPrimitives.ReadUInt16BigEndian(back.AsSpan(4))));
            Assert.Equal("pong"u8.ToArray(), back[6..]);
        }
    }

    [Fact]
    public async Task Closing_a_game_socket_drops_its_tunnel()
    {
        LangtuWire.Configure("", 0);
        using var relay = LocalUdp();
        using var services = Boosting(PortOf(relay));
        var interceptor = (PBUdpInterceptor)services.GetRequiredService<IUdpInterceptor>();
        using var game = LocalUdp();
        await Feed(services, game, Public, "ping"u8.ToArray());
        Assert.Contains(interceptor.RelayInfo, r => r.Source.Port == PortOf(game));

        // Address buffer layout: the family at byte 0, the port big-endian at 2–3 and the IPv4
        // address at 4, matching the game socket's local endpoint so that its tunnel is found.
        var localAddress = new byte[WskNativeHostProtocol.MaxAddressLength];
        localAddress[0] = (byte)AddressFamily.InterNetwork;
        BinaryPrimitives.WriteUInt16BigEndian(localAddress.AsSpan(2), (ushort)PortOf(game));
        IPAddress.Loopback.TryWriteBytes(localAddress.AsSpan(4), out _);
        services.GetRequiredService<PBWskNativeHostEventHandler>()
            .OnUdpClosed(1, (uint)Environment.ProcessId, (ushort)AddressFamily.InterNetwork, localAddress);

        Assert.DoesNotContain(interceptor.RelayInfo, r => r.Source.Port == PortOf(game));
    }

    [Fact]
    public async Task Stats_add_up_both_paths_per_process_and_destination_until_stopped()
    {
        LangtuWire.Configure("", 0);
        using var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        using var udpRelay = LocalUdp();
        using var services = TestSetup.Services();
        // A rule for this test process only, with separate TCP and UDP relays, so each path's
        // bytes are counted under their own destination.
        services.GetRequiredService<IRulesManager>().CurrentRules = [new()
        {
            Process = TestSetup.OwnProcess,
            TcpRoutes = new() { ["*"] = new() { ["*"] = $"127.0.0.1:{((IPEndPoint)relay.LocalEndpoint).Port}|5" } },
            UdpRoutes = new() { ["*"] = new() { ["*"] = $"127.0.0.1:{PortOf(udpRelay)}|5" } },
        }];
        // The route in use answers its pings.
        using var echo = LocalUdp();
        // Echoes every datagram so that StatManager's pings to the route get answers.
        _ = Task.Run(async () => { while (true) { var r = await echo.ReceiveAsync(); await echo.SendAsync(r.Buffer, r.RemoteEndPoint); } });
        // RoutesInUsing is static, so the test sets it here and clears it before stopping.
        Interop.RoutesInUsing = new() { ["r1"] = new RouteViewModel { Ping = echo.Client.LocalEndPoint!.ToString() } };
        var sm = services.GetRequiredService<StatManager>();
        var run = sm.Start().AsTask();
        _ = services.GetRequiredService<PBTcpServer>().StartAsync(CancellationToken.None);

        using var game = new TcpClient();
        await game.ConnectAsync(Server);
        await game.GetStream().WriteAsync(ProxyRequest(Public, "hello"u8.ToArray()));
        using var upstream = await relay.AcceptTcpClientAsync();
        await Read(upstream, 18 + 5);
        using var udpGame = LocalUdp();
        var udpDest = IPEndPoint.Parse("8.8.4.4:53");
        await Feed(services, udpGame, udpDest, "ping"u8.ToArray());
        await Receive(udpRelay);

        var process = sm.Processes[TestSetup.OwnProcess];
        var tcp = new Destination { EndPoint = Public.ToString(), Protocol = DestinationProtocol.TCP };
        var udp = new Destination { EndPoint = udpDest.ToString(), Protocol = DestinationProtocol.UDP };
        // The TCP count is polled; it counts the 14-byte header plus the 5 body bytes, and the UDP
        // count counts the header plus 4 body bytes.
        await Until(() => process.Destinations.TryGetValue(tcp, out var t) && t.Sum() == 14 + 5);
        Assert.Equal(14 + 4, process.Destinations[udp].Sum());
        // A single period so far, holding the sum of both paths: 19 + 18 = 37.
        Assert.Equal([14 + 5 + 14 + 4], sm.Traffics);

        // The page reads the relays as GetStatistics writes them; a flow that goes direct has no relay.
        var converter = new IPEndPointConverter();
        var direct = JsonConvert.DeserializeObject<RelayInfo>(JsonConvert.SerializeObject(new RelayInfo { Source = Public }, converter), converter);
        Assert.Equal(Public, direct!.Source);
        Assert.Null(direct.Relay);

        // Routes are pinged at Start and then every 5 seconds.
        await Until(() => sm.Nodes.TryGetValue("r1", out var node) && node.Latencies.Count >= 2, 140);
        Interop.RoutesInUsing = null;
        sm.Stop();
        // Stop cancels the running loop, so its task ends with OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.NotNull(sm.StoppedAt);
    }
}
