/*
 * Pairs one event's id, event name and track name with its public entry list.
 */
namespace VelbeTia.Contracts;

public record PublicEntryListDto(
    Guid EventId,
    string EventName,
    string TrackName,
    IReadOnlyList<PublicEntryDto> Entries);
