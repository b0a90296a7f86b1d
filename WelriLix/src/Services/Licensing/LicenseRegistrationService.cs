using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using CalneRel;
using VelbeTia.Contracts;
using WelriLix.Data;

namespace WelriLix.Services.Licensing;

/// <summary>
/// The no-friction first run: stamp the install time, show the machine id, and
/// optionally file a request with the cloud. The cloud returns the issued license key once the
/// operator approves it; this service asks "is my request approved yet?" and installs it locally —
/// no copy/paste, no restart prompt (the host just refreshes its status).
///
/// The cloud base URL is operator config (cloud.api_base_url) defaulting to the hosted API.
/// </summary>
public sealed class LicenseRegistrationService(IDataService db, LicenseService license)
{
    /// <summary>The free trial / grace period.</summary>
    public const int GraceDays = 10;

    private const string KeyInstallUtc = "license.install_utc";
    private const string KeyRegistered = "license.registered";
    private const string KeyApiBaseUrl = "cloud.api_base_url";

    /// <summary>Whether the operator has filed (or a prior run filed) a cloud request. Non-secret.</summary>
    public bool Registered => string.Equals(db.GetConfig(KeyRegistered, "false"),
                                            "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>The configured cloud base URL, falling back to the hosted API when unset.</summary>
    public string ApiBaseUrl
    {
        get
        {
            var configured = db.GetConfig(KeyApiBaseUrl, "");
            return string.IsNullOrWhiteSpace(configured) ? "https://api.velbetia.com" : configured;
        }
    }

    private static string AppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

    private HttpClient NewClient() => new()
    {
        BaseAddress = new Uri(ApiBaseUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>Stamps the install time on the first call (never resets after) and computes the status.</summary>
    public GraceInfo StampAndGetGrace()
    {
        DateTime install;
        var existing = db.GetConfig(KeyInstallUtc, "");
        // A missing or unparseable stamp counts as a fresh install and is overwritten with the
        // current time.
        if (string.IsNullOrWhiteSpace(existing) ||
            !DateTime.TryParse(existing, null, System.Globalization.DateTimeStyles.RoundtripKind, out install))
        {
            install = DateTime.UtcNow;
            // The round-trip "o" format keeps the UTC marker, so RoundtripKind parsing reads it
            // back as UTC.
            db.SetConfig(KeyInstallUtc, install.ToString("o"), "Trial/grace period start (UTC)");
        }
        else install = install.ToUniversalTime();

        // Elapsed days round down. At 2.9 days, elapsed is 2 and 8 days remain. From day 10 onward
        // remaining is 0 and Expired is true.
        var elapsedDays = (int)Math.Floor((DateTime.UtcNow - install).TotalDays);
        var remaining = Math.Max(0, GraceDays - elapsedDays);
        return new GraceInfo(install, remaining, Expired: remaining <= 0, Registered);
    }

    /// <summary>True when an approved cloud key was installed on this machine.</summary>
    public bool TryFetchAndActivate() => CheckAndApply().Applied;

    /// <summary>
    /// "Has my request been approved?" Looks up the cloud for this machine. Approved: installs the
    /// key SILENTLY (LicenseService.Activate updates the authority + stores it; the host just
    /// refreshes) and returns Applied=true. Pending/NotFound/Denied/Offline/InvalidKey: no-op.
    /// </summary>
    public CloudCheckResult CheckAndApply()
    {
        var apiBase = ApiBaseUrl;
        try
        {
            // ConfigureAwait(false) inside FetchAsync keeps its continuations off the caller's
            // context, so blocking here on the UI thread does not deadlock.
            var look = FetchAsync().GetAwaiter().GetResult();
            // Null covers a 404, meaning nothing has been filed for this machine.
            if (look is null) return new CloudCheckResult(false, CloudCheckStatus.NotFound, apiBase);

            // Status matching ignores case. Any status other than Approved or Denied is reported
            // as Pending.
            if (string.Equals(look.Status, "Approved", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(look.LicenseKey))
                    return new CloudCheckResult(false, CloudCheckStatus.InvalidKey, apiBase,
                                                "The approved key was empty.");

                // The null-forgiving operator holds because the empty check above has already
                // returned.
                var status = license.Activate(look.LicenseKey!); // validate + install
                return status.IsValid
                    ? new CloudCheckResult(true, CloudCheckStatus.Approved, apiBase)
                    : new CloudCheckResult(false, CloudCheckStatus.InvalidKey, apiBase,
                                           $"{status.State}: {status.Message}");
            }

            return string.Equals(look.Status, "Denied", StringComparison.OrdinalIgnoreCase)
                ? new CloudCheckResult(false, CloudCheckStatus.Denied, apiBase)
                : new CloudCheckResult(false, CloudCheckStatus.Pending, apiBase);
        }
        catch
        {
            // Any exception lands here and is reported as Offline. This covers timeouts,
            // unreachable hosts, non-404 error codes, unreadable JSON, and a throw from Activate.
            return new CloudCheckResult(false, CloudCheckStatus.Offline, apiBase);
        }
    }

    // ---- cloud calls ----

    /// <summary>
    /// Files a license request: POST the anonymous submit endpoint. Throws
    /// <see cref="InvalidOperationException"/> on a non-success response (the caller shows a
    /// friendly message) or <see cref="HttpRequestException"/> when the cloud is unreachable.
    /// Records "a request has been filed" locally on success so a restart still works.
    /// </summary>
    public void SubmitRequest(string trackName, string? contact)
    {
        if (string.IsNullOrWhiteSpace(trackName))
            throw new ArgumentException("Track name is required.", nameof(trackName));

        SubmitAsync(trackName, contact).GetAwaiter().GetResult();
        // Set only after the POST succeeds. A throw above leaves Registered false, so the request
        // can be filed again.
        db.SetConfig(KeyRegistered, "true", "Operator filed a cloud license request");
    }

    private async Task SubmitAsync(string trackName, string? contact)
    {
        using var http = NewClient();
        var request = new LicenseRequestDto(
            "WelriLix",
            license.MachineId,
            trackName.Trim(),
            AppVersion,
            string.IsNullOrWhiteSpace(contact) ? null : contact.Trim());

        var resp = await http.PostAsJsonAsync("v1/licenses/request", request).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Trim drops the trailing space left when the response body is empty.
            throw new InvalidOperationException(
                $"Cloud returned {(int)resp.StatusCode} {resp.ReasonPhrase}. {body}".Trim());
        }
    }

    /// <summary>Looks this machine up; null on 404 (not filed / unknown machine).</summary>
    private async Task<LicenseKeyResponse?> FetchAsync()
    {
        using var http = NewClient();
        // Both segments are escaped, so a machine id containing '/' or '?' stays a single path
        // segment.
        var url = $"v1/licenses/{Uri.EscapeDataString("WelriLix")}/{Uri.EscapeDataString(license.MachineId)}";
        var resp = await http.GetAsync(url).ConfigureAwait(false);
        // 404 is tested before EnsureSuccessStatusCode, so an unfiled machine returns null instead
        // of throwing.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<LicenseKeyResponse>().ConfigureAwait(false);
    }
}

/// <summary>Where the operator is in the register → approve → activate lifecycle.</summary>
public enum CloudCheckStatus
{
    /// <summary>Filed; awaiting approval.</summary>
    Pending,
    /// <summary>Approved and the issued license verified and was installed.</summary>
    Approved,
    /// <summary>Denied by the operator.</summary>
    Denied,
    /// <summary>No request for this machine (not filed).</summary>
    NotFound,
    /// <summary>Cloud unreachable (offline).</summary>
    Offline,
    /// <summary>Cloud returned an empty key or one that failed verification on this machine.</summary>
    InvalidKey,
}

/// <summary>The outcome of "has my request been approved?".</summary>
public readonly record struct CloudCheckResult(bool Applied, CloudCheckStatus Status, string ApiBaseUrl, string? Detail = null);

/// <summary>The state of the no-friction first run.</summary>
/// <param name="InstallUtc">When this install was first seen (UTC, stamped once).</param>
/// <param name="DaysRemaining">Whole days left in the 10-day grace before a license is required.</param>
/// <param name="Expired">True once the grace period has elapsed.</param>
/// <param name="Registered">True when a request has been filed (approved or still pending).</param>
public readonly record struct GraceInfo(DateTime InstallUtc, int DaysRemaining, bool Expired, bool Registered);
