/*
 * Collects per-minute traffic amounts per process and destination, plus latency samples per route.
 * StatManager.Start resets all state and launches a ping loop that, every 5 seconds, sends a
 * 4-byte echo to each entry of Interop.RoutesInUsing and records the round-trip time or null.
 * Start then opens a new tick with Capture every minute until Stop cancels the shared token.
 * SetTraffic adds to the newest bucket of a destination's list, and the Traffics properties sum
 * these lists tick by tick. Stop replaces the token source, so a later Start gets a fresh token.
 */
using System.Collections.Concurrent;
using Solsarix.Network.Booster.Server;
using System.Net;
using Solsarix.Network.Booster.Client.Models;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;

namespace Solsarix.Network.Booster.Client.Utils;

/// <summary>
/// Latency history for one route, stored in StatManager.Nodes under its route id; each entry is one
/// ping in milliseconds, or null for a timeout or error.
/// </summary>
public class NodeLatency
{
    public string? IPAddress { get; set; }
    public string? RouteId { get; set; }
    public List<int?> Latencies { get; set; } = new();
}

public class StatManager
{
    /// <summary>
    /// The number of minute buckets so far; Capture adds one zero bucket to every existing list
    /// each time it increments this, and new lists are pre-filled to this length.
    /// </summary>
    public int Ticks;

    /// <summary>
    /// The total per tick across all processes; for example, two processes with [5,3] and [1,0]
    /// give [6,3].
    /// </summary>
    public IEnumerable<long> Traffics => Enumerable.Range(0, Ticks)
        .Select(x => Processes
            .Select(y => y.Value.Traffics.ElementAt(x))
            .Sum());

    public DateTime StartedAt { get; set; }

    public DateTime? StoppedAt { get; set; }
    public ConcurrentDictionary<string, StatProcess> Processes { get; set; } = new();
    public ConcurrentDictionary<string, NodeLatency> Nodes { get; set; } = new();

    public void SetTraffic(string process, Destination destination, long traffic)
    {
        try
        {
            var list = Processes
                .GetOrAdd(process, _ => new(this))
                .Destinations
                .GetOrAdd(destination, _ =>
                {
                    // A new destination is back-filled with one zero for each tick it missed, so
                    // its indexes line up with the other lists.
                    List<long> list = new();
                    for (int i = 0; i < Ticks; i++)
                        list.Add(0);

                    return list;
                });

            // Traffic always lands in the newest bucket; exceptions are swallowed, so a list with
            // no bucket yet drops the amount.
            list[^1] += traffic;
        }
        catch
        {

        }
    }

    /// <summary>
    /// A fixed 4-byte probe; the reply goes into one shared 4-byte buffer, and its contents are not
    /// checked.
    /// </summary>
    private static readonly byte[] EchoData        = new byte[] { 0x01, 0x02, 0x03, 0x04 };
    private static readonly byte[] EchoReceiveBuffer = new byte[4];

