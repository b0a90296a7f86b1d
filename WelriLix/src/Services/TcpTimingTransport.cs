/*
 * Keeps one TCP connection to a host:port endpoint, reads from it on a background task and splits
 * the bytes into CR-terminated messages. Open parses the endpoint, connects with a three-second
 * wait, sets the state to Connected and starts the read loop, while Close and Dispose tear all of
 * this down. Each incoming chunk goes out raw through RawDataReceived, then is appended under a
 * lock to a shared buffer and framed, and only messages that match a fixed pattern or pass a CRC
 * check are raised through DataReceived. A read error, write error or remote close hands off to a
 * reconnect supervisor, which retries on a back-off schedule from a background task until it
 * connects, is cancelled or the object is disposed.
 */
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using WelriLix.Helpers;

namespace WelriLix.Services;

/// <summary>
/// TCP ITimingTransport for NetComm-bridged MYLAPS BR2s (serverwrap setups). Endpoint
/// format is "host:port", typically "192.168.123.60:13001". The transport opens a
/// single TcpClient and runs an async read loop on its NetworkStream — same lifetime
/// contract as the serial transport, just without the per-port HookUpSerialPort wiring.
///
/// Why not SerialPort: TimingInterface.HookUpSerialPort takes a System.IO.Ports.SerialPort
/// and wires DataReceived. Bolting "fake serial" on top (e.g. wrapping TcpClient inside
/// a SerialPort subclass) is fragile and ends up looking like real serial hardware to
/// downstream code. Cleaner: protocol-level abstraction with two implementations.
/// </summary>
public sealed class TcpTimingTransport : ITimingTransport, IDisposable
{
    /// <summary>
    /// Replaced on every successful connect and set to null on close or failure; the read loop
    /// keeps its own copies, so replacing these does not change the stream an already-running loop
    /// reads.
    /// </summary>
    private TcpClient? _client;
    private NetworkStream? _stream;
    /// <summary>
    /// Bytes received but not yet ended by a CR; every access goes through _lock.
    /// </summary>
    private readonly List<byte> _buffer = new();
    private readonly object _lock = new();
    private SerialConnectionState _state = SerialConnectionState.Disconnected;

    /// <summary>
    /// Cancels the current read loop; _reconnectCts does the same for a pending reconnect loop.
    /// </summary>
    private CancellationTokenSource? _readCts;
    private CancellationTokenSource? _reconnectCts;
    /// <summary>
    /// Stops HandleIoFailure from starting a second reconnect loop; both the loop's finally block
    /// and CancelReconnect clear it.
    /// </summary>
    private volatile bool _reconnectInFlight;
    private volatile bool _disposed;
    /// <summary>
    /// The endpoint text from the last Open that parsed; the reconnect loop parses it again, and
    /// when it is empty HandleIoFailure does not reconnect.
    /// </summary>
    private string _currentEndpoint = string.Empty;

    /// <summary>
    /// Milliseconds indexed by attempt number and clamped to the last entry, so with the defaults
    /// the waits are 1s, 2s, 5s, 10s and then 15s for every later attempt.
    /// </summary>
    public int[] ReconnectDelaysMs { get; set; } = new[] { 1000, 2000, 5000, 10000, 15000 };
    public bool AutoReconnect { get; set; } = true;

    public event Action<byte[]>? DataReceived;
    public event Action<byte[]>? RawDataReceived;
    public event Action<byte[]>? DataSent;
    public event Action<string>? Error;
    public event Action<SerialConnectionState>? ConnectionStateChanged;

    /// <summary>
    /// Reads the socket's own flag, so it can be false while ConnectionState says Reconnecting.
    /// </summary>
    public bool IsOpen => _client?.Connected == true;
    public string EndpointName => string.IsNullOrEmpty(_currentEndpoint) ? "- none -" : _currentEndpoint;
    public SerialConnectionState ConnectionState => _state;

    public bool Open(string endpoint)
    {
        // Closing first cancels any read loop or pending reconnect and drops the old socket before
        // the new endpoint is used.
        Close();

        if (!TryParseEndpoint(endpoint, out var host, out var port, out var error))
        {
            AppLogger.Warning("TcpTransport", $"Bad endpoint '{endpoint}': {error}");
            Error?.Invoke($"Bad endpoint '{endpoint}': {error}");
            return false;
        }

        _currentEndpoint = endpoint;
        if (!TryConnectInternal(host, port, out var failureReason))
        {
            AppLogger.Warning("TcpTransport", $"Failed to connect to {endpoint}: {failureReason}");
            Error?.Invoke($"Failed to connect to {endpoint}: {failureReason}");
            return false;
        }

        // Only a successful connect reaches Connected; a failed Open stays Disconnected from the
        // Close above.
        SetState(SerialConnectionState.Connected);
        StartReadLoop();
        return true;
    }

