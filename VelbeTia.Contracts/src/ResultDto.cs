/*
 * Carries one competition result on the wire: required identity fields come first, and the
 * optional per-discipline details default to null when omitted.
 */
namespace VelbeTia.Contracts;

/// <summary>
/// Record equality compares every member, but Flags and Measurements use the lists' own Equals,
/// which is reference identity for arrays and List&lt;T&gt;.
/// </summary>
public record ResultDto(
    long ClientResultId,
    string Discipline,
    string EventName,
    string ClassName,
    string SessionName,
    string CompetitorName,
    DateTime Timestamp,
    string? CompetitorNumber = null,
    string? Lane = null,
    long? OpponentClientResultId = null,
    int? Sequence = null,
    int? Round = null,
    string? RoundLabel = null,
    int? Position = null,
    decimal? PrimaryValue = null,
    string? PrimaryUnit = null,
    string? Outcome = null,
    IReadOnlyList<string>? Flags = null,
    IReadOnlyList<MeasurementDto>? Measurements = null);
