using System.IO.Ports;

namespace WelriLix.Services;

/// <summary>
/// Serial port service built on System.IO.Ports.SerialPort.
/// </summary>
public partial class SerialPortService : ITimingTransport, IDisposable
{
    private SerialPort? _port;
    /// <summary>
    /// ProcessBuffer reads and trims _buffer without taking _lock, so it must run while the lock is
    /// held.
    /// </summary>
    private readonly List<byte> _buffer = new();
    private readonly object _lock = new();
    private string _currentPortName = string.Empty;

    // Current connection state, re-read by settings/strip/control-bar UIs.
    private SerialConnectionState _state;

    // Watchdog that polls IsOpen — set by Open() and cleared by Close(). Catches
    // cases where the underlying device disappears without raising an event
    // (USB unplug, driver crash, sleep/hibernate resume). The 1-Hz cadence is
    // cheap and only active while the user has claimed to be connected.
    private System.Threading.Timer? _watchdog;

    // Reconnect plumbing — only running while we're Reconnecting.
    private System.Threading.CancellationTokenSource? _reconnectCts;
    /// <summary>
    /// Volatile because the timer thread and the reconnect task read these outside any lock.
    /// </summary>
    private volatile bool _reconnectInFlight;
    private volatile bool _disposed;

    /// <summary>
    /// Reconnect back-off ladder in milliseconds. Stays at 15s once exhausted
    /// rather than stopping, so a transient cable glitch or a slow USB-serial
    /// adapter wake-up still recovers automatically. Exposed as a property so
    /// callers can tighten it for shop testing if needed.
    /// </summary>
    public int[] ReconnectDelaysMs { get; set; } = new[] { 1000, 2000, 5000, 10000, 15000 };

    /// <summary>If false, an unexpected drop leaves the port closed until the user reconnects manually.</summary>
    public bool AutoReconnect { get; set; } = true;

    public event Action<byte[]>? DataReceived;
    public event Action<byte[]>? RawDataReceived;
    /// <summary>
    /// Fires for every byte array actually put on the wire by <see cref="Write"/>,
    /// after it has been successfully written to the port. Lets the UI tap the
    /// finish controller's commands (e.g. the 8..1 tree countdown digits) for a
    /// sequence readout without re-implementing the send path.
    /// </summary>
    public event Action<byte[]>? DataSent;
    public event Action<string>? Error;
    public event Action<SerialConnectionState>? ConnectionStateChanged;
    public bool IsOpen => _port?.IsOpen ?? false;
    public string PortName => _port?.PortName ?? "- none -";

    public SerialConnectionState ConnectionState => _state;

    string ITimingTransport.EndpointName => PortName;

    public bool Open(string portName)
    {
        Close(); // Close any existing connection cleanly before opening a new one.
        _currentPortName = portName; // Captured for auto-reconnect attempts.

        if (TryOpenInternal(portName, out var failureReason))
        {
            SetState(SerialConnectionState.Connected);
            StartWatchdog();
            return true;
        }

        AppLogger.Warning("SerialPort", $"Failed to open {portName}: {failureReason}");
        Error?.Invoke($"Failed to open {portName}: {failureReason}");
        return false;
    }

