using Microsoft.EntityFrameworkCore;

namespace WelriLix.Data.Api;

/// <summary>
/// Pure read-only database queries used by the web API's GET endpoints. Takes a context as a
/// parameter and returns EF-Core entities directly — no caching, no INPC, no dispatcher marshaling.
/// </summary>
public static class DataReads
{
    /// <summary>
    /// Newest start date first.
    /// </summary>
    public static List<EventEntity> Events(PelritraDbContext db) =>
        db.Events.OrderByDescending(e => e.StartDate).ToList();

    public static EventEntity? ActiveEvent(PelritraDbContext db) =>
        db.Events.FirstOrDefault(e => e.IsActive);

    public static EventEntity? Event(PelritraDbContext db, int id) =>
        db.Events.FirstOrDefault(e => e.Id == id);

    public static List<ClassEntity> Classes(PelritraDbContext db) =>
        db.Classes.OrderBy(c => c.Name).ToList();

    /// <summary>
    /// Live drivers only; a deleted driver's results and registrations stay reachable through
    /// their own reads.
    /// </summary>
    public static List<DriverEntity> Drivers(PelritraDbContext db) =>
        db.Drivers.Include(d => d.Class).Where(d => !d.IsDeleted).OrderBy(d => d.Name).ToList();

    public static DriverEntity? Driver(PelritraDbContext db, int id) =>
        db.Drivers.Include(d => d.Class).FirstOrDefault(d => d.Id == id);

    /// <summary>
    /// Find returns an entity already tracked by this context without querying. Navigation
    /// properties are not loaded.
    /// </summary>
    public static ClassEntity? Class(PelritraDbContext db, int id) => db.Classes.Find(id);

    public static List<DriverEntity> DriversByClass(PelritraDbContext db, int classId) =>
        db.Drivers.Where(d => d.ClassId == classId && !d.IsDeleted).OrderBy(d => d.Name).ToList();

    public static List<RegistrationEntity> Registrations(PelritraDbContext db, int eventId) =>
        db.Registrations.Include(r => r.Driver).Include(r => r.Class)
            .Where(r => r.EventId == eventId)
            .OrderBy(r => r.Class!.Name).ThenBy(r => r.Driver!.Name)
            .ToList();

    /// <summary>mode: null means no filter, otherwise only runs of exactly that mode.
    /// Voided never returned; disqualified runs returned only when includeDisqualified is true.</summary>
    public static List<ResultEntity> Results(PelritraDbContext db, int eventId, string? mode, int? classId, bool includeDisqualified)
    {
        var query = db.Results.Include(r => r.Driver).Include(r => r.Class)
            .Where(r => r.EventId == eventId && !r.IsVoided);
        // Each optional filter adds to the same WHERE clause, so the order of these calls does not
        // change the result.
        if (!includeDisqualified) query = query.Where(r => !r.IsDisqualified);
        if (mode is not null) query = query.Where(r => r.Mode == mode);
        if (classId.HasValue) query = query.Where(r => r.ClassId == classId);
        // Newest runs first.
        return query.OrderByDescending(r => r.Timestamp).ToList();
    }

    /// <summary>All of a driver's non-voided runs, optionally scoped to one event, newest first.</summary>
    public static List<ResultEntity> DriverResults(PelritraDbContext db, int driverId, int? eventId)
    {
        var query = db.Results.Where(r => r.DriverId == driverId && !r.IsVoided);
        if (eventId.HasValue) query = query.Where(r => r.EventId == eventId);
        return query.OrderByDescending(r => r.Timestamp).ToList();
    }

    /// <summary>Active DQ reasons only, or all of them when <paramref name="activeOnly"/> is false.</summary>
    public static List<DqReasonEntity> DqReasons(PelritraDbContext db, bool activeOnly)
    {
        var query = db.DqReasons.AsQueryable();
        if (activeOnly) query = query.Where(r => r.IsActive);
        // Text orders reasons that share a DisplayOrder.
        return query.OrderBy(r => r.DisplayOrder).ThenBy(r => r.Text).ToList();
    }

    /// <summary>Registrations carrying a qualifying rank override, optionally scoped to one
    /// class.</summary>
    public static List<RegistrationEntity> QualifyingOverrides(PelritraDbContext db, int eventId, int? classId)
    {
        var query = db.Registrations.Include(r => r.Driver)
            .Where(r => r.EventId == eventId && r.QualifyingRankOverride != null);
        if (classId.HasValue) query = query.Where(r => r.ClassId == classId);
        // No ordering is applied, so callers should not rely on row order.
        return query.ToList();
    }

