using System.Globalization;

namespace WelriLix.Services;

/// <summary>
/// Pure helpers for interpreting DRFS timing readings. Lives in Services (not Views) so the
/// rules are unit-testable without a UI.
/// </summary>
public static class TimingReadings
{
    /// <summary>
    /// A "real" elapsed time is any value that parses to a non-zero decimal.
    /// </summary>
    public static bool IsRealEt(string? value)
        => !string.IsNullOrWhiteSpace(value)
        && decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
        && v != 0;

    /// <summary>
    /// A "real" gate speed is a positive non-zero reading. 0.00 is just a baseline reset.
    /// </summary>
    public static bool IsRealSpeed(string? value)
        => !string.IsNullOrWhiteSpace(value)
        && decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
        && v > 0;

    /// <summary>
    /// Keep-best merge: a non-empty incoming value replaces the current one unless it is not
    /// a "real" reading while the current one is. DRFS routinely emits zero-value resets after
    /// a pass has already been captured; this is what stops them clobbering good data.
    /// </summary>
    public static string KeepBest(string incoming, string current, Func<string, bool> isReal)
    {
        // An empty incoming keeps current, even when current is empty too.
        if (string.IsNullOrEmpty(incoming)) return current;
        // Current "10.512" with incoming "0.000" keeps "10.512". With current "" the incoming
        // "0.000" is returned.
        if (!isReal(incoming) && isReal(current)) return current;
        return incoming;
    }

    /// <summary>
    /// Any nonzero value counts as a real ET, so negative values count as real too.
    /// NumberStyles.Any also accepts thousands separators and exponents.
    /// </summary>
    public static string KeepBestEt(string incoming, string current)
        => KeepBest(incoming, current, IsRealEt);

    /// <summary>
    /// Only values above zero count as real speeds, so "0.00" and negative values never replace a
    /// real speed.
    /// </summary>
    public static string KeepBestSpeed(string incoming, string current)
        => KeepBest(incoming, current, IsRealSpeed);

    /// <summary>
    /// A lane ran when any of its readings is a real elapsed time.
    /// </summary>
    public static bool LaneRan(params string[] readings)
    {
        // Called with no readings, this returns false.
        foreach (var reading in readings)
        {
            if (IsRealEt(reading)) return true;
        }
        return false;
    }

    /// <summary>
    /// A beam is mid-track when it sits short of the track's finish line.
    /// </summary>
    public static bool BeamIsMidTrack(int beamDistance, int trackFinishDistance)
        => beamDistance < trackFinishDistance;

    /// <summary>
    /// Classes racing a shorter distance than the track's finish use the half-track trap speed.
    /// </summary>
    public static bool PreferHalfTrackTrapSpeed(int classRaceLength, int trackFinishDistance)
        => classRaceLength < trackFinishDistance;
}
