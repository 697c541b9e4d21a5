/*
 * Brings up the kernel-driver path through a native host process. Install removes two older
 * services, stages the architecture-specific driver under one fixed file name, and repoints the
 * service at it with sc.exe. Start runs Install, finds the host executable, starts and initializes
 * a WskNativeHostClient, registers the current process id as bypass, and sends merged proxy rules,
 * blocking on each async step with a timeout. _started, _starting and _nativeHost are shared under
 * _stateLock. Stop takes the client under the lock and shuts it down outside it. UpdateRules
 * resends rules only while started.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Solsarix.Network.Booster.Client.Utils;
using Solsarix.Network.Booster.Shared;

namespace Solsarix.Network.Booster.WSK.Managed
{
    public class WinsockKernelNativeHost : IWinsockKernel, IDisposable
    {
        /// <summary>
        /// Used both as the service name that sc config targets and as the driver name sent in the
        /// init request.
        /// </summary>
        private const string DriverName = "LT-wsk";
        private bool _started;
        /// <summary>
        /// Set while Start runs its sequence outside the lock, so a concurrent Start returns false
        /// instead of launching a second host.
        /// </summary>
        private bool _starting;
        private readonly IWskNativeHostEventHandler _eventHandler;
        /// <summary>
        /// Assigned during Start and cleared on every Start failure and by Stop, so it is null
        /// whenever the host is not running.
        /// </summary>
        private WskNativeHostClient? _nativeHost;
        private readonly object _stateLock = new();

        public WinsockKernelNativeHost(IWskNativeHostEventHandler eventHandler)
        {
            _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
        }

        /// <summary>
        /// Only writes a trace; no service is stopped or deleted here.
        /// </summary>
        public void Uninstall()
        {
            System.Diagnostics.Trace.WriteLine(
                "[WSK-NH] Uninstall called - driver lifecycle managed by native host"
            );
        }

        public void Install()
        {
            // The older services are stopped and deleted before the driver is staged; their
            // failures are only traced.
            RetireLegacyService("solsarixwfp");
            RetireLegacyService("solsarixwsk");

            var driversDir = Path.Combine(AppContext.BaseDirectory, "drivers");
            var stagedSys = Path.Combine(driversDir, "LT-wsk.sys");
            Directory.CreateDirectory(driversDir);
            // Unknown architecture falls back to the x64 driver file.
            string archSys = PlatformUtils.GetSystemArchitecture() switch
            {
                PlatformUtils.Architecture.x64 => Path.Combine(driversDir, "LT-wsk-x64.sys"),
                PlatformUtils.Architecture.x86 => Path.Combine(driversDir, "LT-wsk-x86.sys"),
                PlatformUtils.Architecture.ARM64 => Path.Combine(driversDir, "LT-wsk-arm64.sys"),
                _ => Path.Combine(driversDir, "LT-wsk-x64.sys"),
            };

            if (File.Exists(archSys))
            {
                bool copyNeeded = true;
                if (File.Exists(stagedSys))
                {
                    var src = new FileInfo(archSys);
                    var dst = new FileInfo(stagedSys);
                    // The copy is skipped only when size and UTC last-write time both match the
                    // staged file.
                    copyNeeded = src.Length != dst.Length || src.LastWriteTimeUtc != dst.LastWriteTimeUtc;
                }
                if (copyNeeded)
                {
                    try
                    {
                        // An IOException, for example from a file in use, keeps the existing
                        // staged file. Other exceptions escape to Start, which reports failure.
                        File.Copy(archSys, stagedSys, true);
                    }
                    catch (IOException ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"[WSK-NH] Warning: unable to overwrite '{stagedSys}' (in use). Using existing file. {ex.Message}");
                    }
                }
            }
            // Throws only when no staged file exists at all, either because no packaged file was
            // found and nothing was staged before, or because the copy failed.
            if (!File.Exists(stagedSys))
            {
                throw new FileNotFoundException(
                    $"WSK driver file not found: {stagedSys}. Expected a packaged driver like {archSys}"
                );
            }
            // Errors here are only traced, so Install succeeds once the staged file exists.
            PointServiceAtDriver(DriverName, stagedSys);
        }

        /// <summary>Stop + delete a legacy WFP/WSK service if present (makes room for LT-wsk).</summary>
        private static void RetireLegacyService(string legacyName)
        {
            // Stop runs before delete. Each sc.exe call gets up to 8 seconds and is killed on
            // timeout; a failure on one verb is traced and the next verb still runs.
            foreach (var verb in new[] { $"stop {legacyName}", $"delete {legacyName}" })
            {
                try
                {
                    var psi = new ProcessStartInfo("sc.exe", verb)
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    };
                    using var p = Process.Start(psi);
                    if (p == null)
                        continue;
                    if (!p.WaitForExit(8000))
                    {
                        try
                        {
                            p.Kill(true);
                        }
                        catch
                        {
                            // Best-effort cleanup.
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[WSK-NH] retire {legacyName} failed: {ex.Message}");
                }
            }
        }

        /// <summary>Point a service's binPath at an existing .sys on disk (short-circuit, no staging copy).</summary>
        private static void PointServiceAtDriver(string serviceName, string sysPath)
        {
            try
            {
                // sc.exe expects a space after "binPath=" and "DisplayName=", and the quotes keep
                // paths containing spaces intact.
                var psi = new ProcessStartInfo(
                    "sc.exe",
                    $"config {serviceName} binPath= \"{sysPath}\" DisplayName= \"浪徒网游加速 WSK\""
                )
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using var p = Process.Start(psi);
                if (p == null)
                    return;
                // On timeout the process is killed and the method returns without tracing any
                // output.
                if (!p.WaitForExit(8000))
                {
                    try
                    {
                        p.Kill(true);
                    }
                    catch
                    {
                        // Best-effort cleanup.
                    }

                    return;
                }
                // Output is read only after the process has exited, and both streams are joined
                // into one trace line.
                var output = (p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()).Trim();
                System.Diagnostics.Trace.WriteLine(
                    $"[WSK-NH] sc config {serviceName} -> {sysPath} exit={p.ExitCode} {output}"
                );
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[WSK-NH] sc config {serviceName} failed: {ex.Message}"
                );
            }
        }

        /// <summary>
        /// Returns true at once if already started and false if another Start is running; otherwise
        /// the whole sequence runs outside the lock.
        /// </summary>
        public bool Start()
        {
            lock (_stateLock)
            {
                if (_started)
                    return true;
                if (_starting)
                    return false;
                _starting = true;
            }

            try
            {
                try
                {
                    // An Install failure ends Start before any host process is launched.
                    Install();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"[WSK-NH] Install failed: {ex}");
                    return false;
                }

                var nativeHostPath = GetNativeHostPath();
                System.Diagnostics.Trace.WriteLine(
                    $"[WSK-NH] Native host path resolved to: {nativeHostPath}"
                );

                if (!File.Exists(nativeHostPath))
                {
                    System.Diagnostics.Trace.WriteLine(
                        $"[WSK-NH] Native host not found: {nativeHostPath}"
                    );
                    return false;
                }

                System.Diagnostics.Trace.WriteLine(
                    $"[WSK-NH] Native host file found, last modified: {File.GetLastWriteTime(nativeHostPath)}"
                );
                _nativeHost = new WskNativeHostClient(_eventHandler);

                // Each native step blocks for at most 30 seconds. On timeout or a false result,
                // the client is disposed and cleared.
                var startTask = _nativeHost.StartAsync(nativeHostPath, default);
                if (!startTask.Wait(TimeSpan.FromSeconds(30)))
                {
                    System.Diagnostics.Trace.WriteLine("[WSK-NH] Native host start timeout");
                    _nativeHost.Dispose();
                    _nativeHost = null;
                    return false;
                }

                if (!startTask.Result)
                {
                    System.Diagnostics.Trace.WriteLine("[WSK-NH] Native host start failed");
                    _nativeHost.Dispose();
                    _nativeHost = null;
                    return false;
                }

                var driversDir = System.IO.Path.Combine(AppContext.BaseDirectory, "drivers");

                // Send INIT command
                var initTask = _nativeHost.InitAsync(DriverName, driversDir, default);
                if (!initTask.Wait(TimeSpan.FromSeconds(30)))
                {
                    System.Diagnostics.Trace.WriteLine("[WSK-NH] Native host init timeout");
                    _nativeHost.Dispose();
                    _nativeHost = null;
                    return false;
                }

                if (!initTask.Result)
                {
                    System.Diagnostics.Trace.WriteLine("[WSK-NH] Native host init failed");
                    _nativeHost.Dispose();
                    _nativeHost = null;
                    return false;
                }

                // Send initial proxy rules
                var tcpRules = ProxyRuleUtils.GetTcpProxyRulesSnapshot();
                var udpRules = ProxyRuleUtils.GetUdpProxyRulesSnapshot();
                var ipv6Rules = ProxyRuleUtils.GetIPv6BlockRulesSnapshot();

                // The IPv6 entries join both sets, and case-insensitive sets drop duplicates.
                // Example: "Game.exe" in the TCP rules and "game.exe" in the IPv6 rules give one
                // TCP target.
                var tcpTargets = new HashSet<string>(tcpRules, StringComparer.OrdinalIgnoreCase);
                tcpTargets.UnionWith(ipv6Rules);

                var udpTargets = new HashSet<string>(udpRules, StringComparer.OrdinalIgnoreCase);
                udpTargets.UnionWith(ipv6Rules);

                System.Diagnostics.Trace.WriteLine(
                    $"[WSK-NH] Rules: tcpTargets={tcpTargets.Count}, udpTargets={udpTargets.Count}"
                );
                foreach (var t in tcpTargets)
                    System.Diagnostics.Trace.WriteLine($"[WSK-NH]   TCP: {t}");
                foreach (var t in udpTargets)
                    System.Diagnostics.Trace.WriteLine($"[WSK-NH]   UDP: {t}");

                // The current process id is sent before the first rule set.
                _nativeHost.SetBypassPid((uint)Environment.ProcessId);

                // Only the 10-second timeout fails Start here.
                if (
                    !_nativeHost
                        .SetProxyRulesAsync(tcpTargets.ToList(), udpTargets.ToList())
                        .Wait(TimeSpan.FromSeconds(10))
                )
                {
                    System.Diagnostics.Trace.WriteLine("[WSK-NH] SetProxyRules timeout");
                    _nativeHost.Dispose();
                    _nativeHost = null;
                    return false;
                }

                // Checking _nativeHost under the lock detects a Stop that ran during startup, so
                // _started is not set for a client that was taken.
                lock (_stateLock)
                {
                    // A Stop during the startup took the client, so the host is not started.
                    if (_nativeHost == null)
                        return false;
                    _started = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                // A faulted task makes Wait throw an AggregateException, which lands here; any
                // client still held is disposed.
                System.Diagnostics.Trace.WriteLine($"[WSK-NH] Start failed: {ex}");
                if (_nativeHost != null)
                {
                    _nativeHost.Dispose();
                    _nativeHost = null;
                }
                return false;
            }
            finally
            {
                // Runs on every path, including early returns, so a later Start is never shut out.
                lock (_stateLock)
                {
                    _starting = false;
                }
            }
        }

        /// <summary>
        /// Does nothing only when neither started nor starting. Shutdown gets up to 5 seconds, and
        /// Dispose runs whether shutdown succeeds, fails or times out.
        /// </summary>
        public void Stop()
        {
            WskNativeHostClient? nativeHost;
            lock (_stateLock)
            {
                // A Start still running keeps _starting, so no second Start runs beside it, and
                // fails once its client is taken here.
                if (!_started && !_starting)
                    return;
                _started = false;
                nativeHost = _nativeHost;
                _nativeHost = null;
            }

            if (nativeHost != null)
            {
                try
                {
                    nativeHost.ShutdownAsync().Wait(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"[WSK-NH] Shutdown error: {ex.Message}");
                }
                finally
                {
                    nativeHost.Dispose();
                }
            }
        }

        /// <summary>
        /// Repeat calls are harmless because Stop returns early once both flags are clear.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The started check happens under the lock, but rules are built and sent outside it. A
        /// timeout or error is only traced and leaves _started unchanged.
        /// </summary>
        public void UpdateRules()
        {
            lock (_stateLock)
            {
                if (!_started || _nativeHost == null)
                {
                    System.Diagnostics.Trace.WriteLine("[WSK-NH] UpdateRules called but not started");
                    return;
                }
            }

            try
            {
                var tcpRules = ProxyRuleUtils.GetTcpProxyRulesSnapshot();
                var udpRules = ProxyRuleUtils.GetUdpProxyRulesSnapshot();
                var ipv6Rules = ProxyRuleUtils.GetIPv6BlockRulesSnapshot();

                var tcpTargets = new HashSet<string>(tcpRules, StringComparer.OrdinalIgnoreCase);
                tcpTargets.UnionWith(ipv6Rules);

                var udpTargets = new HashSet<string>(udpRules, StringComparer.OrdinalIgnoreCase);
                udpTargets.UnionWith(ipv6Rules);

                System.Diagnostics.Trace.WriteLine(
                    $"[WSK-NH] UpdateRules: tcpTargets={tcpTargets.Count}, udpTargets={udpTargets.Count}"
                );
                foreach (var t in tcpTargets)
                    System.Diagnostics.Trace.WriteLine($"[WSK-NH]   TCP: {t}");
                foreach (var t in udpTargets)
                    System.Diagnostics.Trace.WriteLine($"[WSK-NH]   UDP: {t}");

                if (
                    !_nativeHost
                        .SetProxyRulesAsync(tcpTargets.ToList(), udpTargets.ToList())
                        .Wait(TimeSpan.FromSeconds(10))
                )
                {
                    System.Diagnostics.Trace.WriteLine("[WSK-NH] UpdateRules timeout");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[WSK-NH] UpdateRules failed: {ex}");
            }
        }

        public bool IsStarted
        {
            get
            {
                lock (_stateLock)
                {
                    return _started;
                }
            }
        }

        /// <summary>
        /// Searches the base directory, then "native", then "runtimes/&lt;rid&gt;/native". Every
        /// architecture other than ARM64 uses the x64 file name. When nothing is found, the
        /// base-directory path is returned so Start's existence check reports it.
        /// </summary>
        private static string GetNativeHostPath()
        {
            var basePath = AppContext.BaseDirectory;
            var arch = PlatformUtils.GetSystemArchitecture();
            string fileName =
                arch == PlatformUtils.Architecture.x64 ? "pomelo-wsk-host-x64.exe"
                : arch == PlatformUtils.Architecture.ARM64 ? "pomelo-wsk-host-arm64.exe"
                : "pomelo-wsk-host-x64.exe";

            // Try in base directory
            var localPath = Path.Combine(basePath, fileName);
            if (File.Exists(localPath))
                return localPath;

            // Try in native subdirectory
            var nativePath = Path.Combine(basePath, "native", fileName);
            if (File.Exists(nativePath))
                return nativePath;

            // Try in runtime directory
            var runtimePath = Path.Combine(
                basePath,
                "runtimes",
                arch == PlatformUtils.Architecture.ARM64 ? "win-arm64" : "win-x64",
                "native",
                fileName
            );
            if (File.Exists(runtimePath))
                return runtimePath;

            return localPath;
        }

        /// <summary>
        /// Null before a successful Start, after Stop, and after any failed Start.
        /// </summary>
        public WskNativeHostClient? GetNativeHostClient()
        {
            return _nativeHost;
        }
    }
}
