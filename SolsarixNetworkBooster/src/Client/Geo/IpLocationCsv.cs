/*
 * Looks up an IP address in a CSV file whose rows begin with the first and last address of a range
 * and carry a country value in the third column. The lookup is a binary search over byte offsets,
 * not over row numbers. Each step takes the middle byte of the current window, FindRowRange widens
 * it to the surrounding row, and GetRowIndex parses that row's two addresses. The search then
 * recurses into the bytes before or after that row, so rows must be sorted by address,
 * newline-separated and ASCII. Every method moves the shared stream's Position, so concurrent
 * lookups on one instance would interfere.
 */
using System.Buffers;
using System.Net;
using System.Text;

namespace Solsarix.Network.Booster.Client.Geo;

public class IpLocationCsv : IDisposable
{
    private readonly Stream stream;
    /// <summary>
    /// When false, Dispose closes the stream; the path constructor sets it to false because it
    /// opens the FileStream itself.
    /// </summary>
    private bool leaveOpen;
    private IpType type;

    public IpType Type => type;

    public IpLocationCsv(Stream stream, IpType type, bool leaveOpen = true)
    {
        this.stream    = stream;
        this.leaveOpen = leaveOpen;
        this.type      = type;
    }

    public IpLocationCsv(string path, IpType type)
    {
        // FileShare.ReadWrite lets other processes keep the file open, even for writing, while it
        // is read here.
        stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        leaveOpen = false;
        this.type = type;
    }

    public async ValueTask<IpLocation?> SeekAsync(IPAddress address, long? from = null, long? to = null, CancellationToken cancellationToken = default)
    {
        try
        {
            if (from == null)
                from = 0;

            // to is the last byte of the range, as in the recursive calls below.
            if (to == null)
                to = stream.Length - 1;

            // An empty window means no row contains the address, for example when it falls between
            // two ranges.
            if (to < from)
                return null;

            // middle is a byte offset that can land anywhere inside a row, and FindRowRange
            // recovers the whole row around it; for example, from 0 and to 99 give 49.
            var middle = (from.Value + to.Value) / 2;
            var addressIntegerValue = address.GetAddressIntegerValue();
            var (beginValue, endValue) = FindRowRange(middle);
            var (beginAddress, endAddress) = GetRowIndex(beginValue);
            var beginIntegerValue = beginAddress.GetAddressIntegerValue();
            var endIntegerValue = endAddress.GetAddressIntegerValue();

            // Both bounds are inclusive, matching the row's first and last address.
            if (addressIntegerValue >= beginIntegerValue && addressIntegerValue <= endIntegerValue)
            {
                // The row length in bytes, counting its newline when one is present; for example,
                // a row at offsets 10..29 gives 20.
                var capacity         = (int)(endValue - beginValue + 1);
                using IMemoryOwner<byte> memory = MemoryPool<byte>.Shared.Rent();
                Memory<byte>             buffer = memory.Memory[..capacity];

                stream.Position = beginValue;
                await stream.ReadExactlyAsync(buffer, cancellationToken);
                var line  = Encoding.ASCII.GetString(buffer.Span);
                var parts = line.Split(',');

                if (parts.Length < 3)
                    return null;

                return new()
                {
                    Address = address.ToString(),
                    Range = new IpLocationRange()
                    {
                        From = beginAddress.ToString(),
                        To = endAddress.ToString()
                    },
                    Country = parts[2]
                };
            }

            // An address below this row's range continues in the bytes before the row's start;
            // otherwise the search continues after the row's end.
            if (addressIntegerValue < beginIntegerValue)
                return await SeekAsync(address, from, beginValue - 1, cancellationToken);

            return await SeekAsync(address, endValue + 1, to, cancellationToken);
        }
        catch (FormatException)
        {
            // IPAddress.Parse throws FormatException on malformed address text, and such a failure
            // anywhere in the recursion ends the lookup with null.
            return null;
        }
    }

    /// <summary>
    /// Reads byte by byte from a row's start up to its second comma and parses the two fields
    /// before it as the range's first and last address. Reaching end of file first throws
    /// InvalidDataException.
    /// </summary>
    private (IPAddress, IPAddress) GetRowIndex(long begin)
    {
        stream.Position = begin;
        var counter = 0;
        var line = new StringBuilder();
        while (true)
        {
            var b = stream.ReadByte();
            if (b == -1)
                throw new InvalidDataException("Bad IP csv file");

            var c = (char)b;

            if (c == ',')
            {
                counter++;
                if (counter == 2)
                {
                    var ips = line.ToString().Split(',').Select(IPAddress.Parse).ToArray();
                    return (ips[0], ips[1]);
                }
            }

            // The first comma is appended so that the buffered text splits into two fields; the
            // second comma returns before it is appended.
            line.Append(c);
        }
    }

    /// <summary>
    /// Scans back from the byte before pos to the previous newline for the start and forward from
    /// pos to the next for the end, so a newline at pos ends its own row; the file's first and
    /// last bytes bound the row.
    /// </summary>
    private (long, long) FindRowRange(long pos)
    {
        // Example: for the bytes "a\nbc\n" and pos 3, the backward scan meets the newline at 1, so
        // start is 2, and the forward scan stops at the last byte, leaving end at 4.
        long begin    = Math.Max(pos - 1, 0);
        long start    = 0;
        long end      = stream.Length - 1;

        stream.Position = begin;

        while (true)
        {
            // Reaching offset 0 leaves start at 0, meaning the row is the file's first.
            if (begin == 0)
                break;

            var b = stream.ReadByte();
            if (b == '\n')
            {
                start = begin + 1;
                break;
            }

            // ReadByte advanced Position by one, so Position is set back explicitly to step one
            // byte lower.
            stream.Position = begin = begin - 1;
        }

        begin           = pos;
        stream.Position = begin;

        while (true)
        {
            // Stopping at the last byte keeps end at stream.Length - 1 when the final row has no
            // trailing newline.
            if (begin >= stream.Length - 1)
                break;

            var b = stream.ReadByte();
            if (b == '\n')
            {
                end = begin;
                break;
            }

            stream.Position = begin = begin + 1;
        }

        return (start, end);
    }

    public void Dispose()
    {
        // A stream passed in with leaveOpen true stays open for the caller that owns it.
        if (!leaveOpen)
            stream?.Dispose();
    }
}
