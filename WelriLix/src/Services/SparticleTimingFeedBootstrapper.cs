namespace WelriLix.Services;

/// <summary>
/// One timing-feed run, keyed by ExternalRunId and RunNumber; Lane and Result are required strings,
/// while the driver, venue, race type, round and every timing or speed figure are nullable, so any
/// of them may be absent.
/// </summary>
public sealed record LandavelTimingFeedRun(
	string ExternalRunId,
	int RunNumber,
	DateTime RunUtc,
	Guid EventId,
	Guid RaceClassId,
	Guid? DriverId,
	string? DriverName,
	string? CarNumber,
	Guid? VenueId,
	Guid? RaceTypeId,
	string? RoundName,
	string Lane,
	decimal? ReactionTime,
	decimal? SixtyFt,
	decimal? ThreeThirtyEt,
	decimal? ThreeThirtyMph,
	decimal? EighthEt,
	decimal? EighthMph,
	decimal? ThousandFtEt,
	decimal? ThousandFtMph,
	decimal? QuarterEt,
	decimal? QuarterMph,
	string Result,
	string? DisqualifiedReason);

/// <summary>
/// Outcome of ingesting one run, matched back by ExternalRunId; TimeSlipId is nullable, and the
/// driver, car and class details default to null so callers can leave them out.
/// </summary>
public sealed record LandavelTimingFeedIngestResult(
	string ExternalRunId,
	Guid? TimeSlipId,
	LandavelTimingFeedIngestStatus Status,
	string Message,
	Guid? DriverId = null,
	string? DriverName = null,
	string? CarNumber = null,
	string? RaceClassName = null);
