using Microsoft.Extensions.DependencyInjection;
using Solsarix.Network.Booster.Client;
using Solsarix.Network.Booster.Client.Models;
using Solsarix.Network.Booster.Shared;

// Ports 7100 and 7110 are fixed in the code and the wire settings are static.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Solsarix.Network.Booster.Tests;

internal static class TestSetup
{
    /// <summary>The client's services, built as Program builds them.</summary>
    public static ServiceProvider Services() => Program.BuildServices().BuildServiceProvider();

    /// <summary>This test process's name as the rules name it ("name.exe").</summary>
    public static string OwnProcess => ProcessUtils.GetProcessName((uint)Environment.ProcessId)!;

    /// <summary>A rule for this process sending every port of both protocols to one relay.</summary>
    public static BoostRule RuleForAll(string relay) => new()
    {
        Process = OwnProcess,
        TcpRoutes = new() { ["*"] = new() { ["*"] = relay } },
        UdpRoutes = new() { ["*"] = new() { ["*"] = relay } },
    };
}
