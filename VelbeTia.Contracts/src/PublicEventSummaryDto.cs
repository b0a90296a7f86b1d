namespace VelbeTia.Contracts;

// Racee-side DTOs.
//
//   PublicEventSummaryDto — flattened public event card, including the
//   TrackName and a public install key.

public record PublicEventSummaryDto(
    Guid EventId,
    Guid InstallKey,
    string? TrackName,
    string Name,
    string Discipline,
    DateOnly StartsOn,
    DateOnly? EndsOn,
    string? Location,
    DateTime? RegistrationClosesAt,
    int ClassCount,
    int EntryCount,
    bool IsFull,
    bool IsOpen);
