/*
 * Each test copies the NativeHostStub executable beside the test binaries under a helper's file
 * name, calls a client library such as the WSK host, the WFP client, the NDIS host or CliHelper,
 * and then polls the library's log for the "type payload-hex" lines the helper prints. Comparing
 * those lines checks both which commands are sent and in what order. Shared paths such as
 * engine.log and the drivers folder are cleared at the start of the tests that use them.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Solsarix.Network.Booster.Client.Booster;
using Solsarix.Network.Booster.Client.Models;
using Solsarix.Network.Booster.Client.Utils;
using Solsarix.Network.Booster.NDIS.Managed;
using Solsarix.Network.Booster.WFP.Managed;
using Solsarix.Network.Booster.WSK.Managed;
using Xunit;
using WskPlatform = Solsarix.Network.Booster.WSK.Managed.PlatformUtils;

namespace Solsarix.Network.Booster.Tests;

/// <summary>
/// The libraries drive the stand-in program of stubs/NativeHostStub, started under each helper's
/// name; it logs each command as "type payload-hex" on stderr, which the libraries write to their
/// logs.
/// </summary>
public class NativeHostTests
{
    static readonly string Base = AppContext.BaseDirectory;
    static readonly string Drivers = Path.Combine(Base, "drivers");
    static readonly string EngineLog = Path.Combine(Base, "engine.log");
    /// <summary>
    /// Any architecture other than Arm64 uses the x64 helper name.
    /// </summary>
    static string Arch => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>Copies the stand-in beside the tests under a helper's name.</summary>
    static string InstallStub(string name)
    {
        var path = Path.Combine(Base, name);
        // The file name of the executable differs between Windows and other systems. The old log
        // is deleted so that Logged cannot match lines from an earlier run.
        File.Copy(Path.Combine(Base, OperatingSystem.IsWindows() ? "NativeHostStub.exe" : "NativeHostStub"), path, true);
        File.Delete(path + ".log");
        return path;
    }

    /// <summary>
    /// Polls every 50 ms for about 5 seconds before failing with the missing text.
    /// </summary>
    static async Task Logged(string log, string text)
    {
        for (var i = 0; i < 100; i++)
        {
            if (File.Exists(log) && File.ReadAllText(log).Contains(text)) return;
            await Task.Delay(50);
        }
        Assert.Fail($"'{text}' not in {log}");
    }

    static string Hex(byte[] bytes) => Convert.ToHexString(bytes);

    /// <summary>
    /// Builds the rules payload: an int32 TCP count, an int32 UDP count, then each name as an int32
    /// length and its UTF-8 bytes, little-endian on little-endian machines. For example,
    /// ["game.exe"] with [] gives 01000000 00000000 08000000 followed by the eight name bytes. The
    /// length is a character count, which equals the byte count only for ASCII names.
    /// </summary>
    static string RulesHex(string[] tcp, string[] udp)
    {
        var payload = new List<byte>();
        payload.AddRange(BitConverter.GetBytes(tcp.Length));
        payload.AddRange(BitConverter.GetBytes(udp.Length));
        foreach (var name in tcp.Concat(udp))
        {
            payload.AddRange(BitConverter.GetBytes(name.Length));
            payload.AddRange(Encoding.UTF8.GetBytes(name));
        }
        return Hex([.. payload]);
    }

    [Fact]
    public async Task Wsk_host_starts_with_the_bypass_pid_and_rules_takes_new_rules_and_stops()
    {
        File.Delete(EngineLog);
        var arch = WskPlatform.GetSystemArchitecture() == WskPlatform.Architecture.ARM64 ? "arm64" : "x64";
        InstallStub($"pomelo-wsk-host-{arch}.exe");
        Directory.CreateDirectory(Drivers);
        var package = WskPlatform.GetSystemArchitecture() switch
        {
            WskPlatform.Architecture.x86 => "x86",
            WskPlatform.Architecture.ARM64 => "arm64",
            _ => "x64",
        };
        // The host stages the packaged driver file for this architecture; the check below confirms
        // that it was copied to LT-wsk.sys.
        File.WriteAllText(Path.Combine(Drivers, $"LT-wsk-{package}.sys"), "placeholder driver");
        ProxyRuleUtils.RemoveAllProxies();
        // Added as "game", the name appears in the rules as "game.exe".
        ProxyRuleUtils.AddProxy("game", true);
        try
        {
            using var host = new WinsockKernelNativeHost(new PBWskNativeHostEventHandler());
            Assert.True(host.Start());
            Assert.True(File.Exists(Path.Combine(Drivers, "LT-wsk.sys")));
            // The bypass pid (command 21) and the rules (command 20) are both sent by Start.
            await Logged(EngineLog, "[WSK] 21 " + Hex(BitConverter.GetBytes(Environment.ProcessId)));
            await Logged(EngineLog, "[WSK] 20 " + RulesHex(["game.exe"], []));

            ProxyRuleUtils.RemoveAllProxies();
            ProxyRuleUtils.AddProxy("voice", false);
            // UpdateRules sends the whole current set, so "game.exe" is gone and only the UDP
            // entry remains.
            host.UpdateRules();
            await Logged(EngineLog, "[WSK] 20 " + RulesHex([], ["voice.exe"]));

            host.Stop();
            Assert.False(host.IsStarted);
            Assert.Null(host.GetNativeHostClient());
            await Logged(EngineLog, "[WSK] FF");
        }
        finally
        {
            ProxyRuleUtils.RemoveAllProxies();
        }
    }

    [Fact]
    public async Task Wsk_event_handler_initializes_updates_rules_frees_and_shuts_down_on_dispose()
    {
        File.Delete(EngineLog);
        var path = InstallStub($"pomelo-wsk-host-{Arch}.exe");
        var handler = new PBWskNativeHostEventHandler();
        Assert.True(await handler.InitializeAsync(path, "LT-wsk", Drivers));
        // Init carries the driver name as an int32 length (6) followed by its bytes.
        await Logged(EngineLog, "[WSK] 01 " + Hex(BitConverter.GetBytes(6)) + Hex("LT-wsk"u8.ToArray()));
        await handler.UpdateProxyRulesAsync(["a.exe"], ["b.exe"]);
        await Logged(EngineLog, "[WSK] 20 " + RulesHex(["a.exe"], ["b.exe"]));
        handler.Free();
        await Logged(EngineLog, "[WSK] 02");
        // Initializing again replaces the freed host, which is shut down.
        Assert.True(await handler.InitializeAsync(path, "LT-wsk", Drivers));
        await Logged(EngineLog, "[WSK] FF");
        File.Delete(EngineLog);
        handler.Dispose();
        await Logged(EngineLog, "[WSK] FF");
    }

    [Fact]
    public async Task Wfp_host_takes_rules_fake_icmp_and_rule_entries_and_its_driver_is_staged()
    {
        File.Delete(EngineLog);
        var path = InstallStub($"pomelo-wfp-host-{Arch}.exe");
        using (var handler = new PBNativeHostEventHandler())
        {
            Assert.True(await handler.InitializeAsync(path, "LT-wfp", Drivers));
            await handler.UpdateProxyRulesAsync(["a.exe"], []);
            await Logged(EngineLog, "[WFP] 20 " + RulesHex(["a.exe"], []));
            handler.Free();
            await Logged(EngineLog, "[WFP] 02");
        }

        using (var client = new WfpNativeHostClient(new PBNativeHostEventHandler()))
        {
            Assert.True(await client.StartAsync(path));
            Assert.True(await client.InitAsync("LT-wfp", Drivers));
            client.EnableFakeIcmp(true);
            await Logged(EngineLog, "[WFP] 22 01");
            client.SetProxyRules([new ProxyRuleEntry { ProcessId = 1234, Flags = 3 }]);
            // Payload trace: count 1, then one 8-byte entry with ProcessId 1234 (0x4D2, written
            // D2040000) and Flags 3 (03000000), little-endian.
            await Logged(EngineLog, "[WFP] 20 01000000D204000003000000");
            await client.ShutdownAsync();
            await Logged(EngineLog, "[WFP] FF");
        }

        var package = Path.Combine(Drivers, $"LT-wfp-{(WskPlatform.GetSystemArchitecture() == WskPlatform.Architecture.ARM64 ? "arm64" : "x64")}.sys");
        Directory.CreateDirectory(Drivers);
        File.WriteAllText(package, "placeholder wfp driver");
        // The file's content shows that Install copied the package to LT-wfp.sys; a failing sc.exe
        // only writes a trace line.
        new WindowsFilteringPlatformNativeHost().Install();
        Assert.Equal("placeholder wfp driver", File.ReadAllText(Path.Combine(Drivers, "LT-wfp.sys")));
    }

    [Fact]
    public async Task Ndis_host_gets_rules_and_token_before_start_then_tokens_and_rules_and_stops()
    {
        var log = Path.Combine(Base, "ndis-native-host.log");
        var path = Path.Combine(Base, $"pomelo-ndis-host-{Arch}.exe");
        File.Delete(path);
        using var ndis = new NdisNativeHost();
        // With no helper file present, Start returns false.
        Assert.False(ndis.Start("bearer", "echo"));

        InstallStub(Path.GetFileName(path));
        File.Delete(log);
        // The rules and token commands must come before command 01; IndexOf returns -1 for a
        // missing line, which InRange from 0 rejects.
        Assert.True(ndis.Start("bearer", "echo", null, "[1]", 0xBEEF));
        await Logged(log, "[STDERR] 01 ");
        var text = File.ReadAllText(log);
        var rules = text.IndexOf("[STDERR] 11 " + Hex("[1]"u8.ToArray()));
        var token = text.IndexOf("[STDERR] 10 " + Hex(BitConverter.GetBytes(0xBEEFL)));
        Assert.InRange(rules, 0, text.IndexOf("[STDERR] 01 "));
        Assert.InRange(token, 0, text.IndexOf("[STDERR] 01 "));

        ndis.SetChannelToken(5, 77);
        // Channel 5 is written as the two bytes 0500, then the token 77 as eight bytes.
        await Logged(log, "[STDERR] 15 0500" + Hex(BitConverter.GetBytes(77L)));
        ndis.SetRefreshToken("refresh");
        await Logged(log, "[STDERR] 12 " + Hex("refresh"u8.ToArray()));
        ndis.UpdateRules("[2]");
        await Logged(log, "[STDERR] 11 " + Hex("[2]"u8.ToArray()));
        ndis.Stop();
        Assert.False(ndis.IsStarted);
        await Logged(log, "[STDERR] FF");

        // A Stop while Start still waits for a helper that has not answered ends that Start, so a
        // later Start runs alone.
        File.Copy("/bin/cat", path, true);
        File.Delete(log);
        var waiting = Task.Run(() => ndis.Start("bearer", "echo"));
        await Logged(log, "Waiting for Ready");
        ndis.Stop();
        Assert.False(await waiting.WaitAsync(TimeSpan.FromSeconds(5)));
        InstallStub(Path.GetFileName(path));
        Assert.True(ndis.Start("bearer", "echo"));
        Assert.True(ndis.IsStarted);
    }

    [Fact]
    public async Task Cli_helper_marks_processes_installs_removes_and_uninstalls_providers()
    {
        var appData = Directory.CreateTempSubdirectory().FullName;
        // CliHelper's marker files go under the application data folder, which .NET resolves from
        // XDG_CONFIG_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        var cli = InstallStub(Environment.Is64BitOperatingSystem ? "pomelocli64.exe" : "pomelocli32.exe");

        await CliHelper.StartBoost([
            new ProxyCommandJsonL { Process = "game.exe", ProxyTcp = true },
            new ProxyCommandJsonL { Process = "voice.exe", ProxyUdp = true },
        ]);
        Assert.True(File.Exists(Path.Combine(appData, "pb_tcp_game.exe")));
        Assert.True(File.Exists(Path.Combine(appData, "pb_udp_voice.exe")));
        // A marker is written only for each protocol a command enables, so game.exe has no UDP
        // marker.
        Assert.False(File.Exists(Path.Combine(appData, "pb_udp_game.exe")));
        await Logged(cli + ".log", "install");

        CliHelper.StopBoost();
        // StopBoost's "remove-proxy" line follows "install" in the same helper log.
        Assert.Equal(["install", "remove-proxy"], File.ReadAllLines(cli + ".log"));
        // Waits up to about 5 seconds for the helper process to exit.
        for (var i = 0; i < 100 && Process.GetProcessesByName(Path.GetFileName(cli)).Length > 0; i++)
            await Task.Delay(50);
        Assert.Empty(Process.GetProcessesByName(Path.GetFileName(cli)));

        var inst = InstallStub("pomeloinst64.exe");
        CliHelper.UninstallProviders();
        // The installer helper receives the single argument "uninstall-provider".
        Assert.Equal("uninstall-provider", File.ReadAllText(inst + ".log").Trim());
    }

    [Fact]
    public void Proxy_rules_follow_the_process_name_per_protocol()
    {
        var own = Path.GetFileNameWithoutExtension(TestSetup.OwnProcess);
        var pid = (uint)Environment.ProcessId;
        try
        {
            ProxyRuleUtils.AddProxy(own, true);
            Assert.True(ProxyRuleUtils.IsProcessProxied(pid, true));
            Assert.False(ProxyRuleUtils.IsProcessProxied(pid, false));
            Assert.False(ProxyRuleUtils.IsProcessIPv6Blocked(pid));

            // Matching ignores case and the .exe suffix, so this removes the entry that was added
            // as a lowercase name without an extension.
            ProxyRuleUtils.RemoveProxy(own.ToUpperInvariant() + ".EXE");
            Assert.False(ProxyRuleUtils.IsProcessProxied(pid, true));

            // Blocking IPv6 is a separate mark from TCP and UDP proxying.
            ProxyRuleUtils.BlockProcessIPv6(own);
            Assert.True(ProxyRuleUtils.IsProcessIPv6Blocked(pid));
        }
        finally
        {
            ProxyRuleUtils.RemoveAllProxies();
        }
    }
}
