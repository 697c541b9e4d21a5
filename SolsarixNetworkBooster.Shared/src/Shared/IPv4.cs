using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Solsarix.Network.Booster.Shared;

/// <summary>
/// IPv4 address representation (4 bytes).
/// </summary>
public class IPv4 : IPAddress
{
    /// <summary>
    /// Initializes a new IPv4 address from a span.
    /// </summary>
    /// <param name="address">The IPv4 address bytes.</param>
    public IPv4(ReadOnlySpan<byte> address) : base(address) { }
}