    /// <summary>Pre-registrations (web form submissions). <paramref name="eventId"/> null =
    /// all events; <paramref name="pendingOnly"/> restricts to un-promoted, not-rejected rows.</summary>
    public static List<PreRegistrationEntity> PreRegistrations(PelritraDbContext db, int? eventId, bool pendingOnly)
    {
        var query = db.PreRegistrations.Include(p => p.Class).Include(p => p.Event).AsQueryable();
        if (eventId.HasValue) query = query.Where(p => p.EventId == eventId);
        // Pending means both conditions hold: the row has not been promoted and has not been
        // rejected.
        if (pendingOnly) query = query.Where(p => p.PromotedRegistrationId == null && !p.IsRejected);
        // Oldest submissions come first.
        return query.OrderBy(p => p.SubmittedAt).ToList();
    }

    public static PreRegistrationEntity? PreRegistration(PelritraDbContext db, int id) =>
        db.PreRegistrations.Include(p => p.Class).Include(p => p.Event).FirstOrDefault(p => p.Id == id);

    /// <summary>CloudRegistrationIds of rows not yet acked.</summary>
    public static List<Guid> UnackedPreRegistrationIds(PelritraDbContext db) =>
        db.PreRegistrations.Where(p => p.AckedAtUtc == null).Select(p => p.CloudRegistrationId).ToList();

    /// <summary>The staging line-up for one event, ordered by slot.</summary>
    public static List<StagingSlotEntity> StagingQueue(PelritraDbContext db, int eventId) =>
        db.StagingSlots.Include(s => s.Class).Include(s => s.LeftDriver).Include(s => s.RightDriver)
            .Where(s => s.EventId == eventId)
            .OrderBy(s => s.SlotNumber)
            .ToList();

    /// <summary>A role's screen keys as a case-insensitive HashSet.</summary>
    public static HashSet<string> RoleScreenKeys(PelritraDbContext db, int roleId) =>
        new(db.RolePermissions.Where(p => p.RoleId == roleId).Select(p => p.ScreenKey).ToList(), StringComparer.OrdinalIgnoreCase);

    // ---- Printing ---------------------------------------------------------

    /// <summary>All configured printers, enabled and not.</summary>
    public static List<PrinterEntity> Printers(PelritraDbContext db) => db.Printers.OrderBy(p => p.Name).ToList();

    /// <summary>Enabled printers only.</summary>
    public static List<PrinterEntity> EnabledPrinters(PelritraDbContext db) =>
        db.Printers.Where(p => p.IsEnabled).OrderBy(p => p.Name).ToList();

    /// <summary>The configuration table as the AppConfiguration model, loaded through
    /// DatabaseService.LoadConfiguration.</summary>
    public static WelriLix.Models.AppConfiguration Configuration(PelritraDbContext db) =>
        DatabaseService.LoadConfiguration(db);

    /// <summary>One raw config-table value (missing row or null value: falls back to
    /// <paramref name="defaultValue"/>).</summary>
    public static string ConfigValue(PelritraDbContext db, string key, string defaultValue) =>
        db.Config.FirstOrDefault(c => c.Key == key)?.Value ?? defaultValue;

    /// <summary>Driver whose stored LandavelMembershipNumber matches exactly (null if no match).</summary>
    public static DriverEntity? DriverByLandavel(PelritraDbContext db, string membershipNumber) =>
        db.Drivers.FirstOrDefault(d => d.LandavelMembershipNumber == membershipNumber);

