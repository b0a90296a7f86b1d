/*
 * Defines a fixed catalogue of race setups, each bundling lane count, course length, tree code,
 * reaction-time use and which intermediate timing points to show. The catalogue is built once as a
 * static list. Presets are looked up by key through Find, and Default returns the first entry.
 * Summary and TreeTypeLabel turn the settings into display text.
 */
namespace WelriLix.Models;

/// <summary>
/// A one-click "Quick Start" bundle: a fixed set of the race-panel fields a race
/// director would otherwise set by hand before running a common race type.
/// </summary>
public sealed class QuickStartPreset
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required string Blurb { get; init; }

    /// <summary>1 or 2.</summary>
    public int Lanes { get; init; } = 2;

    /// <summary>Course length in feet.</summary>
    public int RaceLength { get; init; } = 1320;

    /// <summary>Tree code; see <see cref="TreeTypeLabel"/>.</summary>
    public string TreeType { get; init; } = "03";

    /// <summary>True when reaction time is used.</summary>
    public bool UseReactionTime { get; init; } = true;

    public bool Show60 { get; init; }
    public bool Show330 { get; init; }
    public bool Show660 { get; init; }
    public bool Show1000 { get; init; }

    /// <summary>
    /// True only for exactly one lane. Summary likewise calls any value other than 1 "Two lanes".
    /// </summary>
    public bool IsSingleLane => Lanes == 1;

    /// <summary>
    /// For Mud Bog this reads "Single lane · 200 ft · Stage-to-green · no reaction time".
    /// </summary>
    public string Summary =>
        $"{(Lanes == 1 ? "Single lane" : "Two lanes")} · {RaceLength} ft · {TreeTypeLabel} · {(UseReactionTime ? "reaction time on" : "no reaction time")}";

    /// <summary>
    /// Codes not listed fall back to the same label as "03", so an unknown code is shown as a pro
    /// .400 tree.
    /// </summary>
    public string TreeTypeLabel => TreeType switch
    {
        "03" => "Pro tree (.400)",
        "04" => "Full tree (.500)",
        "11" => "Pro tree (.500)",
        "10" => "Full tree (.400)",
        "S2" => "Stage-to-green",
        _ => "Pro tree (.400)"
    };

    /// <summary>
    /// Order matters, because Default takes the first entry, Sand Drag. The keys here are distinct,
    /// and Find would return the first match if two ever shared a key. Show flags not set in an
    /// entry stay false.
    /// </summary>
    public static IReadOnlyList<QuickStartPreset> All { get; } = new[]
    {
        new QuickStartPreset
        {
            Key = "sand-drag",
            Name = "Sand Drag",
            Blurb = "Short heads-up passes on sand, two lanes, full timing.",
            Lanes = 2,
            RaceLength = 300,
            TreeType = "03",
            UseReactionTime = true,
            Show60 = true,
        },
        new QuickStartPreset
        {
            Key = "mud-bog",
            Name = "Mud Bog",
            Blurb = "One truck at a time against the clock — flag or light start.",
            Lanes = 1,
            RaceLength = 200,
            TreeType = "S2",
            UseReactionTime = false,
        },
        new QuickStartPreset
        {
            Key = "hill-climb",
            Name = "Hill Climb",
            Blurb = "Single-lane timed climb; elapsed time and speed only.",
            Lanes = 1,
            RaceLength = 1000,
            TreeType = "S2",
            UseReactionTime = false,
            Show60 = true, Show330 = true, Show660 = true,
        },
        new QuickStartPreset
        {
            Key = "test-and-tune",
            Name = "Test and Tune",
            Blurb = "Open track, two lanes, every timing point reported.",
            Lanes = 2,
            RaceLength = 1320,
            TreeType = "04",
            UseReactionTime = true,
            Show60 = true, Show330 = true, Show660 = true, Show1000 = true,
        },
        new QuickStartPreset
        {
            Key = "two-lane-drag",
            Name = "Simple Two-Lane Drag",
            Blurb = "Heads-up 1/8 mile — reaction time, ET, speed, winner.",
            Lanes = 2,
            RaceLength = 660,
            TreeType = "03",
            UseReactionTime = true,
            Show60 = true,
        },
        new QuickStartPreset
        {
            Key = "single-lane-timed",
            Name = "Single-Lane Timed Run",
            Blurb = "One car at a time against the clock. No winner light.",
            Lanes = 1,
            RaceLength = 660,
            TreeType = "S2",
            UseReactionTime = false,
            Show60 = true,
        },
    };

    /// <summary>The first preset in <see cref="All"/>.</summary>
    public static QuickStartPreset Default => All[0];

    /// <summary>
    /// A blank key and a key matching no preset both return null. Matching ignores case, so
    /// "Mud-Bog" finds Mud Bog.
    /// </summary>
    public static QuickStartPreset? Find(string key) =>
        string.IsNullOrWhiteSpace(key) ? null
            : All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the display name, so the text form of a preset is its Name rather than the type
    /// name.
    /// </summary>
    public override string ToString() => Name;
}
