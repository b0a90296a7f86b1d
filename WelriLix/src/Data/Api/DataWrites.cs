using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WelriLix.Helpers;
using WelriLix.Models;

namespace WelriLix.Data.Api;

/// <summary>
/// Mutating data operations. Every write goes through <see cref="PelritraDbContext"/> and calls
/// <c>SaveChanges</c>.
/// </summary>
public static class DataWrites
{
    /// <summary>Raised after mutating calls so observing screens can refresh. Fires on the thread of the call.</summary>
    public static event Action<string>? Changed;

    private static void Audit(PelritraDbContext db, string category, string action, string entityType,
        int? entityId, string details, string? oldValues = null, bool notify = true)
    {
        db.AuditLog.Add(new AuditEntry
        {
            Timestamp = DateTime.Now,
            Category = category,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            Details = details,
            OldValues = oldValues,
            UserId = db.CurrentUser,
        });
        // Saving here puts the audit row in its own round-trip after the data write. Callers that
        // need both in one save use AuditQueued.
        db.SaveChanges();
        // Listeners get only the category string, such as "SYS" or "RUN", to decide what to
        // refresh.
        if (notify) Changed?.Invoke(category);
    }

    /// <summary>
    /// Audit overload that lets callers attribute the write to an explicit user and record
    /// the new values as well; a null <paramref name="userId"/> falls back to the current user.
    ///
    /// Skips the change-notification event: the caller is responsible for its own
    /// <see cref="Changed"/> dispatch.
    /// </summary>
    public static void Audit(PelritraDbContext db, string category, string action, string entityType,
        int? entityId, string details, string? oldValues, string? newValues, string? userId)
    {
        db.AuditLog.Add(new AuditEntry
        {
            Timestamp = DateTime.Now,
            Category = category,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            Details = details,
            OldValues = oldValues,
            NewValues = newValues,
            UserId = userId ?? db.CurrentUser,
        });
        // Unlike the private overload, this never raises Changed.
        db.SaveChanges();
    }

    /// <summary>
    /// Queues an audit row WITHOUT saving — for callers that save themselves (so the audit
    /// row ships in the same round-trip as the data write). No change notification fires.
    /// </summary>
    private static void AuditQueued(PelritraDbContext db, string category, string action, string entityType,
        int? entityId, string details) => db.AuditLog.Add(new AuditEntry
    {
        Timestamp = DateTime.Now,
        Category = category,
        Action = action,
        EntityType = entityType,
        EntityId = entityId,
        Details = details,
        UserId = db.CurrentUser,
    });

    // ---------------- Events ----------------

    /// <summary>Creates an event and makes it the single active one (deactivates others).</summary>
    public static EventEntity CreateEvent(PelritraDbContext db, string name, string venue, DateTime startDate, DateTime? endDate = null)
    {
        // Only currently active rows are loaded. Their deactivation and the insert go out in the
        // one save below, so at most one event is active afterwards.
        foreach (var ev in db.Events.Where(e => e.IsActive)) ev.IsActive = false;
        var entity = new EventEntity { Name = name, Venue = venue, StartDate = startDate, EndDate = endDate, IsActive = true };
        db.Events.Add(entity);
        // Saving before auditing lets the audit row carry the generated entity.Id instead of 0.
        // The other create methods follow the same order.
        db.SaveChanges();
        Audit(db, "SYS", "Created", "Event", entity.Id, $"Event: {name} at {venue}");
        return entity;
    }

    /// <summary>Makes the given event the single active one; activating a closed event reopens it.</summary>
    public static void SetActiveEvent(PelritraDbContext db, int eventId)
    {
        // Every event is visited, so the stale active flag is cleared wherever it sits. If no
        // event has eventId, all events end up inactive and the audit row is still written.
        foreach (var ev in db.Events)
        {
            ev.IsActive = ev.Id == eventId;
            if (ev.Id == eventId) ev.IsArchived = false;
        }
        db.SaveChanges();
        Audit(db, "SYS", "Activated", "Event", eventId, $"Switched to event {eventId}");
    }

    /// <summary>Permanently deletes an event and everything attached to it (registrations,
    /// runs, brackets) in one transaction. The active event can't be deleted — switch to
    /// another event first. Class and driver rosters are global, so they're untouched.</summary>
    public static void DeleteEvent(PelritraDbContext db, int eventId)
    {
        var ev = db.Events.Find(eventId);
        if (ev is null) return;
        if (ev.IsActive)
            throw new InvalidOperationException("The active event cannot be deleted. Activate another event first.");

        // Name and counts are captured before removal so the audit text can still quote them once
        // the rows are gone.
        var name = ev.Name;
        var regCount = db.Registrations.Count(r => r.EventId == eventId);
        var runCount = db.Results.Count(r => r.EventId == eventId);

        // The transaction spans both the data SaveChanges and the one inside Audit, so the
        // removals and their audit row commit together. Disposing without Commit rolls everything
        // back if any step throws.
        using var tx = db.Database.BeginTransaction();
        // Child rows go in the same save as the event row. Drivers and classes are global and are
        // not touched.
        db.Registrations.RemoveRange(db.Registrations.Where(r => r.EventId == eventId));
        db.PreRegistrations.RemoveRange(db.PreRegistrations.Where(p => p.EventId == eventId));
        db.Results.RemoveRange(db.Results.Where(r => r.EventId == eventId));
        db.Brackets.RemoveRange(db.Brackets.Where(b => b.EventId == eventId));
        db.StagingSlots.RemoveRange(db.StagingSlots.Where(s => s.EventId == eventId));
        db.Events.Remove(ev);
        db.SaveChanges();
        Audit(db, "SYS", "Deleted", "Event", eventId, $"Deleted event '{name}' with {regCount} regs, {runCount} results");
        tx.Commit();
    }

    /// <summary>Closes an event out: stamps it read-only and clears the active flag.
    /// Nothing is deleted — every registration, run, and hand-off record stays put so the
    /// event remains reportable and reopenable.</summary>
    public static void ArchiveEvent(PelritraDbContext db, int eventId)
    {
        var ev = db.Events.FirstOrDefault(e => e.Id == eventId);
        if (ev is null) return;
        ev.IsArchived = true;
        // Archiving also drops the active flag, so no event is active until another one is
        // activated.
        ev.IsActive = false;
        db.SaveChanges();
        Audit(db, "SYS", "Archived", "Event", eventId, $"Closed event '{ev.Name}'");
    }

