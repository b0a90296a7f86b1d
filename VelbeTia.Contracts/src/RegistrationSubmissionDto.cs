namespace VelbeTia.Contracts;

/// <summary>Anonymous public registration entry.</summary>
public record RegistrationSubmissionDto(
    Guid EventId,
    string FirstName,
    string LastName,
    string City,
    string State,
    string VehicleNumber,
    string ClassCode,
    string Email,
    string Phone,
    IReadOnlyList<RegistrationExtraDto>? Extras = null,
    string? TurnstileToken = null,
    string? Website = null);
