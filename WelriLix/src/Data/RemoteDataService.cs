/*
 * Implements the data-service interface as a blocking HTTP client of the master PC, turning each
 * call into a GET or POST on a relative API path and reading the answer back through the shared
 * ApiJson options. Reads go through Get, writes through Post or PostVoid, and both writes share
 * PostRaw, which turns a non-success status into an exception. All three wrap any failure in
 * RemoteDataException, whose message comes from Explain. A single HttpClient carries every call,
 * the optional change listener, and the user header that CurrentUser sets. Dispose stops the
 * listener before it disposes that client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelriLix.Data.Api;
using WelriLix.Models;

namespace WelriLix.Data
{
    /// <summary>
    /// Client-side <see cref="IDataService"/>. Every member is a call to the master's `/api/*`
    /// endpoints instead of a local EF query. Screens and viewmodels that talk only to that
    /// interface therefore work unchanged against remote data.
    ///
    /// <para>
    /// <b>No local database.</b> The <see cref="GetContext"/> surface returns a raw EF context,
    /// which cannot exist over HTTP. It throws <see cref="NotSupportedException"/>.
    /// </para>
    ///
    /// <para>
    /// <b>Blocking.</b> <see cref="IDataService"/>'s members are synchronous, so each member blocks
    /// on its HTTP round trip. Any failure, including a non-success status from the master,
    /// surfaces as a <see cref="RemoteDataException"/> that names the request.
    /// </para>
    ///
    /// <para>
    /// <b>Invalidation.</b> <see cref="StartChangeListener"/> holds an SSE stream
    /// (`/events/data-changed`). It raises <see cref="Changed"/> on every `data:` line it reads.
    /// </para>
    ///
    /// <para>
    /// <b>Identity.</b> Once <see cref="CurrentUser"/> is set, every request carries it in
    /// <c>X-PELRITRA-User</c>.
    /// </para>
    /// </summary>
    public sealed class RemoteDataService : IDataService, IDisposable
    {
        /// <summary>
        /// Shared by every data call and by the change listener, so its default headers and timeout
        /// apply to both.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Stays null until StartChangeListener runs. It is the only way to stop the listener loop.
        /// </summary>
        private CancellationTokenSource _sseCts;
        /// <summary>
        /// Holds the value last given to CurrentUser. The request header itself lives on the
        /// HttpClient's default headers.
        /// </summary>
        private string _currentUser;

        /// <summary>
        /// Raised from the listener's thread-pool task, not from the caller's thread, so handlers
        /// that touch UI state must marshal back themselves.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// <paramref name="masterHost"/> is the master PC's hostname or address. The default
        /// timeout is 10 seconds.
        /// </summary>
        public RemoteDataService(string masterHost, int port, TimeSpan? timeout = null)
        {
            // The trailing slash in the base address matters: relative paths such as "api/events"
            // resolve under it instead of replacing the last segment.
            _http = new HttpClient
            {
                BaseAddress = new Uri($"http://{masterHost}:{port}/"),
                Timeout = timeout ?? TimeSpan.FromSeconds(10),
            };
        }

        // ── Change stream (SSE) ─────────────────────────────────────────────
        // A plain GET whose body is read line by line. When the connection drops, the listener
        // waits briefly and reconnects, until it is disposed. Failures never throw out of the
        // listener.
        public void StartChangeListener()
        {
            // Makes repeated starts harmless. Only the first call creates a token source and a
            // listener task.
            if (_sseCts != null) return;
            _sseCts = new CancellationTokenSource();
            // The task is discarded on purpose. ListenAsync catches everything itself, so no
            // unobserved exception escapes, and the token is the only handle on it.
            _ = Task.Run(() => ListenAsync(_sseCts.Token));
        }

        /// <summary>
        /// Runs until the token is cancelled, and each pass opens one stream. A stream that ends
        /// normally reconnects at once. Any other error waits 2 seconds before the next try.
        /// Cancellation returns without raising.
        /// </summary>
        private async Task ListenAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // ResponseHeadersRead lets GetAsync finish once the headers arrive, so the
                    // open-ended event body is read as it streams and is never buffered whole.
                    using var resp = await _http.GetAsync(
                        "events/data-changed", HttpCompletionOption.ResponseHeadersRead, ct);
                    resp.EnsureSuccessStatusCode();
                    using var stream = await resp.Content.ReadAsStreamAsync(ct);
                    using var reader = new System.IO.StreamReader(stream);
                    string line;
                    // ReadLineAsync returns null when the master closes the stream. The inner loop
                    // then ends and the outer loop reconnects without the 2-second delay.
                    while (!ct.IsCancellationRequested && (line = await reader.ReadLineAsync(ct)) != null)
                    {
                        // Only lines that start with "data:" count, so other SSE lines and blank
                        // separators are ignored. An event with several data lines raises Changed
                        // once per line.
                        if (line.StartsWith("data:", StringComparison.Ordinal))
                            Changed?.Invoke();
                    }
                }
                catch (OperationCanceledException) { return; }
                catch
                {
                    // The delay observes the token, so Dispose during the back-off ends the
                    // listener at once instead of after the wait.
                    try { await Task.Delay(2000, ct); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }

        // ── Transport ───────────────────────────────────────────────────────

        private T Get<T>(string path)
        {
            // Blocks the calling thread on the async call. GetStringAsync throws
            // HttpRequestException, with StatusCode set, on a non-success status, and Explain
            // reads that code.
            try
            {
                // A JSON literal null in the body deserializes to default(T), so a missing entity
                // comes back as null, not as an exception.
                string json = _http.GetStringAsync(path).GetAwaiter().GetResult();
                return JsonSerializer.Deserialize<T>(json, ApiJson.Options);
            }
            catch (Exception ex)
            {
                // Every failure, whether transport, status or JSON, is rethrown with the method
                // and path in the message and the original exception kept as inner.
                throw new RemoteDataException(
                    $"Data request to master failed: GET {path} ({Explain(ex)})", ex);
            }
        }

        /// <summary>
        /// Only a 400 status gets the hint about the master's web server. Every other failure,
        /// including JSON errors and the status text PostRaw builds, passes its own message
        /// through.
        /// </summary>
        private static string Explain(Exception ex) =>
            ex is HttpRequestException h && h.StatusCode == HttpStatusCode.BadRequest
                ? "the master refused the request (400). Its web server is most likely running for " +
                  "that PC only — on the master, run PELRITRA as administrator (or add a URL " +
                  "reservation), then try again"
                : ex.Message;

        /// <summary>
        /// Posts <paramref name="body"/> as JSON and returns the raw response body, which may be
        /// empty. On a non‑success status it throws <see cref="HttpRequestException"/>. The message
        /// carries the status code, the reason phrase and the master's response text, and the
        /// exception carries the status code.
        /// </summary>
        private string PostRaw(string path, object body)
        {
            // A null body still sends empty JSON-typed content. Endpoints that take their
            // arguments in the query string, such as the delete and set-active calls, rely on
            // this.
            using var content = body == null
                ? new StringContent(string.Empty, Encoding.UTF8, "application/json")
                : new StringContent(JsonSerializer.Serialize(body, ApiJson.Options), Encoding.UTF8, "application/json");
            // The status is not checked here but below, after the body is read, so the master's
            // error text can go into the exception message.
            HttpResponseMessage resp = _http.PostAsync(path, content).GetAwaiter().GetResult();
            string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
            {
                // For example, a 409 with body " duplicate " yields "master returned 409 Conflict:
                // duplicate". A blank body adds nothing after the reason phrase.
                string detail = string.IsNullOrWhiteSpace(text) ? string.Empty : ": " + text.Trim();
                throw new HttpRequestException(
                    $"master returned {(int)resp.StatusCode} {resp.ReasonPhrase}{detail}",
                    inner: null, statusCode: resp.StatusCode);
            }
            // Can be empty on success. Post<T> then fails in the deserializer, because an empty
            // string is not valid JSON. PostVoid ignores the text.
            return text;
        }

        /// <summary>
        /// Shares PostRaw's status handling and adds deserialization. Both steps sit inside one
        /// try, so either failure becomes a RemoteDataException naming the POST path.
        /// </summary>
        private T Post<T>(string path, object body = null)
        {
            try
            {
                string json = PostRaw(path, body);
                return JsonSerializer.Deserialize<T>(json, ApiJson.Options);
            }
            catch (Exception ex)
            {
                throw new RemoteDataException(
                    $"Data request to master failed: POST {path} ({Explain(ex)})", ex);
            }
        }

        /// <summary>
        /// Used where the master's reply carries nothing the caller needs. Only the status matters
        /// here.
        /// </summary>
        private void PostVoid(string path, object body = null)
        {
            try { PostRaw(path, body); }
            catch (Exception ex)
            {
                throw new RemoteDataException(
                    $"Data request to master failed: POST {path} ({Explain(ex)})", ex);
            }
        }

        /// <summary>
        /// Null and empty both become an empty string, so the query parameter is still sent, just
        /// with no value.
        /// </summary>
        private static string Esc(string v) => string.IsNullOrEmpty(v) ? string.Empty : Uri.EscapeDataString(v);
        /// <summary>
        /// Uses the round-trip "o" format, so fractional seconds and the offset or kind marker
        /// survive. The result is escaped, so ':' and '+' stay intact in the query string.
        /// </summary>
        private static string Iso(DateTime? v) => v == null ? string.Empty : Uri.EscapeDataString(v.Value.ToString("o"));

        // ── Identity ────────────────────────────────────────────────────────

        public string CurrentUser
        {
            // Returns the stored value, not what the header holds. After a blank value the header
            // is absent, but the getter still returns that blank string.
            get => _currentUser;
            set
            {
                _currentUser = value;
                // Remove first because Add appends a value. Without it, setting a second user
                // would send both names on every request.
                _http.DefaultRequestHeaders.Remove("X-PELRITRA-User");
                // Null, empty or whitespace clears the identity, and later requests go out with no
                // user header.
                if (!string.IsNullOrWhiteSpace(value))
                    _http.DefaultRequestHeaders.Add("X-PELRITRA-User", value);
            }
        }

        // ── Database ────────────────────────────────────────────────────────

        public PelritraDbContext GetContext() => throw new NotSupportedException(
            "IDataService.GetContext is master-only — a client PC has no local database. " +
            "Use the typed IDataService members, which the client serves over the data API.");

        /// <summary>
        /// Kept as a no-op so code written against the interface can call it on either side.
        /// </summary>
        public void ResetContext() { /* no context on a client; nothing to reset */ }

        // ── Events ──────────────────────────────────────────────────────────

        public List<EventEntity> GetEvents() => Get<List<EventEntity>>("api/events");

        /// <summary>
        /// Like every single-entity read here, this returns null when the master answers with JSON
        /// null.
        /// </summary>
        public EventEntity GetActiveEvent() => Get<EventEntity>("api/active-event");

        /// <summary>
        /// Interpolating an int into the path needs no escaping. The same holds for the other
        /// id-only query strings below.
        /// </summary>
        public EventEntity GetEvent(int id) => Get<EventEntity>("api/event?id=" + id);

        /// <summary>
        /// The arguments travel as a request record in the body, not in the query string. The
        /// created event comes back from the master.
        /// </summary>
        public EventEntity CreateEvent(string name, string venue, DateTime startDate, DateTime? endDate = null)
            => Post<EventEntity>("api/event/create", new CreateEventRequest(name, venue, startDate, endDate));

        /// <summary>
        /// No body is sent, so PostRaw posts empty JSON content and the id travels in the query
        /// string alone.
        /// </summary>
        public void DeleteEvent(int eventId) => PostVoid("api/event/delete?eventId=" + eventId);

        public void SetActiveEvent(int eventId) => PostVoid("api/event/set-active?eventId=" + eventId);

        public void ArchiveEvent(int eventId) => PostVoid("api/event/archive?eventId=" + eventId);

        public void UnarchiveEvent(int eventId) => PostVoid("api/event/unarchive?eventId=" + eventId);

        // ── Classes ─────────────────────────────────────────────────────────

        public List<ClassEntity> GetClasses() => Get<List<ClassEntity>>("api/classes");

        /// <summary>
        /// Passes the id as a query parameter, like the other single-row reads.
        /// </summary>
        public ClassEntity GetClass(int id) => Get<ClassEntity>("api/class?id=" + id);

        /// <summary>
        /// Sends the whole entity, serialized through ApiJson, so its collection members are left
        /// out for types in the entity namespace.
        /// </summary>
        public ClassEntity CreateClass(ClassEntity cls) => Post<ClassEntity>("api/class/create", cls);

        /// <summary>
        /// Sends the same entity shape as create but discards the reply.
        /// </summary>
        public void UpdateClass(ClassEntity cls) => PostVoid("api/class/update", cls);

        /// <summary>
        /// Deletes by id through the query string with an empty body.
        /// </summary>
        public void DeleteClass(int id) => PostVoid("api/class/delete?id=" + id);

        /// <summary>
        /// No body: the length goes in the query as "feet", and the reply is a bare JSON number.
        /// </summary>
        public int SetRaceLengthForAllClasses(int raceLength)
            => Post<int>($"api/classes/race-length?feet={raceLength}");

        // ── Drivers ─────────────────────────────────────────────────────────

        public List<DriverEntity> GetDrivers() => Get<List<DriverEntity>>("api/drivers");

        /// <summary>
        /// Filters on the master by class id and returns a list, which is empty when no driver
        /// matches.
        /// </summary>
        public List<DriverEntity> GetDriversByClass(int classId)
            => Get<List<DriverEntity>>("api/drivers-by-class?classId=" + classId);

        /// <summary>
        /// Returns null when the master answers with JSON null.
        /// </summary>
        public DriverEntity GetDriver(int id) => Get<DriverEntity>("api/driver?id=" + id);

        /// <summary>
        /// The membership value is escaped, so spaces, '&amp;' or '=' in it cannot break the query
        /// string.
        /// </summary>
        public DriverEntity FindDriverByLandavel(string membershipNumber)
            => Get<DriverEntity>("api/driver-by-landavel?membership=" + Uri.EscapeDataString(membershipNumber));

        /// <summary>
        /// The created driver, as the master returns it, is deserialized back to the caller.
        /// </summary>
        public DriverEntity CreateDriver(DriverEntity driver) => Post<DriverEntity>("api/driver/create", driver);

        /// <summary>
        /// Sends the whole driver and discards the reply.
        /// </summary>
        public void UpdateDriver(DriverEntity driver) => PostVoid("api/driver/update", driver);

        /// <summary>
        /// Deletes by id through the query string with an empty body.
        /// </summary>
        public void DeleteDriver(int id) => PostVoid("api/driver/delete?id=" + id);

        // ── Registration (queue assignment) ─────────────────────────────────

        public List<RegistrationEntity> GetRegistrations(int eventId)
            => Get<List<RegistrationEntity>>("api/registrations?eventId=" + eventId);

        /// <summary>
        /// The dial-in is formatted with the invariant culture, so 7.5 goes out as "7.5" even where
        /// the local decimal separator is a comma.
        /// </summary>
        public RegistrationEntity Register(int eventId, int driverId, int classId, decimal dialIn)
            => Post<RegistrationEntity>(
                $"api/register?eventId={eventId}&driverId={driverId}&classId={classId}&dialIn={dialIn.ToString(CultureInfo.InvariantCulture)}");

        /// <summary>
        /// Registers the entries one at a time, skipping drivers already in the class, and returns
        /// how many were added (as the master does).
        /// </summary>
        public int RegisterMany(int eventId, int classId, IReadOnlyList<(int driverId, decimal dialIn)> entries)
        {
            // One GET up front gives the drivers already in this class. The same set also catches
            // duplicates within entries, because Add returns false the second time.
            var already = GetRegistrations(eventId).Where(r => r.ClassId == classId).Select(r => r.DriverId).ToHashSet();
            // Counts only the POSTs that actually ran, which is the value returned.
            int added = 0;
            foreach (var (driverId, dialIn) in entries)
            {
                // For example, with drivers 5 and 7 already registered and entries for 5, 9 and 9,
                // only the first 9 is posted and the method returns 1.
                if (!already.Add(driverId)) continue;
                // Each entry is its own request. If one throws, the RemoteDataException
                // propagates, the earlier entries stay registered on the master, and no count is
                // returned.
                Register(eventId, driverId, classId, dialIn);
                added++;
            }
            return added;
        }

        /// <summary>
        /// Identifies the registration through the query string with an empty body.
        /// </summary>
        public void Unregister(int registrationId) => PostVoid($"api/unregister?registrationId={registrationId}");

        /// <summary>
        /// Returns the event as the master saved it, not the object that was sent.
        /// </summary>
        public EventEntity SaveEventRegistrationSettings(EventEntity settings)
            => Post<EventEntity>("api/event/registration-settings", settings);

        /// <summary>
        /// All six values go in one request record, so the publish state changes in a single call.
        /// </summary>
        public void SetEventCloudPublishState(int eventId, string cloudEventId, bool live,
            string url, string notice, DateTime? publishedAtUtc)
            => PostVoid("api/event/cloud-publish-state",
                new CloudPublishStateRequest(eventId, cloudEventId, live, url, notice, publishedAtUtc));

        // ── Pre-registrations ───────────────────────────────────────────────

        public List<PreRegistrationEntity> GetPreRegistrations(int? eventId = null, bool pendingOnly = false)
            => Get<List<PreRegistrationEntity>>($"api/pre-registrations?eventId={eventId}&pendingOnly={pendingOnly}");

        /// <summary>
        /// Returns null when the master answers with JSON null.
        /// </summary>
        public PreRegistrationEntity GetPreRegistration(int id)
            => Get<PreRegistrationEntity>("api/pre-registration?id=" + id);

        /// <summary>
        /// The reply is a bare JSON boolean from the master.
        /// </summary>
        public bool AddPreRegistration(PreRegistrationEntity entry)
            => Post<bool>("api/pre-registration/add", entry);

        /// <summary>
        /// The reply is a JSON array of GUIDs.
        /// </summary>
        public List<Guid> GetUnackedPreRegistrationIds()
            => Get<List<Guid>>("api/pre-registrations/unacked");

        /// <summary>
        /// A null list is sent as an empty array, so the body is "[]" and not the empty content
        /// PostRaw uses for a null body.
        /// </summary>
        public int MarkPreRegistrationsAcked(IReadOnlyList<Guid> cloudRegistrationIds)
            => Post<int>("api/pre-registrations/ack", cloudRegistrationIds ?? Array.Empty<Guid>());

        /// <summary>
        /// A null driverId is serialized as null in the request record. ApiJson's WhenWritingNull
        /// applies only to properties that are written, and the master decides what null means.
        /// </summary>
        public RegistrationEntity PromotePreRegistration(int preRegistrationId, int classId, decimal dialIn, int? driverId = null)
            => Post<RegistrationEntity>("api/pre-registration/promote",
                new PromotePreRegistrationRequest(preRegistrationId, classId, dialIn, driverId));

        /// <summary>
        /// The same two-field reason record serves rejections, disqualifications and result
        /// comments.
        /// </summary>
        public void RejectPreRegistration(int preRegistrationId, string reason)
            => PostVoid("api/pre-registration/reject", new ReasonRequest(preRegistrationId, reason));

        // ── Results ─────────────────────────────────────────────────────────

        public List<ResultEntity> GetResults(int eventId, string mode = null, int? classId = null, bool includeDisqualified = false)
            => Get<List<ResultEntity>>($"api/results?eventId={eventId}&mode={mode}" +
                                       $"&classId={classId}&includeDisqualified={includeDisqualified}");

        /// <summary>
        /// A null eventId interpolates as an empty string, so the parameter is sent as "eventId="
        /// with no value.
        /// </summary>
        public List<ResultEntity> GetDriverResults(int driverId, int? eventId = null)
            => Get<List<ResultEntity>>($"api/driver-results?driverId={driverId}&eventId={eventId}");

        /// <summary>
        /// Dates go through Iso and text through Esc, while nullable ints interpolate to nothing
        /// when null. Each ResultPair from the wire is then turned into a tuple.
        /// </summary>
        public List<(ResultEntity Left, ResultEntity Right)> GetRunHistory(
            int? eventId = null, DateTime? from = null, DateTime? to = null, string mode = null,
            int? classId = null, string driverNameSubstring = null)
            => Get<List<ResultPair>>(
                    "api/run-history" +
                    $"?eventId={eventId}&from={Iso(from)}&to={Iso(to)}&mode={Esc(mode)}" +
                    $"&classId={classId}&driver={Esc(driverNameSubstring)}")
                .Select(p => (p.Left, p.Right))
                .ToList();

        /// <summary>
        /// Wraps the single pair the master returns into a tuple of its two results.
        /// </summary>
        public (ResultEntity Left, ResultEntity Right) GetRunPair(int resultId)
        {
            // Fetches one pair by result id through the query string.
            ResultPair p = Get<ResultPair>("api/run-pair?resultId=" + resultId);
            return (p.Left, p.Right);
        }

        /// <summary>
        /// Returns the result as the master saved it.
        /// </summary>
        public ResultEntity SaveResult(ResultEntity result) => Post<ResultEntity>("api/result/save", result);

        /// <summary>
        /// Sends both results in one request, so the master receives them together.
        /// </summary>
        public (ResultEntity Left, ResultEntity Right) SaveResultPair(ResultEntity left, ResultEntity right)
        {
            // A pair that arrives with a missing side is turned into a RemoteDataException below,
            // so callers can rely on both tuple members being set.
            ResultPair pair = Post<ResultPair>("api/result/save-pair", new ResultPairRequest(left, right));

            if (pair.Left is null || pair.Right is null)
                throw new RemoteDataException(
                    "Master returned an incomplete result pair from api/result/save-pair.",
                    new InvalidOperationException("Left or Right was null."));

            return (pair.Left, pair.Right);
        }

        /// <summary>
        /// Identifies the result through the query string with an empty body.
        /// </summary>
        public void AcceptResult(int resultId) => PostVoid("api/result/accept?resultId=" + resultId);

        /// <summary>
        /// The optional correction id travels in the body record beside the reason.
        /// </summary>
        public void VoidResult(int resultId, string reason, int? correctionResultId = null)
            => PostVoid("api/result/void", new VoidResultRequest(resultId, reason, correctionResultId));

        /// <summary>
        /// Uses the shared reason record, with the result id as its id.
        /// </summary>
        public void DisqualifyResult(int resultId, string reason)
            => PostVoid("api/result/disqualify", new ReasonRequest(resultId, reason));

        /// <summary>
        /// Identifies the result through the query string with an empty body.
        /// </summary>
        public void UndisqualifyResult(int resultId)
            => PostVoid($"api/result/undisqualify?resultId={resultId}");

        /// <summary>
        /// Reuses the reason record, with the comment in the reason slot.
        /// </summary>
        public void UpdateResultComment(int resultId, string comment)
            => PostVoid("api/result/comment", new ReasonRequest(resultId, comment));

        // ── DQ reasons ──────────────────────────────────────────────────────

        public List<DqReasonEntity> GetDqReasons(bool activeOnly = true)
            => Get<List<DqReasonEntity>>("api/dq-reasons?activeOnly=" + activeOnly);

        /// <summary>
        /// Returns the reason as the master saved it.
        /// </summary>
        public DqReasonEntity SaveDqReason(DqReasonEntity reason) => Post<DqReasonEntity>("api/dq-reason/save", reason);

        /// <summary>
        /// Sends the whole list in one request.
        /// </summary>
        public void SaveDqReasons(IReadOnlyList<DqReasonEntity> reasons) => PostVoid("api/dq-reasons/save", reasons);

        /// <summary>
        /// Deletes by id through the query string with an empty body.
        /// </summary>
        public void DeleteDqReason(int id) => PostVoid("api/dq-reason/delete?id=" + id);

        // ── Qualifying overrides ────────────────────────────────────────────

        public void SetQualifyingRankOverride(int registrationId, int? rank, string note)
            => PostVoid("api/qualifying-override/set", new RankOverrideRequest(registrationId, rank, note));

        /// <summary>
        /// A null classId is sent as an empty value, not omitted.
        /// </summary>
        public List<RegistrationEntity> GetQualifyingOverrides(int eventId, int? classId = null)
            => Get<List<RegistrationEntity>>($"api/qualifying-overrides?eventId={eventId}&classId={classId}");

        // ── Users & roles ───────────────────────────────────────────────────

        public List<UserEntity> GetUsers(bool activeOnly = false)
            => Get<List<UserEntity>>("api/users?activeOnly=" + activeOnly);

        /// <summary>
        /// The username is escaped for the query string.
        /// </summary>
        public UserEntity GetUserByUsername(string username)
            => Get<UserEntity>("api/user-by-username?username=" + Uri.EscapeDataString(username));

        /// <summary>
        /// Credentials go in the POST body record rather than the URL.
        /// </summary>
        public UserEntity Authenticate(string username, string password)
            => Post<UserEntity>("api/authenticate", new AuthRequest(username, password));

        /// <summary>
        /// The create arguments go in a body record, and the reply is the stored user.
        /// </summary>
        public UserEntity CreateUser(string username, string displayName, string password, int roleId, bool mustChangePassword)
            => Post<UserEntity>("api/user/create",
                new CreateUserRequest(username, displayName, password, roleId, mustChangePassword));

        /// <summary>
        /// Sends the changed fields in one body record and discards the reply.
        /// </summary>
        public void UpdateUser(int userId, string displayName, int roleId, bool isActive)
            => PostVoid("api/user/update", new UpdateUserRequest(userId, displayName, roleId, isActive));

        /// <summary>
        /// The new password and the must-change flag go in the body.
        /// </summary>
        public void ResetUserPassword(int userId, string newPassword, bool mustChangeOnNextLogin)
            => PostVoid("api/user/reset-password",
                new ResetPasswordRequest(userId, newPassword, mustChangeOnNextLogin));

        /// <summary>
        /// The reply is a bare JSON boolean that reports the master's answer.
        /// </summary>
        public bool ChangeOwnPassword(int userId, string oldPassword, string newPassword)
            => Post<bool>("api/user/change-password",
                new ChangePasswordRequest(userId, oldPassword, newPassword));

        /// <summary>
        /// Deletes by id through the query string with an empty body.
        /// </summary>
        public void DeleteUser(int userId) => PostVoid("api/user/delete?userId=" + userId);

        /// <summary>
        /// Returns every role the master lists.
        /// </summary>
        public List<RoleEntity> GetRoles() => Get<List<RoleEntity>>("api/roles");

        /// <summary>
        /// Returns null when the master answers with JSON null.
        /// </summary>
        public RoleEntity GetRole(int roleId) => Get<RoleEntity>("api/role?roleId=" + roleId);

        /// <summary>
        /// Sends id 0 in the shared role record. Update below reuses the record with a real id.
        /// </summary>
        public RoleEntity CreateRole(string name, string description)
            => Post<RoleEntity>("api/role/create", new RoleRequest(0, name, description));

        /// <summary>
        /// Same record as create, carrying the existing role id.
        /// </summary>
        public void UpdateRole(int roleId, string name, string description)
            => PostVoid("api/role/update", new RoleRequest(roleId, name, description));

        /// <summary>
        /// Deletes by id through the query string with an empty body.
        /// </summary>
        public void DeleteRole(int roleId) => PostVoid("api/role/delete?roleId=" + roleId);

        /// <summary>
        /// ToList enumerates the keys once, before serialization, so a lazy sequence is read here
        /// and not inside the serializer.
        /// </summary>
        public void SetRolePermissions(int roleId, IEnumerable<string> screenKeys)
            => PostVoid("api/role/permissions", new RolePermissionsRequest(roleId, screenKeys.ToList()));

        /// <summary>
        /// The reply is a JSON array, read into a set.
        /// </summary>
        public HashSet<string> GetRoleScreenKeys(int roleId)
            => Get<HashSet<string>>("api/role-screen-keys?roleId=" + roleId);

        // ── Staging queue ───────────────────────────────────────────────────

        public List<StagingSlotEntity> GetStagingQueue(int eventId)
            => Get<List<StagingSlotEntity>>("api/staging?eventId=" + eventId);

        /// <summary>
        /// Sends the whole slot row.
        /// </summary>
        public void UpdateStagingSlot(StagingSlotEntity slot) => PostVoid("api/staging/update", slot);

        /// <summary>
        /// Clears by slot id through the query string with an empty body.
        /// </summary>
        public void ClearStagingSlot(int slotId) => PostVoid("api/staging/clear?slotId=" + slotId);

        /// <summary>
        /// Replaces the event's whole queue, one wire call per row: the current rows are reused in
        /// order for the replacements, new rows are added past them, and leftover rows are cleared.
        /// </summary>
        public void ReplaceStagingQueue(int eventId, IReadOnlyList<StagingSlotEntity> slots)
        {
            // The current rows decide which ids get reused.
            var existing = GetStagingQueue(eventId);

            // Slot numbers are renumbered from 1 in list order, whatever the caller set.
            int slotNumber = 1;
            foreach (var slot in slots)
            {
                // For example, with existing rows 11, 12 and 13 and two new slots, the slots take
                // ids 11 and 12 and row 13 is cleared. With four new slots, the ids are 11, 12, 13
                // and 0.
                slot.Id = slotNumber <= existing.Count ? existing[slotNumber - 1].Id : 0;
                // These assignments change the caller's own slot objects, so after the call they
                // hold the ids and numbers that were sent.
                slot.EventId = eventId;
                slot.SlotNumber = slotNumber++;
                // Each slot is its own request. A failure partway leaves the earlier rows already
                // updated on the master.
                UpdateStagingSlot(slot);
            }
            // Runs only when the new list is shorter. Skip yields nothing otherwise.
            foreach (var old in existing.Skip(slots.Count))
                ClearStagingSlot(old.Id);
        }

        // ── Elimination brackets ────────────────────────────────────────────

        public BracketEntity GetBracket(int eventId, int classId)
            => Get<BracketEntity>($"api/bracket?eventId={eventId}&classId={classId}");

        /// <summary>
        /// Returns the bracket as the master created it.
        /// </summary>
        public BracketEntity CreateBracket(BracketEntity bracket) => Post<BracketEntity>("api/bracket/create", bracket);

        /// <summary>
        /// Sends the single pairing and discards the reply.
        /// </summary>
        public void UpdatePairing(BracketPairingEntity pairing) => PostVoid("api/bracket/pairing/update", pairing);

        /// <summary>
        /// The reply is a bare JSON number, which is the saved bracket's id.
        /// </summary>
        public int SaveLadderBracket(int? bracketId, int eventId, int classId, string name, int bracketSize, string stateJson)
            => Post<int>("api/ladder-bracket/save",
                new SaveLadderBracketRequest(bracketId, eventId, classId, name, bracketSize, stateJson));

        /// <summary>
        /// Null filters are sent as empty values.
        /// </summary>
        public List<BracketEntity> GetSavedLadderBrackets(int? eventId = null, int? classId = null)
            => Get<List<BracketEntity>>($"api/saved-ladder-brackets?eventId={eventId}&classId={classId}");

        /// <summary>
        /// Returns null when the master answers with JSON null.
        /// </summary>
        public BracketEntity LoadLadderBracket(int bracketId)
            => Get<BracketEntity>("api/ladder-bracket?bracketId=" + bracketId);

        /// <summary>
        /// Deletes by bracket id through the query string with an empty body.
        /// </summary>
        public void DeleteLadderBracket(int bracketId)
            => PostVoid("api/ladder-bracket/delete?bracketId=" + bracketId);

        // ── Printers ────────────────────────────────────────────────────────

        public List<PrinterEntity> GetPrinters() => Get<List<PrinterEntity>>("api/printers");

        /// <summary>
        /// A separate endpoint, so the filtering happens on the master.
        /// </summary>
        public List<PrinterEntity> GetEnabledPrinters() => Get<List<PrinterEntity>>("api/enabled-printers");

        /// <summary>
        /// Returns the printer as the master created it.
        /// </summary>
        public PrinterEntity AddPrinter(PrinterEntity printer) => Post<PrinterEntity>("api/printer/create", printer);

        /// <summary>
        /// Sends the whole printer row and discards the reply.
        /// </summary>
        public void UpdatePrinter(PrinterEntity printer) => PostVoid("api/printer/update", printer);

        /// <summary>
        /// Deletes by id through the query string with an empty body.
        /// </summary>
        public void DeletePrinter(int id) => PostVoid("api/printer/delete?id=" + id);

        // ── App configuration ───────────────────────────────────────────────

        public string GetConfig(string key, string defaultValue = "")
            => Get<string>("api/config-value?key=" + Uri.EscapeDataString(key)
                           + "&default=" + Uri.EscapeDataString(defaultValue));

        /// <summary>
        /// The value is the JSON body, so a string goes out as a JSON string literal, while key and
        /// description ride escaped in the query.
        /// </summary>
        public void SetConfig(string key, string value, string description = "")
            => PostVoid("api/config-value/set?key=" + Uri.EscapeDataString(key)
                        + "&description=" + Uri.EscapeDataString(description), value);

        /// <summary>
        /// The whole configuration comes back as one object.
        /// </summary>
        public AppConfiguration LoadConfiguration() => Get<AppConfiguration>("api/config");

        /// <summary>
        /// Sends the whole configuration object.
        /// </summary>
        public void SaveConfiguration(AppConfiguration cfg) => PostVoid("api/config/save", cfg);

        // ── Audit log ───────────────────────────────────────────────────────

        public void Audit(string category, string action, string entityType, int? entityId, string details,
            string oldValues = null, string newValues = null, string userId = null)
            => PostVoid("api/audit",
                new AuditWriteRequest(category, action, entityType, entityId, details, oldValues, newValues, userId));

        /// <summary>
        /// A null category goes through Esc and is sent as an empty value.
        /// </summary>
        public List<AuditEntry> GetAuditLog(int count = 100, string category = null)
            => Get<List<AuditEntry>>($"api/audit-log?count={count}&category={Esc(category)}");

        // ── Stats & history ─────────────────────────────────────────────────

        public decimal? GetDriverBestET(int driverId) => Get<decimal?>("api/driver-best-et?driverId=" + driverId);

        /// <summary>
        /// A JSON null reply becomes a null decimal.
        /// </summary>
        public decimal? GetDriverBestQualifyingET(int driverId, int eventId)
            => Get<decimal?>($"api/driver-best-qualifying-et?driverId={driverId}&eventId={eventId}");

        /// <summary>
        /// Returns the driver's results as a list.
        /// </summary>
        public List<ResultEntity> GetDriverHistory(int driverId)
            => Get<List<ResultEntity>>("api/driver-history?driverId=" + driverId);

        /// <summary>
        /// Wraps the master's win-loss record into a tuple.
        /// </summary>
        public (int Wins, int Losses) GetDriverRecord(int driverId, int eventId)
        {
            // Reads the record once and copies its two counts out.
            WinLossRecord rec = Get<WinLossRecord>($"api/driver-record?driverId={driverId}&eventId={eventId}");
            return (rec.Wins, rec.Losses);
        }

        // ── Housekeeping ────────────────────────────────────────────────────

        public void Dispose()
        {
            // Cancel comes first, so the listener loop and any pending read or delay stop before
            // the client under them is disposed.
            try { _sseCts?.Cancel(); }
            catch { /* ignore */ }
            // The token source is disposed after the cancel, whether or not the cancel threw.
            _sseCts?.Dispose();
            // Disposing the shared client ends every later call on this instance.
            _http.Dispose();
        }
    }

    /// <summary>
    /// A failed data request to the master. It wraps the underlying exception, so the message
    /// names the endpoint and the failure while the inner exception still holds the cause.
    /// </summary>
    public sealed class RemoteDataException : Exception
    {
        /// <summary>
        /// The inner exception holds the original cause, while the message carries the endpoint
        /// text built by the transport methods.
        /// </summary>
        public RemoteDataException(string message, Exception inner) : base(message, inner) { }
    }
}