    /// <summary>Reopens a closed event — clears its read-only stamp. Does not make it the
    /// active event on its own.</summary>
    public static void UnarchiveEvent(PelritraDbContext db, int eventId)
    {
        var ev = db.Events.FirstOrDefault(e => e.Id == eventId);
        // An event already open returns early, so repeat calls write no audit row.
        if (ev is null || !ev.IsArchived) return;
        ev.IsArchived = false;
        db.SaveChanges();
        Audit(db, "SYS", "Reopened", "Event", eventId, $"Reopened event '{ev.Name}'");
    }

    /// <summary>Saves the online-registration fields of an event (the part the Event editor
    /// doesn't cover) without touching the event's core details. The cloud-published state is
    /// restored from the tracked original values, and a missing cloud id is generated.</summary>
    public static EventEntity? SaveEventRegistrationSettings(PelritraDbContext db, EventEntity settings)
    {
        var ev = db.Events.Find(settings.Id);
        if (ev is null) return null;
        // The snapshot covers only the seven registration fields. RegistrationFieldsJson is
        // overwritten below but is not included in the old values.
        var oldVals = JsonSerializer.Serialize(new
        {
            ev.AllowOnlineRegistration, ev.RegistrationOpensAt, ev.RegistrationClosesAt,
            ev.EntryLimit, ev.PerClassEntryLimit, ev.RegistrationClassIds, ev.ShowEntryList,
        });

        // Cloud-published state is owned by the publisher, not the editor — put back the
        // stored values so the form round-trip can't clobber them.
        var original = db.Entry(ev).OriginalValues;
        // Find returns the already-tracked instance, which can be the very object passed in as
        // settings. Reading OriginalValues, not ev's current properties, is what undoes any edit
        // the form made to these publisher-owned fields. OriginalValues hold the values as last
        // loaded or saved.
        ev.RegistrationLive = original.GetValue<bool>("RegistrationLive");
        ev.RegistrationUrl = original.GetValue<string>("RegistrationUrl") ?? string.Empty;
        ev.RegistrationNotice = original.GetValue<string>("RegistrationNotice") ?? string.Empty;
        ev.CloudPublishedAtUtc = original.GetValue<DateTime?>("CloudPublishedAtUtc");
        ev.CloudEventId = original.GetValue<string>("CloudEventId") ?? string.Empty;
        // After any save of these settings the event always has a cloud id. The generated form is
        // the prefix plus 32 hex digits without dashes, 41 characters in all.
        if (string.IsNullOrWhiteSpace(ev.CloudEventId)) ev.CloudEventId = NewCloudEventId();

        ev.AllowOnlineRegistration = settings.AllowOnlineRegistration;
        ev.RegistrationOpensAt = settings.RegistrationOpensAt;
        ev.RegistrationClosesAt = settings.RegistrationClosesAt;
        ev.EntryLimit = settings.EntryLimit;
        ev.PerClassEntryLimit = settings.PerClassEntryLimit;
        // Null strings are stored as empty strings.
        ev.RegistrationClassIds = settings.RegistrationClassIds ?? string.Empty;
        ev.ShowEntryList = settings.ShowEntryList;
        ev.RegistrationFieldsJson = settings.RegistrationFieldsJson ?? string.Empty;

        db.SaveChanges();
        Audit(db, "SYS", "Updated", "Event", ev.Id, $"Online registration settings for '{ev.Name}' (allow={ev.AllowOnlineRegistration})", oldVals);
        return ev;
    }

    /// <summary>A fresh, prefixed event id for cloud publication.</summary>
    public static string NewCloudEventId() => $"pelritra-{Guid.NewGuid():N}";

    /// <summary>Persists the desktop's cloud-marker cache for an event — the prefixed cloud
    /// id, whether the event is live, the public URL and notice, and the publish time.
    /// A blank cloud id leaves the stored one in place.</summary>
    public static void SetEventCloudPublishState(PelritraDbContext db, int eventId,
        string? cloudEventId, bool live, string? url, string? notice, DateTime? publishedAtUtc)
    {
        var ev = db.Events.Find(eventId);
        if (ev is null) return;
        // A blank or whitespace id keeps the stored one. A null url or notice is stored as empty.
        if (!string.IsNullOrWhiteSpace(cloudEventId)) ev.CloudEventId = cloudEventId;
        ev.RegistrationLive = live;
        ev.RegistrationUrl = url ?? string.Empty;
        ev.RegistrationNotice = notice ?? string.Empty;
        ev.CloudPublishedAtUtc = publishedAtUtc;
        db.SaveChanges();
        // Only a notification fires here; no audit row is written for publish state.
        Changed?.Invoke("SYS");
    }

    /// <summary>Stores one incoming pre-registration from the cloud, idempotently — a
    /// re-pulled row is a no-op, matched on the cloud's registration id. Returns whether a
    /// new row was actually added.</summary>
    public static bool AddPreRegistration(PelritraDbContext db, PreRegistrationEntity entry)
    {
        // An empty cloud id can't be matched for idempotency, so such entries are refused and
        // nothing is stored.
        if (entry.CloudRegistrationId == Guid.Empty) return false;
        // The match is on the cloud registration id alone, not on event.
        var existing = db.PreRegistrations.FirstOrDefault(p => p.CloudRegistrationId == entry.CloudRegistrationId);
        if (existing is not null)
        {
            // Re-pulled after a partial ack: the cloud still thinks it's unacked, so we retry
            // the ack on the next sweep but never duplicate the row.
            if (existing.AckedAtUtc.HasValue)
            {
                // Clearing the ack stamp puts the row back in the unacked set, so the next sweep
                // sends its ack again. The returned false still means no row was added.
                existing.AckedAtUtc = null;
                db.SaveChanges();
            }
            return false;
        }

        // ReceivedAt is local time, while the ack stamp is UTC.
        entry.ReceivedAt = DateTime.Now;
        entry.AckedAtUtc = null; // New local rows always start unacked.
        db.PreRegistrations.Add(entry);
        db.SaveChanges();
        Audit(db, "DRIVER", "Created", "PreRegistration", entry.Id,
            $"Pre-registration {entry.ConfirmationCode}: {entry.DisplayName} (#{entry.VehicleNumber}) in {entry.ClassName}");
        return true;
    }

