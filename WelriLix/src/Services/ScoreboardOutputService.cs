using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using VelbeTia.Scoreboard;
using WelriLix.Models;

namespace WelriLix.Services;

/// <summary>
/// Emits finish-line scoreboard data over several transports — a file,
/// a serial port, a TCP socket and an HTTP endpoint — entirely on background tasks.
/// </summary>
/// <remarks>
/// The hot finish path publishes an already-built snapshot and returns
/// immediately; file/serial/TCP/HTTP I/O happens on a Task.Run so a slow
/// sign or network never stalls the lights or the audible start. Each
/// transport is independently throttled and best-effort — a transport
/// failure is logged and dropped, never thrown at the caller. The UI can
/// still subscribe to <see cref="Published"/> for an embedded display.
/// </remarks>
public sealed class ScoreboardOutputService : IDisposable
{
    /// <summary>
    /// This allows at most one unforced emit per transport every 200 ms, five per second.
    /// </summary>
    private const int MinIntervalMs = 200;

    private AppConfiguration _config = new();
    private readonly object _configGate = new();

    private readonly object _serialGate = new();
    private SerialPort? _serial;

    private readonly AccutimeScoreboard _accutime = new();

    private readonly object _tcpGate = new();
    private System.Net.Sockets.TcpClient? _tcp;
    private System.Net.Sockets.NetworkStream? _tcpStream;

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Each transport has its own TickCount64 stamp, so a slow transport never holds back another's
    /// slot. The zero start lets the first publish through.
    /// </summary>
    private long _lastFile, _lastSerial, _lastTcp, _lastHttp;
    private bool _disposed;
    private bool _serialDiagLogged;

    /// <summary>Fires on every publish, before throttling.</summary>
    public event Action<LaneSnapshot, LaneSnapshot, GeneralSnapshot>? Published;

    public void Configure(AppConfiguration config)
    {
        if (_disposed) return;

        AppConfiguration old;
        lock (_configGate) { old = _config; _config = config; }

        // ScoreboardType is compared because Publish routes serial output on it, so a type change
        // closes the template-path port.
        var serialChanged = old.ScoreboardOutSerialEnabled != config.ScoreboardOutSerialEnabled
            || !string.Equals(old.ScoreboardOutSerialPort, config.ScoreboardOutSerialPort, StringComparison.OrdinalIgnoreCase)
            || old.ScoreboardOutSerialBaud != config.ScoreboardOutSerialBaud
            || !string.Equals(old.ScoreboardType, config.ScoreboardType, StringComparison.OrdinalIgnoreCase);
        var tcpChanged = old.ScoreboardOutTcpEnabled != config.ScoreboardOutTcpEnabled
            || !string.Equals(old.ScoreboardOutTcpHost, config.ScoreboardOutTcpHost, StringComparison.OrdinalIgnoreCase)
            || old.ScoreboardOutTcpPort != config.ScoreboardOutTcpPort;

        if (serialChanged)
        {
            // Closing under the gate waits for an in-flight EmitSerial to finish, and the next
            // EmitSerial reopens with the new settings. Clearing the flag lets the new
            // configuration log its own warning.
            lock (_serialGate) { CloseSerial(); _serialDiagLogged = false; }
        }
        if (tcpChanged)
        {
            lock (_tcpGate) { CloseTcp(); }
        }

        // Accutime is reconfigured on every call, whether or not a serial setting changed.
        _accutime.Configure(config.ScoreboardOutSerialPort, config.ScoreboardOutSerialRightPort, config.ScoreboardOutSerialBaud);
    }

    /// <summary>
    /// Publish a finish-line snapshot. The snapshot is the whole payload
    /// (all fields, spaces preserved). <paramref name="force"/> bypasses
    /// throttling (e.g. the race-over / winner publish so that final
    /// state is never dropped).
    /// </summary>
    public void Publish(LaneSnapshot left, LaneSnapshot right, GeneralSnapshot general, bool force = false)
    {
        if (_disposed) return;

        // Raised synchronously on the caller's thread before any throttling, so handlers run on
        // the finish path and see every snapshot.
        Published?.Invoke(left, right, general);

        AppConfiguration cfg;
        // Each emit captures this one reference, so a Configure landing mid-publish cannot mix old
        // and new settings within an emit.
        lock (_configGate) cfg = _config;

        // A transport's slot is claimed only when that transport is enabled. A forced publish
        // skips Throttle entirely, so it neither waits for the slot nor stamps it, and the next
        // unforced publish is still measured from the last unforced one.
        if (cfg.ScoreboardOutFileEnabled && (force || Throttle(ref _lastFile)))
            FireAndForget(() => EmitFile(cfg, left, right, general), "file");

        // Use cfg.ScoreboardType to route to the emitter class, NOT just the
        // serial-enabled flag. Accutime boards are driven by their own emitter
        // through their own port instead of the generic serial template path.
        if (cfg.ScoreboardType == "Accutime")
        {
            if (force || Throttle(ref _lastSerial))
                FireAndForget(() => _accutime.Publish(left, right), "accutime");
        }
        else if (cfg.ScoreboardOutSerialEnabled && (force || Throttle(ref _lastSerial)))
            FireAndForget(() => EmitSerial(cfg, left, right), "serial");

        if (cfg.ScoreboardOutTcpEnabled && (force || Throttle(ref _lastTcp)))
            FireAndForget(() => EmitTcp(cfg, left, right), "tcp");

        if (cfg.ScoreboardOutHttpEnabled && (force || Throttle(ref _lastHttp)))
            FireAndForget(() => EmitHttp(cfg, left, right, general), "http");
    }

