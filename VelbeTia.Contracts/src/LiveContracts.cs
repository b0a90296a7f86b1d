using System;
using System.Collections.Generic;

namespace VelbeTia.Contracts
{
    // ── Live spectator mode contracts (v2.3.0) ────────────────────────────────

    /// <summary>One row in the live results ticker, as seen by a spectator.</summary>
    public record LiveEntryDto(
        string CompetitorName,
        string? CompetitorNumber = null,
        string? Lane = null,
        string? ClassName = null,
        int? Position = null,
        decimal? PrimaryValue = null,
        decimal? BestValue = null,
        decimal? GapToLeader = null,
        int? Sequence = null,
        bool IsWinner = false,
        bool IsOnCourse = false,
        IReadOnlyList<string>? Flags = null,
        IReadOnlyList<MeasurementDto>? Measurements = null);

    /// <summary>One measurement slot on a live entry (MPH, G-force, etc.).</summary>
    public record MeasurementDto(
        string Key,
        decimal? Value = null,
        string? Text = null,
        string? Unit = null,
        string? Label = null,
        int? Order = null,
        int? Precision = null);

    /// <summary>A track available for results display.</summary>
    public record ResultTrackDto(
        Guid InstallKey,
        string TrackName,
        DateTime LastResultAt,
        int ResultCount,
        IReadOnlyList<string>? Disciplines = null);
}
