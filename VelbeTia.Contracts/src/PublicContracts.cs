/*
 * Immutable records for published results. PublicResultDto holds one competitor's result with
 * required identity fields and optional scoring details, and TrackResultsDto bundles results with
 * discipline descriptors.
 */
using System;
using System.Collections.Generic;

namespace VelbeTia.Contracts;

/// <summary>
/// Only the first seven parameters are required. All later ones default to null, so a caller names
/// just the optional fields it has.
/// </summary>
public record PublicResultDto(
    long Id,
    string Discipline,
    string EventName,
    string ClassName,
    string SessionName,
    string CompetitorName,
    DateTime Timestamp,
    string? CompetitorNumber = null,
    string? Lane = null,
    int? Sequence = null,
    int? Round = null,
    string? RoundLabel = null,
    int? Position = null,
    decimal? PrimaryValue = null,
    string? PrimaryUnit = null,
    string? Outcome = null,
    long? OpponentId = null,
    IReadOnlyList<string>? Flags = null,
    IReadOnlyList<MeasurementDto>? Measurements = null
);

public record TrackResultsDto(
    IReadOnlyList<DisciplineDescriptorDto> Descriptors,
    IReadOnlyList<PublicResultDto> Results
);
