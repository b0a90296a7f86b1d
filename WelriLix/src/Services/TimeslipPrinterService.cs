using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Printing;
using System.Text;
using System.Windows.Documents;
using System.Windows.Media;
using WelriLix.Data;
using WelriLix.Models;

namespace WelriLix.Services;

/// <summary>
/// Supports three connection types per printer:
///   COM  — USB-serial adapters appear as virtual COM ports (most common in pit trailers)
///   USB  — Windows print queue for native USB laser/thermal printers
///   TCP  — raw socket port 9100 for network-attached printers
/// </summary>
public class TimeslipPrinterService
{
    public event Action<string>? Log;

    public void PrintTimeslip(List<string> lines, List<PrinterEntity> printers, bool queueOnFailure = true)
    {
        foreach (var printer in printers)
        {
            if (!printer.IsEnabled) continue;
            try
            {
                // Copies below 1 still print once. An exception on any copy skips the remaining
                // copies, and the queued entry records the full copy count.
                for (int c = 0; c < Math.Max(1, printer.Copies); c++)
                    SendToPrinter(lines, printer);
                Log?.Invoke($"Printed to {printer.Name} ({printer.ConnectionType}: {printer.Address})");
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Printer", $"Print to {printer.Name} ({printer.ConnectionType}: {printer.Address}) failed", ex);
                // With queueing off, a failure is only logged.
                if (queueOnFailure)
                {
                    if (TryEnqueueFailedPrint(lines, printer, ex.Message))
                        Log?.Invoke($"Print FAILED — {printer.Name}: {ex.Message} (queued for retry)");
                    else
                        Log?.Invoke($"Print FAILED and QUEUE FAILED — {printer.Name}: {ex.Message}");
                }
                else
                {
                    Log?.Invoke($"Print FAILED — {printer.Name}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Combined printers get one two-lane slip. Separate-lane printers get two slips each, left
    /// lane first. Each builder call returns its own list, so the banner is inserted once per slip.
    /// </summary>
    public void PrintRun(RaceResult left, RaceResult right, AppConfiguration config, List<PrinterEntity> printers,
                         bool queueOnFailure = true, IReadOnlyList<string>? banner = null)
    {
        var bp = new PrintService();
        var combined   = printers.Where(p =>  p.IsEnabled && !p.SeparateLanes).ToList();
        var perLane    = printers.Where(p =>  p.IsEnabled &&  p.SeparateLanes).ToList();

        if (combined.Count > 0)
            PrintTimeslip(WithBanner(bp.BuildTimeslip(left, right, config), banner), combined, queueOnFailure);

        if (perLane.Count > 0)
        {
            PrintTimeslip(WithBanner(bp.BuildSingleLaneTimeslip(left,  config), banner), perLane, queueOnFailure); // lane 1 (left)
            PrintTimeslip(WithBanner(bp.BuildSingleLaneTimeslip(right, config), banner), perLane, queueOnFailure); // lane 2 (right)
        }
    }

    /// <summary>
    /// Prepends the optional banner lines to a timeslip.
    /// </summary>
    private static List<string> WithBanner(List<string> lines, IReadOnlyList<string>? banner)
    {
        // The banner is inserted in place at the top of the builder's list. A null or empty banner
        // leaves it unchanged.
        if (banner is not null && banner.Count > 0)
            lines.InsertRange(0, banner);
        return lines;
    }

    // ---------------------------------------------------------------
    // Routing
    // ---------------------------------------------------------------
    private static readonly string _queueDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        WelriLix.Branding.BrandInfo.ConfigFolderName,
        "pending-prints");

    /// <summary>
    /// Also used as the TCP SendTimeout.
    /// </summary>
    private const int SerialDrainTimeoutMs = 5000;

    /// <summary>
    /// GetPending deserializes with these same options, so the camelCase names round-trip. A null
    /// LastError is left out of the file.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy   = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented          = false
    };

    /// <summary>
    /// If the folder can't be created, this is only logged. Later enqueues then fail and
    /// TryEnqueueFailedPrint returns false.
    /// </summary>
    static TimeslipPrinterService()
    {
        try { Directory.CreateDirectory(_queueDir); }
        catch (Exception ex) { AppLogger.Error("Printer", $"Failed to create queue dir {_queueDir}", ex); }
    }

    private void SendToPrinter(List<string> lines, PrinterEntity printer)
    {
        switch (printer.ConnectionType.ToUpperInvariant())
        {
            case "COM": PrintToSerial(lines, printer); break;
            case "USB": PrintToWindows(lines, printer); break;
            case "TCP": PrintToTcp(lines, printer); break;
            default:
                throw new InvalidOperationException($"Unknown printer connection type: {printer.ConnectionType}");
        }
    }

    /// <summary>
    /// Writes the raw timeslip bytes to a serial (or USB-serial) printer with
    /// DTR/RTS asserted, then waits for the driver's write buffer to drain.
    /// </summary>
    private static void PrintToSerial(List<string> lines, PrinterEntity printer)
    {
        // A baud of 0 or less falls back to 9600. Framing is fixed at 8 data bits, no parity, one
        // stop bit.
        using var port = new SerialPort(
            printer.Address,
            printer.Baud > 0 ? printer.Baud : 9600,
            Parity.None,
            8,
            StopBits.One)
        {
            DtrEnable    = true,
            RtsEnable    = true,
            WriteTimeout = SerialDrainTimeoutMs,
        };

        port.Open();
        var byteData = BuildRawOutput(lines, printer.LineFeedCount, printer.CutPaper);
        port.Write(byteData, 0, byteData.Length);

        // Keep the port open until the driver's write buffer has drained.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Write can return while bytes still sit in the driver buffer, and disposing the port then
        // would cut the slip short. This polls every 25 ms and throws after 5000 ms, which sends
        // the slip to the offline queue.
        while (port.BytesToWrite > 0)
        {
            if (sw.ElapsedMilliseconds > SerialDrainTimeoutMs)
                throw new TimeoutException(
                    $"Serial printer {printer.Address} did not drain write buffer within {SerialDrainTimeoutMs}ms ({port.BytesToWrite} bytes remaining)");
            System.Threading.Thread.Sleep(25);
        }
    }

    /// <summary>
    /// Prints via the named (or default) Windows print queue as an XPS document.
    /// Suitable for USB laser/thermal printers connected directly.
    /// </summary>
    private void PrintToWindows(List<string> lines, PrinterEntity printer)
    {
        // Build a monospace FlowDocument on the dispatcher thread.
        System.Windows.Threading.Dispatcher? dispatcher =
            System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) throw new InvalidOperationException("Windows printing requires an active WPF application");

        // Invoke blocks the calling thread until the job has been handed to the queue. The
        // FlowDocument and writer are created on the dispatcher thread because WPF document
        // objects belong to the thread that made them.
        dispatcher.Invoke(() =>
        {
            var doc = new System.Windows.Documents.FlowDocument
            {
                FontFamily  = new System.Windows.Media.FontFamily("Consolas"),
                FontSize    = 10,
                PagePadding = new System.Windows.Thickness(40, 20, 20, 20)
            };

            foreach (var line in lines)
            {
                doc.Blocks.Add(new System.Windows.Documents.Paragraph(
                    new System.Windows.Documents.Run(line)) { Margin = new System.Windows.Thickness(0) });
            }

            // Equivalent of LF×N after cut
            for (int lf = 0; lf < printer.LineFeedCount; lf++)
                doc.Blocks.Add(new System.Windows.Documents.Paragraph(
                    new System.Windows.Documents.Run(" ")) { Margin = new System.Windows.Thickness(0) });

            var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator;

            var server = new System.Printing.LocalPrintServer();
            System.Printing.PrintQueue queue;

            // Address field doubles as the queue name/path for USB printers
            if (!string.IsNullOrEmpty(printer.Address))
            {
                // An unknown queue name falls back to the default printer instead of throwing, so
                // the slip may come out elsewhere and is not queued for retry.
                try { queue = new System.Printing.PrintQueue(server, printer.Address); }
                catch (Exception ex)
                {
                    AppLogger.Warning("Printer", $"Print queue '{printer.Address}' not found for {printer.Name} — falling back to default", ex);
                    queue = System.Printing.LocalPrintServer.GetDefaultPrintQueue();
                    Log?.Invoke($"Printer '{printer.Address}' not found — using default");
                }
            }
            else
            {
                queue = System.Printing.LocalPrintServer.GetDefaultPrintQueue();
            }

            var writer = System.Printing.PrintQueue.CreateXpsDocumentWriter(queue);
            writer.Write(paginator);
        });
    }

    private static void PrintToTcp(List<string> lines, PrinterEntity printer)
    {
        // Address format: "192.168.1.100" or "192.168.1.100:9100"
        string host = printer.Address;
        // 9100 is used when the address has no ":port" part.
        int port = 9100;

        if (host.Contains(':'))
        {
            var parts = host.Split(':');
            host = parts[0];
            int.TryParse(parts[1], out port);
        }

        var byteData = BuildRawOutput(lines, printer.LineFeedCount, printer.CutPaper);

        // Up to 2 attempts: thermal printers' Ethernet stacks are intermittent
        // under sustained sequential jobs (a fresh socket usually fixes it).
        Exception? last = null;
        // Two attempts, each on a fresh TcpClient, with a 500 ms pause only between them. A dead
        // host therefore takes about 6.5 s before this throws.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var client = new TcpClient { SendTimeout = SerialDrainTimeoutMs };
                // If the connect faults, Wait throws AggregateException instead of returning
                // false. It is caught the same way as the timeout.
                if (!client.ConnectAsync(host, port).Wait(3_000))
                    throw new TimeoutException($"TCP printer {host}:{port} not reachable (3s timeout)");

                using var stream = client.GetStream();
                stream.Write(byteData, 0, byteData.Length);
                stream.Flush();
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                if (attempt == 0) System.Threading.Thread.Sleep(500);
            }
        }
        // After two failed attempts last is always set.
        throw last ?? new IOException($"TCP print to {host}:{port} failed");
    }

