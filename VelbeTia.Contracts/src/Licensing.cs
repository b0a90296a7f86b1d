/*
 * Records for licensing: a request id with its status, a status with an optional key, and queued,
 * approved or denied requests matched by RequestId.
 */
namespace VelbeTia.Contracts;

public record LicenseRequestResponse(Guid RequestId, string Status);
/// <summary>
/// LicenseKey defaults to null, so a status-only response carries no key.
/// </summary>
public record LicenseKeyResponse(string Status, string? LicenseKey = null);

// Registry queue shapes
public record PendingLicenseRequest(
    Guid     RequestId,
    string   Product,
    string   MachineId,
    string   TrackName,
    string   AppVersion,
    string   Contact,
    DateTime RequestedAt);

public record LicenseApproval(Guid RequestId, string LicenseKey);
public record LicenseDenial(Guid RequestId, string? Reason = null);