    /// <summary>
    /// Inner connect helper used by both the initial Open and the reconnect loop.
    /// Returns false with a reason on any failure; never throws across the boundary
    /// because we want the synchronous caller to see a clean bool + reason.
    /// </summary>
    private bool TryConnectInternal(string host, int port, out string failureReason)
    {
        try
        {
            // NoDelay turns off Nagle batching, so short frames are sent at once instead of
            // waiting to be combined.
            _client = new TcpClient { NoDelay = true };
            var connectTask = _client.ConnectAsync(host, port);
            // Synchronous wait with a short timeout so a dead bridge yields a clean error
            // instead of blocking the caller for long.
            if (!connectTask.Wait(TimeSpan.FromSeconds(3)))
            {
                try { _client.Close(); } catch { }
                _client = null;
                failureReason = "connect timeout (3s)";
                return false;
            }
            // A connect that ends within the timeout can still have failed; the base exception's
            // message becomes the reason.
            if (connectTask.IsFaulted)
            {
                try { _client.Close(); } catch { }
                _client = null;
                failureReason = connectTask.Exception?.GetBaseException().Message ?? "connect faulted";
                return false;
            }

            // Clearing the buffer on each successful connect drops any partial message left from
            // the previous connection.
            _stream = _client.GetStream();
            lock (_lock) { _buffer.Clear(); }
            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            failureReason = ex.Message;
            try { _client?.Close(); } catch { }
            _client = null;
            _stream = null;
            return false;
        }
    }

    public void Close()
    {
        StopReadLoop();
        CancelReconnect();

        if (_stream != null)
        {
            try { _stream.Close(); } catch { }
            _stream = null;
        }
        if (_client != null)
        {
            try { _client.Close(); } catch { }
            _client = null;
        }
        lock (_lock) { _buffer.Clear(); }
        SetState(SerialConnectionState.Disconnected);
    }

    public void Write(byte[] data)
    {
        // The stream is copied to a local so the null check and the write use the same object.
        var s = _stream;
        if (s == null || _client?.Connected != true)
        {
            AppLogger.Warning("TcpTransport", $"TX dropped (not connected): {BitConverter.ToString(data)}");
            return;
        }
        try
        {
            AppLogger.Info("TcpTransport", $"TX: {BitConverter.ToString(data)}");
            s.Write(data, 0, data.Length);
            // Raised only after the stream write returns without throwing.
            DataSent?.Invoke(data);
        }
        catch (Exception ex)
        {
            AppLogger.Warning("TcpTransport", $"Write error on {_currentEndpoint}", ex);
            Error?.Invoke("Write error: " + ex.Message);
            // A failed write counts as a lost connection and may start a reconnect.
            HandleIoFailure("write");
        }
    }

    // ---------------- read loop ------------------------------------------

    private void StartReadLoop()
    {
        // Stopping first leaves one loop tied to the current stream; a disposed transport starts
        // none.
        StopReadLoop();
        if (_disposed) return;
        _readCts = new CancellationTokenSource();
        var token = _readCts.Token;
        // The task is not awaited; the loop reports its own failures through events and
        // HandleIoFailure.
        _ = Task.Run(() => ReadLoop(token));
    }

    private void StopReadLoop()
    {
        _readCts?.Cancel();
        _readCts?.Dispose();
        _readCts = null;
    }