    /// <summary>Run history grouped into Left/Right pairs through PairedResultId, newest first.
    /// Optional filters: null means no restriction. A row whose lane is neither Left nor Right
    /// sets neither side of its pair.</summary>
    public static List<ResultPair> RunHistory(PelritraDbContext db, int? eventId, DateTime? from, DateTime? to,
        string? mode, int? classId, string? driverNameSubstring)
    {
        // Voided rows are not excluded here, unlike Results and DriverResults.
        IQueryable<ResultEntity> query = db.Results.Include(r => r.Event).Include(r => r.Class);
        if (eventId.HasValue) query = query.Where(r => r.EventId == eventId);
        // The range is half-open: from is inclusive and to is exclusive. For example, from 10:00
        // to 11:00 keeps a run at 10:00 but not one at 11:00.
        if (from.HasValue) query = query.Where(r => r.Timestamp >= from);
        if (to.HasValue) query = query.Where(r => r.Timestamp < to);
        if (mode is not null) query = query.Where(r => r.Mode == mode);
        if (classId.HasValue) query = query.Where(r => r.ClassId == classId);
        if (!string.IsNullOrWhiteSpace(driverNameSubstring))
        {
            // The needle is trimmed before matching, and a blank or whitespace-only filter applies
            // no name restriction. Matching uses the name stored on the result row, not the linked
            // driver.
            var needle = driverNameSubstring.Trim();
            query = query.Where(r => r.DriverName.Contains(needle));
        }

        // The Id tie-break fixes the order when timestamps are equal, which also decides which row
        // of a pair comes first and so starts the pair.
        var all = query.OrderByDescending(r => r.Timestamp).ThenByDescending(r => r.Id).ToList();
        var byId = all.ToDictionary(r => r.Id);
        var seen = new HashSet<int>();
        var pairs = new List<ResultPair>();
        static void Assign(ResultEntity r, ref ResultEntity? left, ref ResultEntity? right)
        {
            if (string.Equals(r.Lane, "Left", StringComparison.OrdinalIgnoreCase)) left = r;
            else if (string.Equals(r.Lane, "Right", StringComparison.OrdinalIgnoreCase)) right = r;
        }

        foreach (var r in all)
        {
            // Every row starts a new pair unless a newer row already claimed it through its
            // PairedResultId.
            if (!seen.Add(r.Id)) continue;  // already folded into an earlier pair as a PairedResultId
            ResultEntity? left = null, right = null;
            Assign(r, ref left, ref right);
            // The partner is looked up only among rows that passed the filters. A partner outside
            // the event, date range, mode, class or name filter leaves its side of the pair null.
            if (r.PairedResultId is int pid && byId.TryGetValue(pid, out var paired))
            {
                seen.Add(paired.Id);
                // If both rows carry the same lane, the partner assigned here overwrites the first
                // row on that side.
                Assign(paired, ref left, ref right);
            }
            pairs.Add(new ResultPair(Left: left, Right: right));
        }
        return pairs;
    }

    /// <summary>The run pair <paramref name="resultId"/> belongs to: the row itself on its own
    /// lane's side, plus its PairedResultId row on that row's lane side. Both sides are null if
    /// <paramref name="resultId"/> doesn't exist.</summary>
    public static ResultPair RunPair(PelritraDbContext db, int resultId)
    {
        // Voided rows are not filtered out, so a voided run still resolves to its pair.
        var r = db.Results.Include(x => x.Event).Include(x => x.Class).FirstOrDefault(x => x.Id == resultId);
        if (r is null) return new ResultPair(null, null);

        ResultEntity? left = null, right = null;
        if (string.Equals(r.Lane, "Left", StringComparison.OrdinalIgnoreCase)) left = r;
        else if (string.Equals(r.Lane, "Right", StringComparison.OrdinalIgnoreCase)) right = r;

        // A dangling PairedResultId, one with no matching row, leaves that side null rather than
        // failing.
        if (r.PairedResultId is int pid)
        {
            var paired = db.Results.Include(x => x.Event).Include(x => x.Class).FirstOrDefault(x => x.Id == pid);
            if (paired is not null)
            {
                if (string.Equals(paired.Lane, "Left", StringComparison.OrdinalIgnoreCase)) left = paired;
                else if (string.Equals(paired.Lane, "Right", StringComparison.OrdinalIgnoreCase)) right = paired;
            }
        }
        return new ResultPair(left, right);
    }

    // ---- Users / Roles ----------------------------------------------------

    /// <summary>All users ordered by username (optionally only active ones), with their role loaded.</summary>
    public static List<UserEntity> Users(PelritraDbContext db, bool activeOnly)
    {
        IQueryable<UserEntity> q = db.Users.Include(u => u.Role);
        if (activeOnly) q = q.Where(u => u.IsActive);
        return q.OrderBy(u => u.Username).ToList();
    }

    /// <summary>The user row matching <paramref name="username"/> case-insensitively (null
    /// if none).</summary>
    public static UserEntity? UserByUsername(PelritraDbContext db, string username) =>
        db.Users.Include(u => u.Role).FirstOrDefault(u => u.Username.ToLower() == username.ToLower());

    /// <summary>All roles with their permissions loaded, ordered by name.</summary>
    public static List<RoleEntity> Roles(PelritraDbContext db) =>
        db.Roles.Include(r => r.Permissions).OrderBy(r => r.Name).ToList();

