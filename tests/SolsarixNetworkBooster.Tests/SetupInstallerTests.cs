/*
 * Runs Installer against temporary folders. A source holding the exe and an IPDB subfolder is
 * copied whole, while a missing source ends on the Failed screen with the path named in Error.
 */
using SyvaRix.SetupUi;
using Xunit;

namespace Solsarix.Network.Booster.Tests;

public class SetupInstallerTests
{
    [Fact]
    public void Installer_copies_the_app_folder_into_the_install_folder()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(source, Installer.ExeName), "booster");
        Directory.CreateDirectory(Path.Combine(source, "IPDB"));
        File.WriteAllText(Path.Combine(source, "IPDB", "dbip-country.mmdb"), "db");
        // The install folder does not exist yet, so Run has to create it.
        var target = Path.Combine(Directory.CreateTempSubdirectory().FullName, "install");

        var installer = new Installer { Source = source, Target = target };
        installer.Run();

        // Run has finished by the time it returns, with the screen at Done and progress at 100.
        Assert.Equal(ScreenId.Done, installer.Screen);
        Assert.Equal(100, installer.Percent);
        Assert.Equal("booster", File.ReadAllText(installer.ExePath));
        Assert.Equal("db", File.ReadAllText(Path.Combine(target, "IPDB", "dbip-country.mmdb")));
    }

    [Fact]
    public void Installer_without_its_source_ends_in_Failed_with_the_message()
    {
        // Uses a GUID-named path that is never created.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var installer = new Installer { Source = missing, Target = Directory.CreateTempSubdirectory().FullName };
        installer.Run();

        Assert.Equal(ScreenId.Failed, installer.Screen);
        Assert.Contains(Path.GetFileName(missing), installer.Error);
    }
}
