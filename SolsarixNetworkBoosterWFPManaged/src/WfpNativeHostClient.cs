/*
 * Runs the native host as a child process and exchanges length-prefixed binary frames with it over
 * its redirected stdin and stdout, while its stderr lines go to Trace and to engine.log.
 * StartAsync launches the process, starts a background read loop and waits for the host's Ready
 * event. InitAsync must come next: it sends the driver name and folder and waits for an InitResult
 * event. SendCommand frames every outgoing command under a lock, and ReadLoop and HandleEvent
 * decode incoming frames into calls on the INativeHostEventHandler given to the constructor. The
 * two TaskCompletionSources carry the Ready and InitResult replies from the read loop back to
 * StartAsync and InitAsync.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Solsarix.Network.Booster.WFP.Managed;

public sealed class WfpNativeHostClient : IDisposable
{
    private Process? _process;
    private BinaryReader? _reader;
    private BinaryWriter? _writer;
    private Task? _readTask;
    private INativeHostEventHandler? _eventHandler;
    private bool _disposed;
    /// <summary>
    /// Serializes whole frames, so the length, type and payload of two commands sent from different
    /// threads never interleave on stdin.
    /// </summary>
    private readonly object _writeLock = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set by the read loop on the first InitResult event. Later InitResult events are ignored
    /// because TrySetResult is used, so only the first init reply of a client is ever seen.
    /// </summary>
    private readonly TaskCompletionSource<int> _initResultTcs = new();
    private readonly TaskCompletionSource<bool> _readyTcs = new();

    public WfpNativeHostClient(INativeHostEventHandler eventHandler)
    {
        _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
    }

    public async Task<bool> StartAsync(string nativeHostPath, CancellationToken cancellationToken = default)
    {
        // One process per client: a second StartAsync throws instead of returning false.
        if (_process != null)
            throw new InvalidOperationException("Native host already started");

        if (!File.Exists(nativeHostPath))
        {
            Trace.WriteLine($"[WFP-NH] Native host executable not found: {nativeHostPath}");
            return false;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = nativeHostPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // This variable is set only in the child's environment, not in the current process.
        startInfo.Environment["POMELO_WFP_DEBUG"] = "1";

        _process = Process.Start(startInfo);
        if (_process == null)
        {
            Trace.WriteLine("[WFP-NH] Failed to start native host process");
            return false;
        }

        // Each non-empty stderr line is traced, then appended with a time stamp to engine.log in
        // the application folder. A failed file write is ignored so the stderr handler keeps
        // running.
        _process.ErrorDataReceived += (sender, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                Trace.WriteLine($"[WFP-NH-STDERR] {e.Data}");
                try
                {
                    var baseDir = AppContext.BaseDirectory;
                    var logPath = Path.Combine(baseDir, "engine.log");
                    File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [WFP] {e.Data}{Environment.NewLine}");
                }
                catch { }
            }
        };
        // Without this call ErrorDataReceived never fires; it also keeps the stderr pipe drained.
        _process.BeginErrorReadLine();

        // Binary reader and writer sit on the raw pipe streams rather than the text wrappers.
        // Because of leaveOpen, disposing them does not close the pipes.
        _reader = new BinaryReader(_process.StandardOutput.BaseStream, Encoding.UTF8, leaveOpen: true);
        _writer = new BinaryWriter(_process.StandardInput.BaseStream, Encoding.UTF8, leaveOpen: true);

        // The loop must be running before the wait below, because only ReadLoop sees the Ready
        // frame and completes _readyTcs.
        _readTask = Task.Run(() => ReadLoop(_cts.Token), _cts.Token);

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);

        var readyTask = _readyTcs.Task;
        // Cancelling either token ends the delay as cancelled. WhenAny still returns that task
        // without throwing, so cancellation is reported as false, like the 10-second timeout.
        var completed = await Task.WhenAny(readyTask, Task.Delay(TimeSpan.FromSeconds(10), linkedCts.Token));
        if (completed != readyTask)
        {
            Trace.WriteLine("[WFP-NH] Native host did not become ready within timeout");
            // The host process keeps running after this false return; it ends only when the client
            // is disposed, as PBNativeHostEventHandler does on failure.
            return false;
        }

        return true;
    }

    public async Task<bool> InitAsync(string driverName, string driversDir, CancellationToken cancellationToken = default)
    {
        var driverNameBytes = Encoding.UTF8.GetBytes(driverName);
        var driversDirBytes = Encoding.UTF8.GetBytes(driversDir);
        // Each string is sent as an Int32 little-endian byte count followed by UTF-8 bytes. For
        // example, "ab" and "c:\d" give 4+2+4+4 = 14 bytes: count 2 at offset 0, name at 4, count
        // 4 at 6, folder at 10.
        var payload = new byte[4 + driverNameBytes.Length + 4 + driversDirBytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), driverNameBytes.Length);
        driverNameBytes.CopyTo(payload.AsSpan(4));
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4 + driverNameBytes.Length, 4), driversDirBytes.Length);
        driversDirBytes.CopyTo(payload.AsSpan(4 + driverNameBytes.Length + 4));

        // The reply does not come back from this call; it arrives as an InitResult frame that the
        // read loop turns into _initResultTcs.
        SendCommand(NativeHostProtocol.CommandType.Init, payload);

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);

        var resultTask = _initResultTcs.Task;
        // Uses the same timeout and cancellation handling as StartAsync, but waits up to 30
        // seconds.
        var completed = await Task.WhenAny(resultTask, Task.Delay(TimeSpan.FromSeconds(30), linkedCts.Token));
        if (completed != resultTask)
        {
            Trace.WriteLine("[WFP-NH] Init did not complete within timeout");
            return false;
        }

        var result = await resultTask;
        Trace.WriteLine($"[WFP-NH] Init result: {result}");
        // Zero from the host means success; any other code is only traced and turned into false.
        return result == 0;
    }

    public void Free()
    {
        // Sends a bare header frame, since the payload is empty.
        SendCommand(NativeHostProtocol.CommandType.Free, ReadOnlySpan<byte>.Empty);
    }

    public Task SetProxyRulesAsync(IReadOnlyList<string> tcpProcessNames, IReadOnlyList<string> udpProcessNames)
    {
        var tcpNamesBytes = tcpProcessNames.Select(s => Encoding.UTF8.GetBytes(s)).ToList();
        var udpNamesBytes = udpProcessNames.Select(s => Encoding.UTF8.GetBytes(s)).ToList();

        // Layout: TCP count and UDP count as two Int32s, then each name as an Int32 length plus
        // UTF-8 bytes, TCP names first. Example: TCP ["a.exe"] with no UDP names gives 8 + (4+5) =
        // 17 bytes.
        var payloadSize = 8 + tcpNamesBytes.Sum(b => 4 + b.Length) + udpNamesBytes.Sum(b => 4 + b.Length);
        var payload = new byte[payloadSize];

        var span = payload.AsSpan();
        var offset = 0;

        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), tcpNamesBytes.Count);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), udpNamesBytes.Count);
        offset += 4;

        foreach (var bytes in tcpNamesBytes)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), bytes.Length);
            offset += 4;
            bytes.CopyTo(span.Slice(offset));
            offset += bytes.Length;
        }

        foreach (var bytes in udpNamesBytes)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), bytes.Length);
            offset += 4;
            bytes.CopyTo(span.Slice(offset));
            offset += bytes.Length;
        }

        SendCommand(NativeHostProtocol.CommandType.SetProxyRules, payload);
        // The frame is written synchronously, so the returned task is already complete and waits
        // for no reply.
        return Task.CompletedTask;
    }

    public void SetBypassPid(uint pid)
    {
        var payload = new byte[4];
        // Payload is just the 4-byte little-endian process id.
        BinaryPrimitives.WriteUInt32LittleEndian(payload, pid);
        SendCommand(NativeHostProtocol.CommandType.SetBypassPid, payload);
        Trace.WriteLine($"[WFP-NH] SetBypassPid: {pid}");
    }

    public void EnableFakeIcmp(bool enabled)
    {
        var payload = new byte[1];
        // Payload is one byte, 1 for enabled and 0 for disabled.
        payload[0] = enabled ? (byte)1 : (byte)0;
        SendCommand(NativeHostProtocol.CommandType.EnableFakeIcmp, payload);
        Trace.WriteLine($"[WFP-NH] EnableFakeIcmp: {enabled}");
    }

    public void SetProxyRules(ReadOnlySpan<ProxyRuleEntry> rules)
    {
        // Uses the same command type as SetProxyRulesAsync but a different payload: a UInt32
        // count, then the entries' raw in-memory bytes, sized at 8 bytes per entry. Rented arrays
        // may be longer than requested, so only the exact 4 + 8n slice is sent.
        var payload = ArrayPool<byte>.Shared.Rent(4 + rules.Length * 8);
        try
        {
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(0, 4), (uint)rules.Length);
            var rulesBytes = MemoryMarshal.AsBytes(rules);
            rulesBytes.CopyTo(payload.AsSpan(4));
            SendCommand(NativeHostProtocol.CommandType.SetProxyRules, payload.AsSpan(0, 4 + rules.Length * 8));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(payload);
        }
    }

    public void TcpPostSend(ulong id, ReadOnlySpan<byte> data)
    {
        // Layout: UInt64 id, UInt32 data length, data. For example, 100 bytes of data give a
        // 112-byte payload, sliced exactly from the possibly larger rented array.
        var payload = ArrayPool<byte>.Shared.Rent(8 + 4 + data.Length);
        try
        {
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(0, 8), id);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(8, 4), (uint)data.Length);
            data.CopyTo(payload.AsSpan(12));
            SendCommand(NativeHostProtocol.CommandType.TcpPostSend, payload.AsSpan(0, 12 + data.Length));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(payload);
        }
    }

    public void TcpPostReceive(ulong id, ReadOnlySpan<byte> data)
    {
        // Same id, length and data layout as TcpPostSend; only the command type differs.
        var payload = ArrayPool<byte>.Shared.Rent(8 + 4 + data.Length);
        try
        {
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(0, 8), id);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(8, 4), (uint)data.Length);
            data.CopyTo(payload.AsSpan(12));
            SendCommand(NativeHostProtocol.CommandType.TcpPostReceive, payload.AsSpan(0, 12 + data.Length));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(payload);
        }
    }

    public void UdpPostSend(ulong id, ReadOnlySpan<byte> remoteAddress, ReadOnlySpan<byte> data)
    {
        // Layout: UInt64 id at 0, a fixed 28-byte address field at 8, UInt32 data length at 36,
        // data at 40.
        var payload = ArrayPool<byte>.Shared.Rent(8 + 28 + 4 + data.Length);
        try
        {
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(0, 8), id);
            // Longer addresses are cut to MaxAddressLength. Shorter ones fill only the start of
            // the address field, and the rest of it is not written.
            remoteAddress.Slice(0, Math.Min(remoteAddress.Length, NativeHostProtocol.MaxAddressLength)).CopyTo(payload.AsSpan(8, NativeHostProtocol.MaxAddressLength));
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(36, 4), (uint)data.Length);
            data.CopyTo(payload.AsSpan(40));
            SendCommand(NativeHostProtocol.CommandType.UdpPostSend, payload.AsSpan(0, 40 + data.Length));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(payload);
        }
    }

    public void UdpPostReceive(ulong id, ReadOnlySpan<byte> remoteAddress, ReadOnlySpan<byte> options, ReadOnlySpan<byte> data)
    {
        // Mirrors the incoming UdpReceive layout: id, 28-byte address, options length and options,
        // data length and data. For example, no options and 50 data bytes give 8+28+4+0+4+50 = 94
        // bytes.
        var totalSize = 8 + 28 + 4 + options.Length + 4 + data.Length;
        var payload = ArrayPool<byte>.Shared.Rent(totalSize);
        try
        {
            var span = payload.AsSpan();
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(0, 8), id);
            remoteAddress.Slice(0, Math.Min(remoteAddress.Length, NativeHostProtocol.MaxAddressLength)).CopyTo(span.Slice(8, NativeHostProtocol.MaxAddressLength));
            var offset = 36;
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(offset, 4), (uint)options.Length);
            offset += 4;
            options.CopyTo(span.Slice(offset));
            offset += options.Length;
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(offset, 4), (uint)data.Length);
            offset += 4;
            data.CopyTo(span.Slice(offset));
            SendCommand(NativeHostProtocol.CommandType.UdpPostReceive, span.Slice(0, totalSize));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(payload);
        }
    }

    public void Shutdown()
    {
        try
        {
            // Errors are swallowed, so this can be called while the pipe is already broken.
            SendCommand(NativeHostProtocol.CommandType.Shutdown, ReadOnlySpan<byte>.Empty);
        }
        catch { }
    }

    public async Task ShutdownAsync()
    {
        Shutdown();
        if (_process != null && !_process.HasExited)
        {
            // The wait of up to 5 seconds runs on the thread pool, so the caller is not blocked
            // while the host exits.
            await Task.Run(() => _process.WaitForExit(5000));
        }
    }

    private void SendCommand(NativeHostProtocol.CommandType type, ReadOnlySpan<byte> payload)
    {
        lock (_writeLock)
        {
            // After Dispose, or before StartAsync has created the writer, every command is dropped
            // silently.
            if (_disposed || _writer == null)
                return;

            // The length field counts the header as well as the payload. BinaryWriter writes it as
            // a little-endian UInt32, followed by the one-byte type, matching what ReadLoop parses
            // on the way in.
            var length = NativeHostProtocol.HeaderSize + payload.Length;
            _writer.Write((uint)length);
            _writer.Write((byte)type);
            if (payload.Length > 0)
                _writer.Write(payload);
            _writer.Flush();
        }
    }

    private int ReadFull(byte[] buffer, int count)
    {
        var total = 0;
        while (total < count)
        {
            // A return of 0 means the host closed stdout. The short total returned then makes
            // ReadLoop stop.
            var n = _reader!.Read(buffer, total, count - total);
            if (n <= 0)
                break;
            total += n;
        }
        return total;
    }

    private void ReadLoop(CancellationToken ct)
    {
        var lenBuf = new byte[NativeHostProtocol.HeaderSize];
        // One buffer is reused for every frame, so the spans passed to handlers are valid only
        // during the callback. A handler that keeps data must copy it.
        var payloadBuf = new byte[NativeHostProtocol.MaxMessageSize];

        try
        {
            while (!ct.IsCancellationRequested && _reader != null)
            {
                var read = ReadFull(lenBuf, NativeHostProtocol.HeaderSize);
                if (read < NativeHostProtocol.HeaderSize)
                    break;

                var length = BinaryPrimitives.ReadUInt32LittleEndian(lenBuf.AsSpan(0, 4));
                var type = (NativeHostProtocol.EventType)lenBuf[4];

                // The stream cannot be resynchronized after a bad length, so the error is reported
                // and reading stops for good.
                if (length < NativeHostProtocol.HeaderSize || length > NativeHostProtocol.MaxMessageSize)
                {
                    _eventHandler?.OnError($"Invalid message length: {length}");
                    break;
                }

                var payloadLen = (int)length - NativeHostProtocol.HeaderSize;
                if (payloadLen > 0)
                {
                    read = ReadFull(payloadBuf, payloadLen);
                    if (read < payloadLen)
                        break;
                }

                // Handlers run on this background thread, one frame at a time and in arrival
                // order.
                HandleEvent(type, payloadBuf.AsSpan(0, payloadLen));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            // IOException and ObjectDisposedException, which occur when the pipe closes or is
            // disposed, end the loop quietly. Any other exception is reported once, and the loop
            // also ends.
            _eventHandler?.OnError($"Read error: {ex.Message}");
        }
    }

    private void HandleEvent(NativeHostProtocol.EventType type, ReadOnlySpan<byte> payload)
    {
        try
        {
            switch (type)
            {
                case NativeHostProtocol.EventType.Ready:
                    // Unblocks StartAsync; a repeated Ready is ignored.
                    _readyTcs.TrySetResult(true);
                    break;

                case NativeHostProtocol.EventType.InitResult:
                    // An InitResult frame shorter than 4 bytes is dropped, so InitAsync then runs
                    // into its 30-second timeout.
                    if (payload.Length >= 4)
                    {
                        var result = BinaryPrimitives.ReadInt32LittleEndian(payload);
                        _initResultTcs.TrySetResult(result);
                    }
                    break;

                case NativeHostProtocol.EventType.Error:
                    if (payload.Length >= 4)
                    {
                        var msgLen = BinaryPrimitives.ReadInt32LittleEndian(payload);
                        // A message whose declared length exceeds the payload is dropped without
                        // notice.
                        if (payload.Length >= 4 + msgLen)
                        {
                            var msg = Encoding.UTF8.GetString(payload.Slice(4, msgLen));
                            _eventHandler?.OnError(msg);
                        }
                    }
                    break;

                case NativeHostProtocol.EventType.TcpConnectRequest:
                case NativeHostProtocol.EventType.TcpConnected:
                case NativeHostProtocol.EventType.TcpClosed:
                    HandleTcpConnEvent(type, payload);
                    break;

                case NativeHostProtocol.EventType.TcpReceive:
                case NativeHostProtocol.EventType.TcpSend:
                    HandleTcpDataEvent(type, payload);
                    break;

                case NativeHostProtocol.EventType.UdpCreated:
                case NativeHostProtocol.EventType.UdpClosed:
                    HandleUdpConnEvent(type, payload);
                    break;

                case NativeHostProtocol.EventType.UdpConnectRequest:
                    HandleUdpConnectRequest(payload);
                    break;

                case NativeHostProtocol.EventType.UdpReceive:
                case NativeHostProtocol.EventType.UdpSend:
                    HandleUdpDataEvent(type, payload);
                    break;

                // Exiting, and any type not listed, is ignored here; the read loop ends only when
                // stdout closes.
                case NativeHostProtocol.EventType.Exiting:
                    break;
            }
        }
        catch (Exception ex)
        {
            // Catching here means an exception thrown by a callback is reported but does not stop
            // the read loop.
            _eventHandler?.OnError($"Event handler error: {ex.Message}");
        }
    }

    private void HandleTcpConnEvent(NativeHostProtocol.EventType type, ReadOnlySpan<byte> payload)
    {
        // Fixed 75-byte layout: id 0–7, filtering flag 8–11, pid 12–15, direction 16, family
        // 17–18, local address 19–46, remote address 47–74. Shorter payloads are dropped.
        if (payload.Length < 8 + 4 + 4 + 1 + 2 + 28 + 28)
            return;

        var id = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var filteringFlag = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8));
        var processId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(12));
        var direction = payload[16];
        var ipFamily = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(17));
        var localAddress = payload.Slice(19, 28);
        var remoteAddress = payload.Slice(47, 28);

        switch (type)
        {
            case NativeHostProtocol.EventType.TcpConnectRequest:
                // The filtering flag comes second on the wire but is passed as the last argument.
                _eventHandler?.OnTcpConnectRequest(id, processId, direction, ipFamily, localAddress, remoteAddress, filteringFlag);
                break;
            case NativeHostProtocol.EventType.TcpConnected:
                _eventHandler?.OnTcpConnected(id, processId, direction, ipFamily, localAddress, remoteAddress, filteringFlag);
                break;
            case NativeHostProtocol.EventType.TcpClosed:
                _eventHandler?.OnTcpClosed(id, processId, direction, ipFamily, localAddress, remoteAddress, filteringFlag);
                break;
        }
    }

    private void HandleTcpDataEvent(NativeHostProtocol.EventType type, ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 12)
            return;

        var id = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        // Layout: UInt64 id, Int32 data length, data at 12. A frame whose data is shorter than the
        // declared length is dropped.
        var length = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8));

        if (payload.Length < 12 + length)
            return;

        var data = payload.Slice(12, length);
        if (type == NativeHostProtocol.EventType.TcpReceive)
            _eventHandler?.OnTcpReceive(id, data);
        else
            _eventHandler?.OnTcpSend(id, data);
    }

    private void HandleUdpConnEvent(NativeHostProtocol.EventType type, ReadOnlySpan<byte> payload)
    {
        // Fixed 42-byte layout: id 0–7, pid 8–11, family 12–13, local address 14–41. Unlike the
        // TCP frames, it carries no direction or filtering flag.
        if (payload.Length < 8 + 4 + 2 + 28)
            return;

        var id = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var processId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8));
        var ipFamily = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(12));
        var localAddress = payload.Slice(14, 28);

        if (type == NativeHostProtocol.EventType.UdpCreated)
            _eventHandler?.OnUdpCreated(id, processId, ipFamily, localAddress);
        else
            _eventHandler?.OnUdpClosed(id, processId, ipFamily, localAddress);
    }

    private void HandleUdpConnectRequest(ReadOnlySpan<byte> payload)
    {
        // Fixed 74-byte layout: id 0–7, filtering flag 8–11, pid 12–15, family 16–17, local
        // address 18–45, remote address 46–73. It has no direction byte, so it is one byte shorter
        // than the TCP layout.
        if (payload.Length < 8 + 4 + 4 + 2 + 28 + 28)
            return;

        var id = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var filteringFlag = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8));
        var processId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(12));
        var ipFamily = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(16));
        var localAddress = payload.Slice(18, 28);
        var remoteAddress = payload.Slice(46, 28);

        _eventHandler?.OnUdpConnectRequest(id, filteringFlag, processId, ipFamily, localAddress, remoteAddress);
    }

    private void HandleUdpDataEvent(NativeHostProtocol.EventType type, ReadOnlySpan<byte> payload)
    {
        // The frame has two variable parts, so it is checked in three stages: first the fixed 40
        // bytes, then the options plus the data-length field, then the data. Example: options
        // length 0 and data length 100 need 144 bytes.
        if (payload.Length < 8 + 28 + 4)
            return;

        var id = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var remoteAddress = payload.Slice(8, 28);
        var optionsLen = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(36));

        if (payload.Length < 40 + optionsLen + 4)
            return;

        var options = optionsLen > 0 ? payload.Slice(40, optionsLen) : ReadOnlySpan<byte>.Empty;
        var dataLen = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(40 + optionsLen));

        if (payload.Length < 40 + optionsLen + 4 + dataLen)
            return;

        // The data starts right after the options and the second length field, at 44 + optionsLen.
        var data = payload.Slice(44 + optionsLen, dataLen);
        if (type == NativeHostProtocol.EventType.UdpReceive)
            _eventHandler?.OnUdpReceive(id, remoteAddress, options, data);
        else
            _eventHandler?.OnUdpSend(id, remoteAddress, options, data);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Cancelling first stops the read loop's condition and ends any pending waits in
        // StartAsync or InitAsync.
        _cts.Cancel();
        try
        {
            // Runs before _disposed is set, because SendCommand drops every frame once disposed
            // and the Shutdown command would otherwise never be written.
            Shutdown();
        }
        catch { }
        _disposed = true;

        try
        {
            // With leaveOpen set, this releases only the wrappers, not the process pipes.
            _writer?.Dispose();
            _reader?.Dispose();
        }
        catch { }

        try
        {
            if (_process != null && !_process.HasExited)
            {
                // The host gets 3 seconds to exit after Shutdown and is then killed; any failure
                // here is swallowed so _cts is still disposed.
                _process.WaitForExit(3000);
                if (!_process.HasExited)
                    _process.Kill();
            }
            _process?.Dispose();
        }
        catch { }

        _cts.Dispose();
    }
}
