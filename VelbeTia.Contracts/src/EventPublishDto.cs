/*
 * Positional record holding an event's name, start and optional end dates, location, registration
 * window and entry limit, plus optional lists of EventClassDto and RegistrationFieldDto records.
 */
using System;
using System.Collections.Generic;

namespace VelbeTia.Contracts;

/// <summary>
/// Omitted arguments default to null or false, except ShowEntryList, which defaults to true.
/// </summary>
public record EventPublishDto(
    string ClientEventId,
    string Name,
    DateOnly StartsOn,
    DateOnly? EndsOn = null,
    string? Location = null,
    string? Discipline = null,
    string? Description = null,
    bool AllowOnlineRegistration = false,
    DateTime? RegistrationOpensAt = null,
    DateTime? RegistrationClosesAt = null,
    int? EntryLimit = null,
    IReadOnlyList<EventClassDto>? Classes = null,
    IReadOnlyList<RegistrationFieldDto>? Fields = null,
    bool ShowEntryList = true,
    bool IsCancelled = false
);