    // ---------------------------------------------------------------
    // Raw output builders
    // ---------------------------------------------------------------

    /// <summary>
    /// ESC/POS GS V 0 (0x1D 0x56 0x00) — full paper cut, no extra feed.
    /// Used only when cut is enabled but LineFeedCount <= 0.
    /// </summary>
    private static readonly byte[] EscPosFullCut = [0x1D, 0x56, 0x00];

    /// <summary>
    /// Sends plain ASCII text lines, each terminated with LF, followed by a
    /// cut, blank-line feed or form-feed depending on the printer settings.
    /// </summary>
    private static byte[] BuildRawOutput(List<string> lines, int trailingLineFeeds, bool cutPaper)
    {
        using var ms = new MemoryStream();

        foreach (var line in lines)
        {
            // ASCII encoding turns every non-ASCII character into '?'.
            byte[] asciiBytes = Encoding.ASCII.GetBytes(line);
            ms.Write(asciiBytes, 0, asciiBytes.Length);
            ms.WriteByte(0x0A);                         // LF — single line terminator per ESC/POS spec
        }

        // ESC/POS cut with feed: GS V B n  (1D 56 42 <feed>)
        // The feed amount scales with the configured LF count.
        if (cutPaper && trailingLineFeeds > 0)
        {
            // Feed amount is 30 per configured line feed, capped to fit one byte: 3 gives 90
            // (0x5A), and 9 or more gives 270, which is clamped to 255.
            var feedDots = (byte)Math.Min(trailingLineFeeds * 30, 255);
            ms.WriteByte(0x1D);   // GS
            ms.WriteByte(0x56);   // 'V'
            ms.WriteByte(0x42);   // 'B'
            ms.WriteByte(feedDots);
        }
        else if (cutPaper)
        {
            ms.Write(EscPosFullCut, 0, EscPosFullCut.Length);
        }
        else if (trailingLineFeeds > 0)
        {
            // No cut: feed trailingLineFeeds blank (space-filled) rows so the
            // next print starts clear of this one.
            var feedLine = new byte[40 + 1];                  // 40 spaces + LF
            // The feed row is 40 spaces followed by LF.
            for (int s = 0; s < 40; s++) feedLine[s] = 0x20;
            feedLine[40] = 0x0A;
            for (int f = 0; f < trailingLineFeeds; f++)
                ms.Write(feedLine, 0, feedLine.Length);
        }
        else
        {
            // No cut, no feed — form-feed (0x0C) as the "new page" signal.
            ms.WriteByte(0x0C);
        }

        byte[] result = ms.ToArray();
        // Logs up to the last 24 bytes in hex. With a cut and 3 feeds the log ends "1D-56-42-5A".
        int tail = Math.Min(24, result.Length);
        string hex = BitConverter.ToString(result, result.Length - tail, tail);
        AppLogger.Info("Printer",
            $"BuildRawOutput: {lines.Count} line(s), trailingFeed={trailingLineFeeds}, cut={cutPaper}, total={result.Length} bytes, tail=[{hex}]");
        return result;
    }

