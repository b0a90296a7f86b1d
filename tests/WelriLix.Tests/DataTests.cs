/*
 * Exercises the data layer against a temporary database: seeding and sign-in, schema patching,
 * backups, events, classes, drivers, registrations, results, staging, ladder brackets,
 * configuration, pre-registrations, and a remote client writing through the data API. Most tests
 * start from Seed, which creates one event, one class and one driver. Each TempDatabase is
 * disposed by its using statement; tests that open their own DatabaseService on t.Folder dispose
 * it themselves.
 */
using Microsoft.EntityFrameworkCore;
using WelriLix.Data;
using WelriLix.Data.Api;
using WelriLix.Services.Licensing;
using Xunit;

namespace WelriLix.Tests;

public class DataTests
{
    /// <summary>
    /// Creates the "Spring Bracket" event, a "Super Pro" class with ET limits 7 to 12, and driver
    /// "12" in that class with a 9.5 dial-in; the driver name can be overridden so tests can tell
    /// drivers apart.
    /// </summary>
    private static (EventEntity Event, ClassEntity Class, DriverEntity Driver) Seed(IDataService db, string driver = "Ann Lee")
    {
        var ev = db.CreateEvent("Spring Bracket", "Test Dragway", new DateTime(2026, 4, 1));
        var cls = db.CreateClass(new ClassEntity { Name = "Super Pro", MinET = 7m, MaxET = 12m, TreeType = "04" });
        var drv = db.CreateDriver(new DriverEntity { Number = "12", Name = driver, ClassId = cls.Id, DialIn = 9.5m });
        return (ev, cls, drv);
    }

    [Fact]
    public void Initialize_SeedsReasonsRolesAndAdmin_AndAuthenticates()
    {
        using var t = new TempDatabase();
        var db = t.Db;

        // A fresh database starts with 7 DQ reasons and 4 roles, and the built-in system admin
        // role can open the PreRegistration screen.
        Assert.Equal(7, db.GetDqReasons().Count);
        Assert.Equal(4, db.GetRoles().Count);
        Assert.Contains("PreRegistration", db.GetRoleScreenKeys(db.GetRoles().First(r => r.Name == DatabaseService.BuiltInRoles.SystemAdmin).Id));

        // The seeded admin signs in with "changeme" even when the user name is in capitals, and
        // must change the password. "velbetia" is refused because SupportAccess accepts no code.
        var admin = db.Authenticate("ADMIN", "changeme");
        Assert.NotNull(admin);
        Assert.True(admin!.MustChangePassword);
        Assert.Null(db.Authenticate("admin", "wrong"));
        Assert.Null(db.Authenticate("velbetia", "anything"));

        // Changing the password with the right old one clears the must-change flag on the next
        // sign-in.
        Assert.True(db.ChangeOwnPassword(admin.Id, "changeme", "n3w"));
        Assert.False(db.Authenticate("admin", "n3w")!.MustChangePassword);

        // A second start keeps the seed as it is and takes a startup backup.
        db.Dispose();
        // A second DatabaseService on the same folder leaves the seed alone, so there is still one
        // user, and writes exactly one racd_*_startup.db into the backups folder.
        var again = new DatabaseService(t.Folder);
        again.Initialize();
        Assert.Single(again.GetUsers());
        Assert.Single(Directory.GetFiles(Path.Combine(t.Folder, "backups"), "racd_*_startup.db"));
        again.Dispose();
    }

    [Fact]
    public void Initialize_PatchesADatabaseFromBeforePrinters()
    {
        using var t = new TempDatabase();
        // Dropping Printers makes the file look like a database from before printers existed.
        // Initialize must patch the table back, and PrintOnEveryRun and Copies must round-trip
        // through UpdatePrinter.
        t.Db.GetContext().Database.ExecuteSqlRaw("DROP TABLE Printers");
        t.Db.Dispose();

        var db = new DatabaseService(t.Folder);
        db.Initialize();
        var p = db.AddPrinter(new PrinterEntity { Name = "Tower", PrintOnEveryRun = true });
        p.PrintOnEveryRun = false;
        p.Copies = 2;
        db.UpdatePrinter(p);
        // ResetContext comes before the read, so the values come from the file after the update.
        db.ResetContext();
        var saved = db.GetPrinters().Single();
        Assert.False(saved.PrintOnEveryRun);
        Assert.Equal(2, saved.Copies);
        db.Dispose();
    }

