/*
 * Tests the settings store's load and update cycle and the country lookups. Load falls back to
 * defaults when no settings file exists, and Update writes changes that a later Load reads into a
 * new object. The geo part covers both the injected provider and IpLocationCsv searching over
 * range rows.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Solsarix.Network.Booster.Client;
using Solsarix.Network.Booster.Client.Geo;
using Xunit;

namespace Solsarix.Network.Booster.Tests;

public class SettingsAndGeoTests
{
    [Fact]
    public void Settings_keep_defaults_without_a_file_and_read_back_what_Update_wrote()
    {
        // ApplicationData is $XDG_CONFIG_HOME here; point it at an empty folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        // With the folder empty, Load leaves CloseAction at ask and Transfer at fast, and it
        // writes no file.
        ClientSettingsStore.Load();
        Assert.False(File.Exists(ClientSettingsStore.FilePath));
        Assert.Equal("ask", ClientSettingsStore.Current.CloseAction);
        Assert.Equal("fast", ClientSettingsStore.Current.Transfer);

        ClientSettingsStore.Update(s => { s.CloseAction = "tray"; s.BlockWin = true; s.Transfer = "lossless"; });
        var written = ClientSettingsStore.Current;
        Assert.Contains("\"tray\"", File.ReadAllText(ClientSettingsStore.FilePath));

        // Getting a fresh object with the written values shows the state came from the file, not
        // from the instance Update left.
        ClientSettingsStore.Load();
        Assert.NotSame(written, ClientSettingsStore.Current);
        Assert.Equal("tray", ClientSettingsStore.Current.CloseAction);
        Assert.True(ClientSettingsStore.Current.BlockWin);
        Assert.Equal("lossless", ClientSettingsStore.Current.Transfer);
    }

    [Fact]
    public async Task Geo_lookups_find_the_country_or_nothing()
    {
        using var services = TestSetup.Services();
        var geo = services.GetRequiredService<IGeoProvider>();
        Assert.Equal("us", geo.GetCountry(IPAddress.Parse("8.8.8.8")));

        var csv = Path.GetTempFileName();
        File.WriteAllText(csv, "1.0.0.0,1.0.0.255,AU,Queensland\n1.0.1.0,1.0.3.255,CN,Fujian\n8.8.8.0,8.8.8.255,US,California\n9.9.9.0,9.9.9.255,CH,Zurich\n");
        using var table = new IpLocationCsv(csv, IpType.IPv4);
        var hit = await table.SeekAsync(IPAddress.Parse("8.8.8.8"));
        Assert.Equal("US", hit?.Country);
        Assert.Equal("8.8.8.0", hit?.Range.From);
        Assert.Null(await table.SeekAsync(IPAddress.Parse("5.5.5.5")));
        Assert.Null(await table.SeekAsync(IPAddress.Parse("10.0.0.1")));

        // The search's first offset falls on the first row's newline; the address is in the second row.
        File.WriteAllText(csv, "1.0.0.0,1.0.0.255,AU,QL\n2.0.0.0,2.0.0.255,CN,F\n");
        using var two = new IpLocationCsv(csv, IpType.IPv4);
        Assert.Equal("CN", (await two.SeekAsync(IPAddress.Parse("2.0.0.1")))?.Country);
    }
}
