/*
 * Record pairing the event's Guid with its ClientEventId, registration status, optional URL and
 * notice, and an entry count.
 */
using System;

namespace VelbeTia.Contracts;

public record EventPublishResponse(
    Guid EventId,
    string ClientEventId,
    bool RegistrationLive,
    string? RegistrationUrl = null,
    string? Notice = null,
    int EntryCount = 0
);
