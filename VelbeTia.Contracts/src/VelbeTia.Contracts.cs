namespace VelbeTia.Contracts;

/// <summary>Outcome of a license application.</summary>
public static class LicenseStatuses
{
    /// <summary>
    /// These values are PascalCase, unlike the lowercase hyphenated codes in the other sets, so
    /// exact-case comparisons must use this spelling.
    /// </summary>
    public const string Pending = "Pending";
    public const string Approved = "Approved";
    public const string Denied = "Denied";
}

/// <summary>Payment state of a registration's entry fee.</summary>
public static class RegistrationStatuses
{
    /// <summary>Submitted online; payment not yet recorded as collected.</summary>
    public const string Submitted = "Submitted";

    /// <summary>Entry fee collected.</summary>
    public const string Collected = "Collected";
}

/// <summary>Supported field types for custom entry forms. Kept as
/// string constants so the wire format doesn't bind to a closed set — a new field
/// type should be additive, not a contract revision.</summary>
public static class RegistrationFieldTypes
{
    /// <summary>
    /// New field types can appear without a contract revision, so a receiver may get a type that is
    /// not listed here.
    /// </summary>
    public const string Text = "text";
    public const string Number = "number";
    public const string Select = "select";
    public const string Checkbox = "checkbox";
    public const string Date = "date";
}

/// <summary>
/// Layouts a live display can run, picked per device. Additive constants, not a closed
/// enum, so adding one later is not a contract revision.
/// </summary>
public static class LiveLayouts
{
    /// <summary>Head-to-head strip.</summary>
    public const string HeadToHead = "head-to-head";
    /// <summary>Field layout.</summary>
    public const string Field = "field";
    /// <summary>Single layout.</summary>
    public const string Single = "single";
}

/// <summary>
/// Server-pushed update kinds on the live-display channel. Additive string constants
/// rather than a closed enum, so a new kind is not a contract revision.
/// </summary>
public static class LiveEventKinds
{
    /// <summary>
    /// Kinds are lowercase and hyphenated. New kinds can be added, so a receiver may get a kind
    /// that is not listed here.
    /// </summary>
    public const string SessionStarted = "session-started";
    public const string Staged = "staged";
    public const string TreeActive = "tree-active";
    public const string RunStarted = "run-started";
    public const string OnCourse = "on-course";
    public const string LapComplete = "lap-complete";
    public const string RunComplete = "run-complete";
    public const string RunAborted = "run-aborted";
    public const string StandingsUpdated = "standings-updated";
    public const string SessionComplete = "session-complete";
    public const string ScoreboardCleared = "scoreboard-cleared";
}