    /// <summary>Second half of the two-phase cloud ack — flips <c>AckedAtUtc</c> on exactly
    /// the rows the cloud just confirmed it stored. Always a precise id list, never a bulk
    /// "everything unacked". Returns how many rows were actually flipped.</summary>
    public static int MarkPreRegistrationsAcked(PelritraDbContext db, IReadOnlyList<Guid> cloudRegistrationIds)
    {
        if (cloudRegistrationIds is null || cloudRegistrationIds.Count == 0) return 0;
        // Distinct only shrinks the id list. The return value counts local rows, not ids: ids [A,
        // A, B] with only A stored returns 1.
        var ids = cloudRegistrationIds.Distinct().ToList();
        var rows = db.PreRegistrations.Where(p => ids.Contains(p.CloudRegistrationId)).ToList();
        if (rows.Count == 0) return 0;
        // One UTC stamp covers the whole batch.
        var at = DateTime.UtcNow;
        foreach (var row in rows) row.AckedAtUtc = at;
        db.SaveChanges();
        return rows.Count;
    }

    /// <summary>Signs in a pre-registered entrant: find the driver by vehicle number plus
    /// last name, create them if they have no local record, join them to the event, and link
    /// everything back so a re-sign can't duplicate it.
    /// <paramref name="classId"/> and <paramref name="driverId"/> let the gate's pickers
    /// override what the entrant announced; a non-positive class id means "use the
    /// announcement", a null driver id means "match the driver by number+name".</summary>
    public static RegistrationEntity? PromotePreRegistration(PelritraDbContext db, int preRegistrationId,
        int classId, decimal dialIn, int? driverId)
    {
        var pre = db.PreRegistrations.FirstOrDefault(p => p.Id == preRegistrationId);
        if (pre is null) return null;
        // Already promoted returns the linked registration. This is null if that registration has
        // since been removed, the same result as a missing pre-registration.
        if (pre.PromotedRegistrationId is { } already)
            return db.Registrations.FirstOrDefault(r => r.Id == already); // Idempotent: already signed in.

        // An explicit class wins over the announced one. classId 0 with pre.ClassId 7 gives 7, and
        // classId 3 gives 3 whatever was announced. If both are missing it throws before any row
        // is written.
        var resolvedClassId = classId > 0 ? classId : pre.ClassId ?? 0;
        if (resolvedClassId <= 0)
            throw new InvalidOperationException($"Pre-registration {pre.ConfirmationCode} has no local class. Pick one before signing this entrant in.");

        // An explicit driverId that matches no driver falls through to creating a new driver from
        // the pre-registration.
        var driver = driverId is int id
            ? db.Drivers.FirstOrDefault(d => d.Id == id)
            : FindMatchingDriver(db, pre);

        if (driver is null)
        {
            driver = new DriverEntity
            {
                Number = pre.VehicleNumber,
                Name = pre.DisplayName,
                ClassId = resolvedClassId,
                DialIn = dialIn,
                Custom1 = pre.City,
                Custom2 = pre.State,
                Email = pre.Email,
                Phone = pre.Phone,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now,
            };
            db.Drivers.Add(driver);
            // Saved here so driver.Id is assigned before it is used as the registration's driver
            // key.
            db.SaveChanges();
        }

        // An existing registration for the same event, driver and class is reused, and in that
        // case the dialIn passed in is not applied to it.
        var reg = db.Registrations.FirstOrDefault(r =>
            r.EventId == pre.EventId && r.DriverId == driver.Id && r.ClassId == resolvedClassId);
        if (reg is null)
        {
            reg = new RegistrationEntity
            {
                EventId = pre.EventId, DriverId = driver.Id, ClassId = resolvedClassId,
                DialIn = dialIn, RegisteredAt = DateTime.Now,
            };
            db.Registrations.Add(reg);
        }
        reg.PreRegistrationId = pre.Id;
        // This save gives reg.Id before it is recorded on the pre-registration.
        db.SaveChanges();

        pre.PromotedDriverId = driver.Id;
        pre.PromotedRegistrationId = reg.Id;
        pre.PromotedAt = DateTime.Now;
        pre.ClassId = resolvedClassId; // Lock in what the gate actually decided.
        db.SaveChanges();

        Audit(db, "DRIVER", "Registered", "PreRegistration", pre.Id,
            $"Signed in pre-registration {pre.ConfirmationCode}: {pre.DisplayName} (#{pre.VehicleNumber}) → driver {driver.Id}, registration {reg.Id}");
        return reg;
    }

    private static DriverEntity? FindMatchingDriver(PelritraDbContext db, PreRegistrationEntity pre)
    {
        // Both a vehicle number and a last name are required. Without them there is no match, and
        // the caller creates a new driver.
        if (string.IsNullOrWhiteSpace(pre.VehicleNumber) || string.IsNullOrWhiteSpace(pre.LastName)) return null;
        var number = pre.VehicleNumber.Trim();
        var last = pre.LastName.Trim();
        // The number must equal the trimmed entry exactly and the name must end with the trimmed
        // last name. When several drivers match, the lowest Id wins.
        return db.Drivers.Where(d => d.Number == number && d.Name.EndsWith(last)).OrderBy(d => d.Id).FirstOrDefault();
    }

    /// <summary>Turns an entrant away at the gate before they're signed in.</summary>
    public static void RejectPreRegistration(PelritraDbContext db, int preRegistrationId, string reason)
    {
        var pre = db.PreRegistrations.FirstOrDefault(p => p.Id == preRegistrationId);
        // Rejecting a signed-in entrant is a silent no-op. A row already rejected can be rejected
        // again, and its reason is overwritten.
        if (pre is null || pre.PromotedRegistrationId is not null) return; // Already signed in.
        // The row is only flagged, not removed, even though the audit action reads "Deleted".
        pre.IsRejected = true;
        pre.RejectReason = reason ?? string.Empty;
        db.SaveChanges();
        Audit(db, "DRIVER", "Deleted", "PreRegistration", pre.Id, $"Turned away pre-registration {pre.ConfirmationCode} ({pre.DisplayName}): {pre.RejectReason}");
    }

