using System.Collections.Concurrent;
using System.Collections.Frozen;

namespace Solsarix.Network.Booster.Client.Utils;

/// <summary>
/// Utility class for process-based proxy rule management.
/// </summary>
public static class ProxyRuleUtils
{
    /// <summary>
    /// Each rule set is replaced whole, never mutated, so readers on any thread see either the old
    /// or the new set without locking. Writers still race: two concurrent Add calls can each union
    /// from the same old set and one addition is lost.
    /// </summary>
    private static volatile FrozenSet<string> tcpProxyRules = FrozenSet<string>.Empty;
    private static volatile FrozenSet<string> udpProxyRules = FrozenSet<string>.Empty;
    private static volatile FrozenSet<string> ipv6BlockRules = FrozenSet<string>.Empty;
    /// <summary>
    /// Keyed by PID and filled with TryAdd only, so the first name cached for a PID is kept until
    /// CleanupExitedProcesses removes it, even if the PID is later reused by another program.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, string> processNameCache = new();

    // Track in-flight background lookups so each PID is looked up at most once at a time
    private static readonly ConcurrentDictionary<uint, byte> pendingLookups = new();

    /// <summary>
    /// Gets a snapshot of TCP proxy rules.
    /// </summary>
    /// <returns>Read-only collection of TCP proxy process names.</returns>
    public static IReadOnlyCollection<string> GetTcpProxyRulesSnapshot() => tcpProxyRules;

    /// <summary>
    /// Gets a snapshot of UDP proxy rules.
    /// </summary>
    /// <returns>Read-only collection of UDP proxy process names.</returns>
    public static IReadOnlyCollection<string> GetUdpProxyRulesSnapshot() => udpProxyRules;

    /// <summary>
    /// Gets a snapshot of IPv6 block rules.
    /// </summary>
    /// <returns>Read-only collection of IPv6 blocked process names.</returns>
    public static IReadOnlyCollection<string> GetIPv6BlockRulesSnapshot() => ipv6BlockRules;

