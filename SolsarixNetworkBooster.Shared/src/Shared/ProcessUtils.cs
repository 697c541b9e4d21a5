using System.Collections.Concurrent;
using System.Diagnostics;

namespace Solsarix.Network.Booster.Shared;

/// <summary>
/// Thread-safe process name retrieval with caching.
/// </summary>
public static class ProcessUtils
{
    /// <summary>
    /// Unlike ProxyRuleUtils, entries here expire and are overwritten, so a reused PID gets its new
    /// name after at most five minutes.
    /// </summary>
    private static ConcurrentDictionary<uint, ProcessCache> cache = new();

    /// <summary>
    /// Gets the process name for the given PID, appending .exe extension.
    /// </summary>
    public static string? GetProcessName(uint processId)
    {
        try
        {
            // Check cache first (5-minute expiration)
            if (cache.TryGetValue(processId, out ProcessCache cached) &&
                cached.CachedAt.AddMinutes(5) > DateTime.UtcNow)
            {
                return cached.ProcessName;
            }

            // Get from system with proper disposal
            using Process process = Process.GetProcessById((int)processId);
            var newCache = new ProcessCache
            {
                ProcessName = process.ProcessName + ".exe",
                CachedAt = DateTime.UtcNow
            };
            cache[processId] = newCache;
            return newCache.ProcessName;
        }
        catch
        {
            // A failed lookup also drops any stale entry, so an exited PID does not keep returning
            // its old name.
            cache.TryRemove(processId, out _);
            return null;
        }
    }

    /// <summary>
    /// Cleans up stale cache entries for exited processes.
    /// </summary>
    public static void CleanupCache()
    {
        foreach (KeyValuePair<uint, ProcessCache> kvp in cache)
        {
            try
            {
                Process.GetProcessById((int)kvp.Key).Dispose();
            }
            catch
            {
                _ = cache.TryRemove(kvp.Key, out _);
            }
        }
    }
}

/// <summary>
/// Cache entry for process name.
/// </summary>
public struct ProcessCache
{
    public string ProcessName;
    public DateTime CachedAt;
}
