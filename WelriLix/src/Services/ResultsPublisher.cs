using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
namespace WelriLix.Services;

/// <summary>
/// Pushes race results and event state to the website's API.
/// Runs on its own HTTP client in the app process.
/// All calls are fire-and-forget; failures are logged and discarded.
/// Publisher never throws — any unexpected exception is captured via AppLogger.
///
/// Resilience: every enqueued result is persisted as a small JSON file to
/// {LocalAppData}/{config folder}/pending-results/. A background retry timer
/// re-fires flush with growing backoff (10s → 5min cap) when results are
/// pending. On app restart, the folder is rehydrated into the in-memory queue
/// and the retry timer drains the backlog automatically — no manual "re-send"
/// action required.
/// </summary>
public class ResultsPublisher : IDisposable
{
    /// <summary>
    /// A request that gets no answer within 10 seconds throws TaskCanceledException. That lands in
    /// the general catch of PostAsync, not the HttpRequestException one.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly List<QueuedItem> _queue = new();
    private readonly object _queueLock = new();
    private readonly string _queueDir;
    private System.Threading.Timer? _heartbeatTimer;
    private System.Threading.Timer? _retryTimer;
    private string _baseUrl = string.Empty;
    private string _apiKey = string.Empty;
    private string _trackId = string.Empty;
    private bool _enabled;
    private bool _flushInFlight;
    private int _currentRetryDelayMs = BaseRetryDelayMs;
    private const int BaseRetryDelayMs = 10_000;
    private const int MaxRetryDelayMs = 300_000;

    public event Action<string>? Log;
    public event Action<int>? QueuedCountChanged;
    public bool IsConnected { get; private set; }
    public bool IsEnabled => _enabled && !string.IsNullOrEmpty(_baseUrl);
    /// <summary>
    /// Read under the lock because timer callbacks enqueue and remove items from other threads.
    /// </summary>
    public int QueuedCount { get { lock (_queueLock) return _queue.Count; } }

    public ResultsPublisher() : this(null) { }

