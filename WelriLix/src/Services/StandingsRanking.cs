/*
 * Orders standings rows, then turns that order into one position per driver. Values are parsed so
 * that unreadable ones become -1. Qualifying-rank overrides for the active event are merged with
 * sequential numbers for every other driver.
 */
using WelriLix.Data;
using WelriLix.ViewModels;

namespace WelriLix.Services;

public static class StandingsRanking {
    /// <summary>
    /// Sort names are matched exactly, and an unknown name returns the source unchanged. The first
    /// key is false for readable ETs, so a -1 sinks to the end: ETs 9.9, abc, 10.5 come out as 9.9,
    /// 10.5, abc.
    /// </summary>
    public static IEnumerable<StandingsRow> ApplySort(IEnumerable<StandingsRow> source, string sort) => sort switch {
        "ET" => source.OrderBy(r => ParseDecimal(r.ET) < 0m).ThenBy(r => ParseDecimal(r.ET)),
        "Closest to Dial-In" => source.OrderBy(r => ParseDecimal(r.ET) < 0m).ThenBy(r => {
            decimal et = ParseDecimal(r.ET);
            decimal dialIn = ParseDecimal(r.DialIn);
            // Uses the distance from the dial-in when one is set, else the raw ET: ET 10.2 with
            // dial-in 10.0 gives 0.2.
            return dialIn > 0m ? Math.Abs(et - dialIn) : et;
        }),
        "Speed" => source.OrderByDescending(r => ParseDecimal(r.Speed)),
        "RT" => source.OrderBy(r => ParseDecimal(r.RT)),
        _ => source,
    };

    public static Dictionary<string, int> ComputeDriverPositions(List<StandingsRow> sorted, IDataService database, string selectedClass) {
        // Keeps each driver's first row in sorted order, matching names case-insensitively.
        List<StandingsRow> distinctPerDriver = sorted
            .GroupBy(r => r.DriverName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        Dictionary<string, int> overrides = LoadOverridesByDriver(database, selectedClass);
        Dictionary<string, int> result = new(StringComparer.OrdinalIgnoreCase);
        HashSet<int> used = [];

        foreach (StandingsRow row in distinctPerDriver) {
            if (overrides.TryGetValue(row.DriverName, out int pos)) {
                result[row.DriverName] = pos;
                used.Add(pos);
            }
        }

        // Overridden numbers are reserved first, and the rest take the lowest free numbers in
        // sorted order. With override A=1 and order B, A, C, the result is A=1, B=2, C=3.
        int next = 1;
        foreach (StandingsRow row in distinctPerDriver) {
            if (result.ContainsKey(row.DriverName)) continue;
            while (used.Contains(next)) next++;
            result[row.DriverName] = next;
            next++;
        }

        return result;
    }

    private static Dictionary<string, int> LoadOverridesByDriver(IDataService database, string selectedClass) {
        Dictionary<string, int> overrides = new(StringComparer.OrdinalIgnoreCase);
        EventEntity? activeEvent = database.GetActiveEvent();
        if (activeEvent == null) return overrides;

        int? classId = null;
        // A class is matched by its bare name or by its name plus " Class". "All Classes" or no
        // match leaves classId null.
        if (selectedClass != "All Classes") {
            ClassEntity? matched = database.GetClasses().FirstOrDefault(c =>
                string.Equals(c.Name + " Class", selectedClass, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Name, selectedClass, StringComparison.OrdinalIgnoreCase));
            classId = matched?.Id;
        }

        List<RegistrationEntity> regs = database.GetQualifyingOverrides(activeEvent.Id, classId);
        foreach (RegistrationEntity reg in regs) {
            int? q = reg.QualifyingRankOverride;
            if (q == null) continue;
            // Registrations without a driver are skipped, and for a repeated driver name the last
            // override read wins.
            if (reg.Driver != null) overrides[reg.Driver.Name] = q.Value;
        }
        return overrides;
    }

    public static decimal ParseDecimal(string value) =>
        decimal.TryParse(value.Trim(), out decimal number) ? number : -1m;
}
