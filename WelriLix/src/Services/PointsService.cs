using WelriLix.Data;

namespace WelriLix.Services;

/// <summary>
/// Derives race points from imported results, mirroring the legacy
/// Scoreboard (DialIn) workbook:
///   * each round's winner earns a round win
///   * a "DialIn/Points" row pays: participation + wins*per-win +
///     event-win bonus + runner-up bonus
///   * the season standing orders by class, then most points, then driver name
/// The weights live in the editable PointsScale.
/// </summary>
public class PointsService
{
    private readonly IDataService _db;
    private readonly PointsScale _scale;

    public PointsService(IDataService db, PointsScale? scale = null)
    {
        _db = db;
        // When no scale is passed in, the weights are loaded from the data service once and reused
        // for every event this instance scores.
        _scale = scale ?? PointsScale.Load(db);
    }

    /// <summary>Per-driver points earned at a single event.</summary>
    public List<DriverEventPoints> ComputeEventPoints(int eventId)
    {
        var results = new List<DriverEventPoints>();
        var all = _db.GetResults(eventId, "Eliminations");

        // Each class is scored on its own, so a driver in two classes gets one row per class. A
        // null class name groups with blank ones under the empty key.
        foreach (var classGroup in all.GroupBy(r => r.ClassName ?? string.Empty))
        {
            string? winnerName = null, runnerUpName = null;
            var rounds = classGroup.Where(r => r.RoundNumber.HasValue).ToList();
            if (rounds.Count > 0)
            {
                // The final is the highest round number in this class. Rows with no round number
                // never decide the winner, but their WIN rows still count toward wins below.
                int finalRound = rounds.Max(r => r.RoundNumber!.Value);
                var finalRows = rounds.Where(r => r.RoundNumber == finalRound).ToList();
                // The first WIN row in the final is the winner and the first non-WIN row is the
                // runner-up. If the final has only one row, one of the two stays null.
                winnerName = finalRows.FirstOrDefault(r => IsWin(r.WinLoss))?.DriverName;
                runnerUpName = finalRows.FirstOrDefault(r => !IsWin(r.WinLoss))?.DriverName;
            }

            foreach (var driverGroup in classGroup.GroupBy(r => r.DriverName ?? string.Empty))
            {
                string name = driverGroup.Key;
                // Rows with a blank driver name are dropped and earn no points.
                if (string.IsNullOrWhiteSpace(name)) continue;

                int wins = driverGroup.Count(r => IsWin(r.WinLoss));
                bool isWinner = NameEq(name, winnerName);
                bool isRunnerUp = NameEq(name, runnerUpName);

                // With Participation 10, PerRoundWin 5 and EventWinBonus 20, a driver with 3 wins
                // who also won the event scores 10 + 15 + 20 = 45.
                int pts = _scale.Participation + wins * _scale.PerRoundWin
                    + (isWinner ? _scale.EventWinBonus : 0)
                    + (isRunnerUp ? _scale.RunnerUpBonus : 0);

                // Uses the first non-blank car number in this driver's rows, or an empty string if
                // none is set.
                string car = driverGroup
                    .Select(r => r.CarNumber)
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? string.Empty;

                results.Add(new DriverEventPoints(
                    classGroup.Key, name, car, wins, isWinner, isRunnerUp, pts));
            }
        }
        return results;
    }

    /// <summary>Every driver (outside the points exclusion list) ranked for
    /// the season, keyed by the class the driver actually ran, so each class
    /// ranks and takes its own champion.</summary>
    public List<SeasonStandingRow> ComputeSeasonStandings()
    {
        // The exclusion list matches names ignoring case, so "smith" also excludes "Smith".
        var excluded = new HashSet<string>(
            _db.GetDrivers().Where(d => !d.IsPointsEligible && !string.IsNullOrWhiteSpace(d.Name))
                .Select(d => d.Name),
            StringComparer.OrdinalIgnoreCase);
        var accum = new Dictionary<(string ClassName, string Driver), Accum>();

        foreach (var evt in _db.GetEvents())
        {
            foreach (var dp in ComputeEventPoints(evt.Id))
            {
                if (excluded.Contains(dp.DriverName)) continue;
                var key = (dp.ClassName, dp.DriverName);
                if (!accum.TryGetValue(key, out var a))
                {
                    // The car number comes from the first event scored. It is only replaced below
                    // while it is still blank.
                    a = new Accum { CarNumber = dp.CarNumber };
                    accum[key] = a;
                }
                a.Points += dp.Points;
                a.RoundWins += dp.RoundWins;
                // Counts the events in which the driver appeared in this class, not the rounds
                // raced.
                a.Events++;
                if (string.IsNullOrWhiteSpace(a.CarNumber)) a.CarNumber = dp.CarNumber;
            }
        }

        // Sorted by class (ignoring case), then by points from highest to lowest. Ties on points
        // are ordered by driver name.
        return accum
            .Select(kv => new SeasonStandingRow(
                kv.Key.ClassName, kv.Key.Driver, kv.Value.CarNumber,
                kv.Value.Events, kv.Value.RoundWins, kv.Value.Points))
            .OrderBy(r => r.ClassName, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(r => r.Points)
            .ThenBy(r => r.DriverName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only "WIN", trimmed and in any case, counts as a win. Null and every other value count as a
    /// loss.
    /// </summary>
    private static bool IsWin(string? winLoss) =>
        string.Equals(winLoss?.Trim(), "WIN", StringComparison.OrdinalIgnoreCase);

    /// <summary>Trim-and-ignore-case comparison that treats a null/blank winner
    /// as matching nothing.</summary>
    private static bool NameEq(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private sealed class Accum
    {
        public int Points;
        public int RoundWins;
        public int Events;
        public string CarNumber = "";
    }
}
