/*
 * Sends 16-byte queries over loopback TCP to a started RouteBroker and checks its 16-byte replies.
 * A ruled destination from the test process gets a relay; anything else gets all zeros. The broker
 * takes rules from the RuleSelector and channel tokens from the IAuthenticator the test sets up
 * first.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Solsarix.Network.Booster.Client.Booster;
using Xunit;

namespace Solsarix.Network.Booster.Tests;

public class RouteBrokerTests
{
    static async Task<byte[]> Query(uint pid, bool tcp, string address, ushort port)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, RouteBroker.Port);
        // In the request, bytes 0-3 hold the process id in machine byte order and byte 4 is 1 for
        // TCP. Byte 5 is set to 4, bytes 6-7 hold the port big-endian, and bytes 8-11 hold the
        // IPv4 address; bytes 12-15 stay zero.
        var request = new byte[16];
        BitConverter.TryWriteBytes(request.AsSpan(0), pid);
        request[4] = (byte)(tcp ? 1 : 0);
        request[5] = 4;
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(6), port);
        IPAddress.Parse(address).TryWriteBytes(request.AsSpan(8), out _);
        var stream = client.GetStream();
        await stream.WriteAsync(request);
        var reply = new byte[16];
        await stream.ReadExactlyAsync(reply);
        return reply;
    }

    [Fact]
    public async Task Broker_boosts_a_ruled_process_and_passes_the_rest_through()
    {
        using var services = TestSetup.Services();
        services.GetRequiredService<IRulesManager>().CurrentRules = [TestSetup.RuleForAll("127.0.0.1:9000|5")];
        var auth = services.GetRequiredService<IAuthenticator>();
        ((HashAuthenticator)auth).Token = 11;
        // Because the rule's relay names channel 5, the token set here must come back at reply
        // offset 4.
        auth.SetChannelToken(5, 0xA1B2C3D4);
        new RouteBroker(services.GetRequiredService<RuleSelector>(), auth).Start();

        var boost = await Query((uint)Environment.ProcessId, true, "8.8.8.8", 443);
        Assert.Equal(1, boost[0]);
        Assert.Equal(5, BitConverter.ToUInt16(boost, 2));
        Assert.Equal(0xA1B2C3D4, BitConverter.ToUInt32(boost, 4));
        Assert.Equal(9000, BinaryPrimitives.ReadUInt16BigEndian(boost.AsSpan(8)));
        Assert.Equal(IPAddress.Loopback, new IPAddress(boost.AsSpan(10, 4)));

        // A UDP query to a private address and a query from pid 1, which is not this process, both
        // get sixteen zero bytes.
        Assert.All(await Query((uint)Environment.ProcessId, false, "192.168.1.10", 443), b => Assert.Equal(0, b));
        Assert.All(await Query(1, true, "8.8.8.8", 443), b => Assert.Equal(0, b));
    }
}