    // ---------------- transports (run on background tasks) ----------------

    /// <summary>
    /// Claims the transport's throttle slot: returns false if the last accepted
    /// emit was less than MinIntervalMs ago, otherwise stamps the slot with the
    /// current tick. The file write is further safe via its .tmp + Move swap.
    /// </summary>
    private static bool Throttle(ref long lastTick)
    {
        var now = Environment.TickCount64;
        var prev = Interlocked.Read(ref lastTick);
        // Example: with the slot at 10000, a call at 10150 returns false and keeps the stamp. A
        // call at 10250 stamps 10250, so the next pass comes at 10450 or later.
        if (now - prev < MinIntervalMs) return false;
        Interlocked.Exchange(ref lastTick, now);
        return true;
    }

    private static void FireAndForget(Action emit, string transport)
    {
        // The task is discarded, and the catch inside keeps failures from going unobserved. Emits
        // for different transports run concurrently; serial and TCP serialize through their gates.
        _ = Task.Run(() =>
        {
            try { emit(); }
            catch (Exception ex) { AppLogger.Warning("ScoreboardOut", $"{transport} emit failed", ex); }
        });
    }

    // ---------------- file ----------------

    private static void EmitFile(AppConfiguration cfg, LaneSnapshot left, LaneSnapshot right, GeneralSnapshot general)
    {
        if (string.IsNullOrWhiteSpace(cfg.ScoreboardOutFilePath)) return;

        // Any format other than "Json" or "PlainText", including null, produces XML.
        var content = cfg.ScoreboardOutFileFormat switch
        {
            "Json" => FormatJson(left, right, general),
            "PlainText" => FormatPlainText(left, right, general),
            _ => FormatXml(left, right, general)
        };
        var dest = cfg.ScoreboardOutFilePath!;
        var tmp = dest + ".tmp";
        // The temp file sits beside dest, so the move replaces dest in one step and a display
        // polling the file does not read a partly written payload.
        File.WriteAllText(tmp, content, Encoding.UTF8);
        File.Move(tmp, dest, overwrite: true);
    }

    // ---------------- serial ----------------

    private void EmitSerial(AppConfiguration cfg, LaneSnapshot left, LaneSnapshot right)
    {
        lock (_serialGate)
        {
            if (_serial == null)
            {
                if (!IsValidComPort(cfg.ScoreboardOutSerialPort))
                {
                    // Surface the misconfiguration instead of silently sending nothing.
                    if (!_serialDiagLogged)
                    {
                        // The flag is shared with the empty-format warning and reset only when
                        // Configure changes serial settings, so at most one serial diagnostic is
                        // logged per configuration.
                        _serialDiagLogged = true;
                        AppLogger.Warning("ScoreboardOut", $"serial enabled but no valid port selected (port='{cfg.ScoreboardOutSerialPort}')");
                    }
                    return;
                }
                _serial = new SerialPort(cfg.ScoreboardOutSerialPort!, cfg.ScoreboardOutSerialBaud)
                {
                    WriteTimeout = 1000
                };
                try { _serial.Open(); }
                catch { CloseSerial(); throw; }
                AppLogger.Info("ScoreboardOut", $"serial opened {cfg.ScoreboardOutSerialPort} @ {cfg.ScoreboardOutSerialBaud} baud");
            }

            var frame = ApplyTemplate(cfg.ScoreboardOutSerialFormat ?? string.Empty, left, right);
            if (frame.Length == 0)
            {
                if (!_serialDiagLogged)
                {
                    _serialDiagLogged = true;
                    AppLogger.Warning("ScoreboardOut", "serial port open but Format is empty — nothing is being sent. Set a Format string (placeholders {LET}/{RET}/{LSPD}/{RSPD}, use \\r\\n for CR/LF).");
                }
                return;
            }
            // The string is encoded with the port's Encoding, ASCII by default, which turns
            // non-ASCII characters into '?'.
            _serial.Write(frame);
        }
    }

