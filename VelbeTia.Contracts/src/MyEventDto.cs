namespace VelbeTia.Contracts;

// One row in an admin's list of the events they manage.
//
// EventId is the event's Guid. ClientEventId is the optional
// human-readable id the club sees.
public record MyEventDto(
    Guid EventId,
    string? ClientEventId,
    string Name,
    DateOnly StartsOn,
    DateOnly? EndsOn,
    string? Location,
    bool AllowOnlineRegistration,
    bool RegistrationLive,
    DateTime? RegistrationOpensAt,
    DateTime? RegistrationClosesAt,
    int? EntryLimit,
    bool IsCancelled,
    int EntryCount,
    int UncollectedCount);
