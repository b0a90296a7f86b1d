namespace VelbeTia.Contracts;

// Public event info for registrants — no financial data
public record PublicEventDto(
    Guid EventId,
    Guid InstallKey,
    string TrackName,
    string Name,
    string Discipline,
    DateOnly StartsOn,
    DateOnly? EndsOn,
    string? Location,
    string? Description,
    DateTime? RegistrationClosesAt,
    IReadOnlyList<PublicEventClassDto> Classes,
    IReadOnlyList<RegistrationFieldDto> Fields,
    int EntryCount,
    bool IsFull,
    bool ShowEntryList,
    bool IsOpen,
    string? ClosedReason = null);