    /// <summary>
    /// Send a raw test string straight to a COM port, bypassing the live-race
    /// emit path. Uses AccutimeScoreboard — the settings dialog's Test button.
    /// </summary>
    public void SendTest(string portName, int baud, string payload, bool appendCr)
        => _accutime.SendTest(portName, baud, payload, appendCr);

    // ---------------- tcp ----------------

    private void EmitTcp(AppConfiguration cfg, LaneSnapshot left, LaneSnapshot right)
    {
        lock (_tcpGate)
        {
            // Connected reflects the last socket operation, so a vanished peer usually shows only
            // after a Write throws; the following emit then rebuilds the connection.
            if (_tcp == null || !_tcp.Connected)
            {
                CloseTcp();
                if (string.IsNullOrWhiteSpace(cfg.ScoreboardOutTcpHost)) return;
                _tcp = new System.Net.Sockets.TcpClient { SendTimeout = 1000 };
                // Connect has no timeout of its own (SendTimeout covers sends only) and runs while
                // holding _tcpGate, so later TCP emits queue behind it.
                _tcp.Connect(cfg.ScoreboardOutTcpHost!, cfg.ScoreboardOutTcpPort);
                _tcpStream = _tcp.GetStream();
            }

            // TCP reuses the serial Format template. An empty template writes zero bytes, and
            // non-ASCII characters become '?'.
            var frame = ApplyTemplate(cfg.ScoreboardOutSerialFormat ?? string.Empty, left, right);
            var bytes = Encoding.ASCII.GetBytes(frame);
            _tcpStream!.Write(bytes, 0, bytes.Length);
        }
    }

    // ---------------- http ----------------