    // ---------------- Drivers / classes ----------------

    public static DriverEntity CreateDriver(PelritraDbContext db, DriverEntity driver)
    {
        driver.CreatedAt = DateTime.Now;
        driver.UpdatedAt = DateTime.Now;
        db.Drivers.Add(driver);
        db.SaveChanges();
        Audit(db, "DRIVER", "Created", "Driver", driver.Id, $"Driver: {driver.Number} {driver.Name}");
        return driver;
    }

    public static void UpdateDriver(PelritraDbContext db, DriverEntity driver)
    {
        var existing = db.Drivers.Find(driver.Id);
        if (existing is null) return;

        var oldValues = JsonSerializer.Serialize(new { existing.Name, existing.Number, existing.DialIn, existing.ClassId });
        driver.UpdatedAt = DateTime.Now;
        // SetValues copies every matching scalar property from driver, CreatedAt and IsDeleted
        // included. The passed object must carry the stored values for those, or they are
        // overwritten.
        db.Entry(existing).CurrentValues.SetValues(driver);
        db.SaveChanges();
        Audit(db, "DRIVER", "Updated", "Driver", driver.Id, $"Driver: {driver.Number} {driver.Name}", oldValues);
    }

    public static void DeleteDriver(PelritraDbContext db, int id)
    {
        var entity = db.Drivers.Find(id);
        if (entity is null) return;
        // This is a soft delete, so registrations and results that refer to the driver keep a
        // target row.
        entity.IsDeleted = true;
        entity.UpdatedAt = DateTime.Now;
        db.SaveChanges();
        Audit(db, "DRIVER", "Deleted", "Driver", id, $"Soft-deleted driver: {entity.Name}");
    }

    public static ClassEntity CreateClass(PelritraDbContext db, ClassEntity cls)
    {
        // A class with this exact Name might already exist with IsDeleted=1 — resurrect the
        // existing tombstone instead of inserting a duplicate. Bypasses the global filter so
        // the lookup actually sees the soft-deleted row.
        var existing = db.Classes.IgnoreQueryFilters().FirstOrDefault(c => c.IsDeleted && c.Name == cls.Name);
        if (existing is not null)
        {
            // The tombstone's Id and CreatedAt are copied onto the incoming object so SetValues
            // keeps the row's key and creation time while clearing IsDeleted. The tracked
            // tombstone is returned, not cls.
            cls.Id = existing.Id;
            cls.CreatedAt = existing.CreatedAt;
            cls.IsDeleted = false;
            db.Entry(existing).CurrentValues.SetValues(cls);
            db.SaveChanges();
            Audit(db, "CLASS", "Recreated", "Class", existing.Id, $"Class: {existing.Name} (resurrected soft-deleted row)");
            return existing;
        }

        cls.CreatedAt = DateTime.Now;
        db.Classes.Add(cls);
        db.SaveChanges();
        Audit(db, "CLASS", "Created", "Class", cls.Id, $"Class: {cls.Name}");
        return cls;
    }

    public static void UpdateClass(PelritraDbContext db, ClassEntity cls)
    {
        var existing = db.Classes.Find(cls.Id);
        if (existing is null) return;
        var oldValues = JsonSerializer.Serialize(new { existing.Name, existing.TreeType, existing.ClassIndex });
        // As with drivers, every scalar is copied from cls, including IsDeleted and CreatedAt.
        db.Entry(existing).CurrentValues.SetValues(cls);
        db.SaveChanges();
        Audit(db, "CLASS", "Updated", "Class", cls.Id, $"Class: {cls.Name}", oldValues);
    }

    public static void DeleteClass(PelritraDbContext db, int id)
    {
        var entity = db.Classes.Find(id);
        if (entity is null) return;
        entity.IsDeleted = true;
        db.SaveChanges();
        Audit(db, "CLASS", "Deleted", "Class", id, $"Soft-deleted class: {entity.Name}");
    }

    /// <summary>Stamps the same race length onto every class in one shot. Returns how many
    /// classes actually changed (already-matching ones are skipped).</summary>
    public static int SetRaceLengthForAllClasses(PelritraDbContext db, int raceLength)
    {
        // Only classes with a different length are loaded. With 12 classes, 9 of them already at
        // the target, 3 are updated and 3 is returned.
        var stale = db.Classes.Where(c => c.RaceLength != raceLength).ToList();
        if (stale.Count == 0) return 0;
        foreach (var c in stale) c.RaceLength = raceLength;
        // The audit row is queued so it ships in the same save as the class updates. EntityId is
        // null because the change spans several classes.
        AuditQueued(db, "CLASS", "Updated", "Class", null, $"Set race length to {raceLength} ft for {stale.Count} class(es)");
        db.SaveChanges();
        Changed?.Invoke("CLASS");
        return stale.Count;
    }

    public static RegistrationEntity Register(PelritraDbContext db, int eventId, int driverId, int classId, decimal dialIn)
    {
        // An existing registration is returned unchanged. Its dial-in is not updated and no audit
        // row is written.
        var existing = db.Registrations.FirstOrDefault(r => r.EventId == eventId && r.DriverId == driverId && r.ClassId == classId);
        if (existing is not null) return existing;

        var reg = new RegistrationEntity { EventId = eventId, DriverId = driverId, ClassId = classId, DialIn = dialIn, RegisteredAt = DateTime.Now };
        db.Registrations.Add(reg);
        db.SaveChanges();
        Audit(db, "DRIVER", "Registered", "Registration", reg.Id, $"Driver {driverId} registered in class {classId} for event {eventId}");
        return reg;
    }

