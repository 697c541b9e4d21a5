/*
 * Binds UDP sockets on loopback port 7100: always IPv4, and IPv6 when the stack allows. StartAsync
 * turns off connection-reset reporting and runs one receive loop per socket until cancellation or
 * disposal. Each loop rents a pooled buffer, receives one datagram into it, and hands the buffer,
 * sender endpoint and computed body length to the interceptor, which takes over the buffer.
 * PomeUdpClient wraps a single Socket with the receive and send calls used here.
 */
using Microsoft.Extensions.Logging;
using Solsarix.Network.Booster.Client.Booster;
using Solsarix.Network.Booster.Shared;
using System;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Solsarix.Network.Booster.Server
{
    /// <summary>
    /// Listens for UDP on port 7100, IPv4 and IPv6 on loopback only, and passes
    /// each datagram to the interceptor without awaiting it.
    /// </summary>
    public class PBUdpServer : IDisposable
    {
        private PomeUdpClient serverV4;
        private PomeUdpClient serverV6;
        private readonly IUdpInterceptor udpInterceptor;
        private readonly ILogger<PBUdpServer> logger;

        public PomeUdpClient ServerV4 => serverV4;
        public PomeUdpClient ServerV6 => serverV6;

        public PBUdpServer(IUdpInterceptor udpInterceptor, ILogger<PBUdpServer> logger)
        {
            // Unlike the IPv6 socket below, a bind failure here is not caught and propagates out
            // of the constructor.
            serverV4 = new PomeUdpClient(new IPEndPoint(IPAddress.Loopback, 7100));
            try
            {
                serverV6 = new PomeUdpClient(IPEndPoint.Parse("[::1]:7100"));
            }
            catch
            {
                // IPv6 可能不存在：只监听 IPv4
                serverV6 = null;
            }

            this.udpInterceptor = udpInterceptor;
            this.logger = logger;

        }

        public async ValueTask StartAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation($"Starting UDP booster server on {serverV4.Client.LocalEndPoint}...");
            if (serverV6 != null)
            {
                logger.LogInformation($"Starting UDP booster server on {serverV6.Client.LocalEndPoint}...");
            }

            // These are OS level commands that disable receipt of connection-reset and other connectionless errors on a 
            // per-socket basis.  Without this, WSAEConnreset 10054 is thrown when attempting to receive traffic.
            const uint IOC_IN = 0x80000000;
            const uint IOC_VENDOR = 0x18000000;
            // The single byte in s_ioControlZeroBuffer is the input value sent with this control
            // code.
            const uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;

            serverV4.Client.IOControl(
                unchecked((int)SIO_UDP_CONNRESET),
                s_ioControlZeroBuffer,
                null);

            // Any failure here, including when no IPv6 socket was created, is swallowed so startup
            // carries on with IPv4 alone.
            try
            {
                serverV6.Client.IOControl(
                unchecked((int)SIO_UDP_CONNRESET),
                s_ioControlZeroBuffer,
                null);
            }
            catch { }

            // Completes only when both loops have ended; a null IPv6 server's loop returns at
            // once.
            await Task.WhenAll(
                LoopAsync(serverV4, cancellationToken),
                LoopAsync(serverV6, cancellationToken)
            );

        }

        async Task LoopAsync(PomeUdpClient server, CancellationToken cancellationToken)
        {
            if (server == null) return;
            // A receive cancelled by the token throws into the catch-all below, and the loop then
            // exits on this condition.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // MaxUDPSize holds any UDP datagram, so receives never truncate.
                    var mo = MemoryPool<byte>.Shared.Rent(PomeUdpClient.MaxUDPSize);
                    ReceiveResult result;
                    try
                    {
                        result = await server.ReceiveAsync(mo.Memory, cancellationToken);
                    }
                    catch (ObjectDisposedException)
                    {
                        // The server was disposed: no later receive can succeed.
                        mo.Dispose();
                        break;
                    }
                    catch
                    {
                        // Other receive errors drop only this attempt; the buffer goes back to the
                        // pool before retrying.
                        mo.Dispose();
                        continue;
                    }


                    // The address family comes from the datagram's own bytes, not from which
                    // socket received it, and picks the header length to subtract.
                    var isIPv6 = BinarySerializer.ReadIsIPv6(mo.Memory.Span);
                    var ep = result.RemoteEndPoint;
                    // The rented buffer passes to the interceptor here and this loop never
                    // disposes it afterwards; PortKey is the sender's UDP port.
                    var interceptorResult = new UdpInterceptorResult()
                    {
                        bodyLength = result.ReceivedBytes - (isIPv6 ? ProxyRequestHeaderIPv6.GetLength() : ProxyRequestHeaderIPv4.GetLength()),
                        memoryOwner = mo,
                        SourceEndPoint = ep,
                        PortKey = result.RemoteEndPoint.Port
                    };

                    // 非阻塞：不等待处理结果，循环立即继续接收
                    udpInterceptor.ReceiveAsync(interceptorResult, cancellationToken);
                }
                catch (Exception ex)
                {
                    // The error is logged and the loop keeps running, so one bad datagram does not
                    // stop the listener.
                    logger.LogError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// After disposal the next ReceiveAsync throws ObjectDisposedException, which ends each
        /// receive loop.
        /// </summary>
        public void Dispose()
        {
            this.serverV4.Dispose();
            try
            {
                this.serverV6?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Sbox has no randomness, so this fixed token gives the same tables in every process.
        /// </summary>
        internal static readonly Sbox UdpSbox = new Sbox(931101);
        static readonly byte[] s_ioControlZeroBuffer = new byte[1];
    }


    /// <summary>
    /// One UDP socket with OS send and receive buffers set to MaxUDPSize; the address family chosen
    /// at construction decides which template endpoint receives use.
    /// </summary>
    public class PomeUdpClient : IDisposable
    {
        public Socket Client { get; private set; }
        public const int MaxUDPSize = 65536;
        bool isIPv6;
        /// <summary>
        /// These any-address endpoints only tell ReceiveFromAsync which address family to expect;
        /// the real sender comes back in the result.
        /// </summary>
        static IPEndPoint AllEndpointV4 = new IPEndPoint(IPAddress.Any, 0);
        static IPEndPoint AllEndpointV6 = new IPEndPoint(IPAddress.IPv6Any, 0);
        /// <summary>
        /// Leaves the socket unbound: call Bind or Connect next, or the first send binds it to an
        /// ephemeral port. For IPv6 it tries dual mode so IPv4 peers are reachable too.
        /// </summary>
        public PomeUdpClient(bool isIPv6)
        {
            this.isIPv6 = isIPv6;

            var family = isIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            this.Client = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
            this.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, MaxUDPSize);
            this.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, MaxUDPSize);

            if (isIPv6)
            {
                // 尝试开启双栈（DualMode），不支持就忽略
                try { this.Client.DualMode = true; } catch { }
            }

        }
        /// <summary>
        /// A connected UDP socket sends to ep by default, which the endpoint-less SendAsync relies
        /// on, and the OS discards datagrams from other peers.
        /// </summary>
        public void Connect(EndPoint ep)
        {
            Client.Connect(ep);
        }
        /// <summary>
        /// Binds at once and never sets dual mode, so an IPv6 socket built here, such as the [::1]
        /// listener, handles IPv6 only.
        /// </summary>
        public PomeUdpClient(EndPoint localEP)
        {
            isIPv6 = localEP.AddressFamily == AddressFamily.InterNetworkV6;
            this.Client = new Socket(localEP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            this.Client.Bind(localEP);
            this.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, MaxUDPSize);
            this.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, MaxUDPSize);
        }

        public PomeUdpClient(int port, bool isIPv6)
        {
            this.isIPv6 = isIPv6;
            var family = isIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            this.Client = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
            this.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, MaxUDPSize);
            this.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, MaxUDPSize);

            // Dual mode can only be switched on before the bind.
            if (isIPv6)
            {
                try { this.Client.DualMode = true; } catch { }
            }
            // Binds to every local address; port 0 lets the OS pick a free port.
            Bind(new IPEndPoint(isIPv6 ? IPAddress.IPv6Any : IPAddress.Any, port));
        }

        public void Bind(EndPoint localEP)
        {
            Client.Bind(localEP);
        }

        public async ValueTask<ReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            SocketReceiveFromResult result = await this.Client.ReceiveFromAsync(
               buffer,
               SocketFlags.None,
               isIPv6 ? AllEndpointV6 : AllEndpointV4,
               cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

            return new ReceiveResult()
            {
                ReceivedBytes = result.ReceivedBytes,
                RemoteEndPoint = (IPEndPoint)result.RemoteEndPoint
            };
        }

        public async ValueTask<int> SendAsync(Memory<byte> buffer, IPEndPoint endpoint, CancellationToken cancellationToken = default)
        {
            return await Client.SendToAsync(buffer, SocketFlags.None, endpoint, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Works only after Connect, since it sends to the connected peer.
        /// </summary>
        public async ValueTask<int> SendAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            return await Client.SendAsync(buffer, SocketFlags.None, cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            this.Client?.Dispose();
        }
    }

}
