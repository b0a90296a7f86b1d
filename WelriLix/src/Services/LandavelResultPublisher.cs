using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using WelriLix.Data;
using WelriLix.ViewModels;

namespace WelriLix.Services
{
    /// <summary>
    /// Background publisher that pushes RACD run results to the LANDAVEL timing API
    /// after each pair of runs is saved. Single-threaded queue (one HTTP POST in
    /// flight at a time).
    ///
    /// Lifecycle:
    ///   1. Recent exposes what has been sent so a window can display
    ///      real-time status.
    ///   2. Attach subscribes to RaceControlViewModel.ResultsSaved so every
    ///      fresh pair of saved results gets enqueued.
    ///   3. Worker thread drains the queue, posts each one and records the
    ///      outcome, firing Posted for listeners.
    /// </summary>
    public sealed class LandavelResultPublisher
    {
        // Cap on remembered history — keeps memory bounded under long sessions.
        private const int MaxRecent = 100;

        private readonly DatabaseService _db;
        private readonly ObservableCollection<LandavelPostEntry> _recent = new();
        private readonly BlockingCollection<ResultEntity> _queue = new(new ConcurrentQueue<ResultEntity>());
        private readonly object _classMapLock = new();
        private static readonly TimeSpan ClassMapMinRefreshInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Indented for reading in the history list. IngestRunAsync receives the run object, not
        /// this string.
        /// </summary>
        private static readonly JsonSerializerOptions PreviewJsonOpts = new() { WriteIndented = true };
        private Dictionary<string, Guid>? _classMap;          // RACD class name → LANDAVEL race class GUID
        private DateTime _classMapLastRefresh = DateTime.MinValue;
        private Thread? _worker;

        public ReadOnlyObservableCollection<LandavelPostEntry> Recent { get; }
        public event Action<LandavelPostEntry>? Posted;

        public LandavelResultPublisher(DatabaseService database)
        {
            _db = database;
            Recent = new ReadOnlyObservableCollection<LandavelPostEntry>(_recent);
            // Each instance starts its own thread and queue, so two publishers would post
            // independently of each other.
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "LandavelResultPublisher" };
            _worker.Start();
        }

        /// <summary>
        /// Subscribe to the per-pair event so every newly-saved result pair flows
        /// through the publisher.
        /// </summary>
        public void Attach(RaceControlViewModel raceControl)
        {
            raceControl.ResultsSaved += OnResultsSaved;
        }

        private void OnResultsSaved(ResultEntity? left, ResultEntity? right)
        {
            AppLogger.Info("LandavelPublisher",
                $"OnResultsSaved fired — Left: {(left == null ? "NULL" : $"id={left.Id} lane={left.Lane} driver='{left.DriverName}' class='{left.ClassName}'")}; " +
                $"Right: {(right == null ? "NULL" : $"id={right.Id} lane={right.Lane} driver='{right.DriverName}' class='{right.ClassName}'")}");
            // Left is queued before right, and with a single worker they are posted in that order.
            TryEnqueue(left);
            TryEnqueue(right);
        }

        private void TryEnqueue(ResultEntity? result)
        {
            if (result == null)
            {
                AppLogger.Warning("LandavelPublisher", "TryEnqueue received null — dropping");
                return;
            }
            // Add throws InvalidOperationException once adding has been completed, and the result
            // is dropped in that case.
            try { _queue.Add(result); }
            catch (InvalidOperationException) { /* collection completed; ignore at shutdown */ }
        }

