using WelriLix.Data;

namespace WelriLix.Services;

// The points model for season standings: points for participation, points per round won,
// plus flat bonuses for winning (or running up in) an event. The values live in the config
// store so the operator can tune them; a fresh season defaults to 10 / 20 / 0 / 0.
public class PointsScale
{
    /// <summary>
    /// These keys identify the stored values, so renaming one makes existing seasons load defaults.
    /// </summary>
    private const string KParticipation = "points.participation";
    private const string KPerRoundWin   = "points.perRoundWin";
    private const string KEventWin      = "points.eventWinBonus";
    private const string KRunnerUp      = "points.runnerUpBonus";

    public int Participation { get; set; } = 10; // every finisher in an event
    public int PerRoundWin   { get; set; } = 20; // per round won within the event
    public int EventWinBonus { get; set; }       // flat bonus for winning the event
    public int RunnerUpBonus { get; set; }       // flat bonus for the runner-up

    /// <summary>
    /// A missing or non-integer value falls back to its default: a stored "abc" loads as 10
    /// participation points. Negative values load as stored.
    /// </summary>
    public static PointsScale Load(IDataService db) => new()
    {
        Participation = GetInt(db, KParticipation, 10),
        PerRoundWin   = GetInt(db, KPerRoundWin, 20),
        EventWinBonus = GetInt(db, KEventWin, 0),
        RunnerUpBonus = GetInt(db, KRunnerUp, 0),
    };

    public void Save(IDataService db)
    {
        db.SetConfig(KParticipation, Participation.ToString(), "");
        db.SetConfig(KPerRoundWin,   PerRoundWin.ToString(), "");
        db.SetConfig(KEventWin,      EventWinBonus.ToString(), "");
        db.SetConfig(KRunnerUp,      RunnerUpBonus.ToString(), "");
    }

    /// <summary>
    /// The default is also passed to GetConfig, and TryParse still guards a value that is stored
    /// but unparsable.
    /// </summary>
    private static int GetInt(IDataService db, string key, int def)
        => int.TryParse(db.GetConfig(key, def.ToString()), out var v) ? v : def;
}

// One driver's points in a single event. RoundWins counts race wins; Champion is the event
// winner; RunnerUp marks the runner-up; Points is the total under a PointsScale.
public record DriverEventPoints(string ClassName, string DriverName, string CarNumber,
                                int RoundWins, bool Champion, bool RunnerUp, int Points);
