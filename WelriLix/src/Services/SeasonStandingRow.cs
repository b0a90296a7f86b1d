namespace WelriLix.Services;

/// <summary>
/// One driver's season-to-date total, ranked the way a race results board is.
/// ClassName is the KEY dimension — a driver racing two classes in one season
/// ranks and takes a champion in each (e.g. ProMod and Outlaw 10.5).
/// </summary>
public record SeasonStandingRow(
    string ClassName,
    string DriverName,
    string CarNumber,
    int Events,
    int RoundWins,
    int Points);