        private void WorkerLoop()
        {
            // This blocks until a result arrives and ends only when the collection is marked
            // complete. The thread is a background thread, so it does not keep the process alive.
            foreach (var result in _queue.GetConsumingEnumerable())
            {
                AppLogger.Info("LandavelPublisher", $"Worker picked up result id={result.Id} lane={result.Lane} driver='{result.DriverName}'");
                // Every exception is caught here so that one bad result cannot end the loop and
                // stop all later publishes.
                try { PublishOne(result); }
                catch (Exception ex)
                {
                    AppLogger.Error("LandavelPublisher", $"PublishOne threw for result id={result.Id} lane={result.Lane}", ex);
                    var entry = new LandavelPostEntry
                    {
                        Timestamp = DateTime.Now,
                        Endpoint = "(internal error)",
                        DriverName = result.DriverName ?? string.Empty,
                        Lane = result.Lane ?? string.Empty,
                        Et = result.ET?.ToString("F4") ?? string.Empty,
                        Mph = result.Speed?.ToString("F2") ?? string.Empty,
                        Status = $"INTERNAL ERROR: {ex.GetType().Name}: {ex.Message}",
                        Payload = ex.ToString()
                    };
                    AddRecent(entry);
                }
            }
        }

        private void PublishOne(ResultEntity result)
        {
            // 1) No configured API — record a skip entry and stop.
            if (!LandavelApiClient.HasEffectiveApi)
            {
                AddRecent(BuildSkipEntry(result, "no API URL configured", "(none)"));
                return;
            }

            // 2) Event must be linked to an LANDAVEL event (the EventEntity has the LANDAVEL GUID
            //    in its Notes field).
            var landavelEventId = TryResolveLandavelEventId(result.EventId);
            if (landavelEventId == null)
            {
                AddRecent(BuildSkipEntry(result, "event was not imported from LANDAVEL (no GUID in Notes)", "(skipped)"));
                return;
            }

            // 3) Class name on the result must resolve to an LANDAVEL RaceClass GUID.
            var landavelClassId = TryResolveLandavelClassId(result.ClassName);
            if (landavelClassId == null)
            {
                AddRecent(BuildSkipEntry(result, $"class '{result.ClassName}' has no LANDAVEL mapping", "(skipped)"));
                return;
            }

            // 4) Resolve the driver's LANDAVEL GUID via DriverEntity.LandavelDriverId. Stays
            //    null when the driver has no LANDAVEL pairing.
            Guid? driverGuid = null;
            if (result.DriverId is int did)
            {
                // This context is short-lived and is disposed before the HTTP call starts.
                using var ctx = new PelritraDbContext(_db.DatabasePath);
                var dbDriver = ctx.Drivers.FirstOrDefault(d => d.Id == did);
                // An empty or non-GUID LandavelDriverId leaves driverGuid null, and BuildRun then
                // sends the driver's name instead.
                if (dbDriver != null && Guid.TryParse(dbDriver.LandavelDriverId, out var g))
                    driverGuid = g;
            }

            // 5) Build the run from the locally-saved ResultEntity.
            var run = BuildRun(result, landavelEventId.Value, landavelClassId.Value, driverGuid);

            // 6) The serialized payload is kept with the history entry so the user
            //    can see exactly what was sent.
            var payload = JsonSerializer.Serialize(run, PreviewJsonOpts);

            try
            {
                using var api = new LandavelApiClient();
                // Blocking on the task is acceptable here only because this runs on the dedicated
                // worker thread, which also keeps one POST in flight at a time.
                var ingestResult = api.IngestRunAsync(run).GetAwaiter().GetResult();
                // Any status other than Inserted or Updated carries the server's message, or "(no
                // message)" when it sends none.
                var status = ingestResult.Status switch
                {
                    LandavelTimingFeedIngestStatus.Inserted => "Inserted",
                    LandavelTimingFeedIngestStatus.Updated  => "Updated",
                    _                                    => $"{ingestResult.Status}: {ingestResult.Message ?? "(no message)"}"
                };
                var entry = new LandavelPostEntry
                {
                    Timestamp  = DateTime.Now,
                    Endpoint   = "POST /api/timing/runs",
                    DriverName = result.DriverName,
                    Lane       = result.Lane,
                    Et         = result.ET?.ToString("F4") ?? string.Empty,
                    Mph        = result.Speed?.ToString("F2") ?? string.Empty,
                    Status     = status,
                    Payload    = payload
                };
                AddRecent(entry);
            }
            catch (LandavelApiException ae)
            {
                // With no status code the entry is labelled "network"; a 503 shows as "FAILED
                // (503): …".
                var statusLabel = ae.StatusCode.HasValue ? ((int)ae.StatusCode.Value).ToString() : "network";
                var entry = new LandavelPostEntry
                {
                    Timestamp  = DateTime.Now,
                    Endpoint   = "POST /api/timing/runs",
                    DriverName = result.DriverName,
                    Lane       = result.Lane,
                    Et         = result.ET?.ToString("F4") ?? string.Empty,
                    Mph        = result.Speed?.ToString("F2") ?? string.Empty,
                    Status     = $"FAILED ({statusLabel}): {ae.Message}",
                    Payload    = payload
                };
                AddRecent(entry);
            }
        }

