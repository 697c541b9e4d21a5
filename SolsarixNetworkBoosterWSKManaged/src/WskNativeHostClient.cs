/*
 * Runs a native host process and talks to it over its redirected standard input and output, using
 * length-prefixed little-endian binary frames. StartAsync launches the process, starts ReadLoop on
 * a background task and waits up to 10 seconds for the Ready event. InitAsync then sends Init and
 * waits up to 30 seconds for InitResult; both waits use one-shot completion sources that
 * HandleEvent completes. Command methods build payloads and pass them to SendCommand, which writes
 * whole frames under a lock, while the Handle* parsers slice fixed offsets and call the event
 * handler on the read thread. Dispose sends Shutdown, closes the pipes and kills the process if it
 * lingers.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Solsarix.Network.Booster.WSK.Managed;

public sealed class WskNativeHostClient : IDisposable
{
    /// <summary>
    /// Set once by StartAsync and never cleared, so a failed start still blocks any later
    /// StartAsync call.
    /// </summary>
    private Process? _process;
    private BinaryReader? _reader;
    private BinaryWriter? _writer;
    /// <summary>
    /// Serializes whole frames so that commands sent from different threads never interleave their
    /// bytes on the pipe.
    /// </summary>
    private readonly object _writeLock = new();
    private readonly CancellationTokenSource _cts = new();
    private Task? _readTask;
    private IWskNativeHostEventHandler? _eventHandler;
    /// <summary>
    /// Completes only once, so a second InitAsync sees the first result straight away instead of
    /// waiting for a new one.
    /// </summary>
    private readonly TaskCompletionSource<int> _initResultTcs = new();
    /// <summary>
    /// Completed by the Ready event from ReadLoop; StartAsync waits on it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _readyTcs = new();

    public WskNativeHostClient(IWskNativeHostEventHandler eventHandler)
    {
        _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
    }

    public async Task<bool> StartAsync(string nativeHostPath, CancellationToken cancellationToken = default)
    {
        if (_process != null)
            throw new InvalidOperationException("Native host already started");

        if (!File.Exists(nativeHostPath))
        {
            Trace.WriteLine($"[WSK-NH] Native host executable not found: {nativeHostPath}");
            return false;
        }

        var psi = new ProcessStartInfo
        {
            FileName = nativeHostPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.Environment["POMELO_WSK_DEBUG"] = "1";

        _process = Process.Start(psi);
        if (_process == null)
        {
            Trace.WriteLine("[WSK-NH] Failed to start native host process");
            return false;
        }

        // Each stderr line goes to the trace and is appended with a time stamp to engine.log
        // beside the application; file errors are swallowed so logging cannot throw on the event
        // thread.
        _process.ErrorDataReceived += (sender, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                Trace.WriteLine($"[WSK-NH-STDERR] {e.Data}");
                try
                {
                    var enginePath = Path.Combine(AppContext.BaseDirectory, "engine.log");
                    File.AppendAllText(enginePath, $"[{DateTime.Now:HH:mm:ss}] [WSK] {e.Data}{Environment.NewLine}");
                }
                catch { }
            }
        };
        // The ErrorDataReceived handler only starts firing once asynchronous line reading begins
        // here.
        _process.BeginErrorReadLine();

        // leaveOpen keeps the process streams open when the reader and writer are disposed.
        _reader = new BinaryReader(_process.StandardOutput.BaseStream, Encoding.UTF8, leaveOpen: true);
        _writer = new BinaryWriter(_process.StandardInput.BaseStream, Encoding.UTF8, leaveOpen: true);

        // The read loop must run before the wait below, because the Ready event can only arrive
        // through it.
        _readTask = Task.Run(() => ReadLoop(_cts.Token), _cts.Token);

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        var readyTask = _readyTcs.Task;
        // If the caller's token or _cts is cancelled, this delay ends as cancelled and WhenAny
        // returns it, so cancellation gives false rather than an exception.
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), linkedCts.Token);
        if (await Task.WhenAny(readyTask, timeoutTask) != readyTask)
        {
            Trace.WriteLine("[WSK-NH] Native host did not become ready within timeout");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Callers need StartAsync to have succeeded first; without a writer, SendCommand drops the
    /// frame and this method waits out the full 30 seconds.
    /// </summary>
    public async Task<bool> InitAsync(string driverName, string driversDir, CancellationToken cancellationToken = default)
    {
        var nameBytes = Encoding.UTF8.GetBytes(driverName);
        var dirBytes = Encoding.UTF8.GetBytes(driversDir);
        // Layout is [int32 name length][name][int32 dir length][dir]; for a 3-byte name and a
        // 10-byte dir the payload is 21 bytes, with the dir length at offset 7 and the dir at
        // offset 11.
        var payload = new byte[4 + nameBytes.Length + 4 + dirBytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), nameBytes.Length);
        nameBytes.CopyTo(payload.AsSpan(4));
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4 + nameBytes.Length, 4), dirBytes.Length);
        dirBytes.CopyTo(payload.AsSpan(4 + nameBytes.Length + 4));

        SendCommand(WskNativeHostProtocol.CommandType.Init, payload);

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        var resultTask = _initResultTcs.Task;
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30), linkedCts.Token);
        if (await Task.WhenAny(resultTask, timeoutTask) != resultTask)
        {
            Trace.WriteLine("[WSK-NH] Init did not complete within timeout");
            return false;
        }

        // InitResult carries a signed error code, and only 0 counts as success.
        var error = await resultTask;
        Trace.WriteLine($"[WSK-NH] Init result: {error}");
        return error == 0;
    }

    /// <summary>
    /// Fire-and-forget: no result is awaited, and the FreeResult event has no case in HandleEvent.
    /// </summary>
    public void Free()
    {
        SendCommand(WskNativeHostProtocol.CommandType.Free, ReadOnlySpan<byte>.Empty);
    }

    /// <summary>
    /// Completes synchronously; the Task return is only for the caller's convenience.
    /// </summary>
    public Task SetProxyRulesAsync(IReadOnlyList<string> tcpProcessNames, IReadOnlyList<string> udpProcessNames)
    {
        var tcpNames = tcpProcessNames.Select(s => Encoding.UTF8.GetBytes(s)).ToList();
        var udpNames = udpProcessNames.Select(s => Encoding.UTF8.GetBytes(s)).ToList();

        // Both counts come first, then every TCP entry and then every UDP entry, each as an int32
        // length and its UTF-8 bytes; one TCP name of 5 bytes and no UDP names gives 4 + 4 + 9 =
        // 17 bytes.
        var totalLen = 4 + 4 + tcpNames.Sum(b => 4 + b.Length) + udpNames.Sum(b => 4 + b.Length);
        var payload = new byte[totalLen];
        var span = payload.AsSpan();
        int pos = 0;

        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), tcpNames.Count);
        pos += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), udpNames.Count);
        pos += 4;

        foreach (var name in tcpNames)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), name.Length);
            pos += 4;
            name.CopyTo(span.Slice(pos));
            pos += name.Length;
        }

        foreach (var name in udpNames)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos, 4), name.Length);
            pos += 4;
            name.CopyTo(span.Slice(pos));
            pos += name.Length;
        }

        SendCommand(WskNativeHostProtocol.CommandType.SetProxyRules, payload);
        return Task.CompletedTask;
    }

    public void SetBypassPid(uint pid)
    {
        var payload = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, pid);
        SendCommand(WskNativeHostProtocol.CommandType.SetBypassPid, payload);
        Trace.WriteLine($"[WSK-NH] SetBypassPid: {pid}");
    }

    /// <summary>
    /// Payload is [uint64 id][uint32 length][data]. The pooled array may be larger than asked for,
    /// so only the first 12 + length bytes are sent.
    /// </summary>
    public void TcpPostSend(ulong id, ReadOnlySpan<byte> data)
    {
        var payload = System.Buffers.ArrayPool<byte>.Shared.Rent(12 + data.Length);
        try
        {
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(0, 8), id);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(8, 4), (uint)data.Length);
            data.CopyTo(payload.AsSpan(12));
            SendCommand(WskNativeHostProtocol.CommandType.TcpPostSend, payload.AsSpan(0, 12 + data.Length));
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(payload);
        }
    }

    /// <summary>
    /// Same layout as TcpPostSend, sent under a different command code.
    /// </summary>
    public void TcpPostReceive(ulong id, ReadOnlySpan<byte> data)
    {
        var payload = System.Buffers.ArrayPool<byte>.Shared.Rent(12 + data.Length);
        try
        {
            BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(0, 8), id);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(8, 4), (uint)data.Length);
            data.CopyTo(payload.AsSpan(12));
            SendCommand(WskNativeHostProtocol.CommandType.TcpPostReceive, payload.AsSpan(0, 12 + data.Length));
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(payload);
        }
    }

    public void UdpPostSend(ulong id, ReadOnlySpan<byte> remoteAddress, ReadOnlySpan<byte> data, ReadOnlySpan<byte> options = default)
    {
        // Layout is id 8, a 28-byte address slot at offset 8, data length at 36, data at 40, then
        // an options length and the options; 100 data bytes with no options give 144 bytes, with
        // the options length at 140.
        var total = 8 + 28 + 4 + data.Length + 4 + options.Length;
        var payload = System.Buffers.ArrayPool<byte>.Shared.Rent(total);
        try
        {
            var span = payload.AsSpan();
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(0, 8), id);
            // At most MaxAddressLength bytes of the address are copied into the fixed slot, so
            // longer input is cut to 28 bytes.
            remoteAddress.Slice(0, Math.Min(remoteAddress.Length, WskNativeHostProtocol.MaxAddressLength)).CopyTo(span.Slice(8, WskNativeHostProtocol.MaxAddressLength));
            int pos = 36;
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(pos, 4), (uint)data.Length);
            pos += 4;
            data.CopyTo(span.Slice(pos));
            pos += data.Length;
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(pos, 4), (uint)options.Length);
            pos += 4;
            if (options.Length > 0)
                options.CopyTo(span.Slice(pos));
            SendCommand(WskNativeHostProtocol.CommandType.UdpPostSend, span.Slice(0, total));
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(payload);
        }
    }

    /// <summary>
    /// Same layout as UdpPostSend, sent under a different command code.
    /// </summary>
    public void UdpPostReceive(ulong id, ReadOnlySpan<byte> remoteAddress, ReadOnlySpan<byte> data, ReadOnlySpan<byte> options = default)
    {
        var total = 8 + 28 + 4 + data.Length + 4 + options.Length;
        var payload = System.Buffers.ArrayPool<byte>.Shared.Rent(total);
        try
        {
            var span = payload.AsSpan();
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(0, 8), id);
            remoteAddress.Slice(0, Math.Min(remoteAddress.Length, WskNativeHostProtocol.MaxAddressLength)).CopyTo(span.Slice(8, WskNativeHostProtocol.MaxAddressLength));
            int pos = 36;
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(pos, 4), (uint)data.Length);
            pos += 4;
            data.CopyTo(span.Slice(pos));
            pos += data.Length;
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(pos, 4), (uint)options.Length);
            pos += 4;
            if (options.Length > 0)
                options.CopyTo(span.Slice(pos));
            SendCommand(WskNativeHostProtocol.CommandType.UdpPostReceive, span.Slice(0, total));
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(payload);
        }
    }

    /// <summary>
    /// Exceptions are swallowed, so this can be called when the host is already gone or the pipe is
    /// broken.
    /// </summary>
    public void Shutdown()
    {
        try
        {
            SendCommand(WskNativeHostProtocol.CommandType.Shutdown, ReadOnlySpan<byte>.Empty);
        }
        catch { }
    }

    /// <summary>
    /// Waits up to 5 seconds for the process to exit, on the thread pool, but leaves disposal to
    /// Dispose.
    /// </summary>
    public async Task ShutdownAsync()
    {
        Shutdown();
        if (_process != null && !_process.HasExited)
        {
            await Task.Run(() => _process.WaitForExit(5000));
        }
    }

    /// <summary>
    /// A frame is [uint32 length][type byte][payload], where the length counts the 5-byte header
    /// too; a 4-byte SetBypassPid payload gives a length of 9. BinaryWriter writes the length
    /// little-endian, which matches ReadLoop.
    /// </summary>
    private void SendCommand(WskNativeHostProtocol.CommandType type, ReadOnlySpan<byte> payload)
    {
        lock (_writeLock)
        {
            // After Dispose, or before StartAsync, commands are dropped silently instead of
            // throwing.
            if (_disposed || _writer == null) return;
            var length = WskNativeHostProtocol.HeaderSize + payload.Length;
            _writer.Write((uint)length);
            _writer.Write((byte)type);
            if (payload.Length > 0)
                _writer.Write(payload);
            // Flushing each frame pushes it to the host at once instead of leaving it buffered.
            _writer.Flush();
        }
    }

    private void ReadLoop(CancellationToken ct)
    {
        var header = new byte[WskNativeHostProtocol.HeaderSize];
        // One buffer is reused for every frame, so the payload spans passed to handlers are only
        // valid during the call; a handler must copy any data it keeps.
        var buffer = new byte[WskNativeHostProtocol.MaxMessageSize];

        try
        {
            while (!ct.IsCancellationRequested && _reader != null)
            {
                // A short read means the host closed its output, which ends the loop normally.
                var bytesRead = _reader.BaseStream.ReadAtLeast(header, WskNativeHostProtocol.HeaderSize, throwOnEndOfStream: false);
                // Cancellation is only checked between frames, so a blocked read ends when the
                // stream closes rather than when _cts is cancelled.
                if (bytesRead < WskNativeHostProtocol.HeaderSize) break;

                var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0, 4));
                var type = (WskNativeHostProtocol.EventType)header[4];

                // A length outside 5..128 KiB leaves no way to find the next frame boundary, so
                // the loop reports the error and stops.
                if (length < WskNativeHostProtocol.HeaderSize || length > WskNativeHostProtocol.MaxMessageSize)
                {
                    _eventHandler?.OnError($"Invalid message length: {length}");
                    break;
                }

                var payloadLen = (int)length - WskNativeHostProtocol.HeaderSize;
                if (payloadLen > 0)
                {
                    bytesRead = _reader.BaseStream.ReadAtLeast(buffer.AsSpan(0, payloadLen), payloadLen, throwOnEndOfStream: false);
                    if (bytesRead < payloadLen) break;
                }

                var payload = buffer.AsSpan(0, payloadLen);
                HandleEvent(type, payload);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            // IOException and ObjectDisposedException end the loop quietly, since they come with a
            // closed pipe; any other exception is reported.
            _eventHandler?.OnError($"Read error: {ex.Message}");
        }
    }

    /// <summary>
    /// Exceptions thrown by the event handler are caught here and reported through OnError, so one
    /// failing callback does not stop the read loop.
    /// </summary>
    private void HandleEvent(WskNativeHostProtocol.EventType type, ReadOnlySpan<byte> payload)
    {
        try
        {
            switch (type)
            {
                case WskNativeHostProtocol.EventType.Ready:
                    _readyTcs.TrySetResult(true);
                    break;

                case WskNativeHostProtocol.EventType.InitResult:
                    // A payload shorter than 4 bytes leaves the completion source pending, and
                    // InitAsync then times out.
                    if (payload.Length >= 4)
                    {
                        var err = BinaryPrimitives.ReadInt32LittleEndian(payload);
                        _initResultTcs.TrySetResult(err);
                    }
                    break;

                case WskNativeHostProtocol.EventType.Error:
                    // Payload is an int32 byte count followed by that many UTF-8 bytes; a
                    // truncated message is dropped.
                    if (payload.Length >= 4)
                    {
                        var msgLen = BinaryPrimitives.ReadInt32LittleEndian(payload);
                        if (payload.Length >= 4 + msgLen)
                        {
                            var msg = Encoding.UTF8.GetString(payload.Slice(4, msgLen));
                            _eventHandler?.OnError(msg);
                        }
                    }
                    break;

                case WskNativeHostProtocol.EventType.TcpConnectRequest:
                case WskNativeHostProtocol.EventType.TcpConnected:
                case WskNativeHostProtocol.EventType.TcpClosed:
                    HandleTcpConnEvent(type, payload);
                    break;

                case WskNativeHostProtocol.EventType.TcpReceive:
                case WskNativeHostProtocol.EventType.TcpSend:
                    HandleTcpDataEvent(type, payload);
                    break;

                case WskNativeHostProtocol.EventType.UdpCreated:
                case WskNativeHostProtocol.EventType.UdpClosed:
                    HandleUdpConnEvent(type, payload);
                    break;

                case WskNativeHostProtocol.EventType.UdpConnectRequest:
                    HandleUdpConnectRequest(payload);
                    break;

                case WskNativeHostProtocol.EventType.UdpReceive:
                case WskNativeHostProtocol.EventType.UdpSend:
                    HandleUdpDataEvent(type, payload);
                    break;

                // Exiting, FreeResult and any code without a case are ignored; the loop ends only
                // when the stream closes.
                case WskNativeHostProtocol.EventType.Exiting:
                    break;
            }
        }
        catch (Exception ex)
        {
            _eventHandler?.OnError($"Event handler error: {ex.Message}");
        }
    }

    private void HandleTcpConnEvent(WskNativeHostProtocol.EventType type, ReadOnlySpan<byte> payload)
    {
        // The minimum is 95 bytes: id 8, flag 4, pid 4, direction 1, family 2, then two 28-byte
        // address slots at offsets 19 and 47.
        if (payload.Length < 8 + 4 + 4 + 1 + 2 + 28 + 28)
            return;

        var id = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var filteringFlag = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8));
        var processId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(12));
        var direction = payload[16];
        var ipFamily = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(17));
        var localAddr = payload.Slice(19, 28);
        var remoteAddr = payload.Slice(47, 28);

        // All three TCP connection events share one layout; note that filteringFlag is passed last
        // here but second in OnUdpConnectRequest.
        switch (type)
        {
            case WskNativeHostProtocol.EventType.TcpConnectRequest:
                _eventHandler?.OnTcpConnectRequest(id, processId, direction, ipFamily, localAddr, remoteAddr, filteringFlag);
                break;
            case WskNativeHostProtocol.EventType.TcpConnected:
                _eventHandler?.OnTcpConnected(id, processId, direction, ipFamily, localAddr, remoteAddr, filteringFlag);
                break;
            case WskNativeHostProtocol.EventType.TcpClosed:
                _eventHandler?.OnTcpClosed(id, processId, direction, ipFamily, localAddr, remoteAddr, filteringFlag);
                break;
        }
    }

    private void HandleTcpDataEvent(WskNativeHostProtocol.EventType type, ReadOnlySpan<byte> payload)
    {
        // Payload is [uint64 id][int32 length][data]; for a length of 100 the payload must be at
        // least 112 bytes, or the event is dropped.
        if (payload.Length < 8 + 4)
            return;

        var id = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var dataLen = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8));

        if (payload.Length < 12 + dataLen)
            return;

        var data = payload.Slice(12, dataLen);

        if (type == WskNativeHostProtocol.EventType.TcpReceive)
            _eventHandler?.OnTcpReceive(id, data);
        else
            _eventHandler?.OnTcpSend(id, data);
    }

    private void HandleUdpConnEvent(WskNativeHostProtocol.EventType type, ReadOnlySpan<byte> payload)
    {
        // Needs at least 42 bytes: id 8, pid 4, family 2 at offset 12 and a 28-byte local address
        // at 14. Unlike the connect request, this layout has no flag field.
        if (payload.Length < 8 + 4 + 2 + 28)
            return;

        var id = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var processId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8));
        var ipFamily = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(12));
        var localAddr = payload.Slice(14, 28);

        if (type == WskNativeHostProtocol.EventType.UdpCreated)
            _eventHandler?.OnUdpCreated(id, processId, ipFamily, localAddr);
        else
            _eventHandler?.OnUdpClosed(id, processId, ipFamily, localAddr);
    }

    private void HandleUdpConnectRequest(ReadOnlySpan<byte> payload)
    {
        // The minimum is 74 bytes: the flag comes before the pid, as in the TCP events, with
        // addresses at offsets 18 and 46.
        if (payload.Length < 8 + 4 + 4 + 2 + 28 + 28)
            return;

        var id = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var filteringFlag = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8));
        var processId = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(12));
        var ipFamily = BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(16));
        var localAddr = payload.Slice(18, 28);
        var remoteAddr = payload.Slice(46, 28);

        // Argument order differs from the TCP callbacks, with the flag passed before the pid.
        _eventHandler?.OnUdpConnectRequest(id, filteringFlag, processId, ipFamily, localAddr, remoteAddr);
    }

    private void HandleUdpDataEvent(WskNativeHostProtocol.EventType type, ReadOnlySpan<byte> payload)
    {
        // Layout mirrors UdpPostSend: id, 28-byte address, data length at 36, data at 40, then an
        // options length and options. For 20 data bytes and 8 option bytes, the options length
        // sits at 60, the options at 64 to 71, and at least 72 bytes are needed.
        if (payload.Length < 8 + 28 + 4)
            return;

        var id = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        var remoteAddr = payload.Slice(8, 28);
        var dataLen = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(36));

        if (payload.Length < 40 + dataLen + 4)
            return;

        var data = dataLen > 0 ? payload.Slice(40, dataLen) : ReadOnlySpan<byte>.Empty;
        var optLen = BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(40 + dataLen));

        if (payload.Length < 40 + dataLen + 4 + optLen)
            return;

        var options = payload.Slice(44 + dataLen, optLen);

        // The callbacks take options before data, which is the reverse of their order on the wire.
        if (type == WskNativeHostProtocol.EventType.UdpReceive)
            _eventHandler?.OnUdpReceive(id, remoteAddr, options, data);
        else
            _eventHandler?.OnUdpSend(id, remoteAddr, options, data);
    }

    /// <summary>
    /// Set only after Dispose has sent Shutdown, because SendCommand drops frames once this is
    /// true.
    /// </summary>
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        // Cancelling first stops the read loop at the next frame boundary and ends any pending
        // waits in StartAsync or InitAsync.
        _cts.Cancel();
        try
        {
            Shutdown();
        }
        catch { }
        _disposed = true;

        try
        {
            _writer?.Dispose();
            _reader?.Dispose();
        }
        catch { }

        try
        {
            // Gives the host 3 seconds to exit after Shutdown before killing it.
            if (_process != null && !_process.HasExited)
            {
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

/// <summary>
/// Callbacks run on the read thread, and every span points into a reused buffer, so implementations
/// must copy what they keep. Address arguments are fixed 28-byte slots.
/// </summary>
public interface IWskNativeHostEventHandler
{
    void OnTcpConnectRequest(ulong id, uint processId, byte direction, ushort ipFamily, ReadOnlySpan<byte> localAddress, ReadOnlySpan<byte> remoteAddress, uint filteringFlag);
    void OnTcpConnected(ulong id, uint processId, byte direction, ushort ipFamily, ReadOnlySpan<byte> localAddress, ReadOnlySpan<byte> remoteAddress, uint filteringFlag);
    void OnTcpClosed(ulong id, uint processId, byte direction, ushort ipFamily, ReadOnlySpan<byte> localAddress, ReadOnlySpan<byte> remoteAddress, uint filteringFlag);
    void OnTcpReceive(ulong id, ReadOnlySpan<byte> data);
    void OnTcpSend(ulong id, ReadOnlySpan<byte> data);
    void OnUdpCreated(ulong id, uint processId, ushort ipFamily, ReadOnlySpan<byte> localAddress);
    void OnUdpConnectRequest(ulong id, uint filteringFlag, uint processId, ushort ipFamily, ReadOnlySpan<byte> localAddress, ReadOnlySpan<byte> remoteAddress);
    void OnUdpClosed(ulong id, uint processId, ushort ipFamily, ReadOnlySpan<byte> localAddress);
    void OnUdpReceive(ulong id, ReadOnlySpan<byte> remoteAddress, ReadOnlySpan<byte> options, ReadOnlySpan<byte> data);
    void OnUdpSend(ulong id, ReadOnlySpan<byte> remoteAddress, ReadOnlySpan<byte> options, ReadOnlySpan<byte> data);
    void OnError(string message);
}