    /// <summary>Registers several drivers into one class in a single save — drivers
    /// already registered (in this class, this event) are skipped, so re-selecting a row
    /// that's already in the grid is a no-op. The single-driver <see cref="Register"/> stays
    /// for callers that want the existing "already there, returned" behavior.</summary>
    public static int RegisterMany(PelritraDbContext db, int eventId, int classId, IReadOnlyList<(int DriverId, decimal DialIn)> entries)
    {
        // The set is seeded with drivers already in this class. Add also returns false for a
        // driver listed twice in entries, so only the first dial-in is used: existing {4} with
        // entries [4, 5, 5, 6] adds 5 and 6 and returns 2.
        var already = db.Registrations
            .Where(r => r.EventId == eventId && r.ClassId == classId)
            .Select(r => r.DriverId)
            .ToHashSet();

        var added = 0;
        foreach (var (driverId, dialIn) in entries)
        {
            if (!already.Add(driverId)) continue; // Already registered for this class — skip, don't re-add.
            db.Registrations.Add(new RegistrationEntity
            {
                EventId = eventId, DriverId = driverId, ClassId = classId,
                DialIn = dialIn, RegisteredAt = DateTime.Now,
            });
            added++;
        }
        // When nothing is added there is no save, no audit row and no notification.
        if (added == 0) return 0;
        AuditQueued(db, "DRIVER", "Registered", "Registration", null, $"Registered {added} driver(s) in class {classId} for event {eventId}");
        db.SaveChanges();
        Changed?.Invoke("DRIVER");
        return added;
    }

    public static void Unregister(PelritraDbContext db, int registrationId)
    {
        // This is a hard delete, unlike drivers and classes.
        var reg = db.Registrations.Find(registrationId);
        if (reg is null) return;
        db.Registrations.Remove(reg);
        db.SaveChanges();
        Audit(db, "DRIVER", "Unregistered", "Registration", registrationId, $"Registration {registrationId} removed");
    }

    // ---------------- Staging ----------------

    public static void UpdateStagingSlot(PelritraDbContext db, StagingSlotEntity slot)
    {
        // UpdatedAt is set on the incoming object before SetValues so it is copied along with
        // everything else, EventId and SlotNumber included.
        slot.UpdatedAt = DateTime.Now;
        var existing = db.StagingSlots.Find(slot.Id);
        if (existing is not null) db.Entry(existing).CurrentValues.SetValues(slot);
        else db.StagingSlots.Add(slot);
        db.SaveChanges();
        Audit(db, "STAGING", "Updated", "StagingSlot", slot.Id, $"Slot {slot.SlotNumber}: L={slot.LeftDriverId} R={slot.RightDriverId}");
    }

    public static void ClearStagingSlot(PelritraDbContext db, int slotId)
    {
        var slot = db.StagingSlots.Find(slotId);
        if (slot is null) return;
        // The slot row and its number stay; only its contents are blanked, so queue positions
        // don't shift.
        slot.ClassId = null;
        slot.LeftDriverId = null;
        slot.RightDriverId = null;
        slot.LeftDialIn = 0;
        slot.RightDialIn = 0;
        slot.UpdatedAt = DateTime.Now;
        db.SaveChanges();
        Audit(db, "STAGING", "Cleared", "StagingSlot", slotId, $"Cleared slot {slot.SlotNumber}");
    }

    /// <summary>Replaces an event's staging queue. Reuses existing queue rows by position
    /// instead of delete+reinsert: incoming slots overwrite the existing rows in slot order,
    /// extra slots are added, and leftover rows are cleared.</summary>
    public static void ReplaceStagingQueue(PelritraDbContext db, int eventId, IReadOnlyList<StagingSlotEntity> slots)
    {
        // Ordering by SlotNumber maps incoming position i onto the i-th lowest existing slot.
        // Reused rows keep their Id.
        var existing = db.StagingSlots.Where(s => s.EventId == eventId).OrderBy(s => s.SlotNumber).ToList();
        var now = DateTime.Now;

        for (var i = 0; i < slots.Count; i++)
        {
            var incoming = slots[i];
            if (i < existing.Count)
            {
                var row = existing[i];
                row.SlotNumber = i + 1; // Re-numbered contiguously.
                row.ClassId = incoming.ClassId;
                row.LeftDriverId = incoming.LeftDriverId;
                row.RightDriverId = incoming.RightDriverId;
                row.LeftDialIn = incoming.LeftDialIn;
                row.RightDialIn = incoming.RightDialIn;
                row.UpdatedAt = now;
            }
            else
            {
                // A new row always takes this eventId and its position number, whatever the caller
                // set.
                incoming.EventId = eventId;
                incoming.SlotNumber = i + 1;
                incoming.UpdatedAt = now;
                db.StagingSlots.Add(incoming);
            }
        }
        // Leftover rows are blanked but kept, and they keep their old numbers. With 5 existing
        // rows and 3 incoming, rows 1–3 are overwritten and 4–5 are blanked; with 8 incoming, 5
        // are overwritten and 6–8 are added.
        for (var i = slots.Count; i < existing.Count; i++)
        {
            var leftover = existing[i];
            leftover.ClassId = null;
            leftover.LeftDriverId = null;
            leftover.RightDriverId = null;
            leftover.LeftDialIn = 0;
            leftover.RightDialIn = 0;
            leftover.UpdatedAt = now;
        }
        // One save covers the whole queue, and no audit row is written.
        db.SaveChanges();
        Changed?.Invoke("STAGING");
    }

    public static void SetConfigValue(PelritraDbContext db, string key, string value, string? description)
    {
        // Guard against a null value (a missing/blank form field).
        value ??= string.Empty;
        // On an existing key only the value changes; description is used only on insert. No audit
        // row and no notification.
        var existing = db.Config.FirstOrDefault(c => c.Key == key);
        if (existing is not null) existing.Value = value;
        else db.Config.Add(new ConfigEntry { Key = key, Value = value, Description = description });
        db.SaveChanges();
    }

    // ---------------- Runs ----------------

    public static ResultEntity SaveResult(PelritraDbContext db, ResultEntity result)
    {
        // Any caller-supplied Timestamp is overwritten.
        result.Timestamp = DateTime.Now;
        db.Results.Add(result);
        db.SaveChanges();
        // notify is false, so a saved run does not raise Changed.
        Audit(db, "RUN", "Saved", "Result", result.Id, $"{result.Mode} {result.Lane}: {result.DriverName} ET={result.ET} RT={result.RT} {result.WinLoss}", notify: false);
        return result;
    }

