namespace VelbeTia.Contracts;

// v2.3.0 — the discipline-agnostic presentation contract the server ships to every display
// surface. Dumb: it describes HOW to display a discipline, never decides what is good or bad.
// One definition here keeps the surfaces from drifting.

/// <summary>
/// Describes how one discipline's measurements are presented and scored. Extensible: new
/// disciplines ship a new descriptor.
/// </summary>
public record DisciplineDescriptorDto(
    string     Discipline,                                 // canonical discipline key, e.g. "drag"
    string     DisplayName,
    string     PrimaryLabel,                               // e.g. "ET", "Lap"
    string?    PrimaryUnit         = null,                 // e.g. "s", "dB"
    bool       HigherIsBetter      = false,                // drives the winner marker direction
    int        PrimaryPrecision    = 3,
    string     Layout              = "field",
    IReadOnlyList<FieldDescriptorDto>? Fields = null);

/// <summary>
/// One column of a discipline's results. Columns sort ascending by Order, with ties keeping their
/// listed order. Precision is used only when the measurement carries no precision of its own.
/// </summary>
public record FieldDescriptorDto(
    string  Key,
    string  Label,
    string? Unit      = null,
    int     Order     = 0,
    int     Precision = 3,
    bool    OnWall    = false);
