using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace Solsarix.Network.Booster.WFP.Managed;

/// <summary>
/// Installs the LT-wfp driver the way WinsockKernelNativeHost installs LT-wsk.
/// </summary>
public class WindowsFilteringPlatformNativeHost
{
    private const string DriverName = "LT-wfp";

    /// <summary>
    /// Stages drivers/LT-wfp.sys from the package for this machine's architecture, then points the
    /// service at it. Throws only when no staged file exists at all.
    /// </summary>
    public void Install()
    {
        var driversDir = Path.Combine(AppContext.BaseDirectory, "drivers");
        var stagedSys = Path.Combine(driversDir, DriverName + ".sys");
        Directory.CreateDirectory(driversDir);
        string archSys = Path.Combine(driversDir, PlatformUtils.GetSystemArchitecture() switch
        {
            PlatformUtils.Architecture.x86 => "LT-wfp-x86.sys",
            PlatformUtils.Architecture.ARM64 => "LT-wfp-arm64.sys",
            _ => "LT-wfp-x64.sys",
        });

        if (File.Exists(archSys))
        {
            try
            {
                File.Copy(archSys, stagedSys, true);
            }
            catch (IOException ex)
            {
                // A loaded driver keeps the staged file locked; the existing copy is used.
                Trace.WriteLine($"[WFP-NH] Warning: unable to overwrite '{stagedSys}' (in use). {ex.Message}");
            }
        }
        if (!File.Exists(stagedSys))
        {
            throw new FileNotFoundException(
                $"WFP driver file not found: {stagedSys}. Expected a packaged driver like {archSys}"
            );
        }

        try
        {
            var psi = new ProcessStartInfo(
                "sc.exe",
                $"config {DriverName} binPath= \"{stagedSys}\" DisplayName= \"浪徒网游加速 WFP\""
            )
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            if (p != null && !p.WaitForExit(8000))
                p.Kill(true);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[WFP-NH] sc config {DriverName} failed: {ex.Message}");
        }
    }
}

public static class WindowsFilteringPlatformNativeHostExtensions
{
    public static IServiceCollection AddWindowsFilteringPlatformNativeHost(this IServiceCollection services)
    {
        return services.AddSingleton<WindowsFilteringPlatformNativeHost>();
    }
}
