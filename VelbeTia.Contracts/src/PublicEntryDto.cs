namespace VelbeTia.Contracts;

// One registrant in the public entry list — PII reduced to name + city/state
// Vehicle numbers are shown (same as printed on cars at the track)
public record PublicEntryDto(
    string Name,
    string? City,
    string? State,
    string? VehicleNumber,
    string ClassCode,
    string? ClassName,
    DateTime SubmittedAt);
