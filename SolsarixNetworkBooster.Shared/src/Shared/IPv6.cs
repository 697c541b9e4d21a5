using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Solsarix.Network.Booster.Shared;

/// <summary>
/// IPv6 address representation (16 bytes).
/// </summary>
public class IPv6 : IPAddress
{
    /// <summary>
    /// Initializes a new IPv6 address from a span.
    /// </summary>
    /// <param name="address">The IPv6 address bytes.</param>
    public IPv6(ReadOnlySpan<byte> address) : base(address) { }
}
