/*
 * Sends finished results to the cloud. PublishResultAsync maps a ResultEntity to the contract DTO,
 * stores it in a disk-backed outbox, and then tries a flush. FlushQueueAsync first obtains an
 * install key through EnsureRegisteredAsync, then posts the snapshot items one by one. It removes
 * each item on success and stops at the first failure, so the queue order is kept. After a
 * failure, a one-shot timer retries with a delay that grows by 1.5x up to five minutes. A 401
 * response clears the stored key so the next flush registers again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ContractInstallationRegistration = VelbeTia.Contracts.InstallationRegistration;
using ContractInstallationResponse = VelbeTia.Contracts.InstallationResponse;
using ContractMeasurementDto = VelbeTia.Contracts.MeasurementDto;
using ContractResultDto = VelbeTia.Contracts.ResultDto;
using WelriLix.Data;

namespace WelriLix.Services;

public class CloudPublisher : IDisposable
{
    /// <summary>
    /// Shared by the outbox files and the result POST bodies, so queued files are read back with
    /// the same camelCase naming they were written with.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    private readonly CloudSettings _settings;
    /// <summary>
    /// A timeout surfaces as a TaskCanceledException, which reaches the general catch in
    /// PostResultAsync or EnsureRegisteredAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Guards only _flushInFlight; the outbox has its own lock.
    /// </summary>
    private readonly object _queueLock = new();
    private readonly CloudOutbox<ContractResultDto> _outbox;
    private System.Threading.Timer? _retryTimer;
    private bool _flushInFlight;
    /// <summary>
    /// Grows after each failed flush: 10000, 15000, 22500, 33750, 50625, 75937, 113905, 170857,
    /// 256285, then capped at 300000. It is reset to 10000 after a flush that sends everything.
    /// </summary>
    private int _currentRetryDelayMs = BaseRetryDelayMs;

    private const int BaseRetryDelayMs = 10_000;
    private const int MaxRetryDelayMs = 300_000;

    public event Action<string>? Log;
    /// <summary>Fires when the pending queue depth changes. Argument is the new depth.</summary>
    public event Action<int>? QueuedCountChanged;

    public bool IsConnected { get; private set; }
    public int QueuedCount => _outbox.Count;

    public CloudPublisher(CloudSettings settings) : this(settings, null) { }

    /// <param name="queueDirectoryOverride">Dev/test hook — substituted for the LocalAppData queue path. Pass null for default.</param>
    public CloudPublisher(CloudSettings settings, string? queueDirectoryOverride)
    {
        _settings = settings;
        _outbox = new CloudOutbox<ContractResultDto>(
            "cloud-pending-results",
            "CloudPublisher",
            _jsonOptions,
            queueDirectoryOverride);
        // Forwards outbox depth changes, including those from rehydration-free enqueues and
        // removes, to subscribers of this class.
        _outbox.CountChanged += count => QueuedCountChanged?.Invoke(count);
        // Created disarmed; each ScheduleRetry arms it for a single firing. The callback discards
        // the flush task, so its outcome is visible only through logs.
        _retryTimer = new System.Threading.Timer(_ => _ = FlushQueueAsync(), null, Timeout.Infinite, Timeout.Infinite);
        // A backlog from a previous session starts draining without waiting for a new result.
        if (_outbox.Count > 0) ScheduleRetry(BaseRetryDelayMs);
    }

    /// <summary>Enqueues a result and (if publishing is enabled) tries to flush the queue.</summary>
    public async Task PublishResultAsync(ResultEntity result)
    {
        // When publishing is disabled, the result is neither queued nor sent.
        if (!_settings.PublishEnabled) return;

        try
        {
            // Queued to disk before any network attempt, so the result survives a failed flush or
            // a restart.
            _outbox.Enqueue(MapResult(result));
            // Returns at once if another flush is running; that flush's drainAgain check or its
            // retry timer picks this item up.
            await FlushQueueAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("CloudPublisher", "Unexpected error in PublishResultAsync", ex);
        }
    }

    /// <summary>
    /// Registers this installation with the cloud. Idempotent — uses the cached
    /// InstallKey if one is already stored. Returns the install key (or null on failure).
    /// </summary>
    public async Task<string?> EnsureRegisteredAsync()
    {
        var existing = _settings.InstallKey;
        // A cached key is returned without any network call; only a 401 in PostResultAsync clears
        // it.
        if (!string.IsNullOrWhiteSpace(existing)) return existing;

        var trackName = _settings.TrackName;
        if (string.IsNullOrWhiteSpace(trackName))
        {
            AppLogger.Warning("CloudPublisher", "Cannot register — TrackName is empty. Set it in System Settings → Cloud Publishing.");
            return null;
        }

        // Falls back to "unknown" when the assembly has no version.
        var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        var registration = new ContractInstallationRegistration(
            TrackName: trackName,
            AppVersion: appVersion,
            MachineIdentifier: _settings.MachineId,
            Discipline: "drag");

        try
        {
            var url = $"{BaseUrl().TrimEnd('/')}/v1/installations/register";
            var response = await _http.PostAsJsonAsync(url, registration);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                AppLogger.Warning("CloudPublisher", $"Registration failed: {(int)response.StatusCode} {response.StatusCode} {body}");
                Log?.Invoke($"Cloud registration failed: {(int)response.StatusCode}");
                return null;
            }

            var ok = await response.Content.ReadFromJsonAsync<ContractInstallationResponse>();
            // A Guid.Empty key is treated the same as a missing response.
            if (ok is null || ok.InstallKey == Guid.Empty)
            {
                AppLogger.Warning("CloudPublisher", "Registration returned empty install key");
                return null;
            }

            _settings.InstallKey = ok.InstallKey.ToString();
            AppLogger.Info("CloudPublisher", $"Registered with cloud as '{ok.TrackName}' (key prefix {ok.InstallKey.ToString()[..8]})");
            Log?.Invoke($"Cloud: registered as '{ok.TrackName}'");
            return _settings.InstallKey;
        }
        catch (HttpRequestException ex)
        {
            // An unreachable server is logged at debug level only. FlushQueueAsync sees the null
            // and backs off.
            AppLogger.Debug("CloudPublisher", $"Registration unreachable: {ex.Message}");
            return null;
        }
        catch (Exception ex)
        {
            AppLogger.Error("CloudPublisher", "Registration failed unexpectedly", ex);
            return null;
        }
    }

    // ── Queue ─────────────────────────────────────────────────────────────────

    private async Task FlushQueueAsync()
    {
        if (!_settings.PublishEnabled) return;

        lock (_queueLock)
        {
            // A second concurrent caller returns immediately instead of posting the same items
            // twice.
            if (_flushInFlight) return;
            if (_outbox.Count == 0) return;
            _flushInFlight = true;
        }

        var drainAgain = false;
        try
        {
            var key = await EnsureRegisteredAsync();
            if (string.IsNullOrWhiteSpace(key))
            {
                // Registration failed, so nothing is posted and the retry delay grows as it does
                // after a failed POST.
                _currentRetryDelayMs = Math.Min((int)(_currentRetryDelayMs * 1.5), MaxRetryDelayMs);
                ScheduleRetry(_currentRetryDelayMs);
                return;
            }

            // Items enqueued during the loop are not in this snapshot; they go out in the flush
            // scheduled at the end of this one.
            var batch = _outbox.Snapshot();
            var allOk = true;
            foreach (var item in batch)
            {
                // Sends are sequential, and the loop breaks at the first failure so later items
                // never overtake an earlier one.
                if (await PostResultAsync(item.Payload, key))
                {
                    _outbox.Remove(item);
                    // Updated once per delivered item, so it holds the time of the last successful
                    // POST.
                    _settings.LastPublishedUtc = DateTime.UtcNow;
                }
                else
                {
                    allOk = false;
                    break;
                }
            }

            if (allOk)
            {
                _currentRetryDelayMs = BaseRetryDelayMs;
                Log?.Invoke($"Cloud: flushed {batch.Count} result(s)");
                // A result queued while this flush ran (the second lane of a run) goes out next.
                drainAgain = _outbox.Count > 0;
            }
            else
            {
                // The item that failed and everything after it stay queued for the retry.
                _currentRetryDelayMs = Math.Min((int)(_currentRetryDelayMs * 1.5), MaxRetryDelayMs);
                ScheduleRetry(_currentRetryDelayMs);
            }
        }
        finally
        {
            // Cleared in finally so an exception or the early return after a failed registration
            // cannot block all future flushes.
            lock (_queueLock) _flushInFlight = false;
            // ScheduleRetry(0) fires the timer on the thread pool at once instead of recursing. It
            // also replaces any due time set earlier.
            if (drainAgain) ScheduleRetry(0);
        }
    }

    private async Task<bool> PostResultAsync(ContractResultDto payload, string installKey)
    {
        try
        {
            var url = $"{BaseUrl().TrimEnd('/')}/v1/results";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = JsonContent.Create(payload, options: _jsonOptions);
            req.Headers.TryAddWithoutValidation("X-Install-Key", installKey);

            var resp = await _http.SendAsync(req);
            if (resp.IsSuccessStatusCode)
            {
                // Logs only on the transition from offline to connected, not on every success.
                if (!IsConnected) Log?.Invoke("Cloud: connected");
                IsConnected = true;
                return true;
            }

            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Stored key is no good — clear so the next attempt re-registers.
                AppLogger.Warning("CloudPublisher", "Cloud rejected install key (401) — clearing local copy to re-register");
                // With the key empty, the next flush's EnsureRegisteredAsync performs a fresh
                // registration.
                _settings.InstallKey = string.Empty;
            }

            // Every non-success status, including 401, returns false, which stops the batch and
            // triggers backoff.
            AppLogger.Warning("CloudPublisher", $"POST /v1/results returned {(int)resp.StatusCode}");
            IsConnected = false;
            return false;
        }
        catch (HttpRequestException ex)
        {
            if (IsConnected) Log?.Invoke("Cloud: offline");
            AppLogger.Debug("CloudPublisher", $"POST /v1/results unreachable: {ex.Message}");
            IsConnected = false;
            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Error("CloudPublisher", "Unexpected error POSTing result", ex);
            IsConnected = false;
            return false;
        }
    }

    /// <summary>
    /// Change re-arms the one-shot timer, so only the most recent requested delay takes effect.
    /// </summary>
    private void ScheduleRetry(int delayMs) => _retryTimer?.Change(delayMs, Timeout.Infinite);

    private string BaseUrl()
    {
        var custom = _settings.ApiBaseUrl;
        // A blank ApiBaseUrl falls back to the built-in endpoint.
        return string.IsNullOrWhiteSpace(custom) ? "https://api.velbetia.example" : custom;
    }

    // ── Mapping ───────────────────────────────────────────────────────────────

    internal static ContractResultDto MapResult(ResultEntity r)
    {
        // Each true boolean becomes a string flag; for example, a red-light start with no breakout
        // gives ["red-light"].
        var flags = new List<string>();
        if (r.RedLight)  flags.Add("red-light");
        if (r.Breakout)  flags.Add("breakout");

        var measurements = new List<ContractMeasurementDto>();
        // The local Add skips null values, so only recorded timing points are sent; for example, a
        // run without a 1000 ft time has no ft-1000 entry.
        Add("dial-in",       r.DialIn,    "s");
        Add("reaction-time", r.RT,        "s");
        Add("ft-60",         r.Ft60,      "s");
        Add("ft-330",        r.Ft330,     "s");
        Add("ft-660",        r.Ft660,     "s");
        Add("speed-660",     r.Speed660,  "mph");
        Add("ft-1000",       r.Ft1000,    "s");
        Add("speed",         r.Speed,     "mph");
        // Margin is free text, so it goes in the Text field with no numeric value or unit.
        if (!string.IsNullOrWhiteSpace(r.Margin))
            measurements.Add(new ContractMeasurementDto("margin", null, Text: r.Margin));

        return new ContractResultDto(
            ClientResultId:     r.Id,
            Discipline:         "drag",
            EventName:          r.Event?.Name ?? string.Empty,
            ClassName:          r.ClassName ?? string.Empty,
            SessionName:        r.Mode ?? string.Empty,
            CompetitorName:     r.DriverName ?? string.Empty,
            Timestamp:          r.Timestamp,
            CompetitorNumber:   string.IsNullOrWhiteSpace(r.CarNumber) ? null : r.CarNumber,
            Lane:               string.IsNullOrWhiteSpace(r.Lane) ? null : r.Lane,
            OpponentClientResultId: r.PairedResultId is { } p ? (long)p : null,
            Round:              r.RoundNumber,
            RoundLabel:         null,
            Position:           null,
            PrimaryValue:       r.ET,
            PrimaryUnit:        "s",
            Outcome:            NormalizeOutcome(r.WinLoss),
            Flags:              flags,
            Measurements:       measurements);

        // Declared after the return, but usable above because C# local functions are in scope for
        // the whole method.
        void Add(string key, decimal? value, string? unit)
        {
            if (value.HasValue)
                measurements.Add(new ContractMeasurementDto(key, value, null, unit));
        }
    }

    private static string? NormalizeOutcome(string? winLoss)
    {
        // Blank or null input means no outcome is sent.
        if (string.IsNullOrWhiteSpace(winLoss)) return null;
        var s = winLoss.Trim();
        if (s.Equals("WIN", StringComparison.OrdinalIgnoreCase))  return "WIN";
        // Both spellings map to "LOSE"; for example, " loss " trims to "loss" and becomes "LOSE".
        // Any other text, such as "DQ", is returned trimmed but otherwise unchanged.
        if (s.Equals("LOSS", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("LOSE", StringComparison.OrdinalIgnoreCase)) return "LOSE";
        return s;
    }

    public void Dispose()
    {
        // The timer is disposed first so no further timer callbacks start a flush against the
        // disposed HttpClient.
        _retryTimer?.Dispose();
        _http.Dispose();
    }
}
