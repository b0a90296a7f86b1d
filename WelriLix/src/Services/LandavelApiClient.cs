using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WelriLix.Services;

/// <summary>
/// Typed wrapper around the LANDAVEL backend client API. Uses the process-local API base URL
/// and API key (overrides first, then BrandInfo). Create a fresh instance per call — cheap.
/// </summary>
public class LandavelApiClient : IDisposable
{
    /// <summary>
    /// Static state shared by every instance. The client and the cached URL are only assigned under
    /// _sharedLock.
    /// </summary>
    private static HttpClient? _sharedHttp;
    private static string? _configuredBaseUrl;
    // In-memory overrides supplied by SystemSettingsWindow. When set, take
    // precedence over BrandInfo.
    private static string? _overrideBaseUrl;
    private static string? _overrideApiKey;
    private static string? _overrideRaceTypeId;
    private static string? _overrideVenueId;

    /// <summary>
    /// Each getter treats a whitespace-only override as unset and falls back to BrandInfo, which is
    /// read again on every access.
    /// </summary>
    public static string EffectiveBaseUrl =>
        string.IsNullOrWhiteSpace(_overrideBaseUrl) ? Branding.BrandInfo.ApiBaseUrl : _overrideBaseUrl!;
    public static string EffectiveApiKey =>
        string.IsNullOrWhiteSpace(_overrideApiKey) ? Branding.BrandInfo.ApiKey : _overrideApiKey!;
    public static string EffectiveRaceTypeId =>
        string.IsNullOrWhiteSpace(_overrideRaceTypeId) ? Branding.BrandInfo.ApiRaceTypeId : _overrideRaceTypeId!;
    /// <summary>
    /// Venue has no brand default, so it is empty unless an override is set.
    /// </summary>
    public static string EffectiveVenueId =>
        string.IsNullOrWhiteSpace(_overrideVenueId) ? string.Empty : _overrideVenueId!;

    /// <summary>True when a base URL is available, either from the overrides or from BrandInfo.</summary>
    public static bool HasEffectiveApi => !string.IsNullOrWhiteSpace(EffectiveBaseUrl);

    /// <summary>Replace the in-memory overrides. Called by SystemSettingsWindow.SaveSettings.</summary>
    public static void ApplyOverrides(string? baseUrl, string? apiKey, string? raceTypeId, string? venueId = null)
    {
        lock (_sharedLock)
        {
            // A blank or whitespace value clears that override, so the BrandInfo value applies
            // again.
            _overrideBaseUrl = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl;
            _overrideApiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey;
            _overrideRaceTypeId = string.IsNullOrWhiteSpace(raceTypeId) ? null : raceTypeId;
            _overrideVenueId = string.IsNullOrWhiteSpace(venueId) ? null : venueId;
            // Clearing the cached URL makes the next GetSharedHttp rebuild the client even when
            // the URL is unchanged. This is the only path by which a changed API key reaches the
            // X-Api-Key header.
            _configuredBaseUrl = null;
        }
    }

    /// <summary>
    /// Construction fails fast. A missing base URL, or a malformed one caught in GetSharedHttp,
    /// throws InvalidOperationException here rather than on the first request.
    /// </summary>
    public LandavelApiClient()
    {
        if (!HasEffectiveApi)
            throw new InvalidOperationException(
                "LANDAVEL API is not configured. Set a URL in System Settings → LANDAVEL API, " +
                "or ship a brand with ApiBaseUrl populated.");
        GetSharedHttp(); // ensure singleton is wired
    }

    private static HttpClient GetSharedHttp()
    {
        lock (_sharedLock)
        {
            // The trailing slash keeps the base path when relative paths are combined. Without it,
            // a base ending in "/v1" would have "v1" replaced by "api/events".
            var target = EffectiveBaseUrl.TrimEnd('/') + "/";
            if (_sharedHttp is not null && _configuredBaseUrl == target)
                return _sharedHttp;

            _sharedHttp?.Dispose();
            System.Uri baseAddr;
            try
            {
                baseAddr = new System.Uri(target);
            }
            catch (System.UriFormatException ex)
            {
                AppLogger.Error("LandavelApi", $"Effective ApiBaseUrl is malformed: '{EffectiveBaseUrl}'", ex);
                throw new System.InvalidOperationException(
                    $"Effective ApiBaseUrl is not a valid URI: '{EffectiveBaseUrl}'", ex);
            }
            // A 15 second timeout surfaces as TaskCanceledException, which the
            // OperationCanceledException handlers rethrow unwrapped.
            var http = new HttpClient
            {
                BaseAddress = baseAddr,
                Timeout = TimeSpan.FromSeconds(15),
            };
            // The key is read only here, when the client is built; an empty key sends no header at
            // all.
            var key = EffectiveApiKey;
            if (!string.IsNullOrEmpty(key))
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Api-Key", key);
            _sharedHttp = http;
            _configuredBaseUrl = target;
            return _sharedHttp;
        }
    }