    [Fact]
    public void BackupAndRestore_ReturnToTheSnapshot()
    {
        using var t = new TempDatabase();
        var db = t.Db;
        db.CreateEvent("Before", "", DateTime.Today);
        var backup = db.CreateBackup("pre event");
        Assert.NotNull(backup);
        // The label "pre event" appears in the file name as "_pre_event.db".
        Assert.EndsWith("_pre_event.db", backup);

        db.CreateEvent("After", "", DateTime.Today);
        // Restoring removes "After", which was created after the snapshot. Restoring a path that
        // does not exist returns false.
        Assert.True(db.RestoreFromBackup(backup!));
        Assert.Equal(new[] { "Before" }, db.GetEvents().Select(e => e.Name));
        Assert.False(db.RestoreFromBackup(Path.Combine(t.Folder, "missing.db")));

        // The oldest of a full pool of backups is still there when the pre-restore backup prunes.
        string oldest = Path.Combine(Path.GetDirectoryName(backup)!, "racd_20000101_000000_old.db");
        // Writes ten copies named racd_20000101_000000_old.db through racd_20000101_000009_old.db.
        // With i = 0 the replacement leaves the name unchanged, so the first copy is the file at
        // oldest.
        for (int i = 0; i < 10; i++) File.Copy(backup!, oldest.Replace("000000", $"00000{i}"));
        db.CreateEvent("Later", "", DateTime.Today);
        // The restore takes its own pre-restore backup, which prunes the pool, yet the file being
        // restored must still be there.
        Assert.True(db.RestoreFromBackup(oldest));
        Assert.Equal(new[] { "Before" }, db.GetEvents().Select(e => e.Name));
    }

    [Fact]
    public void EventsClassesDriversAndRegistrations()
    {
        using var t = new TempDatabase();
        var db = t.Db;
        var (ev, cls, drv) = Seed(db);
        var other = db.CreateDriver(new DriverEntity { Number = "7", Name = "Bo Ray", ClassId = cls.Id });

        Assert.Equal(ev.Id, db.GetActiveEvent()!.Id);
        // Three pairs are given, but the second (drv, 9.5) repeats the first, so 2 are registered.
        // Repeating an already-registered driver registers 0.
        Assert.Equal(2, db.RegisterMany(ev.Id, cls.Id, new[] { (drv.Id, 9.5m), (other.Id, 10m), (drv.Id, 9.5m) }));
        Assert.Equal(0, db.RegisterMany(ev.Id, cls.Id, new[] { (drv.Id, 9.5m) }));
        var regs = db.GetRegistrations(ev.Id);
        Assert.Equal(new[] { "Ann Lee", "Bo Ray" }, regs.Select(r => r.Driver!.Name));
        Assert.All(regs, r => Assert.Equal("Super Pro", r.Class!.Name));

        // A deleted driver is left out of Register All (the class's drivers, then RegisterMany),
        // the driver list and the driver CSV export.
        var gone = db.CreateDriver(new DriverEntity { Number = "9", Name = "Cy Doe", ClassId = cls.Id });
        db.DeleteDriver(gone.Id);
        // GetDriversByClass leaves out the deleted driver, and the other two are already
        // registered, so Register All adds 0. The CSV export likewise writes 2 drivers.
        Assert.Equal(0, db.RegisterMany(ev.Id, cls.Id, db.GetDriversByClass(cls.Id).Select(d => (d.Id, d.DialIn)).ToList()));
        Assert.DoesNotContain(db.GetDrivers(), d => d.Id == gone.Id);
        var csv = Path.Combine(t.Folder, "drivers.csv");
        Assert.Equal(2, new WelriLix.Services.ImportExportService(db).ExportDrivers(csv));
        Assert.DoesNotContain("Cy Doe", File.ReadAllText(csv));

        // The class's CloudClassCode parses back to the class id.
        Assert.Equal(cls.Id, ClassEntity.TryParseCloudClassCode(cls.CloudClassCode, out var id) ? id : -1);

        // A deleted class is hidden, and creating it again brings the same row back.
        db.DeleteClass(cls.Id);
        Assert.Empty(db.GetClasses());
        // After DeleteClass the class is hidden from GetClasses. Creating "Super Pro" again
        // returns the original id instead of a new row.
        Assert.Equal(cls.Id, db.CreateClass(new ClassEntity { Name = "Super Pro" }).Id);

        // Deleting the event throws until a second event exists. Once "Next" is created, the
        // delete succeeds and the event's registrations are gone too.
        Assert.Throws<InvalidOperationException>(() => db.DeleteEvent(ev.Id));
        var second = db.CreateEvent("Next", "", DateTime.Today);
        db.DeleteEvent(ev.Id);
        Assert.Equal(new[] { second.Id }, db.GetEvents().Select(e => e.Id));
        Assert.Empty(db.GetRegistrations(ev.Id));
    }

