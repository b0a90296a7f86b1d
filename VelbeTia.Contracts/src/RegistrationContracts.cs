/*
 * Positional records carry registration data: an entry with its extras, an acknowledgement of
 * registration IDs with a count reply, and an install key's enabled flag with its reply.
 */
namespace VelbeTia.Contracts;

public record RegistrationEntryDto(
    Guid RegistrationId,
    Guid EventId,
    string ClientEventId,
    string ConfirmationCode,
    string FirstName,
    string LastName,
    string City,
    string State,
    string VehicleNumber,
    string ClassCode,
    string ClassName,
    string Email,
    string Phone,
    IReadOnlyList<RegistrationExtraDto> Extras,
    DateTime SubmittedAt,
    string Status);

public record RegistrationAck(IReadOnlyList<Guid> RegistrationIds);

public record RegistrationAckResponse(int Collected);

public record RegistrationEntitlement(Guid InstallKey, bool Enabled);

/// <summary>
/// TrackName is nullable, so a reply can carry no track name.
/// </summary>
public record RegistrationEntitlementResponse(Guid InstallKey, string? TrackName, bool RegistrationEnabled);