    // ---------------------------------------------------------------
    // Connection test
    // ---------------------------------------------------------------

    public static bool TestConnection(PrinterEntity printer, out string error)
    {
        error = string.Empty;
        try
        {
            // Only opens or connects. Nothing is printed, and any exception becomes false plus its
            // message.
            switch (printer.ConnectionType.ToUpperInvariant())
            {
                case "COM":
                    if (string.IsNullOrWhiteSpace(printer.Address))
                        throw new InvalidOperationException("No COM port configured");

                    // Opening and closing the port with the configured baud is the probe.
                    using (var serial = new SerialPort(
                        printer.Address,
                        printer.Baud > 0 ? printer.Baud : 9600,
                        Parity.None,
                        8,
                        StopBits.One)
                    {
                        WriteTimeout = 500,
                        ReadTimeout  = 500,
                    })
                    {
                        serial.Open();
                        serial.Close();
                    }
                    break;

                case "USB":
                    var server = new System.Printing.LocalPrintServer();
                    if (!string.IsNullOrEmpty(printer.Address))
                    {
                        using var q = new System.Printing.PrintQueue(server, printer.Address);
                        // Opening the queue is enough to confirm it exists and is accessible
                    }
                    else
                    {
                        System.Printing.LocalPrintServer.GetDefaultPrintQueue(); // throws if none
                    }
                    break;

                case "TCP":
                    if (string.IsNullOrWhiteSpace(printer.Address))
                        throw new InvalidOperationException("No TCP address configured");

                    string host = printer.Address;
                    int port = 9100;
                    if (host.Contains(':'))
                    {
                        var parts = host.Split(':');
                        host = parts[0];
                        int.TryParse(parts[1], out port);
                    }

                    // Success means the connect finished within 3 s. No bytes are sent.
                    using (var client = new System.Net.Sockets.TcpClient())
                    {
                        var connectResult = client.ConnectAsync(host, port).Wait(3_000);
                        if (!connectResult) throw new TimeoutException($"Connect to {host}:{port} timed out after 3s");
                    }
                    break;

                default:
                    throw new InvalidOperationException($"Unknown connection type: {printer.ConnectionType}");
            }

            return true; // all three branches either throw or fall through to here
        }
        catch (Exception ex)
        {
            AppLogger.Debug("Printer", $"TestConnection failed for {printer.Name}: {ex.Message}");
            error = ex.Message;
            return false;
        }
    }

