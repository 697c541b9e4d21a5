/*
 * Serves flow queries over TCP on loopback. Each connection sends one flow description, gets one
 * 16-byte answer built from RuleSelector and the authenticator, and is then closed. Start opens
 * the listener and leaves an accept loop running in the background. Each client is answered on its
 * own task, and a failure on one connection is swallowed without stopping the loop.
 */
using Solsarix.Network.Booster.Shared;
using System.Net;
using System.Net.Sockets;

namespace Solsarix.Network.Booster.Client.Booster;

/// <summary>
/// Answers native capture-backend flow queries on 127.0.0.1:7110.
/// Request: pid u32, proto u8 (0 udp / !=0 tcp), ipver u8, port u16 BE, addr (4/16 B).
/// Reply: kind u8 (0 passthrough / 1 boost), channel u16, token u32, relayPort u16 BE, relayIP 4 B.
/// </summary>
public sealed class RouteBroker
{
    public const int Port = 7110;
    private readonly RuleSelector _rules;
    private readonly IAuthenticator _auth;

    public RouteBroker(RuleSelector rules, IAuthenticator auth)
    {
        _rules = rules;
        _auth = auth;
    }

    public void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        _ = AcceptLoop(listener);
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            // The loop ends for good once accepting throws, for example when the listener is
            // stopped.
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { break; }
            _ = Answer(client);
        }
    }

    private async Task Answer(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                // The pid is read in machine byte order through BitConverter, while the port is
                // assembled big-endian by hand, so bytes 0x1F 0x90 give 8080.
                var req = new byte[16];
                await stream.ReadExactlyAsync(req);
                var pid = BitConverter.ToUInt32(req, 0);
                var isTcp = req[4] != 0;
                var port = (req[6] << 8) | req[7];
                IPAddress ip;
                // An IPv6 query sends 16 more address bytes after the fixed 16, which leaves its
                // bytes 8 to 15 unused. Any version value other than 6 is read as IPv4 from bytes
                // 8 to 11.
                if (req[5] == 6) { var extra = new byte[16]; await stream.ReadExactlyAsync(extra); ip = new IPAddress(extra); }
                else ip = new IPAddress(req.AsSpan(8, 4));
                var dest = new IPEndPoint(ip, port);

                // No source endpoint is known here, so null is passed. The lookup shares its cache
                // with the UDP interceptor.
                var result = _rules.Resolve(pid, null, dest, isTcp);
                var reply = new byte[16];
                // Only a relay with an IPv4 address is answered as boost, because the reply has
                // room for 4 address bytes. Every other case sends the all-zero reply, which means
                // passthrough, and byte 1 is always 0.
                if (result.Conclusion == RuleSelectConclusionType.UseRelay && result.RelayEndPoint?.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    reply[0] = 1; // boost
                    BitConverter.TryWriteBytes(reply.AsSpan(2), result.RelayChannel);
                    BitConverter.TryWriteBytes(reply.AsSpan(4), _auth.GetToken(result.RelayChannel));
                    // The relay port is written big-endian, so 9000 gives 0x23 0x28, unlike the
                    // channel and token above, which use BitConverter's machine byte order.
                    reply[8] = (byte)(result.RelayEndPoint.Port >> 8);
                    reply[9] = (byte)result.RelayEndPoint.Port;
                    result.RelayEndPoint.Address.TryWriteBytes(reply.AsSpan(10), out _);
                }
                await stream.WriteAsync(reply);
            }
            catch { /* capture driver disappeared mid-query */ }
        }
    }
}