    /// <param name="queueDirectoryOverride">Optional disk path for the queue. Used by tests to
    /// avoid polluting the real LocalAppData folder. Production callers should pass null.</param>
    public ResultsPublisher(string? queueDirectoryOverride)
    {
        _queueDir = queueDirectoryOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Branding.BrandInfo.ConfigFolderName, "pending-results");
        try
        {
            // Rehydrating here needs no lock, because no timer exists yet. If this fails, the
            // constructor still returns and results are queued in memory only.
            Directory.CreateDirectory(_queueDir);
            RehydrateQueueFromDisk();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Publisher", "Failed to initialize queue directory " + _queueDir, ex);
        }
    }

    /// <summary>
    /// Configure once after login/track selection.
    /// baseUrl: root address of the results API.
    /// trackId: the track's identifier.
    /// </summary>
    public void Configure(string baseUrl, string apiKey, string trackId)
    {
        // Request paths start with '/', so a base ending in '/' would otherwise produce
        // "//api/...".
        _baseUrl = baseUrl.TrimEnd('/');
        _apiKey = apiKey;
        _trackId = trackId;
        _enabled = !string.IsNullOrWhiteSpace(baseUrl);

        // Headers are cleared first so that calling Configure again replaces them instead of
        // stacking duplicates. An empty key or track id leaves that header out entirely.
        _http.DefaultRequestHeaders.Clear();
        if (!string.IsNullOrEmpty(apiKey))
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Api-Key", apiKey);
        if (!string.IsNullOrEmpty(trackId))
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Track-Id", trackId);

        if (_enabled)
        {
            _heartbeatTimer?.Dispose();
            // The first heartbeat goes out 5 seconds after Configure, then one every 60 seconds.
            _heartbeatTimer = new System.Threading.Timer(
                state => _ = SendHeartbeatAsync(),
                null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(60));

            _retryTimer?.Dispose();
            // Created dormant and one-shot. It fires only when ScheduleRetry arms it, and each
            // firing runs a single flush.
            _retryTimer = new System.Threading.Timer(
                state => _ = FlushQueueAsync(),
                null, Timeout.Infinite, Timeout.Infinite);

            Log?.Invoke("Results publisher enabled: " + _baseUrl);

            if (QueuedCount > 0)
            {
                Log?.Invoke($"{QueuedCount} result(s) pending from previous session");
                // A backlog from a previous session starts draining 10 seconds after Configure.
                ScheduleRetry(BaseRetryDelayMs);
            }
        }
    }

    public async Task PublishResultAsync(Data.ResultEntity result, string eventName, string trackName)
    {
        // While disabled, results are neither queued nor written to disk, so they are dropped.
        if (!IsEnabled) return;
        var payload = MapResult(result, eventName, trackName);
        Enqueue(payload);
        // If another flush is already running, this returns at once. The new item goes out on the
        // retry that flush schedules.
        await FlushQueueAsync();
    }

    public async Task PublishEventAsync(Data.EventEntity ev, string trackName)
    {
        if (!IsEnabled) return;
        var payload = new EventPayload
        {
            EventName = ev.Name,
            Venue     = ev.Venue,
            StartDate = ev.StartDate,
            EndDate   = ev.EndDate,
            TrackName = trackName,
        };
        // Events are not queued. A failed post is only logged and never retried.
        await PostAsync("/api/event", payload);
    }

    // ── Internals ────────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// Identity is by reference, because Equals is not overridden. Removing items after a flush
    /// depends on this.
    /// </summary>
    private sealed class QueuedItem
    {
        public ResultPayload Payload { get; set; } = null!;
        /// <summary>Absolute path of the persisted queue file. Empty if disk write failed.</summary>
        public string DiskPath { get; set; } = string.Empty;
    }

    private void Enqueue(ResultPayload payload)
    {
        // Persist to disk first so a crash between enqueue and flush doesn't lose the result.
        string queueFile = BuildQueueFilename();
        string fullPath = Path.Combine(_queueDir, queueFile);
        try
        {
            string json = JsonSerializer.Serialize(payload, _jsonOptions);
            File.WriteAllText(fullPath, json, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Publisher", "Failed to persist queued result to " + fullPath, ex);
            fullPath = string.Empty; // in-memory only; will be lost on crash but flush will still work
        }

        int queueCount;
        lock (_queueLock)
        {
            _queue.Add(new QueuedItem { Payload = payload, DiskPath = fullPath });
            queueCount = _queue.Count;
        }
        // Raised outside the lock so handlers never run while holding it.
        QueuedCountChanged?.Invoke(queueCount);
    }

    /// <summary>Load any persisted queue items into memory at startup. Corrupt files are renamed
    /// with a .corrupt suffix so a single garbage file doesn't block the rest of the backlog.</summary>
    private void RehydrateQueueFromDisk()
    {
        if (!Directory.Exists(_queueDir)) return;
        // Only *.json files are matched, so quarantined ".corrupt" files are kept but never loaded
        // again.
        var files = Directory.EnumerateFiles(_queueDir, "*.json")
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
            .ToList();
        int recovered = 0, corrupt = 0;
        foreach (var f in files)
        {
            try
            {
                string json = File.ReadAllText(f, Encoding.UTF8);
                var payload = JsonSerializer.Deserialize<ResultPayload>(json, _jsonOptions);
                if (payload == null) { QuarantineCorruptFile(f, "null deserialization"); corrupt++; continue; }
                _queue.Add(new QueuedItem { Payload = payload, DiskPath = f });
                recovered++;
            }
            catch (Exception ex)
            {
                QuarantineCorruptFile(f, ex.Message);
                corrupt++;
            }
        }
        if (recovered > 0 || corrupt > 0)
            AppLogger.Info("Publisher", $"Rehydrated {recovered} queued result(s), quarantined {corrupt} corrupt file(s)");
    }

    private static void QuarantineCorruptFile(string file, string reason)
    {
        try
        {
            string dest = file + ".corrupt";
            // Overwrite lets a file with the same name replace an older quarantined copy instead
            // of failing.
            File.Move(file, dest, overwrite: true);
            AppLogger.Warning("Publisher", $"Quarantined corrupt queue file: {Path.GetFileName(file)} ({reason})", null);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Publisher", "Failed to quarantine " + file, ex);
        }
    }

    /// <summary>Returns an ordering-friendly unique filename based on UTC timestamp + random suffix.</summary>
    private static string BuildQueueFilename()
    {
        string ts = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
        // The 8 hex characters keep names unique within one millisecond. The order among such
        // files is arbitrary.
        string rnd = Guid.NewGuid().ToString("N").Substring(0, 8);
        return ts + "_" + rnd + ".json";
    }

    private async Task FlushQueueAsync()
    {
        if (!IsEnabled) return;
        lock (_queueLock)
        {
            if (_flushInFlight) return; // another flush is already running — pending items get a retry after it
            if (_queue.Count == 0) return;
            _flushInFlight = true;
        }

        try
        {
            // Make a snapshot of what we're about to send so new Enqueue() calls during flush are preserved.
            List<QueuedItem> batch;
            lock (_queueLock)
            {
                // The batch is the whole queue at this moment, including rehydrated items. It is
                // sent as one request.
                batch = _queue.ToList();
            }
            var payloads = batch.Select(q => q.Payload).ToList();

            bool success = await PostAsync("/api/results/batch", payloads);
            if (success)
            {
                // On success, delete the on-disk queue files for everything we just sent.
                foreach (var q in batch)
                {
                    // Items whose disk write failed have no file to delete.
                    if (string.IsNullOrEmpty(q.DiskPath)) continue;
                    try { File.Delete(q.DiskPath); }
                    catch (Exception ex)
                    {
                        AppLogger.Warning("Publisher", "Failed to delete flushed queue file " + q.DiskPath, ex);
                        // File will be re-sent on next startup, but that's at least-once delivery.
                    }
                }
                int remaining;
                lock (_queueLock)
                {
                    var sentSet = new HashSet<QueuedItem>(batch);
                    // Only the sent instances are removed. Items enqueued while the post was
                    // awaited stay queued.
                    _queue.RemoveAll(sentSet.Contains);
                    remaining = _queue.Count;
                }
                QueuedCountChanged?.Invoke(remaining);
                Log?.Invoke($"Flushed {batch.Count} result(s){(remaining > 0 ? $", {remaining} still pending" : "")}");

                // Successful send: reset backoff and schedule a retry if items are still pending.
                _currentRetryDelayMs = BaseRetryDelayMs;
                // After a success the delay resets to 10 seconds, whatever it had grown to.
                if (remaining > 0) ScheduleRetry(BaseRetryDelayMs);
            }
            else
            {
                // Failure: grow the retry delay by half, up to the cap.
                _currentRetryDelayMs = Math.Min((int)(_currentRetryDelayMs * 1.5), MaxRetryDelayMs);
                // Each consecutive failure multiplies the delay by 1.5 (15000, 22500, 33750, 50625
                // ms, and so on). The ninth failure reaches the 300000 ms cap, and later failures
                // stay there.
                ScheduleRetry(_currentRetryDelayMs);
            }
        }
        finally
        {
            lock (_queueLock)
            {
                _flushInFlight = false;
            }
        }
    }

    private void ScheduleRetry(int delayMs)
    {
        _retryTimer?.Change(delayMs, Timeout.Infinite);
    }

    private async Task SendHeartbeatAsync()
    {
        if (!IsEnabled) return;
        var payload = new HeartbeatPayload
        {
            TrackId       = _trackId,
            Timestamp     = DateTime.UtcNow,
            QueuedResults = QueuedCount,
        };
        // Captured before the post, because PostAsync itself sets IsConnected. Reading it
        // afterwards would hide the offline-to-online change.
        bool wasConnected = IsConnected;
        IsConnected = await PostAsync("/api/heartbeat", payload);
        if (!wasConnected && IsConnected && QueuedCount > 0)
        {
            // Just came back online with backlog — reset backoff and kick a flush immediately.
            _currentRetryDelayMs = BaseRetryDelayMs;
            // Starts a flush without waiting for a retry timer that may still be set to a long
            // backoff delay.
            _ = FlushQueueAsync();
        }
    }

    private async Task<bool> PostAsync<T>(string path, T payload)
    {
        try
        {
            var json    = JsonSerializer.Serialize(payload, _jsonOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(_baseUrl + path, content);
            if (response.IsSuccessStatusCode)
            {
                // Logged only on the change from disconnected, not on every successful post.
                if (!IsConnected) Log?.Invoke("API connected: " + _baseUrl);
                IsConnected = true;
                return true;
            }
            Log?.Invoke($"API {path}: {response.StatusCode}");
            AppLogger.Warning("Publisher", $"API {path} returned {(int)response.StatusCode} {response.StatusCode}", null);
            // Any non-success status counts as offline, the same as a network failure.
            IsConnected = false;
            return false;
        }
        catch (HttpRequestException hre)
        {
            // Expected when tablet is offline or API is unreachable — debug-level, no exception object.
            if (IsConnected) Log?.Invoke("API offline: " + _baseUrl);
            AppLogger.Debug("Publisher", "API " + path + " unreachable: " + hre.Message);
            IsConnected = false;
            return false;
        }
        catch (Exception ex)
        {
            Log?.Invoke("API " + path + " error: " + ex.Message);
            AppLogger.Error("Publisher", "Unexpected error POSTing " + path, ex);
            IsConnected = false;
            return false;
        }
    }

    /// <summary>
    /// CarNumber becomes "" when the result has no Driver. IsWinner is true only when WinLoss is
    /// exactly "WIN", compared case-sensitively.
    /// </summary>
    private static ResultPayload MapResult(Data.ResultEntity r, string eventName, string trackName) => new()
    {
        EventName    = eventName,
        TrackName    = trackName,
        Mode         = r.Mode,
        Lane         = r.Lane,
        DriverName   = r.DriverName,
        ClassName    = r.ClassName,
        CarNumber    = r.Driver?.Number ?? "",
        ET           = r.ET,
        Speed        = r.Speed,
        RT           = r.RT,
        DialIn       = r.DialIn,
        Ft60         = r.Ft60,
        Ft330        = r.Ft330,
        Ft660        = r.Ft660,
        Speed660     = r.Speed660,
        Ft1000       = r.Ft1000,
        Speed1000    = r.Speed1000,
        IsWinner     = r.WinLoss == "WIN",
        IsRedLight   = r.RedLight,
        IsBreakout   = r.Breakout,
        RoundNumber  = r.RoundNumber,
        Timestamp    = r.Timestamp,
        PairedResultId = r.PairedResultId,
    };

    public void Dispose()
    {
        _heartbeatTimer?.Dispose();
        _retryTimer?.Dispose();
        _http.Dispose();
    }
}

// ── Payload DTOs (match API spec) ─────────────────────────────────────────────

public class ResultPayload
{
    public string EventName { get; set; } = "";
    public string TrackName { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Lane { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string CarNumber { get; set; } = "";
    /// <summary>
    /// With the shared options, these names are serialized camel-cased (ET becomes "et", Ft60
    /// becomes "ft60"). Null timing values are left out of the JSON instead of being sent as null.
    /// </summary>
    public decimal? ET { get; set; }
    public decimal? Speed { get; set; }
    public decimal? RT { get; set; }
    public decimal? DialIn { get; set; }
    public decimal? Ft60 { get; set; }
    public decimal? Ft330 { get; set; }
    public decimal? Ft660 { get; set; }
    public decimal? Speed660 { get; set; }
    public decimal? Ft1000 { get; set; }
    public decimal? Speed1000 { get; set; }
    public bool IsWinner { get; set; }
    public bool IsRedLight { get; set; }
    public bool IsBreakout { get; set; }
    public int? RoundNumber { get; set; }
    public int? PairedResultId { get; set; }
    public DateTime Timestamp { get; set; }
}

public class EventPayload
{
    public string EventName { get; set; } = "";
    public string Venue { get; set; } = "";
    public string TrackName { get; set; } = "";
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

public class HeartbeatPayload
{
    public string TrackId { get; set; } = "";
    /// <summary>
    /// Set from DateTime.UtcNow when the heartbeat is built.
    /// </summary>
    public DateTime Timestamp { get; set; }
    public int QueuedResults { get; set; }
}
