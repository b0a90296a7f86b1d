/*
 * Moves classes, drivers and run results between the database and CSV files, and also reads runs
 * from tab-separated legacy log files. Each export builds a list of string rows headed by a fixed
 * column set and hands it to CsvFile.Write. CSV imports go through LoadCsv, which maps header
 * names to column indexes, then read each cell through Cell and ApplyIf, so a column absent from
 * the file leaves its value alone. Class and driver imports update or create records by a
 * case-insensitive key. Both result imports need an active event, group rows into lane pairs, drop
 * runs whose Signature is already present, save each group and then restore the file's timestamps.
 */
using System.Globalization;
using WelriLix.Data;

namespace WelriLix.Services;

/// <summary>
/// CSV import/export for the three core data sets — Classes, Drivers and Results —
/// so an operator can move an event in and out of the program (or back up their
/// data). Every file uses a header row and is read by header NAME, so column order
/// doesn't matter and columns can be added later.
/// </summary>
public class ImportExportService
{
    /// <summary>
    /// Every import and export reads and writes through this database service; no per-call state is
    /// kept in fields.
    /// </summary>
    private readonly DatabaseService _db;
    public ImportExportService(DatabaseService db) => _db = db;

    // ── Column sets ────────────────────────────────────────────────────────
    // Each entry is the header name written on export and matched on import.
    // Unknown columns are ignored; missing ones are left at their defaults.

    private static readonly string[] ClassCols =
    {
        "Name", "MinET", "MaxET", "RaceLength", "Crosstalk", "TreeType", "LadderSeed",
        "MaxLosses", "QuickType", "CSelimType", "ClassIndex", "LadderSort",
        "AutostartType", "AutostartSTG", "AutostartGO", "AutostartOUT"
    };

    /// <summary>
    /// Order must line up position by position with the value array in ExportDrivers, because the
    /// header is just the first row; imports match by name, so order only matters on export.
    /// </summary>
    private static readonly string[] DriverCols =
    {
        "Number", "Name", "Class", "DialIn", "LandavelMembershipNumber", "LandavelDriverId",
        "Email", "Phone", "IsActive", "IsPointsEligible",
        "Custom1", "Custom2", "Custom3", "Custom4", "Custom5", "Custom6", "Custom7", "Custom8", "Custom9"
    };

    /// <summary>
    /// Order must line up with ResultRow. "Pair" is a counter built during export, not a stored
    /// field, and ImportResults uses it to regroup lanes.
    /// </summary>
    private static readonly string[] ResultCols =
    {
        "Pair", "Mode", "Class", "Driver", "CarNumber", "Lane",
        "DialIn", "RT", "ET", "Speed",
        "Ft60", "Ft330", "Ft660", "Speed660", "Ft1000", "Speed1000",
        "RedLight", "Breakout", "WinLoss", "Margin",
        "RoundNumber", "Accepted", "Disqualified", "DqReason", "Comment", "Timestamp"
    };

    // ── Classes ────────────────────────────────────────────────────────────

    /// <summary>Writes every class to CSV. Returns the number of rows written.</summary>
    public int ExportClasses(string path)
    {
        var classes = _db.GetClasses();
        // The header row goes in first and is not counted in the returned total.
        var rows = new List<string[]> { ClassCols };
        foreach (var c in classes)
            rows.Add(new[]
            {
                c.Name, Dec(c.MinET), Dec(c.MaxET), c.RaceLength.ToString(CultureInfo.InvariantCulture),
                Bool(c.Crosstalk), c.TreeType, c.LadderSeed, c.MaxLosses, c.QuickType,
                c.CSelimType, c.ClassIndex, c.LadderSort,
                c.AutostartType, c.AutostartSTG, c.AutostartGO, c.AutostartOUT
            });
        // WriteAllText replaces any existing file at the path.
        File.WriteAllText(path, CsvFile.Write(rows));
        return classes.Count;
    }