    public async Task<List<LandavelRaceType>> GetRaceTypesAsync(CancellationToken ct = default)
        => await GetAsync<List<LandavelRaceType>>("api/racetypes", ct) ?? new();

    public async Task<List<LandavelVenue>> GetVenuesAsync(CancellationToken ct = default)
        => await GetAsync<List<LandavelVenue>>("api/fans/venues", ct) ?? new();

    public async Task<List<LandavelEventListItem>> GetEventsAsync(
        Guid? raceTypeId = null,
        string? status = null,
        CancellationToken ct = default)
    {
        // Only the first page, of up to 500 events, is requested. The Guid needs no escaping; the
        // status text does.
        var url = "api/events?pageSize=500";
        if (raceTypeId.HasValue) url += $"&raceTypeId={raceTypeId}";
        if (!string.IsNullOrEmpty(status)) url += $"&status={Uri.EscapeDataString(status)}";
        return await GetAsync<List<LandavelEventListItem>>(url, ct) ?? new();
    }

    /// <summary>Fetch an event by ID. Returns null when the event has been deleted (404),
    /// so the UI can tear down its cached selection instead of showing a stale row.</summary>
    public async Task<LandavelEventEdit?> GetEventAsync(Guid eventId, CancellationToken ct = default)
        => await GetAsync<LandavelEventEdit>($"api/events/{eventId}", ct, allow404: true);

    public async Task<List<LandavelRaceClass>> GetRaceClassesAsync(CancellationToken ct = default)
        => await GetAsync<List<LandavelRaceClass>>("api/raceclasses", ct) ?? new();

    public async Task<List<LandavelRaceClass>> GetRaceClassesByTypeAsync(Guid raceTypeId, CancellationToken ct = default)
        => await GetAsync<List<LandavelRaceClass>>($"api/raceclasses/by-racetype/{raceTypeId}", ct) ?? new();

    public async Task<List<LandavelEventEntryPublic>> GetEventEntriesAsync(Guid eventId, CancellationToken ct = default)
        => await GetAsync<List<LandavelEventEntryPublic>>($"api/fans/events/{eventId}/entries", ct) ?? new();

    /// <summary>Ingest a single completed run. Throws <see cref="LandavelApiException"/> on
    /// non-success status; returns the server response otherwise.</summary>
    public async Task<LandavelTimingFeedIngestResult> IngestRunAsync(LandavelTimingFeedRun run, CancellationToken ct = default)
        => await PostAsync<LandavelTimingFeedRun, LandavelTimingFeedIngestResult>("api/timing/runs", run, ct);

    /// <summary>Ingest a batch of runs. Server returns per-item results; caller can
    /// reconcile partial failures.</summary>
    public async Task<List<LandavelTimingFeedIngestResult>> IngestBatchAsync(
        IReadOnlyList<LandavelTimingFeedRun> runs, CancellationToken ct = default)
        => await PostAsync<IReadOnlyList<LandavelTimingFeedRun>, List<LandavelTimingFeedIngestResult>>("api/timing/runs/batch", runs, ct)
           ?? new();

    // JsonSerializerOptions must be stable across the many call sites — each constructor
    // creates a fresh instance that then fragments .NET's internal reflection cache.
    private static readonly object _sharedLock = new();
    /// <summary>
    /// Case-insensitive matching lets the PascalCase DTO properties bind JSON names in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions PrettyJsonOpts = new() { WriteIndented = true };

