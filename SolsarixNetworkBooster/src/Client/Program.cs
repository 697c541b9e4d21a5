/*
 * Starts the client: it loads launch.json, configures the wire settings, and builds a
 * dependency-injection container for GeoIP, rules, authentication, statistics and native hosts. It
 * then loads user settings, starts the local UDP and TCP servers and the route broker, tries to
 * install the kernel and filtering hosts, and runs the Main form. With --uninstall-drivers it
 * instead stops packaged host processes and removes two drivers, exiting with 1 if any removal
 * failed. The orbit shell choice and the launch settings are static state that Main reads.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Solsarix.Network.Booster.Client.Booster;
using Solsarix.Network.Booster.Client.Geo;
using Solsarix.Network.Booster.Client.Models;
using Solsarix.Network.Booster.Client.Utils;
using Solsarix.Network.Booster.NDIS.Managed;
using Solsarix.Network.Booster.Server;
using Solsarix.Network.Booster.Shared;
using Solsarix.Network.Booster.WFP.Managed;
using Solsarix.Network.Booster.WSK.Managed;
using System;
using System.Diagnostics;
using System.IO.Compression;

namespace Solsarix.Network.Booster.Client
{
    internal static class Program
    {
        /// <summary>
        /// Set by a --debug argument; nothing in this file reads it.
        /// </summary>
        public static bool Debug = false;
        /// <summary>
        /// Static initializers run in textual order, so this is loaded before LogsPath reads its
        /// Title; if neither launch.json path exists, reading throws.
        /// </summary>
        public static readonly Launch LaunchSettings = LoadLaunch();

        /// <summary>
        /// Prefers launch.json in the app's base directory and otherwise tries the path relative to
        /// the current directory.
        /// </summary>
        static Launch LoadLaunch()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "launch.json");
            return JsonConvert.DeserializeObject<Launch>(File.ReadAllText(File.Exists(path) ? path : "launch.json"))!;
        }

        internal static string LogsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LaunchSettings.Title + " Logs");
        internal static IServiceProvider? Services;

        /// <summary>
        /// Services are registered here but not created: each singleton is built on its first
        /// GetRequiredService call, so the PB server factories can rely on registrations added
        /// after them.
        /// </summary>
        internal static IServiceCollection BuildServices()
        {
            var collection = new ServiceCollection();
            collection.AddGeoIpProvider();
            collection.AddLogging(x => { x.SetMinimumLevel(LogLevel.Information); x.AddConsole(); });
            collection.AddSingleton<IUdpInterceptor, PBUdpInterceptor>();
            collection.AddSingleton(x => new PBTcpServer(
                x.GetRequiredService<RuleSelector>(),
                x.GetRequiredService<IAuthenticator>(),
                x.GetRequiredService<StatManager>(),
                x.GetRequiredService<ILogger<PBTcpServer>>()
                ));
            collection.AddSingleton(x => new PBUdpServer(
                x.GetRequiredService<IUdpInterceptor>(),
                x.GetRequiredService<ILogger<PBUdpServer>>()
                ));
            collection.AddStatManager();
            collection.AddWinsockKernelNativeHost();
            collection.AddWindowsFilteringPlatformNativeHost();
            collection.AddNdisNativeHost();
            collection.AddHashAuthenticator();
            collection.AddMemoryRulesManager();
            collection.AddRuleSelector();
            return collection;
        }

        /// <summary>
        /// WinForms and WebView2 both require the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // res.dll, wwwroot and IPDB are opened by relative path; the setup, the Run entry and
            // the shortcut start the client without setting its folder.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            // The uninstall path returns before launch wire settings, services or user settings
            // are touched, and reports through the process exit code.
            if (args.Any(arg => string.Equals(arg, "--uninstall-drivers", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.ExitCode = UninstallPackagedDrivers();
                return;
            }
            LangtuWire.Configure(LaunchSettings.Wire, LaunchSettings.LangtuPort);
            Services = BuildServices().BuildServiceProvider();
            ClientSettingsStore.Load();
            // User settings are loaded before the transfer mode is applied and before Main reads
            // ClientSettingsStore.Current.
            TransferMode.Apply(ClientSettingsStore.Current.Transfer);
            if (args.Contains("--debug"))
            {
                Debug = true;
            }
            // Set before the form is constructed, because its constructor, CreateParams and handle
            // setup read OrbitShell.
            OrbitShell = IsOrbitShell(args);

            if (!Directory.Exists(LogsPath))
            {
                Directory.CreateDirectory(LogsPath);
            }

            try
            {
                // A failure here is only written to the console, and startup continues.
                CliHelper.UninstallProviders();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            // The returned tasks are not awaited, so startup moves on to the route broker and
            // driver installs while the servers start.
            Services.GetRequiredService<PBUdpServer>().StartAsync(CancellationToken.None);
            Services.GetRequiredService<PBTcpServer>().StartAsync(CancellationToken.None);
            new RouteBroker(Services.GetRequiredService<RuleSelector>(), Services.GetRequiredService<IAuthenticator>()).Start();

            try
            {
                // Each install has its own try, so one failure skips neither the other install nor
                // the UI.
                Services.GetRequiredService<IWinsockKernel>().Install();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            try
            {
                Services.GetRequiredService<WindowsFilteringPlatformNativeHost>().Install();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            ApplicationConfiguration.Initialize();
            // Blocks until the Main form closes.
            Application.Run(new Main());
        }

        /// <summary>
        /// Host processes are stopped first. Both drivers are attempted even if one fails, and the
        /// result is 1 if any removal threw, otherwise 0.
        /// </summary>
        static int UninstallPackagedDrivers()
        {
            StopPackagedHosts();
            var failed = false;
            foreach (var driver in new[] { "LT-wfp", "LT-wsk" })
            {
                try
                {
                    DriverHelper.UninstallDriver(driver);
                    NoteUninstall(driver + " removed");
                }
                catch (Exception ex)
                {
                    failed = true;
                    NoteUninstall(driver + " " + ex.Message);
                }
            }
            return failed ? 1 : 0;
        }

        static void StopPackagedHosts()
        {
            // The trailing separator is trimmed so the base directory works as a prefix of
            // executable paths beneath it.
            var root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    var name = process.ProcessName;
                    if (!name.StartsWith("pomelo-wfp-host", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("pomelo-wsk-host", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string? path = null;
                    // Reading MainModule can throw for processes that cannot be inspected; path
                    // then stays null and the process is skipped.
                    try { path = process.MainModule?.FileName; } catch { }
                    if (path != null && path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !process.HasExited)
                        process.Kill(true);
                }
                catch { }
                finally { process.Dispose(); }
            }
        }

        /// <summary>
        /// Appends a line stamped in the sortable "s" format to a log in the temp folder; write
        /// errors are ignored so logging never changes the exit code.
        /// </summary>
        static void NoteUninstall(string text)
        {
            try
            {
                var path = Path.Combine(Path.GetTempPath(), "SyvaRix-uninstall-drivers.log");
                File.AppendAllText(path, DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Checked in order: the SOLSARIX_SHELL variable, the Shell value in launch.json, then
        /// --shell=orbit or a --shell argument followed by orbit. The i + 1 bound keeps a trailing
        /// --shell from reading past the end.
        /// </summary>
        static bool IsOrbitShell(string[] args)
        {
            if (string.Equals(Environment.GetEnvironmentVariable("SOLSARIX_SHELL"), "orbit", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(LaunchSettings.Shell, "orbit", StringComparison.OrdinalIgnoreCase))
                return true;
            for (var i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--shell=orbit", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (string.Equals(args[i], "--shell", StringComparison.OrdinalIgnoreCase)
                    && i + 1 < args.Length
                    && string.Equals(args[i + 1], "orbit", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static bool OrbitShell;
    }
}