        private LandavelTimingFeedRun BuildRun(ResultEntity result, Guid landavelEventId, Guid landavelClassId, Guid? driverGuid)
        {
            // Idempotency key — stable across re-POSTs, distinguishes RACD results
            // from other sources in the same LANDAVEL event.
            var externalId = $"RACD:{result.Id}";

            // Convert the saved timestamp to UTC. The track time zone comes from
            // config['TrackTimeZone']; empty (or unresolvable ID) falls back to
            // machine-local time.
            var trackTimeZone = ReadTrackTimeZone();
            // With a track zone set, the saved timestamp is read as wall-clock time in that zone
            // whatever its Kind, so 14:00 in a UTC-5 zone becomes 19:00 UTC. Without one, an
            // Unspecified timestamp is taken as machine-local. ConvertTimeToUtc throws for a time
            // inside a spring-forward gap, and WorkerLoop then records an internal error.
            var utcCalled = trackTimeZone != null
                ? TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(result.Timestamp, DateTimeKind.Unspecified), trackTimeZone)
                : (result.Timestamp.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(result.Timestamp, DateTimeKind.Local).ToUniversalTime()
                    : result.Timestamp.ToUniversalTime());

            // Venue and race type are optional; a missing or unparseable configured value is sent
            // as null.
            Guid? venueId    = Guid.TryParse(LandavelApiClient.EffectiveVenueId,    out var v) ? v : null;
            Guid? raceTypeId = Guid.TryParse(LandavelApiClient.EffectiveRaceTypeId, out var t) ? t : null;