    private async Task ReadLoop(CancellationToken token)
    {
        // Works on the client and stream captured here; a reconnect replaces the fields and starts
        // a new loop with the new pair.
        var localClient = _client;
        var localStream = _stream;
        if (localClient == null || localStream == null) return;

        var buf = new byte[4096];
        // Leaving through this condition (cancellation, a disconnected socket or an unreadable
        // stream) returns without calling HandleIoFailure.
        while (!token.IsCancellationRequested && localClient.Connected && localStream.CanRead)
        {
            int n;
            try
            {
                n = await localStream.ReadAsync(buf.AsMemory(0, buf.Length), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // The when filter lets only failures that occur while the token is still live
                // reach this handler and the reconnect logic.
                AppLogger.Warning("TcpTransport", $"Read loop error on {_currentEndpoint}", ex);
                Error?.Invoke("Read loop error: " + ex.Message);
                HandleIoFailure("read");
                return;
            }
            // 0 bytes from ReadAsync = remote closed the TCP stream cleanly; treat it
            // the same as a fatal exception.
            if (n <= 0)
            {
                if (!token.IsCancellationRequested)
                {
                    AppLogger.Warning("TcpTransport", $"Remote {_currentEndpoint} closed the connection");
                    Error?.Invoke($"Remote {_currentEndpoint} closed the connection");
                    HandleIoFailure("remote-close");
                }
                return;
            }

            // The chunk is copied out of the reused 4096-byte read buffer so subscribers and
            // _buffer never see it overwritten by the next read.
            var chunk = new byte[n];
            Buffer.BlockCopy(buf, 0, chunk, 0, n);
            RawDataReceived?.Invoke(chunk);

            // ProcessBuffer runs inside the lock, so DataReceived and Error handlers raised from
            // it run while _lock is held.
            lock (_lock)
            {
                _buffer.AddRange(chunk);
                ProcessBuffer();
            }
        }
    }

    /// <summary>
    /// Must run with _lock held. Cuts complete messages, each including its CR, from the front of
    /// _buffer; for example bytes 41 42 0D 43 yield one message 41 42 0D and leave 43 waiting for
    /// more data.
    /// </summary>
    private void ProcessBuffer()
    {
        while (true)
        {
            var cr = _buffer.IndexOf((byte)'\r');
            if (cr < 0) break;

            var msg = _buffer.GetRange(0, cr + 1).ToArray();
            _buffer.RemoveRange(0, cr + 1);

            // A message shorter than two bytes, such as a lone CR, is dropped without any event.
            if (msg.Length < 2) continue;

            // A three-byte message made of 0xF4, one of the five listed bytes, and the CR passes
            // without a CRC check.
            var isSingleCharAck = msg.Length == 3
                && msg[0] == 0xF4
                && (msg[1] == 0x36 || msg[1] == 0x43 || msg[1] == 0x50
                    || msg[1] == 0x56 || msg[1] == 0x5A);
            // Also passes without a CRC check: a three-byte message whose first two bytes both lie
            // in 0x40 to 0x7F (top bits 01).
            var isPeerIdAnnouncement = msg.Length == 3
                && (msg[0] & 0xC0) == 0x40
                && (msg[1] & 0xC0) == 0x40;
            // A message starting 0xF4 0x57 that fails the CRC is dropped silently instead of being
            // reported as a CRC error.
            var isWrapHandshakeLine = msg[0] == 0xF4 && msg[1] == 0x57;

            if (isSingleCharAck || isPeerIdAnnouncement || EncodingHelper.CheckCrc(msg))
            {
                DataReceived?.Invoke(msg);
            }
            else if (!isWrapHandshakeLine)
            {
                Error?.Invoke($"CRC failed: {msg.Length} bytes, prefix=0x{msg[0]:X2} cmd=0x{msg[1]:X2}");
            }
        }

        // without a CR the buffer would grow unbounded; drop the oldest bytes
        if (_buffer.Count > 4000)
        {
            // With more than 4000 bytes waiting and no CR, all but the newest 2000 are dropped;
            // for example 4100 bytes shrink to their last 2000.
            _buffer.RemoveRange(0, _buffer.Count - 2000);
        }
    }

    // ---------------- reconnect supervisor -------------------------------

    private void HandleIoFailure(string source)
    {
        // A disposed transport, AutoReconnect off, a reconnect already running or no stored
        // endpoint each leave the connection down without retrying.
        if (_disposed) return;
        if (!AutoReconnect) return;
        if (_reconnectInFlight) return;
        if (string.IsNullOrEmpty(_currentEndpoint)) return;

        // Set before the loop task is queued so later failures return at the guard above.
        _reconnectInFlight = true;
        _reconnectCts = new CancellationTokenSource();
        var token = _reconnectCts.Token;
        SetState(SerialConnectionState.Reconnecting);

        try
        {
            // The old socket is closed and nulled so Write drops data and IsOpen reports false
            // until a reconnect succeeds.
            StopReadLoop();
            try { _stream?.Close(); } catch { }
            try { _client?.Close(); } catch { }
            _stream = null;
            _client = null;
        }
        catch { }

        _ = Task.Run(() => ReconnectLoop(source, token));
    }

    private async Task ReconnectLoop(string source, CancellationToken token)
    {
        try
        {
            if (!TryParseEndpoint(_currentEndpoint, out var host, out var port, out _))
            {
                Error?.Invoke($"Cannot reconnect — endpoint '{_currentEndpoint}' became unparseable");
                return;
            }

            int attempt = 0;
            while (!token.IsCancellationRequested && !_disposed)
            {
                var idx = Math.Min(attempt, ReconnectDelaysMs.Length - 1);
                var delaySec = ReconnectDelaysMs[idx];
                // delaySec holds the millisecond value; dividing by 1000 gives whole seconds for
                // the message, so 15000 shows as 15s.
                Error?.Invoke($"Connection lost ({source}) — reconnecting to {_currentEndpoint} in {delaySec/1000}s (attempt {attempt+1})");

                // The wait comes before every attempt, including the first, so the first retry
                // happens only after the first delay.
                try { await Task.Delay(delaySec, token); }
                catch (OperationCanceledException) { return; }
                // Checked again after the wait because Close or Dispose may have run during it.
                if (token.IsCancellationRequested || _disposed) return;

                if (TryConnectInternal(host, port, out var fail))
                {
                    AppLogger.Info("TcpTransport", $"Reconnected to {_currentEndpoint} after {attempt+1} attempt(s)");
                    // Success is also reported through Error, so subscribers to that event see
                    // that the connection has recovered.
                    Error?.Invoke($"Reconnected to {_currentEndpoint}");
                    SetState(SerialConnectionState.Connected);
                    StartReadLoop();
                    return;
                }
                AppLogger.Debug("TcpTransport", $"Reconnect attempt {attempt+1} to {_currentEndpoint} failed: {fail}");
                attempt++;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("TcpTransport", "Reconnect loop crashed", ex);
        }
        finally
        {
            // Cleared on every exit so a later failure can start a new loop.
            _reconnectInFlight = false;
        }
    }

    private void CancelReconnect()
    {
        // Cancelling ends a pending Task.Delay in the reconnect loop, which then returns.
        _reconnectCts?.Cancel();
        _reconnectCts?.Dispose();
        _reconnectCts = null;
        _reconnectInFlight = false;
    }

    private void SetState(SerialConnectionState newState)
    {
        // Raises the event only when the state actually changes.
        if (_state == newState) return;
        _state = newState;
        ConnectionStateChanged?.Invoke(newState);
    }

    /// <summary>
    /// Parse "host:port" with optional IPv6 brackets. Returns false for empty input.
    /// </summary>
    public static bool TryParseEndpoint(string endpoint, out string host, out int port, out string error)
    {
        host = string.Empty;
        port = 0;
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(endpoint))
        {
            error = "empty";
            return false;
        }

        // [ipv6]:port form
        if (endpoint.StartsWith('['))
        {
            // Example: "[::1]:13001" gives close=4, host "::1", and the port parsed from index 6
            // onward.
            var close = endpoint.IndexOf(']');
            if (close < 0 || close + 2 >= endpoint.Length || endpoint[close + 1] != ':')
            {
                error = "malformed IPv6 endpoint (expected [host]:port)";
                return false;
            }
            host = endpoint.Substring(1, close - 1);
            // Valid ports are 1 to 65535; anything else, or text that is not a number, fails.
            if (!int.TryParse(endpoint.AsSpan(close + 2), out port) || port <= 0 || port > 65535)
                return FailParse(out error, "port out of range");
            return true;
        }

        var colon = endpoint.LastIndexOf(':');
        if (colon <= 0 || colon == endpoint.Length - 1)
        {
            error = "expected host:port";
            return false;
        }
        host = endpoint.Substring(0, colon);
        if (!int.TryParse(endpoint.AsSpan(colon + 1), out port) || port <= 0 || port > 65535)
            return FailParse(out error, "port out of range");
        return true;
    }

    internal static bool FailParse(out string e, string msg)
    {
        e = msg;
        return false;
    }

    public void Dispose()
    {
        // Set before Close so StartReadLoop and the reconnect loop both refuse to go on after
        // disposal.
        _disposed = true;
        Close();
        GC.SuppressFinalize(this);
    }
}