    /// <summary>
    /// Checks if a process should be proxied based on its ID.
    /// Uses the cached process name when available and resolves it on a cache miss.
    /// </summary>
    /// <param name="processId">The process ID.</param>
    /// <param name="isTcp">True if checking for TCP protocol, false for UDP.</param>
    /// <returns>True if the process should be proxied.</returns>
    public static bool IsProcessProxied(uint processId, bool isTcp)
    {
        // Rule checks run on the packet path, so any failure means "not proxied" rather than an
        // exception to the caller.
        try
        {
            // Use cached name first (ConcurrentDictionary - lock-free read)
            if (!processNameCache.TryGetValue(processId, out string? processName))
            {
                // A cache miss resolves the name synchronously on the calling thread; the result
                // is cached only when a name was found.
                processName = GetAndCacheProcessName(processId);
            }

            // An unresolved process, for example one that has exited, is never proxied.
            if (string.IsNullOrEmpty(processName))
                return false;

            return isTcp
                ? tcpProxyRules.Contains(processName)
                : udpProxyRules.Contains(processName);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves process name from PID and caches it for future lookups.
    /// </summary>
    private static string GetAndCacheProcessName(uint processId)
    {
        try
        {
            using System.Diagnostics.Process? process = System.Diagnostics.Process.GetProcessById((int)processId);
            // Only a non-empty name is cached, so a failed lookup is retried on the next call for
            // that PID.
            if (process?.ProcessName is { } name && !string.IsNullOrEmpty(name))
            {
                string normalized = NormalizeProcessName(name);
                _ = processNameCache.TryAdd(processId, normalized);
                return normalized;
            }
        }
        catch
        {
            // Ignore - process may have exited or access denied
        }
        // Empty string means "unknown"; callers treat it as no rule match.
        return string.Empty;
    }

    /// <summary>
    /// Checks if a process should be blocked from IPv6.
    /// </summary>
    /// <param name="processId">The process ID.</param>
    /// <returns>True if the process should be blocked from IPv6.</returns>
    public static bool IsProcessIPv6Blocked(uint processId)
    {
        try
        {
            // Use cached name first
            if (!processNameCache.TryGetValue(processId, out string? processName))
            {
                processName = GetAndCacheProcessName(processId);
            }

            if (string.IsNullOrEmpty(processName))
                return false;

            return ipv6BlockRules.Contains(processName);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Triggers a non-blocking process name lookup on the thread pool.
    /// Each PID is looked up at most once — duplicate requests are coalesced.
    /// </summary>
    private static void TriggerBackgroundLookup(uint processId)
    {
        // TryAdd fails while a lookup for this PID is queued or running, so repeat calls return
        // without queuing a second work item.
        if (!pendingLookups.TryAdd(processId, 0))
            return;

        _ = ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                using System.Diagnostics.Process? p = System.Diagnostics.Process.GetProcessById((int)processId);
                string? name = p?.ProcessName;
                if (!string.IsNullOrEmpty(name))
                {
                    _ = processNameCache.TryAdd(processId, NormalizeProcessName(name));
                }
            }
            catch
            {
                // Ignore - process may have exited
            }
            finally
            {
                // Removed in finally so a failed lookup does not block later lookups for the same
                // PID.
                _ = pendingLookups.TryRemove(processId, out byte _);
            }
        });
    }

    /// <summary>
    /// Pre-populates the process name cache by enumerating all processes matching the given name.
    /// </summary>
    /// <param name="processName">Process name to search for (e.g., "app.exe" or "app").</param>
    public static void PreCacheProcessName(string processName)
    {
        if (string.IsNullOrEmpty(processName))
            return;

        // The rule is stored with ".exe", but GetProcessesByName needs the bare name, so the
        // extension is stripped again. For example, "app" becomes "app.exe" for the cache and
        // "app" for the search.
        string normalized = NormalizeProcessName(processName);
        try
        {
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(
                System.IO.Path.GetFileNameWithoutExtension(normalized));

            foreach (System.Diagnostics.Process p in processes)
            {
                try
                {
                    // TryAdd keeps an existing entry for the PID, so warming never overwrites a
                    // name already cached.
                    _ = processNameCache.TryAdd((uint)p.Id, normalized);
                }
                finally
                {
                    // Each Process is disposed even if caching it fails, because
                    // GetProcessesByName returns one handle per match.
                    p.Dispose();
                }
            }
        }
        catch
        {
            // Ignore - best-effort cache warm
        }
    }

    /// <summary>
    /// Caches a known process ID to process name mapping.
    /// </summary>
    public static void CacheProcessId(uint processId, string processName)
    {
        if (!string.IsNullOrEmpty(processName))
        {
            _ = processNameCache.TryAdd(processId, NormalizeProcessName(processName));
        }
    }

    /// <summary>
    /// Clears all proxy and IPv6 block rules.
    /// </summary>
    public static void InvalidateCache()
    {
        // Clear rules by creating new empty frozen sets
        tcpProxyRules = FrozenSet<string>.Empty;
        udpProxyRules = FrozenSet<string>.Empty;
        // The name cache is kept; only the rules are reset.
        ipv6BlockRules = FrozenSet<string>.Empty;
        // Note: We don't clear processNameCache as PID->name mapping doesn't change
    }

    /// <summary>
    /// Cleans up stale cache entries for exited processes.
    /// </summary>
    public static void CleanupExitedProcesses()
    {
        // Enumerating a ConcurrentDictionary while removing from it is allowed and does not throw.
        foreach (KeyValuePair<uint, string> kvp in processNameCache)
        {
            try
            {
                // Any exception from the lookup, including access denied, removes the entry, not
                // only a process that has exited.
                System.Diagnostics.Process.GetProcessById((int)kvp.Key).Dispose();
            }
            catch
            {
                // Process no longer exists - remove from cache
                _ = processNameCache.TryRemove(kvp.Key, out _);
            }
        }
    }

    /// <summary>
    /// Normalizes process name to include .exe extension.
    /// </summary>
    private static string NormalizeProcessName(string processName)
    {
        // The check ignores case, so "App.EXE" is kept as it is and "app" becomes "app.exe". All
        // sets compare ignoring case, so stored names match either way.
        if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return processName;
        return processName + ".exe";
    }

    /// <summary>
    /// Adds an IPv6 block rule.
    /// </summary>
    /// <param name="processName">The process name to block IPv6 for.</param>
    public static void BlockProcessIPv6(string processName)
    {
        string normalized = NormalizeProcessName(processName);
        // The rebuilt set ignores case so that lookups match process names whatever their casing.
        ipv6BlockRules = ipv6BlockRules.Union([normalized]).ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        // Known PIDs for the new rule are cached now, so the first packet check does not need a
        // process lookup.
        PreCacheProcessName(normalized);
    }

    /// <summary>
    /// Adds a proxy rule.
    /// </summary>
    /// <param name="processName">The process name to proxy.</param>
    /// <param name="isTcp">True for TCP, false for UDP.</param>
    public static void AddProxy(string processName, bool isTcp)
    {
        string normalized = NormalizeProcessName(processName);
        if (isTcp)
        {
            tcpProxyRules = tcpProxyRules.Union([normalized]).ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            udpProxyRules = udpProxyRules.Union([normalized]).ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        }
        PreCacheProcessName(normalized);
    }

    /// <summary>
    /// Removes a proxy rule.
    /// </summary>
    /// <param name="processName">The process name to remove.</param>
    public static void RemoveProxy(string processName)
    {
        string normalizedName = NormalizeProcessName(processName);

        // FrozenSet doesn't have Remove, need to create new set excluding the item
        tcpProxyRules = tcpProxyRules.Where(x => !x.Equals(normalizedName, StringComparison.OrdinalIgnoreCase)).ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        // Removal affects TCP and UDP rules only; IPv6 block rules are kept.
        udpProxyRules = udpProxyRules.Where(x => !x.Equals(normalizedName, StringComparison.OrdinalIgnoreCase)).ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes all proxy rules.
    /// </summary>
    public static void RemoveAllProxies()
    {
        tcpProxyRules = FrozenSet<string>.Empty;
        udpProxyRules = FrozenSet<string>.Empty;
        // This also clears IPv6 block rules, the same as InvalidateCache.
        ipv6BlockRules = FrozenSet<string>.Empty;
    }
}
