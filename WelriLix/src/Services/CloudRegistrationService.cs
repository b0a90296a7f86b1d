using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using WelriLix.Data;
using VelbeTia.Contracts;

namespace WelriLix.Services
{
    /// <summary>
    /// Talks to the registration cloud.
    ///
    /// Publish direction: event + classes + the entry form's extra fields → cloud, keyed by the
    /// event's <see cref="EventEntity.CloudEventId"/>. A publish or a cancel that can't reach the
    /// cloud is queued in a persisted outbox, replayed in order, and retried.
    ///
    /// Pull direction: poll <c>/v1/registrations/pending</c>, commit rows into the local
    /// SQLite cache via <see cref="IDataService.AddPreRegistration"/>, then ack — the cloud keeps
    /// serving unacked rows so a crash between commit and ack re-delivers instead of losing.
    ///
    /// Calls no-op cleanly when there is no install key yet, so nothing here can destabilize
    /// the data path it is bolted onto.
    /// </summary>
    public sealed class CloudRegistrationService : IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(90);

        // Defensive caps — the publish pipeline should never hand the cloud something that is
        // about to be rejected.
        private const int MaxClasses = 200;
        private const int MaxFields = 30;
        private const int MaxClientEventIdLength = 80;

        /// <summary>
        /// The outbox files are written and read with these options too. Changing the naming policy
        /// changes how already-queued operations deserialize.
        /// </summary>
        internal static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented               = false,
        };

        private readonly CloudSettings _settings;
        private readonly CloudPublisher _publisher;
        private readonly IDataService _db;
        private readonly CloudOutbox<QueuedEventOperation> _outbox;
        /// <summary>
        /// This 15 s timeout applies to every call this class makes, including acks and polls.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
        private readonly SemaphoreSlim _pollGate = new(1, 1);   // polls never overlap
        private System.Threading.Timer? _pollTimer;
        private bool _disposed;

        /// <summary>One event-cloud operation as it sits in the outbox: a publish (carries the DTO)
        /// or a cancel (<c>IsCancel</c>, DTO null).</summary>
        internal sealed record QueuedEventOperation(int LocalEventId,
                                                    string ClientEventId,
                                                    EventPublishDto? Publish,
                                                    bool IsCancel);

        /// <summary>Raised (UI thread not guaranteed) with a human-readable line per notable
        /// outcome.</summary>
        public event Action<string>? Log;

        /// <summary>Raised when a poll committed one or more new pre-registrations (count in the
        /// args).</summary>
        public event Action<int>? PreRegistrationsReceived;

        public CloudRegistrationService(CloudSettings settings,
                                        CloudPublisher publisher,
                                        IDataService db,
                                        string? queueDirectoryOverride = null)
        {
            _settings  = settings;
            _publisher = publisher;
            _db        = db;
            _outbox    = new CloudOutbox<QueuedEventOperation>(
                             "cloud-pending-events", "CloudRegistration", JsonOptions, queueDirectoryOverride);
        }

        // ─── Polling (started only while there is something to poll for) ───────

        /// <summary>Starts the pre-registration poll when publishing is on AND at least one local
        /// event has live registration or an event operation waits in the outbox (each poll
        /// flushes it first); stops it otherwise. Idempotent.</summary>
        public void StartOrStopPolling()
        {
            if (_disposed) return;
            // HasLiveRegistrationEvents answers false when the database read fails, so a database
            // error stops polling rather than keeping it alive.
            bool shouldRun = _settings.PublishEnabled && (_outbox.Count > 0 || HasLiveRegistrationEvents());
            if (!shouldRun)
            {
                // Disposing the timer stops future ticks only. A poll already in flight runs to
                // completion.
                _pollTimer?.Dispose();
                _pollTimer = null;
                return;
            }
            // A second call while running leaves the existing timer and its schedule untouched.
            if (_pollTimer != null) return;   // already running
            // The first poll runs 15 s after start, then every 90 s. Timer callbacks can overlap,
            // and _pollGate keeps the polls themselves serial. The task is discarded, which relies
            // on PollOnceAsync never throwing.
            _pollTimer = new System.Threading.Timer(_ => _ = PollOnceAsync(),
                                                    null, TimeSpan.FromSeconds(15), PollInterval);
            AppLogger.Info("CloudRegistration", $"Polling for online registrations every {PollInterval.TotalSeconds:0}s");
        }

        private bool HasLiveRegistrationEvents()
        {
            try
            {
                return _db.GetEvents().Any(e => e.AllowOnlineRegistration
                                                && e.RegistrationLive
                                                && !e.IsArchived);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("CloudRegistration", "Could not check for live registration events: " + ex.Message);
                return false;
            }
        }

        // ─── Publish direction ────────────────────────────────────────────────

        /// <summary>
        /// Publishes one event (with its classes and current registration settings) to the cloud.
        /// <paramref name="classes"/> must be the full class set of the event.
        ///
        /// Returns an <see cref="EventPublishOutcome"/> — the caller presents it to the user. A
        /// cloud rejection (validation) is reported back and not queued; a network failure queues
        /// for automatic retry.
        /// </summary>
        public async Task<EventPublishOutcome> PublishEventAsync(EventEntity ev, IReadOnlyList<ClassEntity> classes)
        {
            // With publishing off, a publish fails visibly and is not queued. A cancel with
            // publishing off is silently skipped instead.
            if (!_settings.PublishEnabled)
                return EventPublishOutcome.Failed("Cloud publishing is switched off. Turn it on in System Settings → Cloud Publishing before publishing an event for online registration.");

            string? problem = ValidateForPublish(ev, classes);
            if (problem != null) return EventPublishOutcome.Failed(problem);

            var dto = BuildPublishDto(ev, classes);
            var op  = new QueuedEventOperation(ev.Id, dto.ClientEventId, dto, false);
            return await SendOperationAsync(op, queueOnFailure: true);
        }

        /// <summary>
        /// Takes a published event off the cloud without deleting anything locally. Queued and
        /// flushed like a publish when the cloud is unreachable, so a removal is never silently
        /// lost to a flaky connection.
        /// </summary>
        public async Task<EventPublishOutcome> CancelEventAsync(EventEntity ev)
        {
            // An event without a CloudEventId is skipped before the PublishEnabled check, so it is
            // skipped whatever that setting holds.
            if (string.IsNullOrWhiteSpace(ev.CloudEventId)) return EventPublishOutcome.Skipped();  // never published
            if (!_settings.PublishEnabled) return EventPublishOutcome.Skipped();

            var op = new QueuedEventOperation(ev.Id, ev.CloudEventId!, null, true);
            return await SendOperationAsync(op, queueOnFailure: true);
        }

        /// <summary>
        /// Minimum bar for a publish, so a doomed payload is caught before the network: a name,
        /// classes when online registration is on, and consistent dates.
        /// </summary>
        public static string? ValidateForPublish(EventEntity ev, IReadOnlyList<ClassEntity> classes)
        {
            if (string.IsNullOrWhiteSpace(ev.Name)) return "The event needs a name before it can be published.";
            // With online registration off an empty class list passes. The 200-class cap still
            // applies either way.
            if (ev.AllowOnlineRegistration && classes.Count == 0)
                return "Pick at least one class for online registration. The entry form's class list is built from exactly the classes you choose here, so it can't be published empty.";
            if (classes.Count > MaxClasses)
                return $"Online registration allows at most {MaxClasses} classes; {classes.Count} are selected.";
            // Equal open and close times are rejected, because close must be strictly later.
            if (ev.RegistrationOpensAt is { } o && ev.RegistrationClosesAt is { } c && c <= o)
                return "Registration must close after it opens.";
            // Only calendar dates are compared. An end earlier in the day on the start date
            // passes.
            if (ev.EndDate is { } d && d.Date < ev.StartDate.Date)
                return "The event's end date is before its start date.";
            return null;
        }

        internal static EventPublishDto BuildPublishDto(EventEntity ev, IReadOnlyList<ClassEntity> classes)
        {
            // Every class carries the same event-wide PerClassEntryLimit.
            var evClasses = classes.Select(c => new EventClassDto(
                c.CloudClassCode,
                c.Name,
                null,
                ev.PerClassEntryLimit)).ToList();

            string clientId = ClampClientEventId(ev.CloudEventId!);
            return new EventPublishDto(
                ClientEventId: clientId,
                Name:          ev.Name.Trim(),
                StartsOn:      DateOnly.FromDateTime(ev.StartDate),
                EndsOn:        ev.EndDate is { } end ? DateOnly.FromDateTime(end) : null,
                Location:      string.IsNullOrWhiteSpace(ev.Venue) ? null : ev.Venue.Trim(),
                Description:   string.IsNullOrWhiteSpace(ev.Notes) ? null : ev.Notes.Trim(),

                AllowOnlineRegistration: ev.AllowOnlineRegistration,
                RegistrationOpensAt:     ToUtc(ev.RegistrationOpensAt),
                RegistrationClosesAt:    ToUtc(ev.RegistrationClosesAt),
                EntryLimit:              ev.EntryLimit,
                Classes:                 evClasses,
                Fields:                  ParseFields(ev.RegistrationFieldsJson),
                ShowEntryList:           ev.ShowEntryList,
                IsCancelled:             ev.IsArchived);
        }

        /// <summary>
        /// A DateTimeKind.Unspecified value is treated as local time before conversion. For
        /// example, 18:00 Unspecified on a UTC+2 machine is sent as 16:00Z. Null stays null.
        /// </summary>
        private static DateTime? ToUtc(DateTime? local) => local is not { } d ? null
            : d.Kind == DateTimeKind.Utc ? d
            : d.Kind == DateTimeKind.Local ? d.ToUniversalTime()
            : DateTime.SpecifyKind(d, DateTimeKind.Local).ToUniversalTime();

        /// <summary>
        /// Only the first 80 characters are sent. A 100-character id goes out as its first 80.
        /// </summary>
        private static string ClampClientEventId(string id) =>
            id.Length <= MaxClientEventIdLength ? id : id[..MaxClientEventIdLength];

        /// <summary>
        /// The entry form's extra fields, as stored in <see cref="EventEntity.RegistrationFieldsJson"/>,
        /// sanitised for the wire: unusable rows (no key, no label, select without options, a
        /// duplicate key — case-insensitively) are dropped rather than failing the whole publish,
        /// and the count is capped. Blank/unparseable JSON is simply "no extra fields".
        /// </summary>
        internal static List<RegistrationFieldDto> ParseFields(string? json)
        {
            var none = new List<RegistrationFieldDto>();
            if (string.IsNullOrWhiteSpace(json)) return none;

            List<RegistrationFieldDto>? raw;
            try { raw = JsonSerializer.Deserialize<List<RegistrationFieldDto>>(json, JsonOptions); }
            catch (JsonException ex)
            {
                AppLogger.Warning("CloudRegistration", "Ignoring unreadable extra-field definitions: " + ex.Message);
                return none;
            }
            if (raw == null) return none;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fields = new List<RegistrationFieldDto>();
            foreach (var f in raw)
            {
                if (string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Label)) continue;
                // Keys are compared after trimming and ignoring case, so " Tow" and "tow" collide.
                // The key is claimed before the select-options check, so a dropped select still
                // blocks a later field with the same key.
                if (!seen.Add(f.Key.Trim())) continue;   // duplicate key → first wins
                if (f.Type == "select" && (f.Options == null || f.Options.Count == 0)) continue;
                fields.Add(f with { Key = f.Key.Trim() });
                // The cap counts kept fields only. Input rows after the 30th kept field are not
                // examined.
                if (fields.Count >= MaxFields) break;
            }
            return fields;
        }

        private async Task<EventPublishOutcome> SendOperationAsync(QueuedEventOperation op, bool queueOnFailure)
        {
            string? installKey = await _publisher.EnsureRegisteredAsync();
            if (string.IsNullOrWhiteSpace(installKey))
            {
                // Both public callers pass queueOnFailure: true, so a missing install key always
                // queues.
                if (queueOnFailure) { _outbox.Enqueue(op); StartOrStopPolling(); }
                return EventPublishOutcome.Queued("This install isn't registered with the cloud yet. The event is saved and will be published automatically once the connection is available.");
            }

            try
            {
                // Local publish state is written only after the cloud answered with success.
                EventPublishResponse response = await SendOnceAsync(op, installKey);
                ApplyResponse(op, response);
                return EventPublishOutcome.Sent(response);
            }
            catch (CloudRejectedException ex)
            {
                // 4xx — the cloud will never accept this payload. Report it now, and do NOT queue it.
                AppLogger.Warning("CloudRegistration", "Cloud refused event publish: " + ex.Message);
                return EventPublishOutcome.Failed(ex.Message);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // TaskCanceledException is also what HttpClient throws when the 15 s timeout
                // expires, so a slow cloud is queued like an unreachable one.
                if (queueOnFailure) { _outbox.Enqueue(op); StartOrStopPolling(); }
                AppLogger.Debug("CloudRegistration", "Cloud unreachable, queued event operation: " + ex.Message);
                return EventPublishOutcome.Queued("The cloud couldn't be reached. The event is saved and will be published automatically when the connection comes back.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("CloudRegistration", "Unexpected error publishing event", ex);
                return EventPublishOutcome.Failed("Publishing failed: " + ex.Message);
            }
        }

        /// <summary>One HTTP round trip. Throws <see cref="CloudRejectedException"/> on a 4xx (the
        /// caller does not queue those); a 401 instead clears the install key and throws
        /// <see cref="HttpRequestException"/> so the next attempt re-registers.
        /// </summary>
        private async Task<EventPublishResponse> SendOnceAsync(QueuedEventOperation op, string installKey)
        {
            string baseUrl = BaseUrl().TrimEnd('/');
            using var req = op.IsCancel
                ? new HttpRequestMessage(HttpMethod.Delete, baseUrl + "/v1/events/" + Uri.EscapeDataString(op.ClientEventId))
                : new HttpRequestMessage(HttpMethod.Post, baseUrl + "/v1/events") { Content = JsonContent.Create(op.Publish!, options: JsonOptions) };
            req.Headers.TryAddWithoutValidation("X-Install-Key", installKey);

            using HttpResponseMessage response = await _http.SendAsync(req);

            // A 401 is thrown as HttpRequestException, not CloudRejectedException. A direct send
            // therefore queues the operation, and a flush stops and keeps it, instead of dropping
            // it as a rejection.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Revoked/unknown install — clear the local copy so the next register mints a new one.
                AppLogger.Warning("CloudRegistration", "Cloud rejected install key (401) — clearing local copy to re-register");
                _settings.InstallKey = string.Empty;
                throw new HttpRequestException("The cloud rejected this install's key.");
            }
            // A cancel for an event the cloud doesn't know is NOT a failure — there is nothing
            // left to cancel.
            if (response.StatusCode == HttpStatusCode.NotFound && op.IsCancel)
                return new EventPublishResponse(Guid.Empty, op.ClientEventId, false, null, null, 0);
            if (!response.IsSuccessStatusCode)
            {
                // Trim('"') strips the quotes when the body is a bare JSON string, so the user
                // sees the message itself.
                string text = (await response.Content.ReadAsStringAsync()).Trim().Trim('"');
                // By this point 401, and 404 on a cancel, have already been handled. Every other
                // 4xx lands here.
                if ((int)response.StatusCode is >= 400 and < 500)
                    throw new CloudRejectedException(string.IsNullOrWhiteSpace(text)
                        ? $"The cloud refused the event ({(int)response.StatusCode})."
                        : text);
                // 5xx / other — transient, let the caller queue it.
                throw new HttpRequestException($"Cloud returned {(int)response.StatusCode}.");
            }
            // An empty or null JSON body is treated like the 404-cancel case: success with no
            // cloud state.
            return await response.Content.ReadFromJsonAsync<EventPublishResponse>(JsonOptions)
                   ?? new EventPublishResponse(Guid.Empty, op.ClientEventId, false, null, null, 0);
        }

        /// <summary>Writes the cloud's event id + registration state back onto the local event
        /// and re-evaluates whether polling should run.</summary>
        private void ApplyResponse(QueuedEventOperation op, EventPublishResponse response)
        {
            try
            {
                _db.SetEventCloudPublishState(op.LocalEventId, response.ClientEventId,
                                              response.RegistrationLive, response.RegistrationUrl, response.Notice,
                                              DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("CloudRegistration", $"Could not record publish state for event {op.LocalEventId}", ex);
            }
            if (!string.IsNullOrWhiteSpace(response.Notice))
                AppLogger.Info("CloudRegistration", $"Cloud notice for '{op.ClientEventId}': {response.Notice}");
            StartOrStopPolling();
        }

        /// <summary>Replays queued operations in order, stopping at the first transient failure so
        /// a cancel can never be applied before the publish it depends on.</summary>
        private async Task FlushOutboxAsync(string installKey)
        {
            // Order matters because a later cancel depends on an earlier publish. Items are
            // removed one by one as they succeed or are rejected.
            foreach (var item in _outbox.Snapshot())
            {
                try
                {
                    var response = await SendOnceAsync(item.Payload, installKey);
                    ApplyResponse(item.Payload, response);
                    _outbox.Remove(item);
                }
                catch (CloudRejectedException ex)
                {
                    // Will never succeed — drop it rather than retrying forever, and say so.
                    AppLogger.Warning("CloudRegistration", $"Dropping queued publish for '{item.Payload.ClientEventId}': {ex.Message}");
                    // A rejected item is dropped and the loop carries on. Only transient failures
                    // halt the flush.
                    _outbox.Remove(item);
                    Log?.Invoke($"Online registration: {ex.Message}");
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("CloudRegistration", "Queued event operation still failing: " + ex.Message);
                    // The failing item and everything after it stay queued, in their original
                    // order.
                    return;   // still unreachable — stop, try again next poll
                }
            }
        }

        // ─── Pull direction (pre-registration poll) ───────────────────────────

        /// <summary>
        /// One poll cycle: flush the publish outbox, commit any new pre-registrations, ack them.
        /// Returns the number of new rows committed (0 when there is nothing to do or the
        /// cloud is unreachable). Never throws — the timer must not die on a network blip.
        /// </summary>
        public async Task<int> PollOnceAsync()
        {
            if (_disposed || !_settings.PublishEnabled) return 0;
            // WaitAsync(0) never blocks. A timer tick that finds a poll still running returns 0
            // straight away instead of queuing behind it. This return sits outside the try, so the
            // finally never releases a gate this call didn't take.
            if (!await _pollGate.WaitAsync(0)) return 0;   // a poll is already running
            try
            {
                string? installKey = await _publisher.EnsureRegisteredAsync();
                // Returning inside the try still runs the finally, which releases the gate.
                if (string.IsNullOrWhiteSpace(installKey)) return 0;

                // Flush first so locally-known changes reach the cloud before the poll picks things up.
                await FlushOutboxAsync(installKey);

                // Replay acks that a failed previous cycle left behind (marking a row acked is
                // idempotent on both ends, so this is free when there's nothing stuck)
                await AckAsync(_db.GetUnackedPreRegistrationIds(), installKey);

                var entries = await GetAsync<List<RegistrationEntryDto>>("/v1/registrations/pending", installKey);
                // GetAsync also returns null on a 401 or any non-success status, so those cycles
                // commit nothing and return 0.
                if (entries == null || entries.Count == 0) return 0;

                // Commit happens strictly before ack, so a crash in between re-delivers the rows
                // rather than losing them.
                int committed = CommitEntries(entries);
                // Every fetched id is acked, including entries skipped for an unknown event or
                // that failed to commit. None of them are served again as pending.
                await AckAsync(entries.Select(e => e.RegistrationId).ToList(), installKey);

                if (committed > 0)
                {
                    AppLogger.Info("CloudRegistration", $"Pulled {committed} new pre-registration(s) from the cloud");
                    Log?.Invoke($"Online registration: {committed} new entr{(committed == 1 ? "y" : "ies")}");
                    PreRegistrationsReceived?.Invoke(committed);
                }
                return committed;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                AppLogger.Debug("CloudRegistration", "Registration poll unreachable: " + ex.Message);
                return 0;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CloudRegistration", "Registration poll failed", ex);
                return 0;
            }
            finally
            {
                _pollGate.Release();
            }
        }

        /// <summary>
        /// Backfill/re-sync for one event: fetches EVERY entry (not just the pending ones), commits
        /// the ones we don't already hold, and acks the submitted ones.
        /// <see cref="IDataService.AddPreRegistration"/> is idempotent on the cloud registration id,
        /// so running this repeatedly is harmless.
        /// </summary>
        public async Task<int> ResyncEventAsync(EventEntity ev)
        {
            // Unlike PollOnceAsync this path rethrows, and it doesn't take _pollGate, so it can
            // run alongside a poll. Duplicates are absorbed by AddPreRegistration's dedupe on the
            // cloud registration id.
            if (string.IsNullOrWhiteSpace(ev.CloudEventId)) return 0;   // never published
            string? installKey = await _publisher.EnsureRegisteredAsync();
            if (string.IsNullOrWhiteSpace(installKey)) return 0;

            try
            {
                var all = await GetAsync<List<RegistrationEntryDto>>(
                              "/v1/registrations/event/" + Uri.EscapeDataString(ev.CloudEventId), installKey);
                if (all == null || all.Count == 0) return 0;

                int committed = CommitEntries(all);
                // Ack only the rows with status Submitted.
                var ackIds = all.Where(e => string.Equals(e.Status, "Submitted", StringComparison.OrdinalIgnoreCase))
                                .Select(e => e.RegistrationId)
                                .ToList();
                await AckAsync(ackIds, installKey);

                AppLogger.Info("CloudRegistration", $"Re-synced '{ev.Name}': {all.Count} entr(ies) from the cloud, {committed} new locally");
                return committed;
            }
            catch (Exception ex)
            {
                AppLogger.Error("CloudRegistration", $"Re-sync of '{ev.Name}' failed", ex);
                throw;
            }
        }

        /// <summary>The registration events of this install, as listed by the cloud.
        /// Empty (not an error) when unregistered or unreachable.</summary>
        public async Task<List<MyEventDto>> GetMyEventsAsync(bool includePast = false)
        {
            string? installKey = await _publisher.EnsureRegisteredAsync();
            if (string.IsNullOrWhiteSpace(installKey)) return new List<MyEventDto>();
            // bool formats as "True" or "False" in the query string.
            return await GetAsync<List<MyEventDto>>($"/v1/events/mine?includePast={includePast}", installKey)
                   ?? new List<MyEventDto>();
        }

        private int CommitEntries(IReadOnlyList<RegistrationEntryDto> entries)
        {
            // Resolve each entry's event against what we've actually published (by cloud event id),
            // and each class within that event by its cloud class code.
            var eventMap = _db.GetEvents()
                .Where(e => !string.IsNullOrWhiteSpace(e.CloudEventId))
                .GroupBy(e => e.CloudEventId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // The class list is read once per batch, not once per entry.
            var allClasses = _db.GetClasses();
            int committed  = 0;

            foreach (var entry in entries)
            {
                if (!eventMap.TryGetValue(entry.ClientEventId, out var ev))
                {
                    AppLogger.Warning("CloudRegistration", $"Entry {entry.ConfirmationCode} is for unknown event '{entry.ClientEventId}' — skipped");
                    continue;
                }

                try
                {
                    var local = new PreRegistrationEntity
                    {
                        CloudRegistrationId = entry.RegistrationId,
                        EventId             = ev.Id,
                        ClientEventId       = entry.ClientEventId,
                        ConfirmationCode    = entry.ConfirmationCode,
                        FirstName           = entry.FirstName,
                        LastName            = entry.LastName,
                        City                = entry.City,
                        State               = entry.State,
                        VehicleNumber       = entry.VehicleNumber,
                        ClassCode           = entry.ClassCode,
                        ClassName           = entry.ClassName,
                        ClassId             = MatchLocalClass(allClasses, entry)?.Id,
                        Email               = entry.Email,
                        Phone               = entry.Phone,
                        ExtrasJson          = entry.Extras is { Count: > 0 } ex
                                              ? JsonSerializer.Serialize(entry.Extras, JsonOptions)
                                              : string.Empty,
                        SubmittedAt         = entry.SubmittedAt,
                    };
                    // AddPreRegistration returns false for an id already held, so re-deliveries
                    // aren't counted as new.
                    if (_db.AddPreRegistration(local)) committed++;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("CloudRegistration", $"Failed to commit entry {entry.ConfirmationCode} ({entry.RegistrationId})", ex);
                    // Still acked: a permanently-failing row must not wedge the queue forever,
                    // and the failure is in the log for diagnosis.
                }
            }
            return committed;
        }

        /// <summary>Registration entry → local class, by cloud class code when it parses to the id
        /// of a local class, else by name (case-insensitive).</summary>
        internal static ClassEntity? MatchLocalClass(IReadOnlyList<ClassEntity> classes, RegistrationEntryDto entry)
        {
            // A code that parses to an id with no local class still falls through to the name
            // match.
            if (ClassEntity.TryParseCloudClassCode(entry.ClassCode, out int classId)
                && classes.FirstOrDefault(c => c.Id == classId) is { } byCode)
                return byCode;
            return classes.FirstOrDefault(c => string.Equals(c.Name, entry.ClassName,
                                                             StringComparison.OrdinalIgnoreCase));
        }

        private async Task AckAsync(IReadOnlyList<Guid> ids, string installKey)
        {
            // An empty id list sends no request.
            if (ids.Count == 0) return;
            try
            {
                string url = BaseUrl().TrimEnd('/') + "/v1/registrations/ack";
                using var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = JsonContent.Create(new RegistrationAck(ids), options: JsonOptions)
                };
                req.Headers.TryAddWithoutValidation("X-Install-Key", installKey);
                using HttpResponseMessage response = await _http.SendAsync(req);
                if (!response.IsSuccessStatusCode)
                {
                    AppLogger.Warning("CloudRegistration", $"Ack of {ids.Count} entr(ies) returned {(int)response.StatusCode} — will retry next poll");
                    return;
                }
                // Rows are marked acked locally only after a 2xx, so a failed ack leaves them for
                // the next poll's replay.
                _db.MarkPreRegistrationsAcked(ids);
            }
            catch (Exception ex)   // transient: rows stay committed but unacked, cloud keeps
                                   // serving them → next poll re-delivers → AddPreRegistration dedupes
            {
                AppLogger.Debug("CloudRegistration", "Ack failed, will retry next poll: " + ex.Message);
            }
        }

        private async Task<T?> GetAsync<T>(string path, string installKey)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl().TrimEnd('/') + path);
            req.Headers.TryAddWithoutValidation("X-Install-Key", installKey);
            using HttpResponseMessage response = await _http.SendAsync(req);
            // Unlike SendOnceAsync, a 401 here returns default instead of throwing, so callers see
            // it as "nothing fetched".
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                AppLogger.Warning("CloudRegistration", "Cloud rejected install key (401) — clearing local copy to re-register");
                _settings.InstallKey = string.Empty;
                return default;
            }
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Warning("CloudRegistration", $"GET {path} returned {(int)response.StatusCode}");
                return default;
            }
            // A malformed body throws JsonException. The poll's general catch logs it, and
            // ResyncEventAsync rethrows it.
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions);
        }

        private string BaseUrl()
        {
            string url = _settings.ApiBaseUrl;
            return string.IsNullOrWhiteSpace(url) ? "https://api.registration-cloud.example" : url;
        }

        public void Dispose()
        {
            // The flag is set first so that StartOrStopPolling and any timer tick that still fires
            // return early.
            _disposed = true;
            _pollTimer?.Dispose();
            _pollGate.Dispose();
            _http.Dispose();
        }

        /// <summary>Cloud refused the request (4xx) — never worth queueing or retrying.</summary>
        private sealed class CloudRejectedException(string message) : Exception(message);
    }
}