    // ---------------------------------------------------------------
    // Persistent offline queue
    // ---------------------------------------------------------------

    private bool TryEnqueueFailedPrint(List<string> lines, PrinterEntity printer, string errorMessage)
    {
        try
        {
            // Lines is copied so later edits to the caller's list can't change the queued slip.
            // AttemptCount starts at 1 to count the failure that caused the enqueue.
            var pending = new PendingPrint
            {
                PrinterId    = printer.Id,
                PrinterName  = printer.Name,
                Lines        = lines.ToList(),
                LineFeedCount = printer.LineFeedCount,
                Copies       = Math.Max(1, printer.Copies),
                QueuedAt     = DateTime.UtcNow,
                AttemptCount = 1,
                LastError    = errorMessage
            };

            // Filename: {id:D4}_{timestamp}_{nonce}.json so each failure
            // gets its own file (no last-writer-wins for multi-copies or
            // rapid-fire failures). Retry reads all files matching the printer ID.
            var filename = BuildQueueFilename(printer.Id);
            // Subscribers are told only after the file is actually written.
            File.WriteAllText(Path.Combine(_queueDir, filename), System.Text.Json.JsonSerializer.Serialize(pending, _jsonOptions), Encoding.UTF8);
            PendingCountChanged?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Printer", $"Failed to enqueue failed print for {printer.Name}", ex);
            return false; // Caller logs the print-failed message; queue write failure is silent at the UI.
        }
    }

