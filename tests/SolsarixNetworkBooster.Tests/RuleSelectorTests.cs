/*
 * Tests RuleSelector.Resolve against rules installed through IRulesManager, with each route value
 * written as host:port|channel or as bypass. The cases cover port-range keys, country keys looked
 * up in the shipped geo database, CIDR keys and bypass. They also cover replacing the rule list
 * under a live selector and loading rules from a JSON file.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Solsarix.Network.Booster.Client;
using Solsarix.Network.Booster.Client.Booster;
using Solsarix.Network.Booster.Client.Models;
using Xunit;

namespace Solsarix.Network.Booster.Tests;

public class RuleSelectorTests
{
    /// <summary>
    /// Builds fresh services and installs one rule for this process with no TCP routes. It then
    /// resolves a UDP destination (last argument false), passing null as the second argument.
    /// </summary>
    static RuleSelectResult Resolve(Dictionary<string, Dictionary<string, string>> udpRoutes, string dest)
    {
        using var services = TestSetup.Services();
        services.GetRequiredService<IRulesManager>().CurrentRules =
            [new BoostRule { Process = TestSetup.OwnProcess, TcpRoutes = new(), UdpRoutes = udpRoutes }];
        return services.GetRequiredService<RuleSelector>()
            .Resolve((uint)Environment.ProcessId, null!, IPEndPoint.Parse(dest), false);
    }

    [Fact]
    public void Global_route_is_taken_by_port_range()
    {
        var result = Resolve(new() { ["1000-2000"] = new() { ["*"] = "127.0.0.1:9000|5" } }, "8.8.8.8:1500");
        Assert.Equal(RuleSelectConclusionType.UseRelay, result.Conclusion);
        Assert.Equal(IPEndPoint.Parse("127.0.0.1:9000"), result.RelayEndPoint);
        Assert.Equal(5, result.RelayChannel);
    }

    [Fact]
    public void Global_route_passes_through_a_port_no_range_holds()
    {
        // Port 3000 is outside the only range, and an empty route table has nothing to match, so
        // both pass through.
        Assert.Equal(RuleSelectConclusionType.Passthrough,
            Resolve(new() { ["1000-2000"] = new() { ["*"] = "127.0.0.1:9000|5" } }, "8.8.8.8:3000").Conclusion);
        Assert.Equal(RuleSelectConclusionType.Passthrough, Resolve(new(), "8.8.8.8:3000").Conclusion);
    }

    [Fact]
    public void Country_route_comes_from_the_shipped_database()
    {
        var result = Resolve(new() { ["*"] = new() { ["us"] = "127.0.0.1:9001|7", ["cn"] = "127.0.0.1:9002|8" } }, "8.8.8.8:53");
        Assert.Equal(RuleSelectConclusionType.UseRelay, result.Conclusion);
        Assert.Equal("us", result.RealDestinationCountryCode);
        Assert.Equal(7, result.RelayChannel);
    }

    [Fact]
    public void Cidr_key_wins_over_the_country()
    {
        var result = Resolve(new() { ["*"] = new() { ["us"] = "127.0.0.1:9001|7", ["8.8.8.0/24"] = "127.0.0.1:9003|9" } }, "8.8.8.8:53");
        Assert.Equal("8.8.8.0/24", result.RuleKey);
        Assert.Equal(IPEndPoint.Parse("127.0.0.1:9003"), result.RelayEndPoint);
    }

    [Fact]
    public void Bypass_value_passes_through()
    {
        var result = Resolve(new() { ["*"] = new() { ["us"] = "bypass", ["cn"] = "127.0.0.1:9002|8" } }, "8.8.8.8:53");
        Assert.Equal(RuleSelectConclusionType.Passthrough, result.Conclusion);
    }

    [Fact]
    public void A_new_rule_list_replaces_the_routes_resolved_under_the_old_one()
    {
        // The same provider and selector are used across both assignments, resolving TCP; getting
        // channel 6 after the swap shows the earlier result is not reused.
        using var services = TestSetup.Services();
        var rules = services.GetRequiredService<IRulesManager>();
        var selector = services.GetRequiredService<RuleSelector>();
        var dest = IPEndPoint.Parse("8.8.8.8:80");
        rules.CurrentRules = [TestSetup.RuleForAll("127.0.0.1:9000|5")];
        Assert.Equal(5, selector.Resolve((uint)Environment.ProcessId, null!, dest, true).RelayChannel);
        rules.CurrentRules = [TestSetup.RuleForAll("127.0.0.1:9001|6")];
        Assert.Equal(6, selector.Resolve((uint)Environment.ProcessId, null!, dest, true).RelayChannel);
    }

    [Fact]
    public void Rules_are_read_through_AddJsonRulesManager()
    {
        // Writes a JSON array of one rule to a temp file, which the services registered by
        // AddJsonRulesManager read back.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, JsonConvert.SerializeObject(new[] { TestSetup.RuleForAll("127.0.0.1:9004|3") }));
        using var services = Program.BuildServices().AddJsonRulesManager(path).BuildServiceProvider();
        var result = services.GetRequiredService<RuleSelector>()
            .Resolve((uint)Environment.ProcessId, null!, IPEndPoint.Parse("8.8.8.8:80"), true);
        Assert.Equal(IPEndPoint.Parse("127.0.0.1:9004"), result.RelayEndPoint);
        Assert.Equal(3, result.RelayChannel);
    }
}
