/*
 * Owns one native host client and also receives its callbacks: InitializeAsync creates a client
 * that reports back to this object, starts it, then sends the init request. If either step fails,
 * the client is disposed and dropped. Once initialized, UpdateProxyRulesAsync forwards
 * process-name lists, and Free releases the native side while keeping the object reusable. TCP
 * callbacks only write traces and most others do nothing. A UDP close is turned into a local-port
 * event for subscribers.
 */
using Solsarix.Network.Booster.Client.Utils;

namespace Solsarix.Network.Booster.WSK.Managed
{
    public class PBWskNativeHostEventHandler : IWskNativeHostEventHandler, IDisposable
    {
        private readonly CancellationTokenSource _cts = new();
        private WskNativeHostClient? _client;
        private bool _disposed;
        /// <summary>
        /// True only after both StartAsync and InitAsync have succeeded; Free clears it. It gates
        /// UpdateProxyRulesAsync, Free and repeat calls to InitializeAsync.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Raised from OnUdpClosed with the closed socket's local port, so its value lies in 0 to
        /// 65535.
        /// </summary>
        public event Action<int>? UdpClosedEvent;

        /// <summary>
        /// While initialized, a repeat call returns true at once and leaves the running client and
        /// the new arguments untouched.
        /// </summary>
        public async Task<bool> InitializeAsync(
            string nativeHostPath,
            string driverName,
            string driversDir,
            CancellationToken cancellationToken = default
        )
        {
            if (_initialized)
                return true;

            // A client kept by Free is shut down before its replacement starts.
            _client?.Dispose();
            // The client is given this handler, so its TCP and UDP notifications arrive at the
            // On... methods below.
            _client = new WskNativeHostClient(this);

            // Start has to succeed before init is sent; a failure at either step leaves _client
            // null and _initialized false.
            if (!await _client.StartAsync(nativeHostPath, cancellationToken))
            {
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
            IReadOnlyList<string> udpProcessNames
        )
        {
            // Before initialization or after Free, the call returns at once and the rules are
            // dropped rather than queued.
            if (!_initialized || _client == null)
                return;
            await _client.SetProxyRulesAsync(tcpProcessNames, udpProcessNames);
        }

        public void Free()
        {
            // Only clears the initialized flag; _client is kept until a later InitializeAsync
            // disposes and replaces it.
            if (_initialized && _client != null)
            {
                // Free is forwarded only while initialized, so a second Free or one before init
                // does nothing.
                _client.Free();
                _initialized = false;
            }
        }

        /// <summary>
        /// The three TCP lifecycle callbacks write only the id and process id to the trace;
        /// direction, family, addresses and flags are ignored.
        /// </summary>
        public void OnTcpConnectRequest(
            ulong id,
            uint processId,
            byte direction,
            ushort ipFamily,
            ReadOnlySpan<byte> localAddress,
            ReadOnlySpan<byte> remoteAddress,
            uint filteringFlag
        )
        {
            System.Diagnostics.Trace.WriteLine(
                $"[WSK-NH] TcpConnectRequest: id={id}, pid={processId}"
            );
        }

        public void OnTcpConnected(
            ulong id,
            uint processId,
            byte direction,
            ushort ipFamily,
            ReadOnlySpan<byte> localAddress,
            ReadOnlySpan<byte> remoteAddress,
            uint filteringFlag
        )
        {
            System.Diagnostics.Trace.WriteLine(
                $"[WSK-NH] TcpConnected: id={id}, pid={processId}"
            );
        }

        public void OnTcpClosed(
            ulong id,
            uint processId,
            byte direction,
            ushort ipFamily,
            ReadOnlySpan<byte> localAddress,
            ReadOnlySpan<byte> remoteAddress,
            uint filteringFlag
        )
        {
            System.Diagnostics.Trace.WriteLine($"[WSK-NH] TcpClosed: id={id}, pid={processId}");
        }

        /// <summary>
        /// Payload callbacks for TCP and UDP discard their data.
        /// </summary>
        public void OnTcpReceive(ulong id, ReadOnlySpan<byte> data) { }

        public void OnTcpSend(ulong id, ReadOnlySpan<byte> data) { }

        public void OnUdpCreated(
            ulong id,
            uint processId,
            ushort ipFamily,
            ReadOnlySpan<byte> localAddress
        ) { }

        public void OnUdpConnectRequest(
            ulong id,
            uint filteringFlag,
            uint processId,
            ushort ipFamily,
            ReadOnlySpan<byte> localAddress,
            ReadOnlySpan<byte> remoteAddress
        ) { }

        /// <summary>
        /// Example: local address bytes 0x1F 0x90 at offsets 2 and 3 give port 8080. A span shorter
        /// than four bytes makes the read throw.
        /// </summary>
        public void OnUdpClosed(
            ulong id,
            uint processId,
            ushort ipFamily,
            ReadOnlySpan<byte> localAddress
        )
        {
            // Subscribers key their tunnels by the socket's local port, which the local address
            // (a SOCKADDR, port in network order at offset 2) carries.
            UdpClosedEvent?.Invoke(System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(localAddress[2..]));
        }

        public void OnUdpReceive(
            ulong id,
            ReadOnlySpan<byte> remoteAddress,
            ReadOnlySpan<byte> options,
            ReadOnlySpan<byte> data
        ) { }

        public void OnUdpSend(
            ulong id,
            ReadOnlySpan<byte> remoteAddress,
            ReadOnlySpan<byte> options,
            ReadOnlySpan<byte> data
        ) { }

        public void OnError(string message) { }

        /// <summary>
        /// A second call returns early because of _disposed. Errors from the client's Dispose are
        /// swallowed, so _client is still cleared and _cts still disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _cts.Cancel();
            if (_client != null)
            {
                try
                {
                    _client.Dispose();
                }
                catch { }

                _client = null;
            }

            _cts.Dispose();
        }
    }
}
