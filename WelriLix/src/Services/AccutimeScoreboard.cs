using System.Globalization;
using System.IO.Ports;
using System.Threading.Tasks;
using VelbeTia.Scoreboard;

namespace WelriLix.Services;

/// <summary>
/// Serial keyword feeder for an Accutime scoreboard. The device just reads
/// keywords off a serial port — there's no designed API. So this is a pure ASCII
/// keyword FEEDER: it takes the same derived <see cref="LaneSnapshot"/> the
/// Main Display shows and writes the keyword records for each lane.
///
/// Per lane we OPEN OUR OWN SerialPort on the port configured in Settings
/// (per-lane COM; default none).
///
/// Emit, per lane — every record ENDS WITH A CARRIAGE RETURN (\r):
///   left:  le{10000 × left elapsed }<cr>lm{10000 × left speed}<cr>
///          pd{1000 × left reaction}<cr>   (0001 = 0.0001 s / 0.1 mph / 0.001 s)
///   right: same with re / rm / sd — devices key off the letter prefix.
/// Empty readings send zeros (an idle lane shows all zeros). An unset port
/// skips cleanly.
/// </summary>
public sealed class AccutimeScoreboard : IDisposable
{
    /// <summary>
    /// Settings uses this text for "no port". IsValidComPort rejects it along with null, empty and
    /// whitespace.
    /// </summary>
    private const string NoComPort = "- none -";

    private readonly object _gate = new();
    private SerialPort? _left;
    private SerialPort? _right;
    private string _leftPort = NoComPort;
    private string _rightPort = NoComPort;
    private int _baud = 9600;
    /// <summary>
    /// Set once a lane with an unset port has been warned about, so Publish logs it only once.
    /// Configure resets it so a new setup warns again.
    /// </summary>
    private bool _diagLogged;
    private bool _disposed;

    /// <summary>(Re)apply the per-lane COM ports + baud. Any change closes the
    /// open ports; they reopen lazily on the next publish. A lane whose port is
    /// unset — the default — is skipped.</summary>
    public void Configure(string leftPort, string rightPort, int baud)
    {
        if (_disposed) return;
        lock (_gate)
        {
            // Unchanged settings return early, so reapplying them doesn't close and reopen working
            // ports. Port names are compared ignoring case, and baud must match exactly.
            if (string.Equals(_leftPort, leftPort, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_rightPort, rightPort, StringComparison.OrdinalIgnoreCase)
                && _baud == baud)
                return;
            // A null port becomes the "none" sentinel and that lane is skipped.
            _leftPort = leftPort ?? NoComPort;
            _rightPort = rightPort ?? NoComPort;
            _baud = baud;
            // Ports are closed here and reopened lazily by EmitPort on the next Publish with the
            // new name and baud.
            CloseLocked();
            _diagLogged = false;
        }
    }

    /// <summary>Emit both lanes from their own ports.</summary>
    public void Publish(LaneSnapshot left, LaneSnapshot right)
    {
        if (_disposed) return;
        lock (_gate)
        {
            // Both lanes are written under one lock, left first. An exception from the left port
            // leaves Publish before the right lane is written.
            EmitPort(ref _left, _leftPort, BuildLane(left, leftLane: true));
            EmitPort(ref _right, _rightPort, BuildLane(right, leftLane: false));
        }
    }

    private void EmitPort(ref SerialPort? port, string portName, string payload)
    {
        if (!IsValidComPort(portName))
        {
            if (!_diagLogged)
            {
                _diagLogged = true;
                AppLogger.Warning("Accutime",
                    "enabled but a lane port is unset (port='" + portName + "')");
            }
            return;
        }
        if (port == null)
        {
            // WriteTimeout is 1000 ms, so a stalled device throws instead of holding _gate
            // indefinitely.
            var opened = new SerialPort(portName, _baud) { WriteTimeout = 1000 };
            try { opened.Open(); }
            catch { opened.Dispose(); throw; }
            port = opened;
            AppLogger.Info("Accutime", $"serial opened {portName} @ {_baud} baud");
        }
        port.Write(payload);
    }