    [Fact]
    public void ResultPair_FeedsBestEtHistoryAndRecord()
    {
        using var t = new TempDatabase();
        IDataService db = t.Db;
        var (ev, cls, left) = Seed(db);
        var right = db.CreateDriver(new DriverEntity { Number = "7", Name = "Bo Ray", ClassId = cls.Id });

        // Builds one lane's run for the event and class; every run gets a 0.02 RT.
        ResultEntity Run(DriverEntity d, string lane, decimal et, string mode, string winLoss) => new()
        {
            EventId = ev.Id, DriverId = d.Id, ClassId = cls.Id, DriverName = d.Name, Lane = lane,
            Mode = mode, ET = et, RT = 0.02m, WinLoss = winLoss,
        };

        // Qualifying pair first: left 9.61, right 9.8. Then the eliminations pair: left 9.55 WIN,
        // right 9.9 LOSS. Saving a pair links the two results through PairedResultId.
        db.SaveResultPair(Run(left, "Left", 9.61m, "Qualifying", ""), Run(right, "Right", 9.8m, "Qualifying", ""));
        var (l, r) = db.SaveResultPair(Run(left, "Left", 9.55m, "Eliminations", "WIN"), Run(right, "Right", 9.9m, "Eliminations", "LOSS"));
        Assert.Equal(r.Id, l.PairedResultId);

        // The best ET over all modes is 9.55. The best qualifying ET is 9.61. Only the WIN/LOSS
        // results count toward the 1-0 and 0-1 records.
        Assert.Equal(9.55m, db.GetDriverBestET(left.Id));
        Assert.Equal(9.61m, db.GetDriverBestQualifyingET(left.Id, ev.Id));
        Assert.Equal((1, 0), db.GetDriverRecord(left.Id, ev.Id));
        Assert.Equal((0, 1), db.GetDriverRecord(right.Id, ev.Id));

        var history = db.GetRunHistory(eventId: ev.Id, mode: "Eliminations");
        var pair = Assert.Single(history);
        Assert.Equal(("Ann Lee", "Bo Ray"), (pair.Left.DriverName, pair.Right.DriverName));
        Assert.Single(db.GetRunHistory(driverNameSubstring: "Bo", mode: "Qualifying"));
        // A deleted driver's runs stay in the history.
        db.DeleteDriver(right.Id);
        // Deleting the right driver leaves the eliminations pair in the history.
        Assert.Single(db.GetRunHistory(eventId: ev.Id, mode: "Eliminations"));

        db.DisqualifyResult(l.Id, "Crossed centerline");
        // Four results were saved. Disqualifying one hides it by default, leaving 3, unless
        // disqualified results are asked for.
        Assert.Equal(3, db.GetResults(ev.Id).Count);
        Assert.Equal(4, db.GetResults(ev.Id, includeDisqualified: true).Count);
        db.VoidResult(r.Id, "rerun");
        // With the right lane's 9.9 voided, its best ET falls back to the qualifying 9.8.
        Assert.Equal(0.0m + 9.8m, db.GetDriverBestET(right.Id));
    }

    [Fact]
    public void StagingBracketsConfigAndLicenceStore()
    {
        using var t = new TempDatabase();
        var db = t.Db;
        var (ev, cls, drv) = Seed(db);

        StagingSlotEntity[] Slots(int n) => Enumerable.Range(0, n)
            .Select(_ => new StagingSlotEntity { ClassId = cls.Id, LeftDriverId = drv.Id, LeftDialIn = 9.5m }).ToArray();
        // Replacing a 3-slot queue with 2 slots keeps 3 rows. The extra third slot comes back with
        // no left driver.
        db.ReplaceStagingQueue(ev.Id, Slots(3));
        db.ReplaceStagingQueue(ev.Id, Slots(2));
        var queue = db.GetStagingQueue(ev.Id);
        Assert.Equal(3, queue.Count);
        Assert.Equal("Ann Lee", queue[0].LeftDriver!.Name);
        Assert.Null(queue[2].LeftDriverId);

        // A null id creates the bracket. Passing the returned id updates the same row, so the name
        // and StateJson are replaced.
        int id = db.SaveLadderBracket(null, ev.Id, cls.Id, "Sunday", 16, "{\"a\":1}");
        Assert.Equal(id, db.SaveLadderBracket(id, ev.Id, cls.Id, "Sunday final", 16, "{\"a\":2}"));
        var saved = Assert.Single(db.GetSavedLadderBrackets(ev.Id));
        Assert.Equal(("Sunday final", "{\"a\":2}"), (saved.Name, saved.StateJson));
        db.DeleteLadderBracket(id);
        Assert.Empty(db.GetSavedLadderBrackets());

        // The configuration round-trips through save and load, including a flag turned off.
        var cfg = db.LoadConfiguration();
        cfg.ScoreboardOutRaVisionEnabled = false;
        cfg.TrackName = "Test Dragway";
        db.SaveConfiguration(cfg);
        var loaded = db.LoadConfiguration();
        Assert.False(loaded.ScoreboardOutRaVisionEnabled);
        Assert.Equal("Test Dragway", loaded.TrackName);

        // The licence store reads as empty before anything is written.
        var store = new DbLicenseStore(db);
        Assert.Equal("", store.Read());
        store.Write("RACD1.a.b");
        Assert.Equal("RACD1.a.b", store.Read());
        // Saving a ladder bracket leaves a "Saved" audit row in category BRACKET, even after the
        // bracket is deleted.
        Assert.Contains(db.GetAuditLog(), a => a.Action == "Saved" && a.Category == "BRACKET");
    }