    /// <summary>
    /// Persists a left/right result pair atomically (one transaction: insert both, then link
    /// them by id) — see <see cref="ResultEntity.PairedResultId"/>.
    /// Returns the saved pair so callers can log the assigned ids.
    /// </summary>
    public static (ResultEntity Left, ResultEntity Right) SaveResultPair(PelritraDbContext db, ResultEntity left, ResultEntity right)
    {
        using var tx = db.Database.BeginTransaction();
        try
        {
            // Both lanes share one timestamp.
            var now = DateTime.Now;
            left.Timestamp = now;
            right.Timestamp = now;
            db.Results.Add(left);
            db.Results.Add(right);
            // The first save assigns both ids. The cross-link needs both, so it takes a second
            // save inside the same transaction.
            db.SaveChanges();
            left.PairedResultId = right.Id;
            right.PairedResultId = left.Id;
            db.SaveChanges();
            Audit(db, "RUN", "Saved", "Result", left.Id, $"{left.Mode} {left.Lane}: {left.DriverName} ET={left.ET} RT={left.RT} {left.WinLoss}", notify: false);
            Audit(db, "RUN", "Saved", "Result", right.Id, $"{right.Mode} {right.Lane}: {right.DriverName} ET={right.ET} RT={right.RT} {right.WinLoss}", notify: false);
            // Commit comes after both audits, so the audit rows roll back with the pair if
            // anything before this point throws.
            tx.Commit();
            return (left, right);
        }
        catch (Exception ex)
        {
            // Rollback itself can throw once the transaction is gone. That is swallowed so the
            // original exception is the one rethrown.
            try { tx.Rollback(); } catch { /* already gone */ }
            // Detach both rows so the next unrelated write on this long-lived context
            // doesn't re-attempt this exact INSERT.
            try { db.Entry(left).State = EntityState.Detached; } catch { /* not tracked yet */ }
            try { db.Entry(right).State = EntityState.Detached; } catch { /* not tracked yet */ }
            WelriLix.Services.AppLogger.Error("Database", $"SaveResultPair failed: {left.Mode} {left.ClassName} — " +
                $"L:{left.DriverName} ET={left.ET} / R:{right.DriverName} ET={right.ET}", ex);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    public static void AcceptResult(PelritraDbContext db, int resultId)
    {
        var result = db.Results.Find(resultId);
        if (result is null || result.IsAccepted) return; // Idempotent — an already-final round isn't re-accepted or re-audited.
        result.IsAccepted = true;
        result.AcceptedAt = DateTime.Now;
        db.SaveChanges();
        Audit(db, "RUN", "Accepted", "Result", resultId, $"Accepted result {resultId}");
    }

    public static void VoidResult(PelritraDbContext db, int resultId, string reason, int? correctionResultId)
    {
        var result = db.Results.Find(resultId);
        if (result is null) return;
        // Voiding an already voided result overwrites its reason. The old values still record what
        // it was.
        var oldValues = JsonSerializer.Serialize(new { result.IsVoided, result.VoidReason });
        result.IsVoided = true;
        result.VoidReason = reason;
        result.VoidedByResultId = correctionResultId;
        db.SaveChanges();
        Audit(db, "VOID", "Voided", "Result", resultId, $"Voided: {reason}", oldValues);
    }

    public static void DisqualifyResult(PelritraDbContext db, int resultId, string reason)
    {
        var result = db.Results.Find(resultId);
        if (result is null) return;
        result.IsDisqualified = true;
        // Disqualifying again overwrites the reason and DqAt.
        result.DqReason = reason ?? string.Empty;
        result.DqAt = DateTime.Now;
        db.SaveChanges();
        Audit(db, "DQ", "Disqualified", "Result", resultId, $"DQ: {reason}");
    }

    /// <summary>Reverses a disqualification — restores the result to its prior state rather
    /// than deleting it. Any confirmation lives at the call site so this stays DB-only.</summary>
    public static void UndisqualifyResult(PelritraDbContext db, int resultId)
    {
        var result = db.Results.Find(resultId);
        if (result is null || !result.IsDisqualified) return;
        // Captured before clearing so the audit text can quote it.
        var priorReason = result.DqReason;
        result.IsDisqualified = false;
        result.DqReason = string.Empty;
        result.DqAt = null;
        db.SaveChanges();
        Audit(db, "DQ", "Reinstated", "Result", resultId, $"Reinstated (was: {priorReason})");
    }

    /// <summary>Free-text tower note on a run — kept separate from the DQ/void reason fields
    /// so a note doesn't read as a disqualification.</summary>
    public static void UpdateResultComment(PelritraDbContext db, int resultId, string comment)
    {
        var result = db.Results.Find(resultId);
        if (result is null) return;
        result.Comment = comment ?? string.Empty;
        db.SaveChanges();
        Audit(db, "RUN", "CommentEdited", "Result", resultId, $"Comment: {comment}");
    }

    public static void SaveDqReasons(PelritraDbContext db, IReadOnlyList<DqReasonEntity> reasons)
    {
        var saved = 0;
        foreach (var reason in reasons)
        {
            // Rows with blank text are skipped, whether new or existing. An Id of 0 means a new
            // row.
            if (string.IsNullOrWhiteSpace(reason.Text)) continue;
            if (reason.Id == 0)
            {
                db.DqReasons.Add(reason);
                saved++;
            }
            else
            {
                var existing = db.DqReasons.Find(reason.Id);
                // Ids with no stored row are skipped and not counted. Three rows with one blank
                // and one unknown id save 1.
                if (existing is null) continue;
                existing.Text = reason.Text;
                existing.DisplayOrder = reason.DisplayOrder;
                existing.IsActive = reason.IsActive;
                saved++;
            }
        }
        // With nothing counted there is no save and no audit row.
        if (saved == 0) return;
        db.SaveChanges();
        Audit(db, "SYS", "Updated", "DqReason", null, $"Saved {saved} disqualification reason(s)");
    }

    public static DqReasonEntity SaveDqReason(PelritraDbContext db, DqReasonEntity reason)
    {
        // The object passed in is always the one returned. On an update it is not the tracked row,
        // and an unknown id returns it without any save.
        if (reason.Id == 0) { db.DqReasons.Add(reason); db.SaveChanges(); Audit(db, "SYS", "Created", "DqReason", reason.Id, reason.Text); }
        else
        {
            var existing = db.DqReasons.Find(reason.Id);
            if (existing is null) return reason;
            existing.Text = reason.Text; existing.DisplayOrder = reason.DisplayOrder; existing.IsActive = reason.IsActive;
            db.SaveChanges(); Audit(db, "SYS", "Updated", "DqReason", reason.Id, reason.Text);
        }
        return reason;
    }

    /// <summary>Soft-deletes (deactivates) a DQ reason rather than removing the row — keeps any
    /// historical result that referenced it intact.</summary>
    public static void DeleteDqReason(PelritraDbContext db, int id)
    {
        var reason = db.DqReasons.Find(id);
        if (reason is null) return;
        // The row is only deactivated, never removed.
        reason.IsActive = false;
        db.SaveChanges();
        Audit(db, "SYS", "Deactivated", "DqReason", id, reason.Text);
    }

    /// <summary>Sets an organizer-chosen qualifying rank for a registration, used instead of
    /// the derived rank. <paramref name="rank"/> null clears the override.</summary>
    public static void SetQualifyingRankOverride(PelritraDbContext db, int registrationId, int? rank, string? note)
    {
        var reg = db.Registrations.Find(registrationId);
        if (reg is null) return;
        // A null rank clears the override. A null note is stored as empty.
        reg.QualifyingRankOverride = rank;
        reg.QualifyingRankNote = note ?? string.Empty;
        db.SaveChanges();
        Audit(db, "REG", "RankOverride", "Registration", registrationId,
            rank.HasValue ? $"Rank set to {rank} ({note})" : $"Rank override cleared ({note})");
    }

    // ---------------- Users / roles ----------------

    public static UserEntity CreateUser(PelritraDbContext db, string username, string? displayName, string password, int roleId, bool mustChangePassword)
    {
        // The username is trimmed, and a blank display name falls back to it. Only the hash of the
        // password is stored, and the audit text never includes it.
        var user = new UserEntity
        {
            Username = username.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? username.Trim() : displayName.Trim(),
            PasswordHash = PasswordHasher.Hash(password),
            RoleId = roleId,
            IsActive = true,
            IsBuiltIn = false,
            MustChangePassword = mustChangePassword,
            CreatedAt = DateTime.Now,
        };
        db.Users.Add(user);
        db.SaveChanges();
        Audit(db, "AUTH", "UserCreated", "User", user.Id, $"User '{user.Username}' (role {roleId})");
        return user;
    }

    /// <summary>Edits a user's profile (display name / role / active flag) — password resets
    /// go through <see cref="ResetUserPassword"/>. Built-in users can't be deactivated.</summary>
    public static void UpdateUser(PelritraDbContext db, int userId, string? displayName, int roleId, bool isActive)
    {
        var user = db.Users.Find(userId);
        if (user is null) return;
        // A null display name keeps the current one, but an empty string is stored as given.
        user.DisplayName = displayName ?? user.DisplayName;
        user.RoleId = roleId;
        // Built-in users can still change role and display name; only deactivation is refused.
        if (user.IsBuiltIn && !isActive) throw new InvalidOperationException("The built-in admin account cannot be deactivated.");
        user.IsActive = isActive;
        db.SaveChanges();
        Audit(db, "AUTH", "UserUpdated", "User", user.Id, $"User '{user.Username}'");
    }

    public static void ResetUserPassword(PelritraDbContext db, int userId, string newPassword, bool mustChangeOnNextLogin)
    {
        var user = db.Users.Find(userId);
        if (user is null) return;
        user.PasswordHash = PasswordHasher.Hash(newPassword);
        user.MustChangePassword = mustChangeOnNextLogin;
        db.SaveChanges();
        Audit(db, "AUTH", "PasswordReset", "User", user.Id, $"Password reset for '{user.Username}'");
    }

    /// <summary>Self-service password change, gated on the current password verifying.
    /// Returns false — without touching anything — if it doesn't.</summary>
    public static bool ChangeOwnPassword(PelritraDbContext db, int userId, string oldPassword, string newPassword)
    {
        var user = db.Users.Find(userId);
        if (user is null) return false;
        // A failed check returns before any change, so the forced-change flag and the hash stay as
        // they were.
        if (!PasswordHasher.Verify(oldPassword, user.PasswordHash)) return false;
        user.PasswordHash = PasswordHasher.Hash(newPassword);
        // A successful self-change always clears the forced-change flag.
        user.MustChangePassword = false;
        db.SaveChanges();
        Audit(db, "AUTH", "PasswordChanged", "User", user.Id, $"Self-change: '{user.Username}'");
        return true;
    }

    public static void DeleteUser(PelritraDbContext db, int userId)
    {
        var user = db.Users.Find(userId);
        if (user is null) return;
        if (user.IsBuiltIn) throw new InvalidOperationException("Built-in users cannot be deleted; deactivate instead.");
        db.Users.Remove(user);
        db.SaveChanges();
        Audit(db, "AUTH", "UserDeleted", "User", userId, $"Deleted '{user.Username}'");
    }

    /// <summary>Creates a new (non-built-in) security role. Permissions are assigned separately
    /// through <see cref="SetRolePermissions"/>.</summary>
    public static RoleEntity CreateRole(PelritraDbContext db, string name, string description)
    {
        // The stored name is trimmed, while the audit text records the name as passed.
        var role = new RoleEntity { Name = name.Trim(), Description = description ?? string.Empty, IsBuiltIn = false };
        db.Roles.Add(role);
        db.SaveChanges();
        Audit(db, "AUTH", "RoleCreated", "Role", role.Id, name);
        return role;
    }

    /// <summary>Renames/re-describes a role. Built-in roles can't be renamed — only their
    /// description changes.</summary>
    public static void UpdateRole(PelritraDbContext db, int roleId, string name, string description)
    {
        var role = db.Roles.Find(roleId);
        if (role is null) return;
        // Built-in roles keep their name, and only the description is applied.
        if (!role.IsBuiltIn) role.Name = name.Trim();
        role.Description = description ?? string.Empty;
        db.SaveChanges();
        Audit(db, "AUTH", "RoleUpdated", "Role", roleId, name);
    }

    /// <summary>Deletes a role, refusing built-ins and any role still assigned to a user,
    /// and removing the role's permission mappings alongside it. The caller is expected to
    /// confirm first; this method does not re-verify.</summary>
    public static void DeleteRole(PelritraDbContext db, int roleId)
    {
        var role = db.Roles.Find(roleId);
        if (role is null) return;
        if (role.IsBuiltIn) throw new InvalidOperationException("Built-in roles cannot be deleted.");
        // Both refusals come before any removal, so a refused delete leaves the permission rows in
        // place.
        if (db.Users.Any(u => u.RoleId == roleId)) throw new InvalidOperationException("Reassign users off this role before deleting it.");
        // The permission rows go in the same save as the role.
        db.RolePermissions.RemoveRange(db.RolePermissions.Where(p => p.RoleId == roleId));
        db.Roles.Remove(role);
        db.SaveChanges();
        Audit(db, "AUTH", "RoleDeleted", "Role", roleId, role.Name);
    }

    /// <summary>Replaces the entire permission set for a role with <paramref name="screenKeys"/>
    /// (duplicates ignored) rather than adding/removing per key.</summary>
    public static void SetRolePermissions(PelritraDbContext db, int roleId, IEnumerable<string> screenKeys)
    {
        var role = db.Roles.Find(roleId);
        if (role is null) return;

        // The old set is removed and the new one added in one save. ["A", "B", "A"] yields rows A
        // and B, and an empty list leaves the role with no permissions.
        var existing = db.RolePermissions.Where(p => p.RoleId == roleId).ToList();
        db.RolePermissions.RemoveRange(existing);
        foreach (var key in screenKeys.Distinct())
            db.RolePermissions.Add(new RolePermissionEntity { RoleId = roleId, ScreenKey = key });
        db.SaveChanges();
        Audit(db, "AUTH", "PermissionsUpdated", "Role", roleId, $"Permissions for '{role.Name}'");
    }

    // ---------------- Brackets (write path; CFG entry + pairing) ----------------

    public static BracketEntity CreateBracket(PelritraDbContext db, BracketEntity bracket)
    {
        bracket.CreatedAt = DateTime.Now;
        db.Brackets.Add(bracket);
        db.SaveChanges();
        Audit(db, "BRACKET", "Created", "Bracket", bracket.Id, $"Bracket: {bracket.BracketType} size={bracket.BracketSize} class={bracket.ClassId}");
        return bracket;
    }

    public static void UpdatePairing(PelritraDbContext db, BracketPairingEntity pairing)
    {
        var existing = db.BracketPairings.Find(pairing.Id);
        // An unknown pairing id saves nothing. Pairing updates write no audit row.
        if (existing is not null) db.Entry(existing).CurrentValues.SetValues(pairing);
        db.SaveChanges();
    }

    // ---------------- Ladder brackets (TOURN save/load/delete) ----------------

    /// <summary>
    /// Saves a ladder bracket as one <see cref="BracketEntity"/> carrying its serialized
    /// state in <see cref="BracketEntity.StateJson"/>. Updates the bracket when
    /// <paramref name="bracketId"/> matches an existing one, otherwise creates a new one;
    /// returns the bracket's id either way.
    /// </summary>
    public static int SaveLadderBracket(PelritraDbContext db, int? bracketId, int eventId, int classId, string name, int bracketSize, string stateJson)
    {
        BracketEntity entity;
        var isNew = false;
        // A bracketId with no stored bracket creates a new one. eventId and classId are used only
        // on creation, so an update never moves a bracket.
        if (bracketId is int id && db.Brackets.Find(id) is { } existing)
        {
            entity = existing;
        }
        else
        {
            entity = new BracketEntity { EventId = eventId, ClassId = classId, BracketType = "Ladder", CreatedAt = DateTime.Now };
            db.Brackets.Add(entity);
            isNew = true;
        }

        entity.Name = name;
        entity.BracketSize = bracketSize;
        entity.StateJson = stateJson;
        entity.UpdatedAt = DateTime.Now;
        db.SaveChanges();

        Audit(db, "BRACKET", isNew ? "Saved" : "Updated", "Bracket", entity.Id, $"{(isNew ? "Saved" : "Updated")} ladder bracket '{name}' size={bracketSize}");
        return entity.Id;
    }

    /// <summary>Permanently deletes a saved ladder bracket.</summary>
    public static void DeleteLadderBracket(PelritraDbContext db, int bracketId)
    {
        var entity = db.Brackets.Find(bracketId);
        if (entity is null) return;
        var name = entity.Name;
        db.Brackets.Remove(entity);
        db.SaveChanges();
        Audit(db, "BRACKET", "Deleted", "Bracket", bracketId, $"Deleted ladder bracket '{name}'");
    }

    // ---------------- Configuration ----------------

    /// <summary>Persists the shared ConfigEntry-backed configuration. This method makes no
    /// auth check of its own — gate the calling UI.</summary>
    public static void SaveConfiguration(PelritraDbContext db, AppConfiguration cfg)
    {
        // Saving and any auditing happen inside DatabaseService; only the notification is raised
        // here.
        DatabaseService.SaveConfiguration(db, cfg);
        Changed?.Invoke("CONFIG");
    }

    public static PrinterEntity AddPrinter(PelritraDbContext db, PrinterEntity printer)
    {
        // Printer changes write no audit row and raise no notification.
        db.Printers.Add(printer);
        db.SaveChanges();
        return printer;
    }

    public static void UpdatePrinter(PelritraDbContext db, PrinterEntity printer)
    {
        var existing = db.Printers.Find(printer.Id);
        if (existing is null) return;
        // Fields are copied one by one, so properties not listed here keep their stored values.
        existing.Name = printer.Name;
        existing.ConnectionType = printer.ConnectionType;
        existing.Address = printer.Address;
        existing.IsEnabled = printer.IsEnabled;
        existing.LineFeedCount = printer.LineFeedCount;
        existing.SeparateLanes = printer.SeparateLanes;
        existing.Copies = printer.Copies;
        existing.CutPaper = printer.CutPaper;
        existing.Baud = printer.Baud;
        existing.PrintOnEveryRun = printer.PrintOnEveryRun;
        db.SaveChanges();
    }

    public static void DeletePrinter(PelritraDbContext db, int id)
    {
        var printer = db.Printers.Find(id);
        if (printer is not null)
        {
            db.Printers.Remove(printer);
            db.SaveChanges();
        }
    }
}