    private static string BuildQueueFilename(int printerId)
    {
        // This stamp sorts lexically in time order, which is what makes GetPending's ordinal sort
        // replay oldest first. The nonce keeps two failures in the same millisecond apart. Printer
        // 7 gives a name starting "0007_".
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
        var nonce = Guid.NewGuid().ToString("N")[..8]; // 8-char random suffix
        return $"{printerId:D4}_{stamp}_{nonce}.json";
    }

    /// <summary>
    /// Counts pending prints across every printer.
    /// </summary>
    public static int GetAllPendingCount()
    {
        try
        {
            // Only "*.json" files are counted, so quarantined ".corrupt" files are excluded.
            return Directory.Exists(_queueDir)
                ? Directory.EnumerateFiles(_queueDir, "*.json").Count()
                : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Fires on the printer service thread whenever the pending-prints folder
    /// changes (enqueue, successful retry, or discard). UI subscribers should
    /// marshal to the dispatcher.
    /// </summary>
    public static event Action? PendingCountChanged;

    /// <summary>
    /// Counts pending prints for one printer without parsing JSON.
    /// </summary>
    public static int GetPendingCount(int printerId)
    {
        try
        {
            return Directory.Exists(_queueDir)
                ? Directory.EnumerateFiles(_queueDir, $"{printerId:D4}_*.json").Count()
                : 0;
        }
        catch { return 0; }
    }

    public static IReadOnlyList<PendingPrint> GetPending(int printerId)
    {
        var list = new List<PendingPrint>();
        if (!Directory.Exists(_queueDir)) return list;

        // Ordinal order on the "{id:D4}_{stamp}_" prefix is chronological within one printer.
        foreach (var file in Directory.EnumerateFiles(_queueDir, $"{printerId:D4}_*.json")
                                       .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
        {
            try
            {
                var json = File.ReadAllText(file, Encoding.UTF8);
                var pp = System.Text.Json.JsonSerializer.Deserialize<PendingPrint>(json, _jsonOptions);
                if (pp is null) { QuarantineCorruptFile(file, "null deserialization"); continue; }
                pp.FilePath = file; // Stash for the retry's delete step
                list.Add(pp);
            }
            catch (Exception ex)
            {
                QuarantineCorruptFile(file, ex.Message);
            }
        }
        return list;
    }

    /// <summary>
    /// Replays queued slips oldest first and returns how many succeeded. It stops at the first
    /// failure so later entries stay queued behind it in the same order.
    /// </summary>
    public int RetryPending(PrinterEntity printer)
    {
        var pending = GetPending(printer.Id);
        if (pending.Count == 0) return 0;

        int succeeded = 0;
        foreach (var p in pending)
        {
            try
            {
                for (int c = 0; c < Math.Max(1, p.Copies); c++)
                {
                    // Each copy uses the printer's current connection, address, baud and cut
                    // settings, but the line-feed count saved with the entry. Copies is forced to
                    // 1 because this loop already repeats per copy.
                    var copyPrinter = new PrinterEntity
                    {
                        Id             = printer.Id,
                        Name           = printer.Name,
                        ConnectionType = printer.ConnectionType,
                        Address        = printer.Address,
                        IsEnabled      = printer.IsEnabled,
                        LineFeedCount  = p.LineFeedCount,
                        Copies         = 1,
                        CutPaper       = printer.CutPaper,
                        Baud           = printer.Baud
                    };
                    SendToPrinter(p.Lines, copyPrinter);
                }
                // FilePath is populated by GetPending()'s deserialize loop.
                // No scan-and-match needed.
                if (!string.IsNullOrEmpty(p.FilePath))
                {
                    // If the delete fails, the entry is still counted as a success, but the file
                    // stays in the queue and is sent again on the next retry.
                    try { File.Delete(p.FilePath); }
                    catch (Exception ex) { AppLogger.Warning("Printer", $"Failed to delete retried queue file {p.FilePath}", ex); }
                }
                succeeded++;
                Log?.Invoke($"Retried print to {printer.Name} — success");
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Printer", $"Retry to {printer.Name} still failing", ex);
                Log?.Invoke($"Retry FAILED — {printer.Name}: {ex.Message}");
                try
                {
                    // A failed rewrite is ignored. The file then keeps its previous AttemptCount
                    // and LastError.
                    p.AttemptCount += 1;
                    p.LastError = ex.Message;
                    if (!string.IsNullOrEmpty(p.FilePath))
                        File.WriteAllText(p.FilePath, System.Text.Json.JsonSerializer.Serialize(p, _jsonOptions), Encoding.UTF8);
                }
                catch { }
                break; // Stop on first failure
            }
        }
        // A failed retry leaves the file count unchanged, so the event fires only when something
        // was removed.
        if (succeeded > 0) PendingCountChanged?.Invoke();
        return succeeded;
    }

    public static int DiscardPending(int printerId)
    {
        if (!Directory.Exists(_queueDir)) return 0;
        int cleared = 0;
        // Only ".json" entries for this printer are removed. Quarantined ".corrupt" files stay.
        foreach (var file in Directory.EnumerateFiles(_queueDir, $"{printerId:D4}_*.json"))
        {
            try { File.Delete(file); cleared++; }
            catch (Exception ex) { AppLogger.Warning("Printer", $"Failed to discard queue file {file}", ex); }
        }
        if (cleared > 0) PendingCountChanged?.Invoke();
        return cleared;
    }

    private static void QuarantineCorruptFile(string file, string reason)
    {
        try
        {
            // Rename rather than delete so an operator can recover the print
            // manually if the JSON was just damaged (not lost) on disk.
            File.Move(file, file + ".corrupt", overwrite: true);
            AppLogger.Warning("Printer", $"Quarantined corrupt print queue file: {Path.GetFileName(file)} ({reason})", null);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Printer", $"Failed to quarantine {file}", ex);
        }
    }
}

/// <summary>
/// Persisted as camelCase JSON, one file per failed slip. FilePath is kept out of the file.
/// </summary>
public class PendingPrint
{
    public int PrinterId { get; set; }
    public string PrinterName { get; set; } = "";
    public List<string> Lines { get; set; } = [];
    public int LineFeedCount { get; set; }
    public int Copies { get; set; } = 1;
    public DateTime QueuedAt { get; set; }
    public int AttemptCount { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// Set by GetPending(); lets RetryPending delete or rewrite the exact
    /// file without re-scanning the directory.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? FilePath { get; set; }
}
