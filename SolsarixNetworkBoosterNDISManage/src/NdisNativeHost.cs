/*
 * Runs a native helper executable as a child process and talks to it through its redirected
 * standard input and output, using binary frames of a 4-byte little-endian total length (header
 * included), one type byte and a payload. Start launches the helper and starts ReadLoop on a
 * background task. It waits up to 10 seconds for Ready, then sends rules, an optional proxy token
 * and the Start command, and waits up to 30 seconds for StartResult; the two TaskCompletionSources
 * carry those events from the reader thread to the blocked caller. Writes are serialized by
 * _writeLock, and _stateLock guards the started and starting flags. KillProcess tears everything
 * down on each failure path, in Stop, and before a new launch.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using static Solsarix.Network.Booster.NDIS.Managed.NdisProtocol;

namespace Solsarix.Network.Booster.NDIS.Managed;

public class NdisNativeHost : IDisposable
{
    private Process? _process;
    private BinaryReader? _reader;
    private BinaryWriter? _writer;
    private readonly object _writeLock = new();
    private CancellationTokenSource _cts = new();
    private Task? _readTask;
    private bool _disposed;
    /// <summary>
    /// ReadLoop completes this with true on Ready, and Stop completes it with false; Start replaces
    /// it each time so an earlier result can't satisfy a new wait.
    /// </summary>
    private TaskCompletionSource<bool> _readyTcs = new();
    private TaskCompletionSource<(bool ok, string error)> _startResultTcs = new();
    private static readonly object s_logLock = new();
    private readonly object _stateLock = new();
    /// <summary>
    /// Set only after the helper reports a successful StartResult; cleared by Stop or by the helper
    /// exiting.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Marks an attempt in progress, so a concurrent Start returns false instead of launching a
    /// second helper.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Last rules JSON given; kept so UpdateRules with no argument can resend it.
    /// </summary>
    private string? _rulesJson;
    /// <summary>
    /// Latest value from TrafficReport, written with Interlocked.Exchange and read with
    /// Interlocked.Read so a 64-bit read is never torn.
    /// </summary>
    private long _traffic;
    /// <summary>
    /// Replaced whole by each StatisticsReport; "{}" until the first arrives.
    /// </summary>
    private string _statisticsJson = "{}";

    public long Traffic => Interlocked.Read(ref _traffic);
    public string StatisticsJson => _statisticsJson;
    public bool IsStarted { get { lock (_stateLock) return _started; } }

    /// <summary>
    /// Returns true at once if already started and false if another Start is running. Otherwise it
    /// blocks for up to about 40 seconds and returns true only when the helper reports success;
    /// every failure path kills the helper.
    /// </summary>
    public bool Start(string bearerToken, string echo, string? wintunDllPath = null, string? rulesJson = null, uint proxyToken = 0u)
    {
        lock (_stateLock)
        {
            if (_started) return true;
            if (_starting) return false;
            _starting = true;
        }

        try
        {
            // Fresh sources are created before the reader starts, so events from the new helper
            // complete these.
            _readyTcs = new TaskCompletionSource<bool>();
            _startResultTcs = new TaskCompletionSource<(bool ok, string error)>();

            // A helper that exited by itself is still held; it is released before the next one.
            KillProcess();
            // KillProcess has cancelled the old source, and a cancelled source can't be reused, so
            // a new one is made for the new read loop.
            _cts.Dispose();
            _cts = new CancellationTokenSource();

            var exePath = GetNativeHostPath();
            Log($"Start requested. baseDir={AppContext.BaseDirectory}, exePath={exePath}, tokenLen={bearerToken?.Length ?? 0}, echo={echo ?? ""}, customWintunPath={wintunDllPath ?? ""}");
            // GetNativeHostPath returns a path even when no candidate exists, so the missing file
            // is caught here.
            if (!File.Exists(exePath))
            {
                Log("Native host not found: " + exePath);
                return false;
            }

            // Input and output carry the frame protocol; standard error is only logged line by
            // line.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            _process = Process.Start(psi);
            if (_process == null)
            {
                Log("Failed to start Go process");
                return false;
            }

            _process.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                    Log("[STDERR] " + e.Data);
            };
            _process.BeginErrorReadLine();

            // Exited fires only because EnableRaisingEvents is set below; it just clears _started
            // so IsStarted turns false.
            _process.Exited += (s, e) =>
            {
                Log("Go process exited");
                lock (_stateLock) _started = false;
            };
            _process.EnableRaisingEvents = true;

            Log($"Go process started, PID={_process.Id}");

            var stream = _process.StandardOutput.BaseStream;
            // leaveOpen keeps disposing these wrappers from closing the pipes; the Process owns
            // them.
            _reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            _writer = new BinaryWriter(_process.StandardInput.BaseStream, Encoding.UTF8, leaveOpen: true);

            // The reader must be running before the wait, because only ReadLoop can complete
            // _readyTcs.
            _readTask = Task.Run(() => ReadLoop(_cts.Token), _cts.Token);

            var readyTask = _readyTcs.Task;
            Log("Waiting for Ready event from Go process");
            // If Stop completes the source with false meanwhile, Wait returns at once; the later
            // sends find no writer and are dropped, and the StartResult wait then reports
            // "stopped".
            if (!readyTask.Wait(TimeSpan.FromSeconds(10)))
            {
                Log($"Go process not ready within timeout. Process running: {_process != null && !_process.HasExited}, PID: {_process?.Id}");
                Thread.Sleep(100);
                KillProcess();
                return false;
            }
            Log("Ready event received");

            // Frames go out in this order: rules, then the optional proxy token, then Start.
            _rulesJson = rulesJson;
            SendRules();

            // Zero means no proxy token; the uint widens to the long SetToken takes.
            if (proxyToken != 0u)
            {
                SetToken(proxyToken);
                Log("Sent proxy token before Start");
            }

            SendStartCommand(bearerToken, echo, wintunDllPath ?? "");

            var startTask = _startResultTcs.Task;
            Log("Waiting for StartResult event from Go process");
            if (!startTask.Wait(TimeSpan.FromSeconds(30)))
            {
                Log("Start did not complete within timeout");
                KillProcess();
                return false;
            }

            var (ok, error) = startTask.Result;
            if (!ok)
            {
                Log("Start failed: " + error);
                KillProcess();
                return false;
            }

            lock (_stateLock) _started = true;
            Log("Started successfully");
            return true;
        }
        catch (Exception ex)
        {
            Log($"Start failed with exception: {ex}");
            KillProcess();
            return false;
        }
        finally
        {
            // Runs on every path, including exceptions, so a failed attempt never blocks later
            // ones.
            lock (_stateLock) _starting = false;
        }
    }

    /// <summary>
    /// Sends Shutdown, gives the helper 3 seconds to exit on its own, then KillProcess forces and
    /// releases it; errors from the send or wait are swallowed so KillProcess is always reached.
    /// </summary>
    public void Stop()
    {
        lock (_stateLock)
        {
            // Stop also ends an attempt still in progress. That Start clears _starting itself when
            // it returns, so no later Start runs beside it. A helper that exited by itself is
            // still released here.
            if (!_started && !_starting && _process == null) return;
            _started = false;
        }

        try
        {
            SendCommand(CommandType.Shutdown, ReadOnlySpan<byte>.Empty);
        }
        catch { }

        try
        {
            if (_process != null && !_process.HasExited)
                _process.WaitForExit(3000);
        }
        catch { }

        KillProcess();
        // A Start still waiting for the helper stops waiting; the helper is gone.
        _readyTcs.TrySetResult(false);
        _startResultTcs.TrySetResult((false, "stopped"));
        Log("Stopped");
    }

    /// <summary>
    /// Does nothing unless started. A null argument resends the stored JSON; a non-null one
    /// replaces it first, though an empty string is stored and then not sent.
    /// </summary>
    public void UpdateRules(string? rulesJson = null)
    {
        lock (_stateLock)
        {
            if (!_started) return;
        }
        try
        {
            if (rulesJson != null)
                _rulesJson = rulesJson;
            SendRules();
            Log("UpdateRules sent");
        }
        catch (Exception ex)
        {
            Log($"UpdateRules failed: {ex}");
        }
    }

    /// <summary>
    /// The payload is the 8-byte little-endian token. Like the other setters it doesn't check the
    /// started state and never throws; with no writer the frame is dropped.
    /// </summary>
    public void SetToken(long token)
    {
        try
        {
            var buf = new byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(buf, token);
            SendCommand(CommandType.SetToken, buf);
        }
        catch (Exception ex) { Log("SetToken failed: " + ex.Message); }
    }

    /// <summary>
    /// The 10-byte payload is the 2-byte channel then the 8-byte token at offset 2; channel 3
    /// starts it with 03 00.
    /// </summary>
    public void SetChannelToken(ushort channel, long token)
    {
        try
        {
            var buf = new byte[10];
            BinaryPrimitives.WriteUInt16LittleEndian(buf, channel);
            BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(2), token);
            SendCommand(CommandType.SetChannelToken, buf);
        }
        catch (Exception ex) { Log("SetChannelToken failed: " + ex.Message); }
    }

    /// <summary>
    /// The raw UTF-8 token with no length prefix; the frame length bounds it.
    /// </summary>
    public void SetRefreshToken(string bearerToken)
    {
        try
        {
            var buf = Encoding.UTF8.GetBytes(bearerToken);
            SendCommand(CommandType.SetRefreshToken, buf);
        }
        catch (Exception ex) { Log("SetRefreshToken failed: " + ex.Message); }
    }

    /// <summary>
    /// Frame layout: uint32 total length (5-byte header plus payload), type byte, payload. For
    /// SetToken that is 5 + 8 = 13, so 0D 00 00 00 10 followed by 8 token bytes. The lock stops
    /// frames from different threads interleaving; failures are logged, not thrown.
    /// </summary>
    private void SendCommand(CommandType type, ReadOnlySpan<byte> payload)
    {
        lock (_writeLock)
        {
            // After Dispose or KillProcess the frame is silently dropped.
            if (_disposed || _writer == null) return;
            var len = HeaderSize + payload.Length;
            Log($"SendCommand: type=0x{(byte)type:X2} payloadLen={payload.Length} totalLen={len}");
            try
            {
                _writer.Write((uint)len);
                _writer.Write((byte)type);
                if (payload.Length > 0) _writer.Write(payload);
                _writer.Flush();
                _process?.StandardInput.BaseStream.Flush();
                Log("SendCommand: sent successfully");
            }
            catch (Exception ex) { Log("SendCommand failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Three length-prefixed UTF-8 strings in order token, echo, wintun path, each a 4-byte
    /// little-endian byte count then its bytes; null encodes as empty. Token "ab" with empty echo
    /// and path gives 4 + 2 + 4 + 0 + 4 + 0 = 14 bytes.
    /// </summary>
    private void SendStartCommand(string bearerToken, string echo, string wintunDll)
    {
        var tokenBytes = Encoding.UTF8.GetBytes(bearerToken ?? "");
        var echoBytes = Encoding.UTF8.GetBytes(echo ?? "");
        var wintunBytes = Encoding.UTF8.GetBytes(wintunDll ?? "");
        Log($"Sending Start command. tokenLen={tokenBytes.Length}, echoLen={echoBytes.Length}, wintunPath={wintunDll ?? ""}");
        var payload = new byte[4 + tokenBytes.Length + 4 + echoBytes.Length + 4 + wintunBytes.Length];
        int off = 0;
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(off, 4), tokenBytes.Length);
        off += 4;
        tokenBytes.CopyTo(payload.AsSpan(off));
        off += tokenBytes.Length;
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(off, 4), echoBytes.Length);
        off += 4;
        echoBytes.CopyTo(payload.AsSpan(off));
        off += echoBytes.Length;
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(off, 4), wintunBytes.Length);
        off += 4;
        wintunBytes.CopyTo(payload.AsSpan(off));
        SendCommand(CommandType.Start, payload);
    }

    private void SendRules()
    {
        if (string.IsNullOrEmpty(_rulesJson))
        {
            Log("No rules JSON available, skipping SendRules");
            return;
        }

        Log($"Sending rules (len={_rulesJson.Length})");
        SendCommand(CommandType.SetRule, Encoding.UTF8.GetBytes(_rulesJson));
    }

    /// <summary>
    /// Reads frames until cancellation, end of stream or a bad header, and dispatches each through
    /// HandleEvent on this thread. Cancellation is only checked between frames; a blocked read ends
    /// when KillProcess disposes the reader, and the resulting exceptions end the loop quietly.
    /// </summary>
    private void ReadLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _reader != null)
            {
                var lenBuf = _reader.ReadBytes(HeaderSize);
                // ReadBytes returns fewer bytes only at end of stream, meaning the helper closed
                // its output.
                if (lenBuf.Length < HeaderSize) break;

                // Bytes 0D 00 00 00 10 give totalLen 13 and a TrafficReport with 8 payload bytes.
                var totalLen = BinaryPrimitives.ReadUInt32LittleEndian(lenBuf.AsSpan(0, 4));
                var evtType = (EventType)lenBuf[4];

                // Rejecting frames above MaxMessageSize keeps a corrupt length from making the loop
                // allocate or wait on a huge read; any bad header ends the loop, because the stream
                // can't be resynced.
                if (totalLen < HeaderSize || totalLen > MaxMessageSize)
                {
                    Log($"Invalid message length: {totalLen}");
                    break;
                }

                // The cast can't overflow, since totalLen was just bounded by MaxMessageSize.
                var payloadLen = (int)totalLen - HeaderSize;
                var payload = Array.Empty<byte>();
                if (payloadLen > 0)
                {
                    payload = _reader.ReadBytes(payloadLen);
                    if (payload.Length < payloadLen) break;
                }

                HandleEvent(evtType, payload);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { Log("Read error: " + ex.Message); }
    }

    /// <summary>
    /// Types without a case here, StopResult among them, are ignored.
    /// </summary>
    private void HandleEvent(EventType type, byte[] payload)
    {
        switch (type)
        {
            case EventType.StartResult:
                Log("Received StartResult event");
                HandleStartResult(payload);
                break;

            case EventType.Ready:
                Log("Received Ready event");
                _readyTcs.TrySetResult(true);
                break;

            case EventType.Error:
                HandleError(payload);
                break;

            case EventType.TrafficReport:
                // Shorter payloads are ignored, and bytes past the first 8 are not read.
                if (payload.Length >= 8)
                {
                    var val = (long)BinaryPrimitives.ReadUInt64LittleEndian(payload);
                    Interlocked.Exchange(ref _traffic, val);
                }
                break;

            case EventType.StatisticsReport:
                // No length check, so an empty payload leaves an empty string.
                _statisticsJson = Encoding.UTF8.GetString(payload);
                break;

            case EventType.Exiting:
                Log("Go process exiting");
                break;
        }
    }

    /// <summary>
    /// Status byte 0 means success and any other value failure. An optional error follows as an
    /// int32 length at offset 1 and UTF-8 text at offset 5, so 01 03 00 00 00 "bad" yields (false,
    /// "bad"); a non-positive or overlong length leaves the error empty.
    /// </summary>
    private void HandleStartResult(byte[] payload)
    {
        if (payload.Length < 1)
        {
            Log("StartResult payload was empty");
            // An empty payload counts as a failed start.
            _startResultTcs.TrySetResult((false, "empty start result"));
            return;
        }

        var ok = payload[0] == 0;
        string error = "";
        if (payload.Length >= 5)
        {
            var len = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(1, 4));
            if (payload.Length >= 5 + len && len > 0)
                error = Encoding.UTF8.GetString(payload, 5, len);
        }
        Log($"StartResult parsed. ok={ok}, error={error}");
        _startResultTcs.TrySetResult((ok, error));
    }

    /// <summary>
    /// Layout is an int32 length then UTF-8 text; a malformed payload is dropped without logging.
    /// </summary>
    private void HandleError(byte[] payload)
    {
        if (payload.Length >= 4)
        {
            var len = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0, 4));
            if (payload.Length >= 4 + len && len > 0)
            {
                var msg = Encoding.UTF8.GetString(payload, 4, len);
                Log("Error from Go: " + msg);
            }
        }
    }

    /// <summary>
    /// Can run repeatedly, since each step tolerates a member that is already null or disposed. It
    /// cancels the read loop, disposes writer and reader, kills the helper and waits up to 3
    /// seconds, then always disposes and clears _process.
    /// </summary>
    private void KillProcess()
    {
        Log("KillProcess invoked");
        try { _cts.Cancel(); } catch { }
        try { _writer?.Dispose(); _writer = null; } catch { }
        try { _reader?.Dispose(); _reader = null; } catch { }
        if (_process == null) return;
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(3000);
            }
        }
        catch { }
        finally
        {
            _process.Dispose();
            _process = null;
        }
    }

    /// <summary>
    /// Static, so every instance shares one file; s_logLock keeps lines from different threads and
    /// instances from interleaving. A failed file write is ignored, and Trace has already received
    /// the line.
    /// </summary>
    private static void Log(string message)
    {
        var line = "[NDIS] " + message;
        Trace.WriteLine(line);

        try
        {
            var formatted = DateTime.Now.ToString("O", CultureInfo.InvariantCulture)
                + " " + line + Environment.NewLine;
            lock (s_logLock)
            {
                File.AppendAllText(
                    Path.Combine(AppContext.BaseDirectory, "ndis-native-host.log"),
                    formatted,
                    Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picks the arm64 or x64 build by process architecture and looks beside the app, then in a
    /// native subfolder.
    /// </summary>
    private static string GetNativeHostPath()
    {
        var baseDir = AppContext.BaseDirectory;
        var fileName = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "pomelo-ndis-host-arm64.exe"
            : "pomelo-ndis-host-x64.exe";

        var candidates = new[]
        {
            Path.Combine(baseDir, fileName),
            Path.Combine(baseDir, "native", fileName)
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
                return candidate;
        }

        return candidates[0];
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Stop runs before _disposed is set, because SendCommand drops frames once it is true and
        // the Shutdown frame would be lost.
        Stop();
        _disposed = true;
        try { _cts.Dispose(); } catch { }
    }
}
