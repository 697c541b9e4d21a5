/*
 * Wraps a pooled buffer that holds one intercepted UDP packet: a binary header, read through
 * BinarySerializer, followed by the payload. Header fields are decoded lazily on first access and
 * kept in private fields. Body, Header and WholeBuffer are slices over the same memory. The owner
 * must dispose the buffer once, and none of these views may be used after that.
 */
using Solsarix.Network.Booster.Shared;
using System;
using System.Buffers;
using System.Net;

namespace Solsarix.Network.Booster.Client.Booster;

/// <summary>
/// usage: <br />
/// using var result = new UdpInterceptorResult();
/// </summary>
public struct UdpInterceptorResult : IDisposable
{
    /// <summary>
    /// These are lazy caches; because the getters assign them, reading a property on a copy of this
    /// struct caches the value only in that copy.
    /// </summary>
    private string processName;
    private uint? processId;
    private IPEndPoint? cachedDestination;

    public string ProcessName
    {
        get
        {
            processName ??= ProcessUtils.GetProcessName(ProcessId);
            return processName;
        }
    }
    public uint ProcessId
    {
        get
        {
            processId ??= BinarySerializer.ReadProcessId(memoryOwner.Memory.Span);
            return processId.Value;
        }
    }
    public IPEndPoint Destination
    {
        get
        {
            if (cachedDestination is null)
            {
                var span = memoryOwner.Memory.Span;
                if (IsIPv6)
                {
                    cachedDestination = new IPEndPoint(
                        BinarySerializer.ReadDestIPv6(span),
                        BinarySerializer.ReadDestPortIPv6(span));
                }
                else
                {
                    cachedDestination = new IPEndPoint(
                        BinarySerializer.ReadDestIPv4(span),
                        BinarySerializer.ReadDestPortIPv4(span));
                }
            }
            return cachedDestination;
        }
    }
    public ushort DestinationPort => IsIPv6 ? BinarySerializer.ReadDestPortIPv6(memoryOwner.Memory.Span) : BinarySerializer.ReadDestPortIPv4(memoryOwner.Memory.Span);
    public IPEndPoint SourceEndPoint; 
    /// <summary>
    /// The byte at offset 4 flags the address family and sets the header length, so every other
    /// offset read here depends on it.
    /// </summary>
    public bool IsIPv6 => memoryOwner.Memory.Span[4] == 1;
    public int HeaderLength => BinarySerializer.GetProxyRequestHeaderLength(IsIPv6);

    int portKey;
    public int PortKey { readonly get => portKey; set => portKey = value; }

    public int BodyLength => bodyLength;
    /// <summary>
    /// The payload starts right after the variable-length header: with header length H, Body covers
    /// bytes H up to H + bodyLength.
    /// </summary>
    public Memory<byte> Body => memoryOwner.Memory.Slice(HeaderLength, bodyLength);
    public Memory<byte> Header => memoryOwner.Memory.Slice(0, HeaderLength);
    /// <summary>
    /// just IP + Body
    /// </summary>
    public Memory<byte> WholeBuffer => memoryOwner.Memory.Slice(0, HeaderLength + BodyLength);
    internal IMemoryOwner<byte> memoryOwner;
    internal int bodyLength;
    /// <summary>
    /// Copies of this struct share memoryOwner, so disposing any one copy releases the buffer for
    /// all of them.
    /// </summary>
    public void Dispose()
    {
        memoryOwner.Dispose();
    }
}
