/*
 * Drives an external helper CLI that applies the proxy setup. StartBoost stops any running
 * instance, starts the helper with redirected standard input and output, and sends it "install".
 * It then writes empty marker files in the roaming application-data folder for each process whose
 * TCP or UDP traffic is to be proxied. StopBoost sends "remove-proxy" to the same instance before
 * killing it, and UninstallProviders runs the installer tools to unregister their provider. The
 * running helper is held in one static field that StartBoost sets and StopBoost clears.
 */
using Solsarix.Network.Booster.Client.Models;
using System.Diagnostics;
using System.IO;

namespace Solsarix.Network.Booster.Client.Booster
{
    public static class CliHelper
    {
        /// <summary>
        /// The single live helper process, or null when none has been started or it was stopped.
        /// </summary>
        private static Process? cli;
        /// <summary>
        /// Zero-length content for the marker files, so each marker is an empty file whose name
        /// carries the process and protocol.
        /// </summary>
        private static readonly byte[] emptyBytes = [];

        /// <summary>
        /// Start boost for specific connection
        /// </summary>
        public static async Task StartBoost(ProxyCommandJsonL[] commands)
        {
            // Stop previous instance if running
            StopBoost();
            // The helper build is chosen by OS bitness rather than process bitness, so a 32-bit
            // client on 64-bit Windows still starts the 64-bit helper.
            var psi = new ProcessStartInfo(ResolveTool(Is64BitOS() ? "pomelocli64.exe" : "pomelocli32.exe"))
            {
                // Shell execute must be off for standard streams to be redirected, and input
                // redirection is what lets this method and StopBoost send commands to the helper.
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            cli = new Process
            {
                StartInfo = psi
            };
            cli.Start();
            cli.BeginOutputReadLine();
            cli.OutputDataReceived += Cli_OutputDataReceived;
            // This is the first command to the helper, and the marker files below are written
            // straight after it is sent, without waiting for any reply.
            cli.StandardInput.WriteLine("install");
            foreach (var item in commands)
            {
                if (item.ProxyTcp)
                {
                    // The marker name is the prefix plus the process name as given, so Process
                    // "game.exe" yields pb_tcp_game.exe in the roaming application-data folder. An
                    // existing file is overwritten with empty content.
                    var markerTcp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pb_tcp_" + item.Process);
                    File.WriteAllBytes(markerTcp, emptyBytes);
                }
                if (item.ProxyUdp)
                {
                    var markerUdp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pb_udp_" + item.Process);
                    File.WriteAllBytes(markerUdp, emptyBytes);
                }
            }
        }

        public static void UninstallProviders()
        {
            // pomeloinst unregisters the provider registration.
            foreach (var tool in new[] { "pomeloinst64.exe", "pomeloinst32.exe" })
            {
                var path = ResolveTool(tool);
                // A tool found in neither location resolves to its bare name, which File.Exists
                // checks against the current directory, so an absent tool is skipped.
                if (!File.Exists(path)) continue;
                try
                {
                    var psi = new ProcessStartInfo(path, "uninstall-provider")
                    {
                        WorkingDirectory = AppContext.BaseDirectory,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var p = Process.Start(psi);
                    // Waits up to 15 seconds, then kills the tool and its child processes, so a
                    // hung uninstall cannot block the caller for longer.
                    if (p != null && !p.WaitForExit(15000))
                    {
                        try { p.Kill(true); } catch { }
                    }
                }
                catch { /* uninstall is best-effort */ }
            }
        }

        public static void StopBoost()
        {
            try
            {
                // Only a live helper gets remove-proxy, and the 500 ms pause gives it time to act
                // on that command before it is killed.
                if (cli != null && !cli.HasExited)
                {
                    cli.StandardInput.WriteLine("remove-proxy");
                    Thread.Sleep(500);
                    cli.Kill();
                }
                // The process is disposed and the field cleared even when the helper had already
                // exited, so the next StartBoost starts from an empty field.
                cli?.Dispose();
                cli = null;
            }
            catch
            { }
        }

        private static void Cli_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Resolves a boost tool (driver installer / helper CLI). The full SDK build
        /// places these under native\; the prebuilt package ships them next to the EXE.
        /// Falls back to a bare name so Process.Start still reports a clear error.
        /// </summary>
        private static string ResolveTool(string fileName)
        {
            // Lookup order is the native subfolder, then the application folder, then the bare
            // name, which Process.Start resolves on its own.
            var native = Path.Combine(AppContext.BaseDirectory, "native", fileName);
            if (File.Exists(native)) return native;
            var flat = Path.Combine(AppContext.BaseDirectory, fileName);
            return File.Exists(flat) ? flat : fileName;
        }

        private static bool Is64BitOS()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