    [Fact]
    public void PreRegistration_AddAckPromoteReject()
    {
        using var t = new TempDatabase();
        var db = t.Db;
        var (ev, cls, _) = Seed(db);
        // Each entry gets a new CloudRegistrationId. That column has a unique index in
        // PelritraDbContext, which is why adding the same entry twice returns false.
        PreRegistrationEntity Entry(string first) => new()
        {
            CloudRegistrationId = Guid.NewGuid(), EventId = ev.Id, ConfirmationCode = "C-" + first,
            FirstName = first, LastName = "Smith", VehicleNumber = "44", ClassName = "Super Pro", ClassId = cls.Id,
        };
        var a = Entry("Al");
        Assert.True(db.AddPreRegistration(a));
        Assert.False(db.AddPreRegistration(a));
        Assert.True(db.AddPreRegistration(Entry("Cy")));
        Assert.Equal(2, db.GetUnackedPreRegistrationIds().Count);
        // Acknowledging one of the two cloud ids marks 1 row and leaves the other unacknowledged.
        Assert.Equal(1, db.MarkPreRegistrationsAcked(new[] { a.CloudRegistrationId }));
        Assert.Single(db.GetUnackedPreRegistrationIds());

        var pending = db.GetPreRegistrations(ev.Id, pendingOnly: true);
        Assert.Equal("Al Smith", pending[0].DisplayName);
        // Promoting creates a registration and a driver named from the first and last name.
        // Promoting the same entry again returns the same registration.
        var reg = db.PromotePreRegistration(pending[0].Id, 0, 10.1m);
        Assert.NotNull(reg);
        Assert.Equal(reg!.Id, db.PromotePreRegistration(pending[0].Id, 0, 10.1m)!.Id);
        db.RejectPreRegistration(pending[1].Id, "No tech card");
        Assert.Empty(db.GetPreRegistrations(ev.Id, pendingOnly: true));
        Assert.Equal("Al Smith", db.GetDriver(reg.DriverId)!.Name);
    }

    [Fact]
    public void Client_WritesThroughTheMastersDataApi()
    {
        using var t = new TempDatabase();
        var (ev, cls, drv) = Seed(t.Db);
        // The server builds its own contexts over the same file. The loopback host passes each
        // request to the server with its URL path, and the client's CurrentUser is what the audit
        // check at the end looks for.
        var api = new DataApiServer(new PelritraDbContextFactory(t.Db.DatabasePath));
        using var host = new LoopbackHttpHost(ctx => api.Handle(ctx, ctx.Request.Url!.AbsolutePath));
        using var client = new RemoteDataService("127.0.0.1", host.Port) { CurrentUser = "tower" };

        Assert.Equal("Ann Lee", client.GetDrivers().Single().Name);
        var created = client.CreateDriver(new DriverEntity { Number = "3", Name = "Cy Dee", ClassId = cls.Id });
        // The row was written through the server's context, so the local context is reset before
        // reading it back.
        t.Db.ResetContext();
        Assert.Equal("Cy Dee", t.Db.GetDriver(created.Id)!.Name);

        Assert.Equal(2, client.RegisterMany(ev.Id, cls.Id, new[] { (drv.Id, 9.5m), (created.Id, 9.9m) }));
        Assert.Equal(0, client.RegisterMany(ev.Id, cls.Id, new[] { (drv.Id, 9.5m) }));

        // Sending the same two-slot queue three times leaves two slots, not six.
        for (int i = 0; i < 3; i++)
            client.ReplaceStagingQueue(ev.Id, new[]
            {
                new StagingSlotEntity { ClassId = cls.Id, LeftDriverId = drv.Id },
                new StagingSlotEntity { ClassId = cls.Id, RightDriverId = created.Id },
            });
        Assert.Equal(2, t.Db.GetStagingQueue(ev.Id).Count);

        Assert.NotNull(client.Authenticate("admin", "changeme"));
        Assert.Null(client.Authenticate("admin", "nope"));
        Assert.Contains(t.Db.GetAuditLog(), a => a.UserId == "tower");
    }
}
