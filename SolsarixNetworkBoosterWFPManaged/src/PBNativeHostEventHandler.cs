/*
 * Connects a caller to the native WFP host through a WfpNativeHostClient. InitializeAsync starts
 * the host process and then loads the driver. After that, UpdateProxyRulesAsync and Free pass
 * their calls on to the client. Of the host's callbacks, only UDP-closed and error events do
 * anything here. The _initialized flag gates rule updates and Free, and a failed start step drops
 * the client so a later InitializeAsync can retry with a new one.
 */
namespace Solsarix.Network.Booster.WFP.Managed;

public class PBNativeHostEventHandler : INativeHostEventHandler, IDisposable
{
    private WfpNativeHostClient? _client;
    private bool _disposed;
    private bool _initialized;
    private readonly CancellationTokenSource _cts = new();

    public event Action<int>? UdpClosedEvent;

    public PBNativeHostEventHandler() { }

    public async Task<bool> InitializeAsync(
        string nativeHostPath,
        string driverName,
        string driversDir,
        CancellationToken cancellationToken = default)
    {
        // A repeat call after a successful start returns true without launching a second host.
        if (_initialized)
            return true;

        // Passes itself as the event sink, so the client's background read loop calls the On*
        // methods below.
        _client = new WfpNativeHostClient(this);

        if (!await _client.StartAsync(nativeHostPath, cancellationToken))
        {
            // On failure the client is disposed and cleared and _initialized stays false, so the
            // next InitializeAsync builds a fresh client.
            _client.Dispose();
            _client = null;
            return false;
        }

        if (!await _client.InitAsync(driverName, driversDir, cancellationToken))
        {
            _client.Dispose();
            _client = null;
            return false;
        }

        _initialized = true;
        return true;
    }

    public async Task UpdateProxyRulesAsync(
        IReadOnlyList<string> tcpProcessNames,
        IReadOnlyList<string> udpProcessNames)
    {
        // Calls made before a successful InitializeAsync, or after Free, are ignored without
        // error.
        if (!_initialized || _client == null)
            return;

        await _client.SetProxyRulesAsync(tcpProcessNames, udpProcessNames);
    }

    public void Free()
    {
        if (_initialized && _client != null)
        {
            _client.Free();
            // Only the flag is cleared here; the client and its host process stay alive until
            // Dispose.
            _initialized = false;
        }
    }

    public void OnTcpConnectRequest(ulong id, uint processId, byte direction, ushort ipFamily,
        ReadOnlySpan<byte> localAddress, ReadOnlySpan<byte> remoteAddress, uint filteringFlag)
    {
    }

    public void OnTcpConnected(ulong id, uint processId, byte direction, ushort ipFamily,
        ReadOnlySpan<byte> localAddress, ReadOnlySpan<byte> remoteAddress, uint filteringFlag)
    {
    }

    public void OnTcpClosed(ulong id, uint processId, byte direction, ushort ipFamily,
        ReadOnlySpan<byte> localAddress, ReadOnlySpan<byte> remoteAddress, uint filteringFlag)
    {
    }

    public void OnTcpReceive(ulong id, ReadOnlySpan<byte> data)
    {
    }

    public void OnTcpSend(ulong id, ReadOnlySpan<byte> data)
    {
    }

    public void OnUdpCreated(ulong id, uint processId, ushort ipFamily, ReadOnlySpan<byte> localAddress)
    {
    }

    public void OnUdpConnectRequest(ulong id, uint filteringFlag, uint processId, ushort ipFamily,
        ReadOnlySpan<byte> localAddress, ReadOnlySpan<byte> remoteAddress)
    {
    }

    public void OnUdpClosed(ulong id, uint processId, ushort ipFamily, ReadOnlySpan<byte> localAddress)
    {
        // The socket id and local address are dropped; subscribers receive only the process id,
        // cast to int.
        UdpClosedEvent?.Invoke((int)processId);
    }

    public void OnUdpReceive(ulong id, ReadOnlySpan<byte> remoteAddress,
        ReadOnlySpan<byte> options, ReadOnlySpan<byte> data)
    {
    }

    public void OnUdpSend(ulong id, ReadOnlySpan<byte> remoteAddress,
        ReadOnlySpan<byte> options, ReadOnlySpan<byte> data)
    {
    }

    public void OnError(string message)
    {
        Console.Error.WriteLine($"[WFP Native Host] Error: {message}");
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        _cts.Cancel();
        try
        {
            // Free runs while the client still exists, so the Free command is written before the
            // client shuts the host down; any exception is swallowed so disposal always continues.
            Free();
        }
        catch { }

        _client?.Dispose();
        _cts.Dispose();
    }
}