    private async ValueTask StartPingAsync(CancellationToken cancellationToken)
    {
        // Ticks are scheduled from StartedAt in 5-second steps, not from the end of each round, so
        // slow rounds don't add drift; an overrunning round skips the delay until the schedule
        // catches up.
        var nextTick = StartedAt;
        using var client = new PomeUdpClient(false);
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            if (Interop.RoutesInUsing != null)
            {
                foreach (var server in Interop.RoutesInUsing)
                {
                    // Each route's Ping text must parse as an IP endpoint, or IPEndPoint.Parse
                    // throws.
                    var ep   = IPEndPoint.Parse(server.Value.Ping);
                    var rt   = await PingOnceAsync(client, ep);
                    Nodes
                        .GetOrAdd(server.Key, _ => new()
                        {
                            IPAddress = server.Value.Ping,
                            RouteId   = server.Key,
                            Latencies = new()
                        })
                        .Latencies
                        .Add(rt);
                }
            }
            nextTick = nextTick.AddSeconds(5);

            if (nextTick > DateTime.UtcNow)
                await Task.Delay(Convert.ToInt32((nextTick - DateTime.UtcNow).TotalMilliseconds), cancellationToken);
        }
    }

    private async ValueTask<int?> PingOnceAsync(PomeUdpClient client, IPEndPoint ep)
    {
        DateTime now = DateTime.UtcNow;
        // Each ping gets its own 1.5-second limit, and a send or receive that fails or overruns
        // reports null instead of a time.
        CancellationTokenSource cts = new();
        cts.CancelAfter(1500);

        try
        {
            await client.SendAsync(EchoData, ep, cts.Token);
            await client.ReceiveAsync(EchoReceiveBuffer, cts.Token);
        }
        catch
        {
            return null;
        }

        // Elapsed milliseconds measured from before the send; for example, a reply after 42.7 ms
        // gives 43.
        return Convert.ToInt32((DateTime.UtcNow - now).TotalMilliseconds);
    }

    /// <summary>
    /// Start reads this source's token once at entry, so a later Stop cancels the run that is
    /// already going.
    /// </summary>
    CancellationTokenSource cts = new();

    public async ValueTask Start()
    {
        var cancellationToken = cts.Token;
        Processes.Clear();
        Nodes.Clear();
        Ticks     = 0;
        StartedAt = DateTime.UtcNow;
        StoppedAt = null;

        // Not awaited, so the ping loop runs alongside the capture loop and stops on the same
        // token.
        StartPingAsync(cancellationToken);

        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            // The first Capture runs at once, so a bucket exists right after start, and later ones
            // follow every 60 seconds.
            Capture();
            // Cancellation during this delay throws TaskCanceledException out of Start instead of
            // leaving through the loop check.
            await Task.Delay(60_000, cancellationToken);
        }
    }

    public void Stop()
    {
        StoppedAt = DateTime.UtcNow;

        try
        {
            cts.Cancel();
        }
        catch
        {
        }

        try
        {
            cts.Dispose();
        }
        catch
        {
        }

        // The fresh source lets a later Start run again, since the old one is already cancelled.
        cts = new CancellationTokenSource();
    }

    private void Capture()
    {
        Ticks++;

        foreach (var process in Processes.Values)
            foreach (var dest in process.Destinations)
                dest.Value.Add(0);
    }
}

/// <summary>
/// Traffic for one process: a list of per-tick amounts for each destination, summed tick by tick in
/// Traffics up to the owning manager's Ticks.
/// </summary>
public class StatProcess
{
    StatManager manager;

    public StatProcess(StatManager sm)
    {
        manager      = sm;
        Destinations = new();
        StartedAt    = DateTime.UtcNow;
    }

    public ConcurrentDictionary<Destination, List<long>> Destinations { get; set; }

    public IEnumerable<long> Traffics => Enumerable.Range(0, manager.Ticks)
        .Select(x => Destinations
            .Select(y => y.Value.ElementAt(x))
            .Sum());

    public DateTime StartedAt { get; set; }
}

/// <summary>
/// The key for StatProcess.Destinations; two values are equal when both protocol and endpoint text
/// match, and the hash covers the same fields, so one endpoint under two protocols counts as two
/// destinations.
/// </summary>
public readonly struct Destination : IEquatable<Destination>
{
    public required string EndPoint { get; init; }

    public required DestinationProtocol Protocol { get; init; }

    public override string ToString() => $"[{Protocol}] {EndPoint}";

    public bool Equals(Destination other) => Protocol == other.Protocol && EndPoint == other.EndPoint;

    public override bool Equals(object? obj) => obj is Destination other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(EndPoint, Protocol);
}

public static class StatManagerExtensions
{
    public static IServiceCollection AddStatManager(this IServiceCollection services)
    {
        // Registered as a singleton, so every resolver shares one set of statistics.
        return services.AddSingleton<StatManager>();
    }
}