    private void EmitHttp(AppConfiguration cfg, LaneSnapshot left, LaneSnapshot right, GeneralSnapshot general)
    {
        if (string.IsNullOrWhiteSpace(cfg.ScoreboardOutHttpUrl)) return;
        var json = FormatJson(left, right, general);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        // This blocks a pool thread for at most the 5 s client timeout. A timeout throws and is
        // logged by FireAndForget; a non-success status is only logged here.
        var response = _http.PostAsync(cfg.ScoreboardOutHttpUrl!, content).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            AppLogger.Warning("ScoreboardOut",
                $"HTTP webhook returned {(int)response.StatusCode} {response.ReasonPhrase} for {cfg.ScoreboardOutHttpUrl}");
        }
    }

    // ---------------- formatting ----------------

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static string FormatJson(LaneSnapshot l, LaneSnapshot r, GeneralSnapshot g)
    {
        // No naming policy is set, so these keys stay lowercase while snapshot properties keep
        // their C# names. The timestamp is taken at format time, so file and HTTP output from one
        // publish can differ.
        var payload = new
        {
            timestamp = DateTimeOffset.UtcNow,
            general = g,
            left = l,
            right = r
        };
        return JsonSerializer.Serialize(payload, JsonOpts);
    }

    private static string FormatXml(LaneSnapshot l, LaneSnapshot r, GeneralSnapshot g)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<scoreboard>");
        sb.Append("  <timestamp>").Append(DateTimeOffset.UtcNow.ToString("O")).AppendLine("</timestamp>");
        sb.Append("  <className>").Append(X(g.ClassName)).AppendLine("</className>");
        sb.Append("  <mode>").Append(X(g.Mode)).AppendLine("</mode>");
        sb.Append("  <raceState>").Append(X(g.RaceState)).AppendLine("</raceState>");
        sb.Append("  <margin>").Append(X(g.Margin)).AppendLine("</margin>");
        sb.Append("  <winnerSide>").Append(X(g.WinnerSide)).AppendLine("</winnerSide>");
        sb.Append("  <raceLength>").Append(g.RaceLength?.ToString() ?? string.Empty).AppendLine("</raceLength>");
        AppendLaneXml(sb, "left", l);
        AppendLaneXml(sb, "right", r);
        sb.AppendLine("</scoreboard>");
        return sb.ToString();
    }

    private static void AppendLaneXml(StringBuilder sb, string name, LaneSnapshot s)
    {
        sb.Append("  <").Append(name).AppendLine(">");
        sb.Append("    <driver>").Append(X(s.DriverName)).AppendLine("</driver>");
        sb.Append("    <dialIn>").Append(X(s.DialIn)).AppendLine("</dialIn>");
        sb.Append("    <reactionTime>").Append(X(s.ReactionTime)).AppendLine("</reactionTime>");
        sb.Append("    <sixty>").Append(X(s.Sixty)).AppendLine("</sixty>");
        sb.Append("    <threeThirty>").Append(X(s.ThreeThirty)).AppendLine("</threeThirty>");
        sb.Append("    <sixSixty>").Append(X(s.SixSixty)).AppendLine("</sixSixty>");
        sb.Append("    <sixSixtySpeed>").Append(X(s.SixSixtySpeed)).AppendLine("</sixSixtySpeed>");
        sb.Append("    <thousand>").Append(X(s.Thousand)).AppendLine("</thousand>");
        sb.Append("    <thousandSpeed>").Append(X(s.ThousandSpeed)).AppendLine("</thousandSpeed>");
        sb.Append("    <elapsedTime>").Append(X(s.ElapsedTime)).AppendLine("</elapsedTime>");
        sb.Append("    <speed>").Append(X(s.Speed)).AppendLine("</speed>");
        // Append(bool) writes "True" or "False" with a capital letter.
        sb.Append("    <isRedLight>").Append(s.IsRedLight).AppendLine("</isRedLight>");
        sb.Append("    <isBreakout>").Append(s.IsBreakout).AppendLine("</isBreakout>");
        sb.Append("    <isWinner>").Append(s.IsWinner).AppendLine("</isWinner>");
        sb.Append("  </").Append(name).AppendLine(">");
    }

    /// <summary>
    /// "&amp;" is replaced first so the entities added by later replacements are not escaped again:
    /// "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
    /// </summary>
    private static string X(string? s) => s == null
        ? string.Empty
        : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
           .Replace("\"", "&quot;").Replace("'", "&apos;");

    private static string FormatPlainText(LaneSnapshot l, LaneSnapshot r, GeneralSnapshot g)
    {
        return $"{g.ClassName} | L: {l.DriverName} {l.ElapsedTime ?? "-"}@{l.Speed ?? "-"} " +
               $"| R: {r.DriverName} {r.ElapsedTime ?? "-"}@{r.Speed ?? "-"} | {g.Margin}";
    }

    /// <summary>
    /// Substitutes live snapshot values into the configurable serial/TCP payload
    /// template. Placeholders: {LET} {RET} {LSPD} {RSPD} {LRT} {RRT}.
    /// Escape sequences: \r CR, \n LF.
    /// </summary>
    private static string ApplyTemplate(string template, LaneSnapshot l, LaneSnapshot r)
    {
        // Replacements run in order and are case-sensitive; unknown placeholders stay as typed.
        // Example: "{LET} {LSPD}\r\n" with 6.123 and 110.45 gives "6.123 110.45" followed by CR
        // LF.
        return template
            .Replace("{LET}", l.ElapsedTime ?? string.Empty)
            .Replace("{RET}", r.ElapsedTime ?? string.Empty)
            .Replace("{LSPD}", l.Speed ?? string.Empty)
            .Replace("{RSPD}", r.Speed ?? string.Empty)
            .Replace("{LRT}", l.ReactionTime ?? string.Empty)
            .Replace("{RRT}", r.ReactionTime ?? string.Empty)
            .Replace("\\r", "\r")
            .Replace("\\n", "\n");
    }

    /// <summary>Accepts any port that is not the "- none -" sentinel.</summary>
    private static bool IsValidComPort(string? port) =>
        !string.IsNullOrWhiteSpace(port) && port != "- none -";

    private void CloseSerial()
    {
        // SerialPort.Close/Dispose throw IOException (or a COM-specific
        // exception) when the device was unplugged or already in use; a
        // configuration change must not fail because of an unhealthy port.
        try { _serial?.Close(); } catch { /* best-effort teardown on a possibly-dead port */ }
        try { _serial?.Dispose(); } catch { /* best-effort teardown on a possibly-dead port */ }
        _serial = null;
    }

    private void CloseTcp()
    {
        // Same rationale as CloseSerial: NetworkStream.Dispose / TcpClient.Dispose
        // throw IOException/SocketException if the peer reset or is gone.
        try { _tcpStream?.Dispose(); } catch { /* best-effort teardown on a possibly-dead socket */ }
        try { _tcp?.Close(); } catch { /* best-effort teardown on a possibly-dead socket */ }
        try { _tcp?.Dispose(); } catch { /* best-effort teardown on a possibly-dead socket */ }
        _tcpStream = null;
        _tcp = null;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_serialGate) CloseSerial();
        lock (_tcpGate) CloseTcp();
        _accutime.Dispose();
        _http.Dispose();
    }
}