    /// <summary>
    /// Creates + opens a SerialPort handle and wires the events. Used by both
    /// the user-initiated <see cref="Open"/> and the background reconnect loop
    /// so the wiring stays in one place.
    /// </summary>
    private bool TryOpenInternal(string portName, out string failureReason)
    {
        try
        {
            // Line settings are fixed at 9600 8N1 whatever port is asked for. A write stalled past
            // 500 ms throws, and Write then handles it as a lost device.
            _port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One)
            {
                ReadBufferSize = 2000,
                WriteBufferSize = 2000,
                ReadTimeout = 500,
                WriteTimeout = 500,
                DtrEnable = true,
                RtsEnable = true
            };
            _port.DataReceived += OnSerialDataReceived;
            _port.ErrorReceived += OnSerialError;
            _port.Open();
            // Dropping bytes queued before this session and clearing _buffer keeps a stale partial
            // frame from prefixing the first packet.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
            lock (_lock) _buffer.Clear();

            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            failureReason = ex.Message;
            // Disposing and nulling the half-open port leaves no handle behind, so the next
            // attempt starts from scratch.
            try { _port?.Dispose(); }
            catch (Exception disposeEx) { AppLogger.Warning("SerialPort", "Failed to dispose the half-open port after a failed Open — the COM port handle may stay locked", disposeEx); }
            _port = null;
            return false;
        }
    }

    public void Close()
    {
        StopWatchdog();
        CancelReconnect();

        if (_port != null)
        {
            // Unsubscribing first means the closing port cannot call back into this instance.
            _port.DataReceived -= OnSerialDataReceived;
            _port.ErrorReceived -= OnSerialError;
            if (_port.IsOpen)
            {
                try { _port.Close(); }
                catch (Exception ex) { AppLogger.Warning("SerialPort", $"Error closing port {_port.PortName}", ex); }
            }

            // Dispose regardless of IsOpen: an open-but-faulted port still holds
            // the OS handle, and on some stacks Close() throws while the object
            // stays referenced.
            try { _port.Dispose(); }
            catch (Exception ex) { AppLogger.Warning("SerialPort", "Failed to dispose the port during Close — the COM port handle may stay locked", ex); }
            _port = null;
        }

        lock (_lock)
        {
            _buffer.Clear();
        }

        SetState(SerialConnectionState.Disconnected);
    }

    public void Write(byte[] data)
    {
        // Use IsOpen, not null-check, so a port whose handle dies without a
        // watchdog tick (USB unplug between ticks) doesn't silently drop bytes.
        if (_port?.IsOpen != true)
        {
            AppLogger.Warning("SerialPort", $"TX dropped (port not open): {BitConverter.ToString(data)}");
            return;
        }
        try
        {
            AppLogger.Info("SerialPort", $"TX: {BitConverter.ToString(data)}");
            _port.Write(data, 0, data.Length);
            // Raised only after the bytes are on the wire, so listeners observe
            // actually-sent commands (not drops).
            DataSent?.Invoke(data);
        }
        catch (Exception ex)
        {
            AppLogger.Warning("SerialPort", $"Write error on {_currentPortName}", ex);
            Error?.Invoke($"Write error: {ex.Message}");
            // A device-gone write here means the port handle has already been
            // invalidated; drive the same auto-reconnect path the watchdog uses.
            HandleIoFailure("write");
        }
    }

    public void WriteCommand(string command)
    {
        Write(Helpers.EncodingHelper.CrcGen(command));
    }

    public static string[] GetAvailablePorts() => SerialPort.GetPortNames();

    private void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            var port = _port;
            if (port == null || !port.IsOpen) return;
            var chunk = new byte[port.BytesToRead];
            if (chunk.Length == 0) return;
            int n = port.Read(chunk, 0, chunk.Length);
            if (n < chunk.Length) Array.Resize(ref chunk, n);
            RawDataReceived?.Invoke(chunk);
            lock (_lock)
            {
                _buffer.AddRange(chunk);
                ProcessBuffer();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning("SerialPort", $"Read failed on {_currentPortName}", ex);
            Error?.Invoke("Read error: " + ex.Message);
        }
    }

    private void ProcessBuffer()
    {
        while (true)
        {
            var crIdx = _buffer.IndexOf(0x0D);
            if (crIdx < 0) break;

            var packet = _buffer.GetRange(0, crIdx + 1).ToArray();
            _buffer.RemoveRange(0, crIdx + 1);

            // A lone CR gives a one-byte packet, which is dropped.
            if (packet.Length < 2) continue;

            // 3-byte frames (firmware 0xf4 status replies / error packets) and
            // lane packets (0x40) carry NO CRC — route them straight to the
            // handler. Only 0xf4/0xf5 frames are CRC-checked; anything else
            // passes straight through.
            var isUnchecked = (packet.Length == 3 && packet[0] == 0xf4 && packet[1] is (byte)'6' or (byte)'C' or (byte)'P' or (byte)'V' or (byte)'Z')
                           || (packet.Length == 3 && (packet[0] & 0xC0) == 0x40 && (packet[1] & 0xC0) == 0x40); // LaneReading: two framed bytes, no CRC
            var isF4OrF5Frame = packet[0] == 0xf4 || packet[0] == 0xf5;
            // Only frames starting 0xf4 or 0xf5 that are outside the unchecked set are
            // CRC-checked; everything else is delivered as is.
            if (isUnchecked || !isF4OrF5Frame || Helpers.EncodingHelper.CheckCrc(packet))
            {
                DataReceived?.Invoke(packet);
            }
            else if (packet[0] != 0xf4 || packet[1] != 0x57)
            {
                // CRC mismatch — logged and reported, except for race display
                // packets (0xf4 0x57), which are dropped silently.
                var hex = BitConverter.ToString(packet).Replace('-', ' ');
                AppLogger.Warning("SerialPort", $"CRC failed ({packet.Length}B): {hex}");
                Error?.Invoke($"CRC failed: {packet.Length} bytes, prefix=0x{packet[0]:X2} cmd=0x{packet[1]:X2}");
            }
        }

        // This runs after every CR-terminated packet has been taken, so what remains holds no CR.
        // Past 4000 bytes the oldest are cut to leave 2000 (4500 pending drops 2500), and the next
        // packet may start mid-frame.
        if (_buffer.Count > 4000)
            _buffer.RemoveRange(0, _buffer.Count - 2000);
    }

    private void OnSerialError(object sender, SerialErrorReceivedEventArgs e)
    {
        AppLogger.Warning("SerialPort", $"Serial hardware error on {_currentPortName}: {e.EventType}");
        Error?.Invoke($"Serial error: {e.EventType}");
    }

    // ------------------------------------------------------------------
    // Disconnect detection + auto-reconnect.
    // ------------------------------------------------------------------

    private void StartWatchdog()
    {
        StopWatchdog();
        if (_disposed) return;
        // The first tick comes one second after start, then one every second, on a pool thread.
        _watchdog = new System.Threading.Timer(WatchdogTick, null, dueTime: 1000, period: 1000);
    }

    private void StopWatchdog()
    {
        _watchdog?.Dispose();
        _watchdog = null;
    }

    private void WatchdogTick(object? state)
    {
        if (_disposed) return;
        // The watchdog keeps ticking through a reconnect; this check keeps it idle until the loop
        // sets Connected again.
        if (_state != SerialConnectionState.Connected) return;
        // A null port has already been torn down, so only a handle that still exists but reports
        // closed counts as a drop.
        if (_port == null || _port.IsOpen) return;

        AppLogger.Warning("SerialPort", $"Watchdog: {_currentPortName} is no longer open");
        HandleIoFailure("watchdog");
    }

    /// <summary>
    /// Called from the watchdog or a write failure. Tears down the dead port
    /// handle and kicks off background reconnect attempts.
    /// </summary>
    private void HandleIoFailure(string source)
    {
        // With AutoReconnect off, this closes the dead port and reports Disconnected. The
        // in-flight flag stops a watchdog tick and a failed write from starting two loops.
        if (_disposed) return;
        if (!AutoReconnect) { Close(); return; }
        if (_reconnectInFlight) return;
        if (string.IsNullOrEmpty(_currentPortName)) return;

        _reconnectInFlight = true;
        _reconnectCts = new System.Threading.CancellationTokenSource();
        var token = _reconnectCts.Token;

        // Mark the state as Reconnecting BEFORE we kill the port — otherwise the
        // watchdog ticks at 1 Hz and fires another HandleIoFailure the moment we
        // null the port while _state is still Connected.
        SetState(SerialConnectionState.Reconnecting);

        // Tear the dead port down (so subsequent writes don't silently race
        // the reconnect), but leave our _state at Reconnecting for the whole
        // reconnect loop instead of flipping through Connected → Disconnected.
        try
        {
            if (_port != null)
            {
                _port.DataReceived -= OnSerialDataReceived;
                _port.ErrorReceived -= OnSerialError;
                try { _port.Close(); } catch { }
                try { _port.Dispose(); } catch { }
                _port = null;
            }
        }
        catch { }

        // The loop runs on the thread pool, so a failing Write returns at once.
        _ = Task.Run(() => ReconnectLoop(source, token));
    }

    private async Task ReconnectLoop(string source, System.Threading.CancellationToken token)
    {
        try
        {
            var attempt = 0;
            while (!token.IsCancellationRequested && !_disposed)
            {
                // Attempt n waits ReconnectDelaysMs[min(n, last)]: 1, 2, 5, 10 and 15 s, then 15 s
                // from then on. The array is read on each pass and must not be empty, or the index
                // becomes -1 and the loop ends in its catch.
                var idx = Math.Min(attempt, ReconnectDelaysMs.Length - 1);
                var delayMs = ReconnectDelaysMs[idx];
                Error?.Invoke($"Connection lost ({source}) — reconnecting to {_currentPortName} in {delayMs / 1000}s (attempt {attempt + 1})");

                try { await Task.Delay(delayMs, token); }
                catch (OperationCanceledException) { return; }

                // Close or Dispose may have cancelled during the wait.
                if (token.IsCancellationRequested || _disposed) return;

                if (TryOpenInternal(_currentPortName, out var failureReason))
                {
                    AppLogger.Info("SerialPort", $"Reconnected to {_currentPortName} after {attempt + 1} attempt(s)");
                    Error?.Invoke($"Reconnected to {_currentPortName}");
                    SetState(SerialConnectionState.Connected);
                    // StartWatchdog replaces the timer that kept ticking during the reconnect.
                    StartWatchdog();
                    return;
                }

                AppLogger.Debug("SerialPort", $"Reconnect attempt {attempt + 1} to {_currentPortName} failed: {failureReason}");
                attempt++;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("SerialPort", "Reconnect loop crashed", ex);
        }
        finally
        {
            // Cleared on every exit, including cancellation and a crash.
            _reconnectInFlight = false;
        }
    }

    private void CancelReconnect()
    {
        _reconnectCts?.Cancel();
        _reconnectCts?.Dispose();
        _reconnectCts = null;
        // Cleared here as well, so a later failure can start a new loop without waiting for the
        // cancelled loop's finally.
        _reconnectInFlight = false;
    }

    private void SetState(SerialConnectionState newState)
    {
        // Fires only on a change, on whichever thread made it (caller, timer or reconnect task),
        // so UI handlers must marshal.
        if (_state == newState) return;
        _state = newState;
        ConnectionStateChanged?.Invoke(newState);
    }

    public void Dispose()
    {
        // Set before Close so that watchdog ticks and the reconnect loop stop acting during
        // teardown.
        _disposed = true;
        Close();
        GC.SuppressFinalize(this);
    }
}