    /// <summary>One role by id (null if missing), with its permissions loaded.</summary>
    public static RoleEntity? Role(PelritraDbContext db, int roleId) =>
        db.Roles.Include(r => r.Permissions).FirstOrDefault(r => r.Id == roleId);

    // ---- Brackets ---------------------------------------------------------

    /// <summary>The bracket row for this event+class with its pairings and their drivers and
    /// winner loaded, or null if none has been saved.</summary>
    public static BracketEntity? Bracket(PelritraDbContext db, int eventId, int classId) =>
        db.Brackets.Include(b => b.Pairings).ThenInclude(p => p.Driver1)
                   .Include(b => b.Pairings).ThenInclude(p => p.Driver2)
                   .Include(b => b.Pairings).ThenInclude(p => p.Winner)
                   .FirstOrDefault(b => b.EventId == eventId && b.ClassId == classId);

    /// <summary>Named Ladder brackets (BracketType == "Ladder", Name non-empty) for an optional
    /// event/class filter, most recently updated first.</summary>
    public static List<BracketEntity> SavedLadderBrackets(PelritraDbContext db, int? eventId, int? classId)
    {
        IQueryable<BracketEntity> query = db.Brackets.Include(b => b.Event).Include(b => b.Class)
            .Where(b => b.BracketType == "Ladder" && b.Name != "");
        if (eventId.HasValue) query = query.Where(b => b.EventId == eventId);
        if (classId.HasValue) query = query.Where(b => b.ClassId == classId);
        // Id breaks ties between brackets with the same UpdatedAt, so paging and lists stay
        // stable.
        return query.OrderByDescending(b => b.UpdatedAt).ThenByDescending(b => b.Id).ToList();
    }

    /// <summary>One bracket row by its own id, with event and class loaded.</summary>
    public static BracketEntity? LadderBracket(PelritraDbContext db, int bracketId) =>
        db.Brackets.Include(b => b.Event).Include(b => b.Class).FirstOrDefault(b => b.Id == bracketId);

    // ---- Audit log --------------------------------------------------------

    /// <summary>The most recent <paramref name="count"/> rows of the local operational event
    /// log, newest first, optionally filtered to one category.</summary>
    public static List<AuditEntry> AuditLog(PelritraDbContext db, int count, string? category)
    {
        IQueryable<AuditEntry> query = db.AuditLog.AsQueryable();
        if (category is not null) query = query.Where(a => a.Category == category);
        // Take is applied after ordering, so this returns the newest rows. A count of zero returns
        // an empty list.
        return query.OrderByDescending(a => a.Timestamp).Take(count).ToList();
    }

    // ---- Driver profiles --------------------------------------------------

    /// <summary>Best elapsed time among the driver's non-voided runs ever, or null if they
    /// have none.</summary>
    public static decimal? DriverBestET(PelritraDbContext db, int driverId) =>
        db.Results.Where(r => r.DriverId == driverId && !r.IsVoided && r.ET > 0).Min(r => (decimal?)r.ET);

    /// <summary>Best non-voided, non-disqualified Qualifying elapsed time at one event, or null.</summary>
    public static decimal? DriverBestQualifyingET(PelritraDbContext db, int driverId, int eventId) =>
        db.Results.Where(r => r.DriverId == driverId && r.EventId == eventId
                           && r.Mode == "Qualifying" && !r.IsVoided && !r.IsDisqualified && r.ET > 0)
                  .Min(r => (decimal?)r.ET);

    /// <summary>Every non-voided run the driver ever recorded, newest first, with event and
    /// class loaded.</summary>
    public static List<ResultEntity> DriverHistory(PelritraDbContext db, int driverId) =>
        db.Results.Include(r => r.Event).Include(r => r.Class)
            .Where(r => r.DriverId == driverId && !r.IsVoided)
            .OrderByDescending(r => r.Timestamp)
            .ToList();

    /// <summary>The driver's elimination-round win/loss record at one event (non-voided,
    /// Mode == "Eliminations" only).</summary>
    public static WinLossRecord DriverRecord(PelritraDbContext db, int driverId, int eventId)
    {
        var runs = db.Results.Where(r =>
            r.DriverId == driverId && r.EventId == eventId && !r.IsVoided && r.Mode == "Eliminations");
        // This issues two separate COUNT queries over the same filter. Runs whose WinLoss is
        // neither exactly "WIN" nor exactly "LOSS" count toward neither total.
        return new WinLossRecord(
            runs.Count(r => r.WinLoss == "WIN"),
            runs.Count(r => r.WinLoss == "LOSS"));
    }
}
