/*
 * Copies LANDAVEL drag-racing events, race classes and driver registrations into the local
 * database. GetDragRaceTypeIdAsync picks the race type, and the event and class lookups depend on
 * it. ImportEventAsync and RefreshEntriesAsync both fetch everything over HTTP first. They then
 * write inside one transaction, with ImportClassesCore run before ImportEntriesCore, because the
 * class map it returns (LANDAVEL class GUID → local class Id) decides which entries can be
 * registered. On failure they roll back, detach tracked entities and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using WelriLix.Data;

namespace WelriLix.Services
{
    public class LandavelSyncService
    {
        private readonly DatabaseService _db;
        private readonly LandavelApiClient _api;

        public event Action<string>? Log;

        public LandavelSyncService(DatabaseService db)
        {
            _db = db;
            _api = new LandavelApiClient();
        }

        /// <summary>
        /// Each progress message goes both to the app log and to any Log subscribers, so a window
        /// can show import progress alongside the log file.
        /// </summary>
        private void Report(string message)
        {
            AppLogger.Info("LandavelSync", message);
            Log?.Invoke(message);
        }

        /// <summary>
        /// A configured EffectiveRaceTypeId wins whenever it parses as a GUID. Otherwise all race
        /// types are fetched and the first one that is active, is a car type and has "drag"
        /// anywhere in its name (ignoring case, e.g. "Drag Racing") is used. The result is null
        /// when none match.
        /// </summary>
        public async Task<Guid?> GetDragRaceTypeIdAsync(CancellationToken ct = default)
        {
            if (Guid.TryParse(LandavelApiClient.EffectiveRaceTypeId, out var configured))
            {
                Report($"Using configured race type ID: {configured}");
                return configured;
            }

            var types = await _api.GetRaceTypesAsync(ct);
            var drag = types.FirstOrDefault(t =>
                t.IsActive && t.IsCar && t.Name.Contains("drag", StringComparison.OrdinalIgnoreCase));

            if (drag == null) Report("No matching Drag Racing race type found");
            else Report($"Using race type: '{drag.Name}' ({drag.Id})");
            return drag?.Id;
        }

        public async Task<List<LandavelEventListItem>> GetDragEventsAsync(CancellationToken ct = default)
        {
            var raceTypeId = await GetDragRaceTypeIdAsync(ct);
            // Without a race type this returns an empty list rather than asking the API for events
            // of every type.
            if (!raceTypeId.HasValue)
            {
                Report("Could not find Drag Racing race type in LANDAVEL API");
                return new List<LandavelEventListItem>();
            }
            return await _api.GetEventsAsync(raceTypeId, null, ct);
        }

        public async Task<List<LandavelRaceClass>> GetDragClassesAsync(CancellationToken ct = default)
        {
            var raceTypeId = await GetDragRaceTypeIdAsync(ct);
            // An empty class list here means an import syncs zero classes, and then every entry is
            // skipped for an unknown class.
            if (!raceTypeId.HasValue) return new List<LandavelRaceClass>();
            return await _api.GetRaceClassesByTypeAsync(raceTypeId.Value, ct);
        }

        public async Task<EventEntity> ImportEventAsync(LandavelEventListItem landavelEvent, CancellationToken ct = default)
        {
            Report($"Importing event: {landavelEvent.Name}...");

            // The HTTP fetches stay OUTSIDE the transaction so database locks
            // aren't held across network latency. Cache what we need first,
            // then go atomic on the writes only.
            var landavelDetail = await _api.GetEventAsync(landavelEvent.Id, ct);
            // A null detail or an event with no listed class IDs gives an empty list, which makes
            // the next step fall back to every active drag class.
            var eventClassIds = landavelDetail?.RaceClassIds ?? new List<Guid>();

            var allClasses = await GetDragClassesAsync(ct);
            // Example: the event lists two class GUIDs, so only those two of the fetched drag
            // classes are kept. A listed GUID that is not among the drag classes is silently
            // dropped.
            var eventClasses = eventClassIds.Count > 0
                ? allClasses.Where(c => eventClassIds.Contains(c.Id)).ToList()
                : allClasses.Where(c => c.IsActive).ToList();

            var entries = await _api.GetEventEntriesAsync(landavelEvent.Id, ct);

            // This is the last cancellation check. Once the transaction is open, the token is no
            // longer consulted.
            ct.ThrowIfCancellationRequested();

            var context = _db.GetContext();
            using var tx = context.Database.BeginTransaction();
            try
            {
                // The start and end times come as UTC offsets and are stored in the machine's
                // local time.
                var evt = _db.CreateEvent(
                    landavelEvent.Name,
                    landavelEvent.VenueName,
                    landavelEvent.StartUtc.LocalDateTime,
                    null);
                evt.EndDate = landavelEvent.EndUtc.LocalDateTime;
                // The publisher and RefreshEntriesAsync locate the LANDAVEL event by parsing this
                // exact prefix.
                evt.Notes = $"LANDAVEL Event ID: {landavelEvent.Id}";
                context.SaveChanges();

                // Classes must be mapped before entries, since ImportEntriesCore skips any entry
                // whose class GUID is missing from this map.
                var classMap = ImportClassesCore(eventClasses);
                Report($"Synced {classMap.Count} class(es)");

                var entryCount = ImportEntriesCore(evt.Id, entries, classMap);
                Report($"Imported {entryCount} driver registration(s)");

                tx.Commit();
                return evt;
            }
            catch (Exception apiEx)
            {
                // The rollback's own failure is swallowed so the rethrow below reports the
                // exception that caused it.
                try { tx.Rollback(); } catch { /* preserve original exception */ }
                AppLogger.Error("LandavelSync", $"ImportEventAsync failed for '{landavelEvent.Name}' — rolled back", apiEx);

                // Drop every tracked change from the shared context so it doesn't
                // keep entities the rollback removed.
                foreach (var entry in context.ChangeTracker.Entries().ToList())
                {
                    try { entry.State = EntityState.Detached; } catch { }
                }
                throw;
            }
        }

        // Public entry point for importing classes alone; ImportEventAsync
        // covers classes and entries in a single transaction.
        public async Task<Dictionary<Guid, int>> ImportClassesAsync(
            List<LandavelRaceClass>? landavelClasses = null,
            CancellationToken ct = default)
        {
            // With no list passed in, all drag classes for the race type are fetched. Unlike the
            // import paths, this call runs outside any transaction.
            landavelClasses ??= await GetDragClassesAsync(ct);
            ct.ThrowIfCancellationRequested();
            return ImportClassesCore(landavelClasses);
        }

        private Dictionary<Guid, int> ImportClassesCore(List<LandavelRaceClass> landavelClasses)
        {
            var classMap = new Dictionary<Guid, int>();
            // This snapshot is read once. Classes created in the loop are not added to it, so a
            // later LANDAVEL class in the same call whose name matches one just created makes a
            // second local class.
            var existingClasses = _db.GetClasses();

            foreach (var landavelClass in landavelClasses)
            {
                if (string.IsNullOrWhiteSpace(landavelClass.Name))
                {
                    AppLogger.Warning("LandavelSync", $"Skipping LANDAVEL class {landavelClass.Id} with empty name");
                    continue;
                }

                // Names match ignoring case, e.g. a local "DRAGSTER" matches LANDAVEL "Dragster".
                // The map then points at the existing local class, which is left unchanged.
                var existing = existingClasses.FirstOrDefault(c =>
                    c.Name.Equals(landavelClass.Name, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    classMap[landavelClass.Id] = existing.Id;
                }
                else
                {
                    var newClass = new ClassEntity
                    {
                        Name = landavelClass.Name,
                        TreeType = "03",
                        ClassIndex = "1"
                    };
                    _db.CreateClass(newClass);
                    classMap[landavelClass.Id] = newClass.Id;
                }
            }
            return classMap;
        }

        private int ImportEntriesCore(int localEventId, List<LandavelEventEntryPublic> entries, Dictionary<Guid, int> classMap)
        {
            int imported = 0;
            // Drivers created below are appended to this list. As a result, the same name and car
            // number appearing twice in one call creates one driver, and Register is called for
            // both entries.
            var existingDrivers = _db.GetDrivers();

            foreach (var entry in entries)
            {
                if (string.IsNullOrWhiteSpace(entry.DriverName))
                {
                    AppLogger.Debug("LandavelSync", "Skipping entry with empty driver name");
                    continue;
                }
                if (string.IsNullOrWhiteSpace(entry.CarNumber))
                {
                    AppLogger.Warning("LandavelSync", $"Skipping entry '{entry.DriverName}' ({entry.RaceClassName}) — no car number (required for registration)");
                    continue;
                }
                // Entries are checked in order: a driver name, then a car number, then a mapped
                // class. The first failing check skips the entry.
                if (!classMap.TryGetValue(entry.RaceClassId, out var localClassId))
                {
                    AppLogger.Debug("LandavelSync", $"Skipping entry for unknown class {entry.RaceClassId}: {entry.DriverName}");
                    continue;
                }

                // A match needs the name (ignoring case) and the exact car number. The same name
                // with a different number creates a new driver.
                var driver = existingDrivers.FirstOrDefault(d =>
                    d.Name.Equals(entry.DriverName, StringComparison.OrdinalIgnoreCase) &&
                    d.Number == entry.CarNumber);

                if (driver == null)
                {
                    // Vehicle and team names are stored in Custom3 and Custom6. An existing driver
                    // keeps its own ClassId, because the registration below carries the class.
                    driver = new DriverEntity
                    {
                        Name = entry.DriverName,
                        Number = entry.CarNumber,
                        ClassId = localClassId,
                        Custom3 = entry.VehicleName,
                        Custom6 = entry.TeamName
                    };
                    _db.CreateDriver(driver);
                    existingDrivers.Add(driver);
                }
                else
                {
                    if (!string.IsNullOrEmpty(entry.CarNumber) && driver.Number != entry.CarNumber)
                    {
                        driver.Number = entry.CarNumber;
                        _db.UpdateDriver(driver);
                    }
                }

                // The registration uses the mapped class for this entry and the driver's stored
                // DialIn. The count covers registered entries, not newly created drivers.
                _db.Register(localEventId, driver.Id, localClassId, driver.DialIn);
                imported++;
            }

            return imported;
        }

        public async Task<int> RefreshEntriesAsync(EventEntity localEvent, CancellationToken ct = default)
        {
            // Reads the trailer that ImportEventAsync wrote into Notes. An event without it
            // returns 0 before any network call.
            var landavelEventId = ParseLandavelEventId(localEvent.Notes);
            if (!landavelEventId.HasValue)
            {
                Report("No LANDAVEL Event ID found in event notes");
                return 0;
            }

            // Cache HTTP-fetched data outside the transaction so the DB locks
            // for the registration set aren't held across API latency — see
            // ImportEventAsync for the matching explanation.
            var landavelClasses = await GetDragClassesAsync(ct);
            var entries = await _api.GetEventEntriesAsync(landavelEventId.Value, ct);
            ct.ThrowIfCancellationRequested();

            var context = _db.GetContext();
            using var tx = context.Database.BeginTransaction();
            try
            {
                // Unlike ImportEventAsync, this maps every drag class of the race type, not just
                // the event's own. Any such class missing locally is created here.
                var classMap = ImportClassesCore(landavelClasses);
                var count = ImportEntriesCore(localEvent.Id, entries, classMap);
                tx.Commit();
                Report($"Refreshed {count} registration(s) from LANDAVEL");
                return count;
            }
            catch (Exception apiEx)
            {
                try { tx.Rollback(); } catch { /* preserve original exception */ }
                AppLogger.Error("LandavelSync", $"RefreshEntriesAsync failed for event {localEvent.Id} — rolled back", apiEx);

                // Same detach step as ImportEventAsync, so the shared context drops entities from
                // the rolled-back writes.
                foreach (var entry in context.ChangeTracker.Entries().ToList())
                {
                    try { entry.State = EntityState.Detached; } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// Only the first occurrence of the prefix counts, and it is matched ignoring case. Text
        /// after a 36-character GUID, such as "LANDAVEL Event ID: &lt;guid&gt; (imported)", is cut
        /// off before parsing.
        /// </summary>
        private static Guid? ParseLandavelEventId(string? notes)
        {
            if (string.IsNullOrEmpty(notes)) return null;
            var idx = notes.IndexOf("LANDAVEL Event ID: ", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            var rest = notes.Substring(idx + "LANDAVEL Event ID: ".Length).Trim();
            // The 36-character cut matches the parser in LandavelResultPublisher, so both read the
            // same Notes text the same way.
            if (rest.Length >= 36) rest = rest.Substring(0, 36);
            return Guid.TryParse(rest, out var g) ? g : null;
        }
    }
}
