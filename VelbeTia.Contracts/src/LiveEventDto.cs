namespace VelbeTia.Contracts;

// Live telemetry snapshot — pushed from viewer → Hub → all viewers.
//
// Kind values:
//   "header"       — new session or class; carries session metadata + current entries
//   "lap"          — in-progress lap update for one entry; also used when a
//                    translation_data row restores historical laps
//   "next_entry"   — transponder was scanned at start/finish (no lap yet); Entries
//                    is a single-element array with just the scanner bib populated
//   "session_perf" — performance packet carrying session-wide sector measurements
//                    (track length, lap distance, sector distances). Arrives
//                    between Header and the first Lap in a .RFP session.
//   "unknown"      — packet type not yet decoded (Payload carries the raw XML)
public record LiveEventDto(
    string                      Kind,
    string                      Discipline,      // "RFactor", "SW12", …
    DateTime                    Timestamp,
    string?                     ClassName         = null,
    string?                     SessionName       = null,
    string?                     SessionLabel      = null,   // R3E: "Race 1", "Qualification", "Warmup"
    IReadOnlyList<LiveEntryDto>?           Entries            = null,
    IReadOnlyList<MeasurementDto>?         SessionMeasurements = null,
    string?                     Payload           = null);