    /// <summary>
    /// Imports/updates classes. Matched by Name — an existing class with the
    /// same name is updated, otherwise a new class is created. Columns missing
    /// from the file leave those values unchanged. Row-level warnings are
    /// returned in the PortSummary.
    /// </summary>
    public PortSummary ImportClasses(string path)
    {
        // LoadCsv returns a null header only when the file has no rows at all.
        var (header, body, warnings) = LoadCsv(path);
        var added = 0; var updated = 0; var skipped = 0;
        // For an empty file, the summary carries zero counts plus the "File is empty" warning.
        if (header is null) return new PortSummary(0, 0, 0, warnings);

        // Grouping before ToDictionary keeps names that differ only in case from throwing a
        // duplicate-key error; the first stored class of each group wins.
        var existing = _db.GetClasses().GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var row in body)
        {
            // The trimmed name is written back, so a file value "PRO" matches a stored "pro"
            // case-insensitively and renames it to "PRO".
            var name = Cell(header, row, "Name").Trim();
            if (name.Length == 0) { skipped++; warnings.Add("Skipped a row with no class Name"); continue; }

            existing.TryGetValue(name, out var cls);
            var isNew = cls is null;
            cls ??= new ClassEntity();
            cls.Name = name;
            // A blank or unparseable cell makes ParseDec return null, so the current value is kept
            // instead of cleared.
            ApplyIf(header, row, "MinET",        v => cls.MinET        = ParseDec(v) ?? cls.MinET);
            ApplyIf(header, row, "MaxET",        v => cls.MaxET        = ParseDec(v) ?? cls.MaxET);
            // RaceLength is parsed with the current culture; a non-integer cell leaves the value
            // unchanged.
            ApplyIf(header, row, "RaceLength",   v => { if (int.TryParse(v, out var n)) cls.RaceLength = n; });
            // Unlike the numeric columns, a blank cell here sets false, because ParseBool treats
            // anything but yes/y/true/1 as false.
            ApplyIf(header, row, "Crosstalk",    v => cls.Crosstalk    = ParseBool(v));
            // Text columns are copied untrimmed, and a present but blank cell clears the stored
            // value.
            ApplyIf(header, row, "TreeType",     v => cls.TreeType     = v);
            ApplyIf(header, row, "LadderSeed",   v => cls.LadderSeed   = v);
            ApplyIf(header, row, "MaxLosses",    v => cls.MaxLosses    = v);
            ApplyIf(header, row, "QuickType",    v => cls.QuickType    = v);
            ApplyIf(header, row, "CSelimType",   v => cls.CSelimType   = v);
            ApplyIf(header, row, "ClassIndex",   v => cls.ClassIndex   = v);
            ApplyIf(header, row, "LadderSort",   v => cls.LadderSort   = v);
            ApplyIf(header, row, "AutostartType", v => cls.AutostartType = v);
            ApplyIf(header, row, "AutostartSTG",  v => cls.AutostartSTG  = v);
            ApplyIf(header, row, "AutostartGO",   v => cls.AutostartGO   = v);
            ApplyIf(header, row, "AutostartOUT",  v => cls.AutostartOUT  = v);

            if (isNew)
            {
                // The created entity is stored back in the lookup, so a later row with the same
                // name updates it rather than creating a second class.
                var created = _db.CreateClass(cls);
                existing[name] = created;
                added++;
            }
            else
            {
                _db.UpdateClass(cls);
                updated++;
            }
        }
        return new PortSummary(added, updated, skipped, warnings);
    }

    // ── Drivers ────────────────────────────────────────────────────────────

    /// <summary>Writes every driver to CSV, with the class written as a class NAME.</summary>
    public int ExportDrivers(string path)
    {
        var drivers = _db.GetDrivers();
        // Maps class id to name so each driver's class is written as a readable name; a driver
        // whose ClassId is null or unknown gets an empty cell.
        var classById = _db.GetClasses().ToDictionary(c => c.Id, c => c.Name);
        var rows = new List<string[]> { DriverCols };
        foreach (var d in drivers)
            rows.Add(new[]
            {
                d.Number, d.Name,
                d.ClassId is int cid && classById.TryGetValue(cid, out var cn) ? cn : string.Empty,
                Dec(d.DialIn), d.LandavelMembershipNumber ?? "", d.LandavelDriverId ?? "",
                d.Email ?? "", d.Phone ?? "", Bool(d.IsActive), Bool(d.IsPointsEligible),
                d.Custom1, d.Custom2, d.Custom3, d.Custom4, d.Custom5,
                d.Custom6, d.Custom7, d.Custom8, d.Custom9
            });
        // Only driver rows are counted in the return value; the header row is not.
        File.WriteAllText(path, CsvFile.Write(rows));
        return drivers.Count;
    }

    /// <summary>
    /// Imports/updates drivers. Matched by Number; rows without a number are
    /// skipped. Class is referenced by name and must already exist —
    /// import classes first. Unknown classes leave the driver's class unchanged
    /// and add a warning rather than failing the whole import.
    /// </summary>
    public PortSummary ImportDrivers(string path)
    {
        var (header, body, warnings) = LoadCsv(path);
        var added = 0; var updated = 0; var skipped = 0;
        if (header is null) return new PortSummary(0, 0, 0, warnings);
        // Duplicate driver numbers that differ only in case collapse to the first stored driver.
        var existing = _db.GetDrivers().GroupBy(d => d.Number, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Class names resolve to ids case-insensitively; the first class per name wins.
        var classByName = _db.GetClasses().GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        foreach (var row in body)
        {
            // The trimmed number is both the match key and the value written back.
            var number = Cell(header, row, "Number").Trim();
            if (number.Length == 0) { skipped++; warnings.Add("Skipped a row with no driver Number"); continue; }

            existing.TryGetValue(number, out var drv);
            var isNew = drv is null;
            drv ??= new DriverEntity();
            drv.Number = number;
            ApplyIf(header, row, "Name",   v => drv.Name = v);
            // A blank Class cell clears the assignment. An unknown name only adds a warning and
            // keeps whatever ClassId the driver already had, which for a new driver is the
            // entity's default.
            ApplyIf(header, row, "Class",  v =>
            {
                if (v.Trim().Length == 0) drv.ClassId = null;
                else if (classByName.TryGetValue(v.Trim(), out var cid)) drv.ClassId = cid;
                else warnings.Add($"Driver {number}: class '{v}' not found — left unassigned");
            });
            // As with classes, a blank or bad DialIn keeps the previous value.
            ApplyIf(header, row, "DialIn", v => drv.DialIn = ParseDec(v) ?? drv.DialIn);
            // These text fields are copied untrimmed, and a blank cell sets an empty string.
            ApplyIf(header, row, "LandavelMembershipNumber", v => drv.LandavelMembershipNumber = v);
            ApplyIf(header, row, "LandavelDriverId",         v => drv.LandavelDriverId         = v);
            ApplyIf(header, row, "Email",         v => drv.Email         = v);
            ApplyIf(header, row, "Phone",         v => drv.Phone         = v);
            // Blank or unrecognised text sets false for both flags.
            ApplyIf(header, row, "IsActive",      v => drv.IsActive       = ParseBool(v));
            ApplyIf(header, row, "IsPointsEligible", v => drv.IsPointsEligible = ParseBool(v));
            ApplyIf(header, row, "Custom1", v => drv.Custom1 = v);
            ApplyIf(header, row, "Custom2", v => drv.Custom2 = v);
            ApplyIf(header, row, "Custom3", v => drv.Custom3 = v);
            ApplyIf(header, row, "Custom4", v => drv.Custom4 = v);
            ApplyIf(header, row, "Custom5", v => drv.Custom5 = v);
            ApplyIf(header, row, "Custom6", v => drv.Custom6 = v);
            ApplyIf(header, row, "Custom7", v => drv.Custom7 = v);
            ApplyIf(header, row, "Custom8", v => drv.Custom8 = v);
            ApplyIf(header, row, "Custom9", v => drv.Custom9 = v);

            if (isNew)
            {
                // Recording the created driver lets a repeated number later in the file update it.
                var created = _db.CreateDriver(drv);
                existing[number] = created;
                added++;
            }
            else
            {
                _db.UpdateDriver(drv);
                updated++;
            }
        }
        // Updated counts rows that matched an existing driver, even if no column actually changed.
        return new PortSummary(added, updated, skipped, warnings);
    }

    // ── Results (runs) ─────────────────────────────────────────────────────

    /// <summary>
    /// Writes the run history for the ACTIVE event to CSV — one row per run
    /// (both lanes), ordered as the event was run. Returns rows written.
    /// </summary>
    public int ExportResults(string path)
    {
        // Results are always taken from the active event.
        var ev = _db.GetActiveEvent();
        var rows = new List<string[]> { ResultCols };
        // With no active event, a header-only file is still written and zero is returned.
        if (ev is null) { File.WriteAllText(path, CsvFile.Write(rows)); return 0; }

        // Run history arrives as left/right tuples, and either side may be null.
        var runs = _db.GetRunHistory(eventId: ev.Id);
        var count = 0;
        // A 1-based pair counter shared by both lanes of a tuple. A tuple with one missing lane
        // still uses up a number.
        var pairNum = 0;
        foreach (var (left, right) in runs)
        {
            pairNum++;
            // Only present lanes become rows, so the return value counts runs, not pairs.
            if (left  is not null) { rows.Add(ResultRow(left,  pairNum)); count++; }
            if (right is not null) { rows.Add(ResultRow(right, pairNum)); count++; }
        }
        File.WriteAllText(path, CsvFile.Write(rows));
        return count;
    }

    /// <summary>
    /// Null decimals and RoundNumber become empty cells. The timestamp is written to the second in
    /// a fixed invariant format that the importer's DateTime.TryParse reads back.
    /// </summary>
    private static string[] ResultRow(ResultEntity r, int pairNum) => new[]
    {
        pairNum.ToString(CultureInfo.InvariantCulture), r.Mode, r.ClassName, r.DriverName,
        r.CarNumber, r.Lane, Dec(r.DialIn), Dec(r.RT), Dec(r.ET), Dec(r.Speed),
        Dec(r.Ft60), Dec(r.Ft330), Dec(r.Ft660), Dec(r.Speed660), Dec(r.Ft1000), Dec(r.Speed1000),
        Bool(r.RedLight), Bool(r.Breakout), r.WinLoss, r.Margin,
        r.RoundNumber?.ToString(CultureInfo.InvariantCulture) ?? "",
        Bool(r.IsAccepted), Bool(r.IsDisqualified), r.DqReason, r.Comment,
        r.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Column order must match the value array built in ExportSeasonStandings.
    /// </summary>
    private static readonly string[] SeasonStandingsCols =
    {
        "Class", "CarNumber", "Driver", "Events", "RoundWins", "Points"
    };

    /// <summary>
    /// Writes the season leaderboard to CSV — one row per driver.
    /// Returns the number of rows written.
    /// </summary>
    public int ExportSeasonStandings(string path)
    {
        // A new PointsService is made on each call, and the standings come straight from its
        // computation, so this export stores nothing.
        var pts = new PointsService(_db);
        var standings = pts.ComputeSeasonStandings();
        var rows = new List<string[]> { SeasonStandingsCols };
        foreach (var s in standings)
            rows.Add(new[]
            {
                s.ClassName, s.CarNumber, s.DriverName,
                s.Events.ToString(CultureInfo.InvariantCulture),
                s.RoundWins.ToString(CultureInfo.InvariantCulture),
                s.Points.ToString(CultureInfo.InvariantCulture)
            });
        File.WriteAllText(path, CsvFile.Write(rows));
        // The returned count is the number of standings entries, not including the header.
        return standings.Count;
    }

    /// <summary>
    /// Imports runs from a CSV file into the ACTIVE event. Rows are matched
    /// into pairs by the "Pair" column; drivers and classes are linked by name
    /// where they exist. Runs that match an already accepted run of the event
    /// are skipped.
    /// </summary>
    public PortSummary ImportResults(string path)
    {
        var (header, body, warnings) = LoadCsv(path);
        var saved = 0; var skipped = 0;
        if (header is null) return new PortSummary(0, 0, 0, warnings);

        // The active-event check comes after the header check, so an empty file reports only "File
        // is empty".
        var ev = _db.GetActiveEvent();
        if (ev is null)
        {
            warnings.Add("No active event — set one in the Event screen before importing results");
            return new PortSummary(0, 0, 0, warnings);
        }

        // Drivers are matched by name here, not by number; the first of any case-insensitive
        // duplicates wins.
        var driverByName = _db.GetDrivers().GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var classByName  = _db.GetClasses().GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        // Only accepted runs seed the signature set, so stored runs that were never accepted do
        // not block a matching import row.
        var seen = new HashSet<string>(_db.GetResults(ev.Id).Where(r => r.IsAccepted).Select(Signature));

        // Groups keep the order in which each Pair value first appears. Pair values 1,1,2,"",2
        // give groups [r1,r2],[r3,r5],[r4].
        var groups = new List<List<string[]>>();
        var byPair = new Dictionary<string, List<string[]>>();
        foreach (var row in body)
        {
            var pair = Cell(header, row, "Pair").Trim();
            // A row with no Pair value becomes a group of its own and is saved singly.
            if (pair.Length == 0) { groups.Add(new List<string[]> { row }); continue; }
            if (!byPair.TryGetValue(pair, out var g))
            {
                g = new List<string[]>();
                byPair[pair] = g;
                groups.Add(g);
            }
            g.Add(row);
        }

        foreach (var group in groups)
        {
            // Rows that BuildResult rejects (no driver and no mode) are dropped before the
            // duplicate check.
            var built = group.Select(row => BuildResult(header, row, ev.Id, driverByName, classByName)).Where(r => r is not null).Select(r => r!).ToList();
            // HashSet.Add returns false for a signature already seen, which drops runs matching
            // accepted stored runs as well as repeats earlier in the same file. A signature stays
            // recorded even if its save later fails.
            built = built.Where(r => seen.Add(Signature(r))).ToList();
            // Rows are counted as skipped only when nothing in the group survives; partly filtered
            // groups do not add to the skipped count.
            if (built.Count == 0) { skipped += group.Count; continue; }
            // Capture the file's stamps before saving, because the loop after the save writes them back.
            var origTimes = built.Select(r => r.Timestamp).ToList();

            try
            {
                // Exactly two runs are saved as a pair. The run whose lane reads "Left" goes
                // first, or else the first built run; groups of one or of three or more are saved
                // one run at a time.
                if (built.Count == 2)
                {
                    var left  = built.FirstOrDefault(r => r.Lane.Equals("Left", StringComparison.OrdinalIgnoreCase)) ?? built[0];
                    // The right lane is whichever run is not the chosen left one, compared by
                    // reference.
                    var right = built.First(r => !ReferenceEquals(r, left));
                    _db.SaveResultPair(left, right);
                }
                else
                    foreach (var r in built) _db.SaveResult(r);
                // Put back the stamps read from the file, so the stored runs keep their recorded time.
                for (var i = 0; i < built.Count; i++)
                    if (origTimes[i] != default) built[i].Timestamp = origTimes[i];
                // A second SaveChanges persists the restored timestamps, which were changed after
                // the save calls.
                _db.GetContext().SaveChanges();
                saved += built.Count;
            }
            catch (Exception ex)
            {
                // A failed group adds a warning and counts toward neither saved nor skipped, and
                // the import continues with the next group.
                warnings.Add($"Failed to save a run: {ex.Message}");
            }
        }
        // Updated is always zero, because result imports only ever add runs.
        return new PortSummary(saved, 0, skipped, warnings);
    }

    /// <summary>
    /// Builds one unsaved run from a CSV row and links it by name to a stored driver and class
    /// where they exist.
    /// </summary>
    private ResultEntity? BuildResult(Dictionary<string, int> header, string[] row, int eventId,
        Dictionary<string, DriverEntity> driverByName, Dictionary<string, int> classByName)
    {
        var driverName = Cell(header, row, "Driver").Trim();
        var className  = Cell(header, row, "Class").Trim();
        var mode       = Cell(header, row, "Mode").Trim();
        // A row with neither a driver nor a mode is treated as empty and yields null.
        if (driverName.Length == 0 && mode.Length == 0) return null;

        // A blank Mode becomes "Manual". Margin, Comment and DqReason keep their untrimmed text,
        // and Disqualified is read but does not affect acceptance.
        var r = new ResultEntity
        {
            EventId     = eventId,
            Mode        = mode.Length == 0 ? "Manual" : mode,
            Lane        = Cell(header, row, "Lane").Trim(),
            DriverName  = driverName,
            CarNumber   = Cell(header, row, "CarNumber").Trim(),
            ClassName   = className,
            DialIn      = ParseDec(Cell(header, row, "DialIn")),
            RT          = ParseDec(Cell(header, row, "RT")),
            ET          = ParseDec(Cell(header, row, "ET")),
            Speed       = ParseDec(Cell(header, row, "Speed")),
            Ft60        = ParseDec(Cell(header, row, "Ft60")),
            Ft330       = ParseDec(Cell(header, row, "Ft330")),
            Ft660       = ParseDec(Cell(header, row, "Ft660")),
            Speed660    = ParseDec(Cell(header, row, "Speed660")),
            Ft1000      = ParseDec(Cell(header, row, "Ft1000")),
            Speed1000   = ParseDec(Cell(header, row, "Speed1000")),
            RedLight    = ParseBool(Cell(header, row, "RedLight")),
            Breakout    = ParseBool(Cell(header, row, "Breakout")),
            WinLoss     = Cell(header, row, "WinLoss").Trim(),
            Margin      = Cell(header, row, "Margin"),
            Comment     = Cell(header, row, "Comment"),
            DqReason    = Cell(header, row, "DqReason"),
            IsDisqualified = ParseBool(Cell(header, row, "Disqualified"))
        };
        // A blank or non-integer RoundNumber leaves the property unset.
        if (int.TryParse(Cell(header, row, "RoundNumber").Trim(), out var rn))
            r.RoundNumber = rn;
        // An unparseable stamp leaves Timestamp at its default, which the restore loop in
        // ImportResults then skips.
        if (DateTime.TryParse(Cell(header, row, "Timestamp").Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts))
            r.Timestamp = ts;
        // When the name matches a stored driver, the run is linked to it, and an empty CarNumber
        // is filled from the driver's number.
        if (driverName.Length > 0 && driverByName.TryGetValue(driverName, out var drv))
        {
            r.DriverId = drv.Id;
            if (r.CarNumber.Length == 0) r.CarNumber = drv.Number;
        }
        if (className.Length > 0 && classByName.TryGetValue(className, out var cid))
            r.ClassId = cid;
        // AcceptedAt is the time of the import, not a time taken from the file.
        if (ParseBool(Cell(header, row, "Accepted")))
        {
            r.IsAccepted  = true;
            r.AcceptedAt  = DateTime.Now;
        }
        return r;
    }

    /// <summary>
    /// Stable fingerprint of a run — used to skip runs that already exist when
    /// re-importing a file.
    /// </summary>
    private static string Signature(ResultEntity r) => string.Join('|',
        r.Mode, r.Lane, r.DriverName, Dec(r.ET), Dec(r.RT), Dec(r.Speed),
        r.RoundNumber?.ToString() ?? "");

    /// <summary>
    /// Imports runs from a LEGACY drag-racing system .DAT log file (tab
    /// separated, one car per line). Legacy logs are cumulative — every run
    /// since the meet opened rides along in the file — so rows are de-duplicated
    /// against what's already stored. Each file is assigned a mode from its
    /// name: Practice / Qualifying / Eliminations.
    /// </summary>
    public PortSummary ImportLegacyDatResults(string path)
    {
        // Unlike the CSV imports, this one checks the active event first and returns a summary
        // instead of throwing when the file cannot be read.
        var warnings = new List<string>();
        var ev = _db.GetActiveEvent();
        if (ev is null)
        {
            warnings.Add("No active event — set one in the Event screen before importing results");
            return new PortSummary(0, 0, 0, warnings);
        }

        string text;
        // Read as Latin-1, so every byte maps to one character and no decoding error can occur.
        try { text = File.ReadAllText(path, System.Text.Encoding.Latin1); }
        catch (Exception ex) { warnings.Add($"Could not read file: {ex.Message}"); return new PortSummary(0, 0, 0, warnings); }

        // The mode comes from the file name alone and applies to every row in the file.
        var mode = ModeFromDatName(Path.GetFileName(path));
        var classByName  = _db.GetClasses().GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var driverByName = _db.GetDrivers().GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Runs already stored for this event are skipped — DAT logs repeat
        // every prior run each day, so re-running an import is harmless.
        var seen = new HashSet<string>(_db.GetResults(ev.Id).Where(r => r.IsAccepted).Select(Signature));

        // Cars are rows — tolerate \r\n or \r line endings. A round's rows are
        // consecutive with the same stamp and class, and pair together as Left / Right.
        var groups = new List<List<ResultEntity>>();
        // The stamp|class key of the group currently being filled.
        string? gKey = null;
        List<ResultEntity>? cur = null;
        var skipped = 0;

        // Splits on carriage returns only; for \r\n endings the leading \n left on each piece is
        // trimmed off below.
        foreach (var rawLine in text.Split('\r', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim('\n');
            if (line.Length == 0) continue;
            var f = line.Split('\t');
            // BuildFromDat reads fields 0 through 17, so shorter lines are counted as skipped.
            if (f.Length < 18) { skipped++; continue; }
            var r = BuildFromDat(f, ev.Id, mode, classByName, driverByName);
            if (r is null) { skipped++; continue; }
            // Field 0 is the stamp and field 1 the class; rows sharing both belong to one round.
            var key = f[0] + "|" + f[1];
            // A new group starts when the key changes or the current group already holds two runs.
            // Three consecutive rows with one key give [a,b] and [c].
            if (cur is null || key != gKey || cur.Count == 2)
            {
                cur = new List<ResultEntity>();
                groups.Add(cur);
                gKey = key;
            }
            cur.Add(r);
        }

        var added = 0;
        foreach (var group in groups)
        {
            // Same duplicate filter as the CSV import: stored accepted runs and repeats within
            // this file are dropped.
            var fresh = group.Where(r => seen.Add(Signature(r))).ToList();
            if (fresh.Count == 0) { skipped += group.Count; continue; }
            // Captured before saving, because the save may overwrite the stamp parsed from the
            // file.
            var origTimes = fresh.Select(r => r.Timestamp).ToList();
            try
            {
                // Pairing works as in ImportResults; lanes read "Left" or "Right" after
                // BuildFromDat removes the " Lane" suffix.
                if (fresh.Count == 2)
                {
                    var left  = fresh.FirstOrDefault(r => r.Lane.Equals("Left", StringComparison.OrdinalIgnoreCase)) ?? fresh[0];
                    var right = fresh.First(r => !ReferenceEquals(r, left));
                    _db.SaveResultPair(left, right);
                }
                else
                    foreach (var r in fresh) _db.SaveResult(r);
                // Restored unconditionally, because ParseDatTimestamp never returns the default
                // value.
                for (var i = 0; i < fresh.Count; i++)
                    fresh[i].Timestamp = origTimes[i];
                _db.GetContext().SaveChanges();
                added += fresh.Count;
            }
            catch (Exception ex)
            {
                warnings.Add($"Failed to save a run: {ex.Message}");
            }
        }

        // Failed saves count as neither added nor skipped, so this warning can also follow a file
        // whose every save failed.
        if (added == 0 && skipped == 0) warnings.Add("No result rows found in the file");
        return new PortSummary(added, 0, skipped, warnings);
    }

    private static ResultEntity? BuildFromDat(string[] f, int eventId, string mode,
        Dictionary<string, int> classByName, Dictionary<string, DriverEntity> driverByName)
    {
        // Field 3 holds "car, driver". The first comma splits it, so "7 , Name" gives car "7" and
        // driver "Name"; with no comma, the whole text is the driver and the car stays empty.
        var display = f[3].Trim();
        var carNumber = "";
        var driverName = display;
        var comma = display.IndexOf(',');
        if (comma >= 0)
        {
            carNumber  = display[..comma].Trim();
            driverName = display[(comma + 1)..].Trim();
        }
        // Placeholder lanes are rejected here and counted as skipped by the caller.
        if (driverName.Length == 0 || driverName.StartsWith("Next Up", StringComparison.OrdinalIgnoreCase))
            return null;    // lane without a pair yet — nothing to import

        var className = f[1].Trim();
        // Removing " Lane" turns "Left Lane" into "Left", which the pair selection looks for.
        var lane      = f[2].Replace(" Lane", "", StringComparison.OrdinalIgnoreCase).Trim();

        // Field positions differ from the CSV layout: speed comes before RT, and each 660 and 1000
        // speed comes before its time. Every DAT run is marked accepted, so later imports will
        // also match it.
        var r = new ResultEntity
        {
            EventId       = eventId,
            Mode          = mode,
            Lane          = lane,
            DriverName    = driverName,
            CarNumber     = carNumber,
            ClassName     = className,
            ET            = ParseDec(f[4]),
            Speed         = ParseDec(f[5]),
            RT            = ParseDec(f[6]),
            RedLight      = ParseBool(f[7]),
            DialIn        = ParseDec(f[8]),
            Breakout      = ParseBool(f[9]),
            Ft60          = ParseDec(f[10]),
            Ft330         = ParseDec(f[11]),
            Speed660      = ParseDec(f[12]),
            Ft660         = ParseDec(f[13]),
            Speed1000     = ParseDec(f[14]),
            Ft1000        = ParseDec(f[15]),
            WinLoss       = f[16].Trim(),
            Margin        = f[17].Trim(),
            Timestamp     = ParseDatTimestamp(f[0]),
            IsAccepted    = true,
            AcceptedAt    = DateTime.Now
        };
        // Class and driver links are made by name, as in BuildResult, including filling an empty
        // car number from the driver.
        if (classByName.TryGetValue(className, out var cid)) r.ClassId = cid;
        if (driverByName.TryGetValue(driverName, out var drv))
        {
            r.DriverId = drv.Id;
            if (r.CarNumber.Length == 0) r.CarNumber = drv.Number;
        }
        return r;
    }

    /// <summary>"DragPractice_TimeUSstyle.DAT" → Practice. The drag program names
    /// one log per event mode.</summary>
    private static string ModeFromDatName(string fileName)
    {
        // Checks run in this order, so a name containing both PRACTICE and ELIM maps to Practice;
        // a name matching none of them maps to Manual.
        var u = fileName.ToUpperInvariant();
        if (u.Contains("PRACTICE")) return "Practice";
        if (u.Contains("QUALIF"))   return "Qualifying";
        if (u.Contains("ELIM"))     return "Eliminations";
        return "Manual";
    }

    /// <summary>"02/22/2026    3:21:31PM" — the drag program writes a padded
    /// stamp, so runs of whitespace are collapsed before parsing.</summary>
    private static DateTime ParseDatTimestamp(string s)
    {
        // An unparseable stamp falls back to the current time instead of failing the row.
        var n = System.Text.RegularExpressions.Regex.Replace(s.Trim(), @"\s+", " ");
        return DateTime.TryParse(n, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : DateTime.Now;
    }

    // ── Shared helpers ─────────────────────────────────────────────────────

    private static (Dictionary<string, int>? header, List<string[]> body, List<string> warnings) LoadCsv(string path)
    {
        // Errors from reading the file are not caught here and reach the caller of the CSV import.
        var warnings = new List<string>();
        var rows = CsvFile.Read(File.ReadAllText(path));
        if (rows.Count == 0) { warnings.Add("File is empty"); return (null, new List<string[]>(), warnings); }

        // Header lookup ignores case. Blank header cells are ignored, and for a repeated header
        // name the first column wins.
        var header = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var first = rows[0];
        for (var i = 0; i < first.Length; i++)
        {
            var name = first[i].Trim();
            if (name.Length > 0 && !header.ContainsKey(name)) header[name] = i;
        }
        // The body holds every row after the header, in file order.
        return (header, rows.Skip(1).ToList(), warnings);
    }

    /// <summary>
    /// A missing column or a short row yields an empty string, so callers treat it like a blank
    /// cell.
    /// </summary>
    private static string Cell(Dictionary<string, int> header, string[] row, string col)
        => header.TryGetValue(col, out var idx) && idx < row.Length ? row[idx] : string.Empty;

    /// <summary>
    /// Separates an absent column (setter not called, value unchanged) from a present but blank
    /// cell (setter called with "").
    /// </summary>
    private static void ApplyIf(Dictionary<string, int> header, string[] row, string col, Action<string> set)
    {
        if (header.ContainsKey(col)) set(Cell(header, row, col));
    }

    /// <summary>
    /// Null becomes an empty cell; values use invariant culture, so the decimal point is always
    /// ".".
    /// </summary>
    private static string Dec(decimal? d) => d?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// NumberStyles.Any accepts thousands separators and parentheses, so "1,234.5" parses to
    /// 1234.5. A null, blank or non-numeric text gives null.
    /// </summary>
    private static decimal? ParseDec(string? s)
        => decimal.TryParse(s?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static string Bool(bool b) => b ? "Yes" : "No";

    /// <summary>
    /// Only yes, y, true (any case) or exactly "1" count as true. Blank, null, "No" and "0" are all
    /// false.
    /// </summary>
    private static bool ParseBool(string? s)
    {
        s = s?.Trim() ?? string.Empty;
        return s.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
               s.Equals("y", StringComparison.OrdinalIgnoreCase) ||
               s.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               s == "1";
    }

    /// <summary>Outcome of an import — counts plus any row-level warnings.</summary>
    public record PortSummary(int Added, int Updated, int Skipped, List<string> Warnings)
    {
        /// <summary>
        /// Added 3, Updated 1, Skipped 2 and one warning give "Drivers: 3 added, 1 updated, 2
        /// skipped (1 warning)". A zero skipped count and an empty warning list are left out.
        /// </summary>
        public string Describe(string noun) =>
            $"{noun}: {Added} added, {Updated} updated" +
            (Skipped > 0 ? $", {Skipped} skipped" : "") +
            (Warnings.Count > 0 ? $" ({Warnings.Count} warning{(Warnings.Count == 1 ? "" : "s")})" : "");
    }
}
