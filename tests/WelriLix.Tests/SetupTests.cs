/*
 * Tests data setup and interchange on temporary databases: CSV export and import of classes,
 * drivers and results, tab-delimited DAT results, configuration and queue files, season points,
 * stock index lookups, CSV quoting and configuration checks. SeedRace gives one event and one
 * class with two drivers who meet twice in eliminations and win once each, and the export counts
 * and points below follow from that.
 */
using WelriLix.Data;
using WelriLix.Models;
using WelriLix.Services;
using Xunit;

namespace WelriLix.Tests;

public class SetupTests
{
    private static void SeedRace(IDataService db)
    {
        var ev = db.CreateEvent("Spring", "Test Dragway", new DateTime(2026, 4, 1));
        var cls = db.CreateClass(new ClassEntity { Name = "Super Pro", MinET = 7m, MaxET = 12m, TreeType = "1", RaceLength = 660 });
        var ann = db.CreateDriver(new DriverEntity { Number = "12", Name = "Ann Lee", ClassId = cls.Id, DialIn = 9.5m, Custom1 = "Austin" });
        // This driver is not points eligible, which keeps the season export to one row.
        var bo = db.CreateDriver(new DriverEntity { Number = "7", Name = "Bo Ray", ClassId = cls.Id, DialIn = 10m, IsPointsEligible = false });
        ResultEntity R(DriverEntity d, string lane, int round, string wl) => new()
        {
            EventId = ev.Id, DriverId = d.Id, ClassId = cls.Id, DriverName = d.Name, CarNumber = d.Number, ClassName = "Super Pro",
            Lane = lane, Mode = "Eliminations", RoundNumber = round, ET = 9.51m, DialIn = d.DialIn, WinLoss = wl, IsAccepted = true,
        };
        db.SaveResultPair(R(ann, "Left", 1, "WIN"), R(bo, "Right", 1, "LOSS"));
        // Round 1 goes to the left driver and round 2, the last round, to the right driver.
        db.SaveResultPair(R(ann, "Left", 2, "LOSS"), R(bo, "Right", 2, "WIN"));
    }

    [Fact]
    public void ImportExport_ClassesDriversAndResultsRoundTrip()
    {
        using var source = new TempDatabase();
        using var target = new TempDatabase();
        SeedRace(source.Db);
        // A fixed timestamp on every result lets the final assertion check that it survives export
        // and import.
        var ran = new DateTime(2026, 4, 10, 13, 5, 0);
        foreach (var r in source.Db.GetContext().Results) r.Timestamp = ran;
        source.Db.GetContext().SaveChanges();
        string F(string name) => Path.Combine(source.Folder, name);
        var io = new ImportExportService(source.Db);
        Assert.Equal(1, io.ExportClasses(F("classes.csv")));
        Assert.Equal(2, io.ExportDrivers(F("drivers.csv")));
        // Two pairs of two lanes give four result rows.
        Assert.Equal(4, io.ExportResults(F("results.csv")));

        var into = new ImportExportService(target.Db);
        // The target needs an event first; the imported results are then read back from the active
        // event.
        target.Db.CreateEvent("Copy", "", DateTime.Today);
        Assert.Equal(1, into.ImportClasses(F("classes.csv")).Added);
        Assert.Equal(2, into.ImportDrivers(F("drivers.csv")).Added);
        Assert.Equal(4, into.ImportResults(F("results.csv")).Added);
        // Importing the same file again adds nothing, and re-importing the classes updates the
        // existing one rather than adding another.
        Assert.Equal(0, into.ImportResults(F("results.csv")).Added);
        Assert.Equal(1, into.ImportClasses(F("classes.csv")).Updated);

        var cls = Assert.Single(target.Db.GetClasses());
        Assert.Equal(("1", 660, 12m), (cls.TreeType, cls.RaceLength, cls.MaxET));
        var ann = target.Db.GetDrivers().Single(d => d.Name == "Ann Lee");
        Assert.Equal(("12", 9.5m, "Austin", "Super Pro"), (ann.Number, ann.DialIn, ann.Custom1, ann.Class!.Name));
        Assert.Equal(2, target.Db.GetRunHistory(eventId: target.Db.GetActiveEvent()!.Id).Count);
        Assert.All(target.Db.GetResults(target.Db.GetActiveEvent()!.Id), r => Assert.Equal(ran, r.Timestamp));
    }

    [Fact]
    public void LegacyFiles_KeepEmptyRecordsDigitClassNamesAndLongXrefEntries()
    {
        using var t = new TempDatabase(initialize: false);
        var files = new FileService(t.Folder);
        // An empty DataCommPort is saved alongside the port to check that an empty value does not
        // break the reload.
        files.SaveConfiguration(new AppConfiguration { DataCommPort = "", ServerPort = 8080 });
        Assert.Equal(8080, files.LoadConfiguration().ServerPort);

        var queue = new StagingQueue();
        // A class name starting with a digit must come back unchanged.
        queue.Slots.Add(new StagingEntry { ClassName = "4 Cyl", LeftDriver = "Ann" });
        files.SaveStagingQueue(queue);
        Assert.Equal("4 Cyl", files.LoadStagingQueue().Slots[0].ClassName);

        files.SaveFileXref(new List<FileXrefEntry> { new() { ClassName = "Super Pro", FileBase = "superpro_eliminations" } });
        Assert.Equal("Super Pro", Assert.Single(files.LoadFileXref()).ClassName);
    }

