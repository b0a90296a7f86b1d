/*
 * Immutable records carry scoreboard state: per-lane timing and result flags, plus race-wide
 * details that embed the next pair to stage. Times are kept as strings, so the code that builds
 * these records decides their formatting.
 */
namespace VelbeTia.Scoreboard;

/// <summary>
/// The trailing driver-profile members default to null, so callers may omit them.
/// </summary>
public record LaneSnapshot(
    string DriverName,
    string DialIn,
    string ReactionTime,
    string Sixty,
    string ThreeThirty,
    string SixSixty,
    string SixSixtySpeed,
    string Thousand,
    string ThousandSpeed,
    string ElapsedTime,
    string Speed,
    bool IsRedLight,
    bool IsBreakout,
    bool IsWinner,
    string? PhotoPath = null,
    string? Hometown = null,
    string? State = null,
    string? Number = null
);
/// <summary>
/// RoundNumber and RaceLength are nullable so they can be left unset.
/// </summary>
public record GeneralSnapshot(
    string ClassName,
    string Mode,
    string RaceState,
    string Margin,
    string WinnerSide,
    string ActiveEventName,
    string EventVenue,
    int? RoundNumber,
    string RoundLabel,
    StagingPair NextUp,
    int? RaceLength = null
);

/// <summary>
/// Held by GeneralSnapshot as NextUp, with its own ClassName.
/// </summary>
public record StagingPair(
    string ClassName,
    string LeftDriver,
    string RightDriver,
    string LeftDialIn,
    string RightDialIn
);