    /// <summary>Raw GET against any backend path; returns pretty-printed JSON,
    /// or the body as-is when it is not valid JSON.</summary>
    public async Task<string> GetRawJsonAsync(string path, CancellationToken ct = default)
    {
        var http = GetSharedHttp();
        try
        {
            using var response = await http.GetAsync(path, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Warning("LandavelApi", $"GET {path} → {(int)response.StatusCode} {response.StatusCode}: {Truncate(body, 200)}");
                throw new LandavelApiException(path, response.StatusCode, $"{(int)response.StatusCode} {response.StatusCode}: {Truncate(body, 200)}");
            }
            // Parsing and re-serializing changes only the layout. A body that is not JSON is
            // returned unchanged.
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                return System.Text.Json.JsonSerializer.Serialize(doc, PrettyJsonOpts);
            }
            catch (JsonException) { return body; }
        }
        catch (LandavelApiException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            AppLogger.Error("LandavelApi", $"GET {path} failed", ex);
            throw new LandavelApiException(path, null, ex.Message, ex);
        }
    }

    /// <summary>
    /// This is the shared GET path. A 404 returns null only when allow404 is set, and that check
    /// comes before the body is read. Any other non-success status, malformed JSON or network error
    /// becomes a LandavelApiException carrying the path and any status. A JSON body of null also
    /// returns null, and the list getters turn that into an empty list.
    /// </summary>
    private async Task<T?> GetAsync<T>(string path, CancellationToken ct, bool allow404 = false) where T : class
    {
        var http = GetSharedHttp();
        string body = string.Empty;
        HttpResponseMessage? response = null;
        try
        {
            response = await http.GetAsync(path, ct);
            if (allow404 && response.StatusCode == HttpStatusCode.NotFound)
                return null;
            body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Warning("LandavelApi", $"GET {path} → {(int)response.StatusCode} {response.StatusCode}: {Truncate(body, 200)}");
                throw new LandavelApiException(path, response.StatusCode,
                    $"{(int)response.StatusCode} {response.StatusCode}: {Truncate(body, 200)}");
            }
            try { return JsonSerializer.Deserialize<T>(body, JsonOpts); }
            catch (JsonException jex)
            {
                AppLogger.Error("LandavelApi", $"GET {path} returned malformed JSON: {Truncate(body, 200)}", jex);
                throw new LandavelApiException(path, response.StatusCode, $"Malformed response body: {jex.Message}", jex);
            }
        }
        catch (OperationCanceledException) { throw; }  // includes TaskCanceledException (timeout)
        catch (LandavelApiException) { throw; }
        catch (HttpRequestException hex)
        {
            AppLogger.Warning("LandavelApi", $"GET {path} network failure: {hex.Message}");
            throw new LandavelApiException(path, response?.StatusCode, hex.Message, hex);
        }
        catch (Exception ex)
        {
            AppLogger.Error("LandavelApi", $"GET {path} failed unexpectedly", ex);
            throw new LandavelApiException(path, response?.StatusCode, ex.Message, ex);
        }
        finally
        {
            // The response is disposed here rather than with using so that the catch blocks can
            // still read its status code.
            response?.Dispose();
        }
    }

    private async Task<TRes> PostAsync<TReq, TRes>(string path, TReq body, CancellationToken ct) where TRes : class
    {
        var http = GetSharedHttp();
        string respBody = string.Empty;
        HttpResponseMessage? response = null;
        try
        {
            // Request bodies are written with JsonOpts, which sets no naming policy, so property
            // names go out exactly as declared.
            response = await http.PostAsJsonAsync(path, body, JsonOpts, ct);
            respBody = await response.Content.ReadAsStringAsync(ct);
            // 422 is our contract for "server understood but rejected the payload". Accept it
            // here and surface the per-item outcome via the result body rather than throwing.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.UnprocessableEntity)
            {
                AppLogger.Warning("LandavelApi", $"POST {path} → {(int)response.StatusCode} {response.StatusCode}: {Truncate(respBody, 200)}");
                throw new LandavelApiException(path, response.StatusCode,
                    $"{(int)response.StatusCode} {response.StatusCode}: {Truncate(respBody, 200)}");
            }
            try
            {
                var deserialized = JsonSerializer.Deserialize<TRes>(respBody, JsonOpts);
                // This covers a success or 422 body that deserializes to null; it throws rather
                // than returning null.
                if (deserialized == null)
                    throw new LandavelApiException(path, response.StatusCode, "Server returned null body for an expected-non-null response");
                return deserialized;
            }
            catch (JsonException jex)
            {
                AppLogger.Error("LandavelApi", $"POST {path} returned malformed JSON: {Truncate(respBody, 200)}", jex);
                throw new LandavelApiException(path, response.StatusCode, $"Malformed response body: {jex.Message}", jex);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (LandavelApiException) { throw; }
        catch (HttpRequestException hex)
        {
            AppLogger.Warning("LandavelApi", $"POST {path} network failure: {hex.Message}");
            throw new LandavelApiException(path, response?.StatusCode, hex.Message, hex);
        }
        catch (Exception ex)
        {
            AppLogger.Error("LandavelApi", $"POST {path} failed unexpectedly", ex);
            throw new LandavelApiException(path, response?.StatusCode, ex.Message, ex);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// For example, a 250 character body with max 200 becomes its first 200 characters plus an
    /// ellipsis, 201 characters in all. Null and empty strings pass through.
    /// </summary>
    private static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "…";

    public void Dispose()
    {
        // Singleton HttpClient shared across instances — don't dispose.
    }
}

/// <summary>
/// StatusCode is null when no response was received. For endpoint "api/racetypes" with status 500,
/// the message reads "LANDAVEL API api/racetypes failed (500 InternalServerError): " followed by the
/// detail.
/// </summary>
public class LandavelApiException : Exception
{
    public string Endpoint { get; }
    public HttpStatusCode? StatusCode { get; }
    public LandavelApiException(string endpoint, HttpStatusCode? statusCode, string message, Exception? inner = null)
        : base(BuildMessage(endpoint, statusCode, message), inner)
    {
        Endpoint = endpoint;
        StatusCode = statusCode;
    }

    private static string BuildMessage(string endpoint, HttpStatusCode? status, string message) =>
        status is null
            ? $"LANDAVEL API {endpoint} failed: {message}"
            : $"LANDAVEL API {endpoint} failed ({(int)status} {status}): {message}";
}

// ---------- DTOs ----------
// Local DTO mirrors for the LANDAVEL API shapes consumed here.

public class LandavelRaceType
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// This defaults to "Car", so IsCar is true when the server omits the field.
    /// </summary>
    public string VehicleType { get; set; } = "Car";
    public string? Description { get; set; }
    public bool IsActive { get; set; }

    public bool IsCar => VehicleType.Equals("Car", StringComparison.OrdinalIgnoreCase);
}

public class LandavelVenue
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string? StreetAddress { get; set; }
    public string? City { get; set; }
    public string? StateProvince { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string? TrackLength { get; set; }
    public string? TrackType { get; set; }
    public string? Elevation { get; set; }
    public string? TimeZone { get; set; }
}

/// <summary>Lightweight event row for combo-boxes.</summary>
public class LandavelEventListItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid VenueId { get; set; }
    public string VenueName { get; set; } = string.Empty;
    public string? RaceSeriesNames { get; set; }
    public Guid? RaceTypeId { get; set; }
    public string? RaceType { get; set; }
    public DateTimeOffset StartUtc { get; set; }
    public DateTimeOffset EndUtc { get; set; }
    public int Status { get; set; }

    /// <summary>
    /// Unknown status codes show as their number, for example 7 as "7".
    /// </summary>
    public string StatusName => Status switch
    {
        0 => "Draft",
        1 => "Published",
        2 => "Cancelled",
        3 => "Completed",
        4 => "Archived",
        _ => Status.ToString()
    };
}

public class LandavelEventEdit
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid? VenueId { get; set; }
    public Guid? RaceTypeId { get; set; }
    public DateTimeOffset StartUtc { get; set; }
    public DateTimeOffset EndUtc { get; set; }
    public int Status { get; set; }
    public List<Guid> RaceSeriesIds { get; set; } = new();
    public List<Guid> RaceTypeIds { get; set; } = new();
    public List<Guid> RaceClassIds { get; set; } = new();
}

public class LandavelRaceClass
{
    public Guid Id { get; set; }
    public Guid RaceTypeId { get; set; }
    public string RaceTypeName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public decimal EventFee { get; set; }
}

/// <summary>Subset of a public event entry: the roster fields of an event's existing entries.</summary>
public class LandavelEventEntryPublic
{
    public Guid RaceClassId { get; set; }
    public string RaceClassName { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public string TeamName { get; set; } = string.Empty;
    public string CarNumber { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
}