            // The driver name is sent only when there is no driver GUID. Lane "Left" or "Right"
            // maps to "L" or "R" and any other value to null. The DQ reason is sent only for a
            // disqualified run.
            return new LandavelTimingFeedRun(
                externalId,
                result.Id,
                utcCalled,
                landavelEventId,
                landavelClassId,
                driverGuid,
                driverGuid == null ? result.DriverName : null,
                string.IsNullOrWhiteSpace(result.CarNumber) ? null : result.CarNumber,
                venueId,
                raceTypeId,
                result.Mode,
                result.Lane == "Left" ? "L" : result.Lane == "Right" ? "R" : null,
                result.RT,
                result.Ft60,
                result.Ft330,
                null,
                result.Ft660,
                result.Speed660,
                result.Ft1000,
                result.Speed1000,
                result.ET,
                result.Speed,
                result.WinLoss,
                result.IsDisqualified ? result.DqReason : null
            );
        }

        /// <summary>
        /// Read the local event → Notes → parse "LANDAVEL Event ID: &lt;guid&gt;" trailer.
        /// Returns null if the event wasn't created via the LANDAVEL import flow
        /// (no GUID trailer in Notes).
        /// </summary>
        private Guid? TryResolveLandavelEventId(int localEventId)
        {
            EventEntity? ev;
            using (var ctx = new PelritraDbContext(_db.DatabasePath))
                ev = ctx.Events.FirstOrDefault(e => e.Id == localEventId);
            // An unknown local event is treated the same as an event that has no LANDAVEL link.
            if (ev == null) return null;
            // Notes format: "LANDAVEL Event ID: <guid>" — anchored on the prefix.
            return ParseLandavelEventId(ev.Notes);
        }

        /// <summary>
        /// Read the user-supplied IANA / Windows time zone for the track from
        /// config['TrackTimeZone']. Empty value returns null (caller falls back to
        /// machine-local). Invalid IDs also return null but write a diagnostic so
        /// the user can see why their setting isn't taking effect.
        /// </summary>
        private TimeZoneInfo? ReadTrackTimeZone()
        {
            try
            {
                using var db = new PelritraDbContext(_db.DatabasePath);
                var raw = db.Config.FirstOrDefault(c => c.Key == "TrackTimeZone")?.Value;
                if (string.IsNullOrWhiteSpace(raw)) return null;
                // Throws TimeZoneNotFoundException for an unknown ID, which is handled below;
                // other failures fall to the general catch.
                return TimeZoneInfo.FindSystemTimeZoneById(raw);
            }
            catch (TimeZoneNotFoundException)
            {
                AppLogger.Warning("LandavelPublisher",
                    "Track TimeZone is set but not recognized by Windows — falling back to machine-local. " +
                    "Use a Windows ID (e.g., 'Eastern Standard Time') or an IANA ID (e.g., 'America/New_York').");
                return null;
            }
            catch (Exception ex)
            {
                // Don't let a config read failure crash the publish path; just
                // log and fall back to machine-local.
                AppLogger.Warning("LandavelPublisher", $"Could not read TrackTimeZone: {ex.Message}");
                return null;
            }
        }

        private static Guid? ParseLandavelEventId(string? notes)
        {
            if (string.IsNullOrEmpty(notes)) return null;
            // Match the prefix anchored or sandwiched between other text — be liberal about shape.
            var idx = notes.IndexOf("LANDAVEL Event ID: ", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            var rest = notes.Substring(idx + "LANDAVEL Event ID: ".Length).Trim();
            // GUIDs are 36 chars in the canonical form.
            if (rest.Length >= 36) rest = rest.Substring(0, 36);
            return Guid.TryParse(rest, out var g) ? g : null;
        }

        /// <summary>
        /// Resolve a class name to its LANDAVEL RaceClass GUID. Uses a cached map,
        /// refreshed on cache miss at most once per refresh interval, populated via
        /// <see cref="LandavelApiClient.GetRaceClassesByTypeAsync(Guid,CancellationToken)"/>.
        /// </summary>
        private Guid? TryResolveLandavelClassId(string className)
        {
            // Blank names never match, because LoadClassMap skips classes with blank names.
            if (string.IsNullOrWhiteSpace(className)) return null;

            // Fast path — cache hit. No network call.
            var map = _classMap;
            // This read takes no lock because _classMap is only ever replaced by a freshly built
            // dictionary and never modified after assignment, so a reader sees either the old map
            // or the new one.
            if (map != null && map.TryGetValue(className, out var cached)) return cached;

            // Cache miss. Refresh under a lock so concurrent miss + refresh
            // pairs don't fire parallel HTTP calls. The minimum refresh interval
            // prevents a sustained miss storm from hammering the API.
            lock (_classMapLock)
            {
                // Check again after taking the lock, since another caller may have refreshed the
                // map while this one waited.
                map = _classMap;
                if (map != null && map.TryGetValue(className, out var cached2)) return cached2;
                // Within 30 seconds of the last attempt, whether it succeeded or failed, a miss
                // returns null without calling the API, so that result is recorded as skipped and
                // is not queued again.
                if (DateTime.UtcNow - _classMapLastRefresh < ClassMapMinRefreshInterval) return null;

                try
                {
                    _classMap = LoadClassMap();
                    _classMapLastRefresh = DateTime.UtcNow;
                    return _classMap.TryGetValue(className, out var g) ? g : null;
                }
                catch (Exception ex)
                {
                    AppLogger.Warning("LandavelPublisher", $"Class-map refresh failed: {ex.Message}");
                    // Stamping the time on failure too means the next refresh waits the full
                    // interval instead of retrying on every miss.
                    _classMapLastRefresh = DateTime.UtcNow;  // back off retries
                    return null;
                }
            }
        }

        /// <summary>
        /// Loads the race classes, scoped to the effective race type when one is
        /// configured, and builds a Dictionary&lt;ClassName, Guid&gt; for reuse.
        /// Case-insensitive matching so a class named "DRAGSTER 7 SECOND" locally
        /// still finds "Dragster 7 Second".
        /// </summary>
        private static Dictionary<string, Guid> LoadClassMap()
        {
            using var api = new LandavelApiClient();
            // With a configured race type only that type's classes are loaded; otherwise all
            // classes are loaded.
            var races = Guid.TryParse(LandavelApiClient.EffectiveRaceTypeId, out var rtId)
                ? api.GetRaceClassesByTypeAsync(rtId).GetAwaiter().GetResult()
                : api.GetRaceClassesAsync().GetAwaiter().GetResult();

            // Names are matched case-insensitively, and a later class with the same name
            // overwrites an earlier one.
            var map = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in races)
                if (!string.IsNullOrWhiteSpace(c.Name))
                    map[c.Name] = c.Id;
            return map;
        }

        private static LandavelPostEntry BuildSkipEntry(ResultEntity result, string reason, string status) => new()
        {
            Timestamp  = DateTime.Now,
            Endpoint   = "(no post)",
            DriverName = result.DriverName,
            Lane       = result.Lane,
            Et         = result.ET?.ToString("F4") ?? string.Empty,
            Mph        = result.Speed?.ToString("F2") ?? string.Empty,
            Status     = $"Skipped: {reason}",
            Payload    = string.Empty
        };

        /// <summary>
        /// Posted is raised on the calling thread, which is the worker thread for every caller
        /// here, and before the bound list changes. Listeners that touch UI must marshal
        /// themselves.
        /// </summary>
        private void AddRecent(LandavelPostEntry entry)
        {
            // Notify listeners, then update the bound list on the UI thread.
            Posted?.Invoke(entry);

            // With no WPF application, or when already on the UI thread, the list is changed
            // directly. Otherwise the change is posted to the dispatcher, because the collection
            // is bound to a window.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                InsertAndTrim(entry);
            else
                dispatcher.BeginInvoke(new Action(() => InsertAndTrim(entry)));
        }

        private void InsertAndTrim(LandavelPostEntry entry)
        {
            // Newest entries go first, so trimming from the end drops the oldest once there are
            // more than 100.
            _recent.Insert(0, entry);
            while (_recent.Count > MaxRecent) _recent.RemoveAt(_recent.Count - 1);
        }

        /// <summary>
        /// Clear the in-memory history view.
        /// </summary>
        public void ClearHistory()
        {
            var dispatcher = Application.Current?.Dispatcher;
            // BeginInvoke returns before the clear runs, so the list may still hold entries right
            // after this call.
            if (dispatcher == null || dispatcher.CheckAccess()) _recent.Clear();
            else dispatcher.BeginInvoke(new Action(() => _recent.Clear()));
        }
    }

    /// <summary>
    /// Display model for the publisher's recent posts list.
    /// </summary>
    public class LandavelPostEntry
    {
        public DateTime Timestamp { get; set; }
        public string TimestampDisplay => Timestamp.ToString("HH:mm:ss");
        public string Endpoint { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string Lane { get; set; } = string.Empty;
        public string Et { get; set; } = string.Empty;
        public string Mph { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Payload { get; set; } = string.Empty;
    }
}