    [Fact]
    public void ImportExport_LegacyDatResults_PairAndSkipRepeats()
    {
        using var t = new TempDatabase();
        var ev = t.Db.CreateEvent("Spring", "", DateTime.Today);
        t.Db.CreateClass(new ClassEntity { Name = "Super Pro" });
        // Builds one tab-separated line; the car field carries number and name together, split
        // apart on import as the later assertions show.
        string Row(string lane, string car, string et, string wl) => string.Join('\t',
            "04/10/2026 13:05:00", "Super Pro", lane, car, et, "135.20", "0.021", "No", "9.500", "No",
            "1.320", "3.900", "110.10", "6.100", "0", "0", wl, "0.012");
        var path = Path.Combine(t.Folder, "DragElims_Time.DAT");
        // Lines end in CR only; the third line, with Next Up and an ET of 0, is not imported,
        // which leaves two added results.
        File.WriteAllText(path, Row("Left Lane", "12, Ann Lee", "9.512", "WIN") + "\r" + Row("Right Lane", "7, Bo Ray", "9.601", "LOSS") + "\r"
            + Row("Left Lane", "Next Up", "0", "") + "\r");

        var io = new ImportExportService(t.Db);
        Assert.Equal(2, io.ImportLegacyDatResults(path).Added);
        var pair = Assert.Single(t.Db.GetRunHistory(eventId: ev.Id));
        Assert.Equal(("Ann Lee", "12", "Eliminations", 9.512m), (pair.Item1.DriverName, pair.Item1.CarNumber, pair.Item1.Mode, pair.Item1.ET));
        Assert.Equal(("Bo Ray", new DateTime(2026, 4, 10, 13, 5, 0)), (pair.Item2.DriverName, pair.Item2.Timestamp));
        Assert.Equal(0, io.ImportLegacyDatResults(path).Added);
    }

    [Fact]
    public void SeasonPoints_ScaleExportAndEligibility()
    {
        using var t = new TempDatabase();
        SeedRace(t.Db);
        // The scale is saved to the database and read back before use.
        new PointsScale { Participation = 5, PerRoundWin = 10, EventWinBonus = 50, RunnerUpBonus = 20 }.Save(t.Db);
        var scale = PointsScale.Load(t.Db);
        var points = new PointsService(t.Db, scale).ComputeEventPoints(t.Db.GetActiveEvent()!.Id);
        // Bo won the final round (2): 5 + 10 + 50; Ann is runner-up: 5 + 10 + 20.
        Assert.Equal(65, points.Single(p => p.DriverName == "Bo Ray").Points);
        Assert.Equal(35, points.Single(p => p.DriverName == "Ann Lee").Points);

        // Non-numeric text makes Load fall back to 10, not to the 5 saved earlier.
        t.Db.SetConfig("points.participation", "abc");
        Assert.Equal(10, PointsScale.Load(t.Db).Participation);

        var path = Path.Combine(t.Folder, "season.csv");
        Assert.Equal(1, new ImportExportService(t.Db).ExportSeasonStandings(path));
        var rows = CsvFile.Read(File.ReadAllText(path));
        Assert.Equal(new[] { "Super Pro", "12", "Ann Lee", "1", "1" }, rows[1][..5]);
    }

    [Fact]
    public void StockIndex_BySanctionAndLength()
    {
        Assert.Equal(StockIndexService.Sanction.Nhra, StockIndexService.ParseSanction("NHRA Div 4"));
        // No sanction text falls back to Landavel, and NHRA Div 4 still maps to Nhra.
        Assert.Equal(StockIndexService.Sanction.Landavel, StockIndexService.ParseSanction(null));
        // Lookup trims the class name, and the index depends on sanction and length: 9.45 for this
        // class over 1320 under Nhra, 6.32 over 660 under Landavel.
        Assert.True(StockIndexService.TryGetIndex(" SS/AH ", 1320, StockIndexService.Sanction.Nhra, out var quarter));
        Assert.Equal(9.45m, quarter);
        Assert.True(StockIndexService.TryGetIndex("SS/AH", 660, StockIndexService.Sanction.Landavel, out var eighth));
        Assert.Equal(6.32m, eighth);
        Assert.False(StockIndexService.TryGetIndex("Nope", 1320, StockIndexService.Sanction.Nhra, out _));
        // Every name in the table must be unique.
        Assert.Equal(StockIndexTable.All.Length, StockIndexTable.All.Select(e => e.Name).Distinct().Count());
    }

    [Fact]
    public void Csv_QuotesRoundTrip()
    {
        // Covers a comma, embedded quotes, a line break and an empty field, plus rows of different
        // lengths.
        var rows = new List<string[]> { new[] { "a,b", "say \"hi\"", "two\nlines", "" }, new[] { "x" } };
        var back = CsvFile.Read(CsvFile.Write(rows));
        Assert.Equal(rows[0], back[0]);
        Assert.Equal(rows[1], back[1]);
    }

    [Fact]
    public void AppConfiguration_ValidateAndSanitize()
    {
        var cfg = new AppConfiguration { TimerModel = "P2900XLP" };
        Assert.Empty(cfg.Validate());
        // On a valid configuration Sanitize reports and changes nothing.
        Assert.Empty(cfg.Sanitize());
        Assert.Equal("P2900XLP", cfg.TimerModel);

        cfg.TimerModel = "P9999";
        cfg.TransportKind = "Pigeon";
        cfg.TrackRaceLength = 5;
        // Three bad settings give three problems; Sanitize resets them, the timer model to P2750
        // and the race length to 1320, after which Validate reports nothing.
        Assert.Equal(3, cfg.Validate().Count);
        Assert.Equal(3, cfg.Sanitize().Count);
        Assert.Equal(("P2750", 1320), (cfg.TimerModel, cfg.TrackRaceLength));
        Assert.Empty(cfg.Validate());
    }
}