    /// <summary>Raw test send for the Settings diagnostic: writes
    /// <paramref name="payload"/> (optionally CR-terminated) to the given port.
    /// The write happens under the publish lock — when that port is already OPEN
    /// for a lane it writes THROUGH that port (no second handle on an OS-exclusive
    /// port).</summary>
    public void SendTest(string portName, int baud, string payload, bool appendCr)
    {
        if (_disposed || string.IsNullOrEmpty(payload)) return;
        if (!IsValidComPort(portName))
        {
            AppLogger.Warning("Accutime",
                "TEST send skipped — no port selected (port='" + portName + "')");
            return;
        }
        var text = appendCr ? payload + "\r" : payload;
        // Off the caller's thread: a synchronous port.Open() on a busy port
        // would block the caller. Fire-and-forget; the outcome is logged.
        Task.Run(() =>
        {
            // Taking _gate serializes the test with Publish and Configure, so it never writes
            // while a lane port is mid-write or closing.
            lock (_gate)
            {
                var shared = MatchOpenSerial(portName);
                try
                {
                    if (shared != null)
                        shared.Write(text);
                    else
                    {
                        // A temporary port uses the test's own baud, not the configured one, and
                        // is disposed after the write.
                        using var port = new SerialPort(portName, baud) { WriteTimeout = 1000 };
                        port.Open();
                        port.Write(text);
                        port.Close();
                    }
                    // Bytes are logged as hex pairs. For example, "AB" with a CR appended logs "3B
                    // [41 42 0D]".
                    var bytes = System.Text.Encoding.ASCII.GetBytes(text);
                    AppLogger.Info("Accutime", $"TEST → {portName} @ {baud}"
                        + (shared != null ? " (shared)" : "")
                        + $": {bytes.Length}B [{BitConverter.ToString(bytes).Replace('-', ' ')}]");
                }
                catch (Exception ex)
                {
                    AppLogger.Warning("Accutime", $"TEST send to {portName} failed: {ex.Message}");
                }
            }
        });
    }

    /// <summary>The currently-open lane serial port for <paramref name="portName"/> —
    /// tests write THROUGH it instead of opening a second handle on the same
    /// OS-exclusive port.</summary>
    private SerialPort? MatchOpenSerial(string portName)
    {
        // Callers must hold _gate. A lane port matches only while it is open, with names compared
        // ignoring case.
        var l = _left;
        if (l != null && l.IsOpen
            && string.Equals(l.PortName, portName, StringComparison.OrdinalIgnoreCase)) return l;
        var r = _right;
        if (r != null && r.IsOpen
            && string.Equals(r.PortName, portName, StringComparison.OrdinalIgnoreCase)) return r;
        return null;
    }

    /// <summary>The per-lane keyword payload (pure). live = the driver's
    /// own current reading, else their dial-in.</summary>
    public static string BuildLane(LaneSnapshot s, bool leftLane)
    {
        var code = leftLane ? "le" : "re";
        var speedCode = leftLane ? "lm" : "rm";
        var dialCode = leftLane ? "pd" : "sd";
        // A failed parse leaves 0, so an empty or unreadable ET falls back to the dial-in. For
        // example, ET "" with dial-in "9.50" gives le095000.
        double.TryParse(s.ElapsedTime, NumberStyles.Any, CultureInfo.InvariantCulture, out var et);
        var elapsed = et != 0 ? s.ElapsedTime : s.DialIn;
        double.TryParse(s.ReactionTime, NumberStyles.Any, CultureInfo.InvariantCulture, out var rt);
        // Reaction falls back to the dial-in the same way, scaled ×1000 into 5 digits: "9.50"
        // gives pd09500.
        var reaction = rt != 0 ? s.ReactionTime : s.DialIn;
        return Record(code, elapsed, 10000, 6)
             + Record(speedCode, s.Speed, 10000, 7)
             + Record(dialCode, reaction, 1000, 5);
    }

    /// <summary>One keyword record: 'xx' + value×scale, fixed width. Overflow
    /// keeps the right-most digits.</summary>
    public static string Record(string code, string value, int scale, int digits)
    {
        // An unparseable value becomes 0, so the record is all zeros, e.g. "lm0000000\r".
        double.TryParse(value, NumberStyles.Any,
            CultureInfo.InvariantCulture, out var d);
        // Abs drops the sign, so -0.012 at ×1000 gives 12 → "00012". Math.Round rounds midpoints
        // to even.
        var n = (long)Math.Round(Math.Abs(d) * scale);
        var body = n.ToString(CultureInfo.InvariantCulture);
        // For example, 123.4567 ×10000 = 1234567 with 6 digits keeps "234567".
        if (body.Length > digits) body = body[^digits..];
        return code + body.PadLeft(digits, '0') + "\r";
    }

    /// <summary>A real COM port name (not the Settings "none" sentinel/empty/unset).</summary>
    private static bool IsValidComPort(string port) =>
        !string.IsNullOrWhiteSpace(port) && port != NoComPort;

    /// <summary>
    /// Callers must hold _gate. Close and Dispose errors are swallowed so one failing lane doesn't
    /// stop the other from closing.
    /// </summary>
    private void CloseLocked()
    {
        try { _left?.Close(); } catch { }
        try { _left?.Dispose(); } catch { }
        _left = null;
        try { _right?.Close(); } catch { }
        try { _right?.Dispose(); } catch { }
        _right = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before taking the lock. Configure, Publish and SendTest check it first
        // and then do nothing.
        _disposed = true;
        lock (_gate) CloseLocked();
    }
}
