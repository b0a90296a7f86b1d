using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using WelriLix.Branding;
using WelriLix.Models;
using WelriLix.Data.Api;
using WelriLix.Helpers;
using WelriLix.Services;

namespace WelriLix.Data
{
    /// <summary>
    /// SQLite-backed implementation of <see cref="IDataService"/>. Owns the EF Core
    /// <see cref="PelritraDbContext"/>, creates the <c>racd.db</c> file in the data
    /// directory on first launch if it doesn't exist yet, and exposes
    /// pre-race snapshot + restore helpers so operators can roll back a bad event.
    /// </summary>
    /// <remarks>
    /// Every public method on the interface is synchronous — all queries are
    /// local, so there's no need for async on the tower-room UI path.
    ///
    /// Filename migration: older builds wrote the database as <c>xlscore.db</c>.
    /// On first launch after the rebrand, any existing <c>xlscore.db</c> in the
    /// data directory is renamed to <c>racd.db</c> (WAL + SHM sidecar files
    /// included, and old-prefix backups renamed in place) so operators don't lose
    /// their timing history.
    /// </remarks>
    public class DatabaseService : IDataService, IDisposable
    {
        /// <summary>
        /// _db stays null until the first GetContext and again after ResetContext or Dispose. Every
        /// data method goes through GetContext, so the context reopens lazily.
        /// </summary>
        private readonly string _dataDirectory;
        private readonly string _dbPath;
        private readonly string _backupDir;
        private PelritraDbContext? _db;
        /// <summary>
        /// Kept here as well as on the context, so a context built later (after ResetContext or a
        /// restore) still stamps the same user.
        /// </summary>
        private string? _currentUser;

        // Legacy filename used before the product rebrand. Kept as constants so the one-time
        // migration below is easy to audit.
        private const string LegacyDbFileName = "xlscore.db";
        private const string CurrentDbFileName = "racd.db";
        private const string LegacyBackupPrefix = "xlscore_";
        /// <summary>
        /// Pruning and the legacy rename both match on prefix + "*.db". Backups written under any
        /// other prefix are neither counted toward retention nor deleted.
        /// </summary>
        private const string CurrentBackupPrefix = "racd_";

        /// <summary>How many backup files to retain — see <see cref="PruneOldBackups"/>.</summary>
        private const int BackupRetainCount = 10;

        /// <summary>Absolute path of the SQLite file.</summary>
        public string DatabasePath => _dbPath;

        /// <summary>Absolute path of the backup directory.</summary>
        public string BackupDirectory => _backupDir;

        /// <param name="dataDirectory">
        /// Directory that holds <c>racd.db</c> and the <c>backups/</c>
        /// subdirectory.
        /// </param>
        public DatabaseService(string dataDirectory)
        {
            // Only paths are computed here. No file or directory is touched until Initialize or
            // CreateBackup.
            _dataDirectory = dataDirectory;
            _dbPath = Path.Combine(dataDirectory, CurrentDbFileName);
            _backupDir = Path.Combine(dataDirectory, "backups");
        }

        /// <summary>
        /// Persistent context for the DatabaseService. Lazy — created on first
        /// use, after which this hands back the same context until
        /// <see cref="ResetContext"/> or <see cref="Dispose"/> is called.
        /// </summary>
        public PelritraDbContext GetContext()
        {
            if (_db == null)
            {
                _db = new PelritraDbContext(_dbPath);
                // Copied at creation so audit stamps carry over when the context is rebuilt.
                _db.CurrentUser = _currentUser;
            }
            return _db;
        }

        /// <summary>
        /// Drop the current context so the next <see cref="GetContext"/>
        /// call reopens against the same file. Used after a restore completes;
        /// callers should not hold on to an <see cref="PelritraDbContext"/> across this call.
        /// </summary>
        public void ResetContext()
        {
            // A dispose failure is only logged. _db is cleared either way, so the next GetContext
            // always builds a fresh context.
            try { _db?.Dispose(); }
            catch (Exception ex) { AppLogger.Debug("Database", "ResetContext dispose failed: " + ex.Message); }
            _db = null;
        }

        /// <summary>
        /// Boot-time setup:
        ///   1. Migrate a legacy <c>xlscore.db</c> → <c>racd.db</c> (one-time, silent).
        ///   2. Creates the database with the current schema if it doesn't already exist,
        ///      and enables WAL and foreign keys.
        ///   3. Takes an automatic backup on every launch when a database already
        ///      exists — that gives us a free pre-event snapshot with no extra UI.
        ///   4. Applies the non-destructive schema migrations.
        ///   5. Seeds the default DQ reason list and the built-in roles + admin user.
        /// </summary>
        public void Initialize()
        {
            // Must run before the File.Exists check below. A renamed legacy file then counts as an
            // existing database and gets the startup backup, instead of being treated as a fresh
            // install.
            MigrateLegacyFilenames();

            // Sampled before GetContext and EnsureCreated, because EnsureCreated creates the file.
            // Checked afterwards, it would always be true, and a brand-new empty database would
            // get a startup backup.
            bool existed = File.Exists(_dbPath);
            var db = GetContext();
            // EnsureCreated builds the full current model only when the database does not exist
            // yet. Against an existing file it adds nothing, which is why MigrateSchema runs
            // below.
            db.Database.EnsureCreated();

            // SQLite tuning — WAL keeps readers from stalling while the tower UI
            // is writing; foreign_keys is asserted explicitly.
            db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
            // journal_mode=WAL is recorded in the database file and sticks across later opens.
            // foreign_keys is a per-connection setting in SQLite.
            db.Database.ExecuteSqlRaw("PRAGMA foreign_keys=ON;");

            // Auto-backup on every launch if the DB already existed — captures
            // the pre-event state for the "Restore" escape hatch.
            // Silent failure is acceptable here: a missing backup on startup is
            // far less risky than refusing to boot.
            if (existed)
            {
                // Placed before MigrateSchema, so the snapshot holds the schema as it was before
                // any column or table is added. CreateBackup reports failure as a null return
                // rather than throwing, so boot carries on.
                TryCreateBackup("startup", logOnSuccess: true);
            }

            // Non-destructive schema migrations — bring older databases up to the
            // current schema, preserving existing data. A failed migration throws
            // into the boot path.
            MigrateSchema(db);

            // Seeding comes after MigrateSchema. On an older database, DqReasons, Roles, Users and
            // RolePermissions may only exist once the CREATE TABLE statements there have run.
            SeedDefaultDqReasons(db);
            SeedDefaultRolesAndAdmin(db);
        }

        /// <summary>
        /// Hardcoded role + default-admin seed. Runs on every boot but is
        /// idempotent — it only fills in what's missing, so it never clobbers
        /// a changed password or a hand-edited permission set, and new screen
        /// keys added here extend the built-in roles' permission sets automatically.
        /// </summary>
        private static void SeedDefaultRolesAndAdmin(PelritraDbContext db)
        {
            // Adding a screen key to a list here grants it to that role on the next boot. Removing
            // one revokes nothing on existing databases, because only missing keys are ever added.
            var seed = new (string name, string description, string[] screens)[]
            {
                (BuiltInRoles.SystemAdmin, "Full access to every screen and the user-management area.",
                    new[] { "RunEvent", "RaceControl", "Staging", "Announcer", "ClassDriver", "DVR",
                            "Practice", "Qualify", "Ladder", "NoLadder", "ChicagoShootout", "Settings", "AlignSensor",
                            "Tools", "Event", "PreRegistration", "PrinterSetup", "ScoreboardControl",
                            "Utilities", "RunHistory", "Reports", "LiveTimingSetup" }),
                (BuiltInRoles.RaceControl, "Tower operator — sees only the Race Control screen.",
                    new[] { "RaceControl" }),
                (BuiltInRoles.Announcer, "Booth announcer — sees only the Announcer screen.",
                    new[] { "Announcer" }),
                (BuiltInRoles.DataEntry, "Registration / data entry — drivers, classes, events, and the run-event overview.",
                    new[] { "RunEvent", "ClassDriver", "DVR", "Event", "PreRegistration" }),
            };

            // Names match ignoring case, so a row named "system admin" counts as the built-in role
            // and no duplicate is added. Role names must be unique ignoring case: two such rows
            // make ToDictionary throw and abort boot.
            var roles = db.Roles.ToDictionary(r => r.Name, r => r, StringComparer.OrdinalIgnoreCase);
            foreach (var (name, description, screens) in seed)
            {
                if (roles.TryGetValue(name, out var role))
                {
                    // Existing built-in role: only ever add missing screens,
                    // never revoke — operators may have hand-granted extras
                    // through the UI, and those must survive a restart.
                    var have = db.RolePermissions.Where(p => p.RoleId == role.Id)
                        .Select(p => p.ScreenKey).ToHashSet();
                    foreach (var key in screens)
                    {
                        if (!have.Contains(key))
                            db.RolePermissions.Add(new RolePermissionEntity { RoleId = role.Id, ScreenKey = key });
                    }
                }
                else
                {
                    role = new RoleEntity { Name = name, Description = description, IsBuiltIn = true };
                    db.Roles.Add(role);
                    // Saved before the permissions are added so the new role has its
                    // database-generated Id. Without this, each permission's RoleId would be 0.
                    db.SaveChanges();
                    foreach (var key in screens)
                        db.RolePermissions.Add(new RolePermissionEntity { RoleId = role.Id, ScreenKey = key });
                }
            }
            // A single save covers the permission rows added for every existing role.
            db.SaveChanges();

            // Fires only when the Users table is completely empty: a fresh database, or one where
            // every user was deleted. Any user row, active or not, blocks it.
            if (!db.Users.Any())
            {
                // The role is sure to exist here, because the loop above just saved it if it was
                // missing.
                var sysAdmin = db.Roles.First(r => r.Name == BuiltInRoles.SystemAdmin);
                db.Users.Add(new UserEntity
                {
                    Username = "admin",
                    DisplayName = "Administrator",
                    PasswordHash = PasswordHasher.Hash("changeme"),
                    RoleId = sysAdmin.Id,
                    IsActive = true,
                    IsBuiltIn = true,
                    MustChangePassword = true,
                    CreatedAt = DateTime.Now,
                });
                db.SaveChanges();
                AppLogger.Info("Auth", "Seeded default admin user (admin) — must change at first login");
            }
        }

        private static void SeedDefaultDqReasons(PelritraDbContext db)
        {
            // Seeds only an empty table. Once an operator has rows, the defaults never return,
            // unless every row is deleted, in which case all seven come back on the next boot.
            if (db.DqReasons.Any()) return;
            var defaults = new[]
            {
                "Crossed centerline",
                "Failed weight",
                "Failed tech inspection",
                "Unsafe equipment",
                "Driver disqualified",
                "Failed to stage",
                "Other",
            };
            // DisplayOrder follows array position, 0 to 6, so "Other" sorts last.
            for (int i = 0; i < defaults.Length; i++)
                db.DqReasons.Add(new DqReasonEntity { Text = defaults[i], DisplayOrder = i, IsActive = true });
            db.SaveChanges();
        }

        // ═══════════════════════════════════════════════════════════
        // BACKUP / RESTORE
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Snapshot the live database to
        /// <c>data\backups\racd_YYYYMMDD_HHmmss_{reason}.db</c> using SQLite's
        /// Online Backup API so the copy is consistent even if another
        /// connection is mid-write. Returns the absolute path of the backup
        /// file on success, or <c>null</c> if the source DB wasn't found or the
        /// backup failed.
        /// </summary>
        /// <param name="reason">
        /// Short tag that shows up in the filename — e.g. <c>"pre-event"</c>,
        /// <c>"startup"</c>. Characters other than letters, digits, dashes and
        /// underscores are replaced.
        /// </param>
        /// <param name="keepPath">A backup that pruning leaves in place, such as the one being restored.</param>
        /// <returns>The backup's full path on success, or null.</returns>
        public string? CreateBackup(string reason, string? keepPath = null)
        {
            if (!File.Exists(_dbPath))
            {
                AppLogger.Warning("Database", $"CreateBackup('{reason}') skipped — source DB not found at {_dbPath}");
                return null;
            }

            try
            {
                Directory.CreateDirectory(_backupDir);
                // Local time to the second, fixed width and zero-padded, so ordinal name order
                // equals time order. Example name: racd_<yyyyMMdd>_<HHmmss>_startup.db.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // A null reason throws inside this try and ends as a logged failure with a null
                // return.
                string safeReason = Sanitize(reason);
                string backupName = $"{CurrentBackupPrefix}{stamp}_{safeReason}.db";
                string backupPath = Path.Combine(_backupDir, backupName);

                // This is the EF context's own connection. It is left open and not disposed here
                // because it belongs to the context.
                SqliteConnection? sourceConn = null;
                try
                {
                    // A FULL checkpoint copies committed WAL frames into the main file first. The
                    // backup reads through this same connection, so it sees those pages either
                    // way.
                    GetContext().Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(FULL);");
                }
                catch (Exception ex)
                {
                    // Checkpoint failure isn't fatal — the online backup below still
                    // produces a consistent copy.
                    AppLogger.Debug("Database", "WAL checkpoint before backup failed: " + ex.Message);
                }

                sourceConn = (SqliteConnection)GetContext().Database.GetDbConnection();
                // Opened by hand when EF had it closed. EF then leaves it open rather than closing
                // it after its next command.
                if (sourceConn.State != ConnectionState.Open) sourceConn.Open();

                // SQLite creates the backup file when this connection opens.
                using (var destConn = new SqliteConnection($"Data Source={backupPath}"))
                {
                    destConn.Open();
                    // Online Backup copies the database page-by-page without holding a
                    // long write lock.
                    sourceConn.BackupDatabase(destConn);
                }

                // Pruning runs only after a successful copy, so a failed backup never deletes
                // older ones. The new file counts toward the ten kept.
                PruneOldBackups(keepPath);
                AppLogger.Info("Database", $"Backup created ({reason}): {backupPath}");
                return backupPath;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Database", $"CreateBackup('{reason}') failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Restore the live database from a previously-created backup file.
        /// Takes a "pre-restore" backup first, overwrites the current <c>.db</c>
        /// with the backup's contents using SQLite's Online Backup API, then
        /// drops the context via <see cref="ResetContext"/> so the next read sees
        /// the restored state. Also writes an audit row tagging the restore so
        /// operators can see after the fact that a restore happened.
        /// </summary>
        /// <param name="backupPath">Full path to a <c>racd_*.db</c> file on disk.</param>
        public bool RestoreFromBackup(string backupPath)
        {
            // An empty or whitespace path, or a missing file, returns false before any backup or
            // write happens.
            if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
            {
                AppLogger.Warning("Database", $"RestoreFromBackup skipped — backup not found: {backupPath}");
                return false;
            }

            try
            {
                // The return value is ignored, so a failed pre-restore backup does not stop the
                // restore. Its prune leaves the chosen backup in place, even when it is the oldest.
                CreateBackup("pre-restore", Path.GetFullPath(backupPath));
                // The live context's connection is the destination, so the restored pages land in
                // racd.db through the same handle EF uses.
                var destConn = (SqliteConnection)GetContext().Database.GetDbConnection();
                if (destConn.State != ConnectionState.Open) destConn.Open();

                try
                {
                    // A TRUNCATE checkpoint folds the WAL into the main file and empties it before
                    // the pages are overwritten. A failure is only logged and the restore goes on.
                    GetContext().Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);");
                }
                catch (Exception ex)
                {
                    AppLogger.Debug("Database", "WAL truncate before restore failed: " + ex.Message);
                }

                // Mode=ReadOnly: the chosen backup file is read and never changed by the restore.
                using (var sourceConn = new SqliteConnection($"Data Source={backupPath};Mode=ReadOnly"))
                {
                    sourceConn.Open();
                    sourceConn.BackupDatabase(destConn);
                }

                // Re-create the EF context so any cached in-memory state from the
                // pre-restore DB is discarded.
                ResetContext();

                // Written after the copy, so the row survives in the restored data. An audit row
                // written before the copy would be overwritten by the backup's pages. After
                // ResetContext it goes through a fresh context.
                Audit("SYS", "Restored", "Database", null,
                    $"Restored from {Path.GetFileName(backupPath)}");
                AppLogger.Info("Database", $"Database restored from {backupPath}");
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Database", $"RestoreFromBackup('{backupPath}') failed", ex);
                return false;
            }
        }

        // ═══════════════════════════════════════════════════════════
        // MIGRATIONS (pre-rebrand filename + backups)
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Rename a legacy <c>xlscore.db</c> (and its WAL/SHM sidecars plus any
        /// matching backups) to the current <c>racd.db</c> naming the first time
        /// a post-rebrand build launches against an existing data folder.
        ///
        /// After the rename there's no <c>xlscore.db</c> left in the folder, so
        /// the move is a no-op on every subsequent boot.
        ///
        /// Intentionally silent: no user-facing prompt.
        /// </summary>
        private void MigrateLegacyFilenames()
        {
            try
            {
                // The sidecar names follow SQLite's convention of appending -wal and -shm to the
                // database path. They must move with the main file, or committed pages still in
                // the WAL would not be seen under the new name.
                string legacyDbPath = Path.Combine(_dataDirectory, LegacyDbFileName);
                string legacyWal    = legacyDbPath + "-wal";
                string legacyShm    = legacyDbPath + "-shm";

                // No legacy DB → nothing to do. (Already migrated, or fresh install.)
                if (!File.Exists(legacyDbPath))
                {
                    return;
                }

                // If BOTH exist, something odd happened (partial migration, or a fresh
                // install on top of an old folder). Do NOT overwrite — operator keeps
                // their DB and we log the conflict so support can diagnose it.
                if (File.Exists(_dbPath))
                {
                    AppLogger.Warning("Database",
                        $"Both legacy '{LegacyDbFileName}' and current '{CurrentDbFileName}' exist in {_dataDirectory}. " +
                        $"Skipping auto-migration — leaving both files in place. Resolve manually if needed.");
                    return;
                }

                AppLogger.Info("Database", $"Migrating legacy {LegacyDbFileName} → {CurrentDbFileName} in {_dataDirectory}");

                // The main file moves first. If that fails, nothing has moved and the outer catch
                // logs it. A failed sidecar move after this point leaves racd.db in place with
                // that sidecar still under the old name.
                File.Move(legacyDbPath, _dbPath);
                if (File.Exists(legacyWal)) File.Move(legacyWal, _dbPath + "-wal");
                if (File.Exists(legacyShm)) File.Move(legacyShm, _dbPath + "-shm");

                // Rename any backups with the old prefix to match the new one — keeps the
                // "retain newest N" ordering consistent (string sort by name).
                if (Directory.Exists(_backupDir))
                {
                    int migrated = 0;
                    // Only legacy-prefixed files are matched. PruneOldBackups filters on the
                    // current prefix alone, so unrenamed legacy backups are never counted or
                    // deleted by it.
                    foreach (var file in Directory.EnumerateFiles(_backupDir, LegacyBackupPrefix + "*.db"))
                    {
                        try
                        {
                            string name = Path.GetFileName(file);
                            // The prefix swap keeps the stamp and the reason:
                            // xlscore_<stamp>_startup.db becomes racd_<stamp>_startup.db.
                            string renamed = CurrentBackupPrefix + name.Substring(LegacyBackupPrefix.Length);
                            string dest = Path.Combine(_backupDir, renamed);
                            // When the new name is already taken, the legacy file keeps its old
                            // name and nothing is overwritten.
                            if (!File.Exists(dest))
                            {
                                File.Move(file, dest);
                                migrated++;
                            }
                        }
                        catch (Exception bex)
                        {
                            // Caught per file, so one locked backup does not stop the rest and
                            // does not undo the database rename above.
                            AppLogger.Warning("Database", $"Failed to rename backup {file}", bex);
                        }
                    }
                    if (migrated > 0)
                        AppLogger.Info("Database", $"Renamed {migrated} legacy backup file(s)");
                }

                AppLogger.Info("Database", "Legacy filename migration complete");
            }
            catch (Exception ex)
            {
                // Swallowed so boot continues. If the move did not produce racd.db, EnsureCreated
                // in Initialize then builds an empty one. From then on the both-exist branch
                // leaves the two files side by side.
                AppLogger.Error("Database", "Legacy filename migration failed — you may need to rename 'xlscore.db' to 'racd.db' manually", ex);
            }
        }

        /// <summary>
        /// Attempt a startup backup without letting a backup failure abort
        /// boot — logging it is sufficient since the user can still work without one.
        /// </summary>
        private void TryCreateBackup(string reason, bool logOnSuccess)
        {
            var result = CreateBackup(reason);
            // The warning fires only on a null result and only when the flag is true, which is how
            // Initialize calls it. CreateBackup has already logged its own error.
            if (result == null && logOnSuccess)
                AppLogger.Warning("Database", "Startup backup failed — proceeding without a pre-migration snapshot");
        }

        /// <summary>
        /// Keep only the newest <see cref="BackupRetainCount"/> backup files so the
        /// <c>backups/</c> folder doesn't grow forever. Operates on file names, which
        /// sort lexicographically as timestamps thanks to <c>yyyyMMdd_HHmmss</c>.
        /// </summary>
        private void PruneOldBackups(string? keepPath = null)
        {
            try
            {
                if (!Directory.Exists(_backupDir)) return;
                // Startup, pre-restore and any other backups share one pool of ten. Other files in
                // the folder are ignored, and so is keepPath, the backup a restore reads from.
                var files = Directory.EnumerateFiles(_backupDir, CurrentBackupPrefix + "*.db")
                    .Where(f => !string.Equals(Path.GetFullPath(f), keepPath, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal)
                    .ToList();

                // Example: with 12 matching files, the 10 newest names are kept and the 2 oldest
                // deleted. With 10 or fewer, nothing is deleted. Two backups stamped in the same
                // second sort by their reason text.
                var toDelete = files.Skip(BackupRetainCount).ToList();
                foreach (var file in toDelete)
                {
                    // A file that cannot be deleted is logged and skipped. It stays and is tried
                    // again on the next prune.
                    try { File.Delete(file); }
                    catch (Exception ex) { AppLogger.Warning("Database", $"Failed to prune old backup {file}", ex); }
                }
                if (toDelete.Count > 0)
                    AppLogger.Debug("Database", $"Pruned {toDelete.Count} old backup(s), retaining newest {BackupRetainCount}");
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Database", "PruneOldBackups failed", ex);
            }
        }

        /// <summary>Filesystem-safe backup tag segment: letters, digits, dashes, underscores.</summary>
        private static string Sanitize(string reason)
        {
            var sb = new StringBuilder(reason.Length);
            foreach (char c in reason)
            {
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
                // Example: "pre event/1" becomes "pre_event_1".
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
                else sb.Append('_');
            }
            // Every input character yields one output character, so only an empty reason gets
            // here. "" gives "manual", while "  " gives "__".
            return sb.Length == 0 ? "manual" : sb.ToString();
        }

        /// <summary>
        /// Non-destructive schema update: bring an existing database up to the
        /// current schema, preserving every row.
        ///
        /// Each add-column statement tolerates an already-applied
        /// <c>duplicate column</c> error on its own, and the whole script runs
        /// inside one transaction with explicit rollback on unexpected errors —
        /// so a statement that fails midway leaves the database untouched rather
        /// than half-updated. A failed migration is rethrown to the boot path.
        /// </summary>
        private static void MigrateSchema(PelritraDbContext db)
        {
            // Columns added over time. SQLite has no "ADD COLUMN IF NOT EXISTS",
            // so duplicate-column errors are expected for already-migrated databases.
            var columnChanges = new[]
            {
                "ALTER TABLE Drivers ADD COLUMN PhotoPath TEXT",
                "ALTER TABLE Printers ADD COLUMN CutPaper INTEGER NOT NULL DEFAULT 1",
                "ALTER TABLE Printers ADD COLUMN Baud INTEGER NOT NULL DEFAULT 9600",
                "ALTER TABLE Printers ADD COLUMN PrintOnEveryRun INTEGER NOT NULL DEFAULT 1",
                "ALTER TABLE Brackets ADD COLUMN Name TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE Brackets ADD COLUMN StateJson TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE Brackets ADD COLUMN UpdatedAt TEXT NOT NULL DEFAULT '0001-01-01 00:00:00'",
                "ALTER TABLE Results ADD COLUMN Comment TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE Results ADD COLUMN CarNumber TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE Results ADD COLUMN IsDisqualified INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE Results ADD COLUMN DqReason TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE Results ADD COLUMN DqAt TEXT",
                "ALTER TABLE Registrations ADD COLUMN QualifyingRankOverride INTEGER",
                "ALTER TABLE Registrations ADD COLUMN QualifyingRankNote TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE Classes ADD COLUMN RaceLength INTEGER NOT NULL DEFAULT 1320",
                "ALTER TABLE Classes ADD COLUMN Crosstalk INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE Events ADD COLUMN IsArchived INTEGER NOT NULL DEFAULT 0",
                // Per-class bracket length for Chicago (no-ladder) events.
                "ALTER TABLE Classes ADD COLUMN ChicagoRounds INTEGER NOT NULL DEFAULT 3",
                // Cloud event key linked to a console-created event. Empty = local-only.
                "ALTER TABLE Events ADD COLUMN CloudEventId TEXT NOT NULL DEFAULT ''",
                // ── Online registration ──
                "ALTER TABLE Events ADD COLUMN AllowOnlineRegistration INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE Events ADD COLUMN RegistrationOpensAt TEXT",
                "ALTER TABLE Events ADD COLUMN RegistrationClosesAt TEXT",
                "ALTER TABLE Events ADD COLUMN EntryLimit INTEGER",
                "ALTER TABLE Events ADD COLUMN PerClassEntryLimit INTEGER",
                "ALTER TABLE Events ADD COLUMN RegistrationClassIds TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE Events ADD COLUMN ShowEntryList INTEGER NOT NULL DEFAULT 1",
                "ALTER TABLE Events ADD COLUMN RegistrationFieldsJson TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE Events ADD COLUMN RegistrationLive INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE Events ADD COLUMN RegistrationUrl TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE Events ADD COLUMN RegistrationNotice TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE Events ADD COLUMN CloudPublishedAtUtc TEXT",
                "ALTER TABLE Registrations ADD COLUMN PreRegistrationId INTEGER"
            };

            // CREATE TABLE IF NOT EXISTS for tables added over time. These are
            // no-ops against databases that already have them.
            var tableDefinitions = new[]
            {
                // Printer configuration — multiple printers, each with its own
                // connection type and physical-paper settings.
                @"CREATE TABLE IF NOT EXISTS Printers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL DEFAULT '',
                    ConnectionType TEXT NOT NULL DEFAULT 'USB',
                    Address TEXT NOT NULL DEFAULT '',
                    IsEnabled INTEGER NOT NULL DEFAULT 1,
                    LineFeedCount INTEGER NOT NULL DEFAULT 3,
                    SeparateLanes INTEGER NOT NULL DEFAULT 0,
                    Copies INTEGER NOT NULL DEFAULT 1,
                    CutPaper INTEGER NOT NULL DEFAULT 1,
                    Baud INTEGER NOT NULL DEFAULT 9600
                )",
                // DQ reason list.
                @"CREATE TABLE IF NOT EXISTS DqReasons (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Text TEXT NOT NULL DEFAULT '',
                    DisplayOrder INTEGER NOT NULL DEFAULT 0,
                    IsActive INTEGER NOT NULL DEFAULT 1
                )",
                // Roles + users — login and per-screen permissions.
                @"CREATE TABLE IF NOT EXISTS Roles (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL DEFAULT '',
                    Description TEXT NOT NULL DEFAULT '',
                    IsBuiltIn INTEGER NOT NULL DEFAULT 0
                )",
                @"CREATE TABLE IF NOT EXISTS Users (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Username TEXT NOT NULL DEFAULT '',
                    DisplayName TEXT NOT NULL DEFAULT '',
                    PasswordHash TEXT NOT NULL DEFAULT '',
                    RoleId INTEGER NOT NULL,
                    IsActive INTEGER NOT NULL DEFAULT 1,
                    MustChangePassword INTEGER NOT NULL DEFAULT 0,
                    IsBuiltIn INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL DEFAULT '0001-01-01 00:00:00',
                    LastLoginAt TEXT
                )",
                @"CREATE TABLE IF NOT EXISTS RolePermissions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    RoleId INTEGER NOT NULL,
                    ScreenKey TEXT NOT NULL DEFAULT ''
                )",
                // Online pre-registrations — queued here and promoted one by one
                // to an ordinary Registration on the event.
                @"CREATE TABLE IF NOT EXISTS PreRegistrations (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CloudRegistrationId TEXT NOT NULL,
                    EventId INTEGER NOT NULL,
                    ClientEventId TEXT NOT NULL DEFAULT '',
                    ConfirmationCode TEXT NOT NULL DEFAULT '',
                    FirstName TEXT NOT NULL DEFAULT '',
                    LastName TEXT NOT NULL DEFAULT '',
                    City TEXT NOT NULL DEFAULT '',
                    State TEXT NOT NULL DEFAULT '',
                    VehicleNumber TEXT NOT NULL DEFAULT '',
                    ClassCode TEXT NOT NULL DEFAULT '',
                    ClassName TEXT NOT NULL DEFAULT '',
                    ClassId INTEGER,
                    Email TEXT NOT NULL DEFAULT '',
                    Phone TEXT NOT NULL DEFAULT '',
                    ExtrasJson TEXT NOT NULL DEFAULT '',
                    SubmittedAt TEXT NOT NULL DEFAULT '0001-01-01 00:00:00',
                    ReceivedAt TEXT NOT NULL DEFAULT '0001-01-01 00:00:00',
                    AckedAtUtc TEXT,
                    PromotedRegistrationId INTEGER,
                    PromotedDriverId INTEGER,
                    PromotedAt TEXT,
                    IsRejected INTEGER NOT NULL DEFAULT 0,
                    RejectReason TEXT NOT NULL DEFAULT '',
                    Notes TEXT NOT NULL DEFAULT ''
                )",
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_PreRegistrations_CloudRegistrationId ON PreRegistrations (CloudRegistrationId)",
                "CREATE INDEX IF NOT EXISTS IX_PreRegistrations_ConfirmationCode ON PreRegistrations (ConfirmationCode)",
                "CREATE INDEX IF NOT EXISTS IX_PreRegistrations_EventId_PromotedRegistrationId ON PreRegistrations (EventId, PromotedRegistrationId)"
            };

            // One transaction for the whole script, so a crash or unexpected error
            // rolls everything back instead of leaving the schema half-updated.
            // Duplicate-column errors from a previously-applied column add are
            // tolerated in place (inner try/catch), not treated as a failure.
            using (var tx = db.Database.BeginTransaction())
            {
                try
                {
                    // IF NOT EXISTS makes these no-ops when the table or index is already there.
                    // They run first, so a table added over time exists before its column adds.
                    // An existing table keeps its shape, so new columns for it must still go
                    // through the ALTER list.
                    foreach (var sql in tableDefinitions)
                    {
                        db.Database.ExecuteSqlRaw(sql);
                    }

                    // SQLite refuses ADD COLUMN with NOT NULL unless a non-null default is given,
                    // which is why every NOT NULL column above carries one. Existing rows receive
                    // that default.
                    foreach (var sql in columnChanges)
                    {
                        // The filter matches the message text only. Any other SqliteException,
                        // such as a missing table, reaches the outer catch and the whole script
                        // rolls back. SQLite undoes only the failed statement, so the transaction
                        // stays usable after a tolerated duplicate-column error.
                        try { db.Database.ExecuteSqlRaw(sql); }
                        catch (Microsoft.Data.Sqlite.SqliteException ex) when (
                            ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase))
                        {
                            // Already applied — expected after the first run.
                        }
                    }

                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Nothing is partially applied: roll back and rethrow to the boot path.
                    try { tx.Rollback(); } catch { /* best effort */ }
                    AppLogger.Error("Database", "Schema migration failed — rolled back", ex);
                    // Initialize has no catch around MigrateSchema, so this stops boot. By then
                    // the startup backup, if any, has already been taken.
                    throw;
                }
            }
        }

        // ---- Events -----------------------------------------------

        public List<EventEntity> GetEvents() => DataReads.Events(GetContext());

        public EventEntity GetActiveEvent() => DataReads.ActiveEvent(GetContext());

        public EventEntity GetEvent(int id) => DataReads.Event(GetContext(), id);

        public EventEntity CreateEvent(string name, string venue, DateTime startDate, DateTime? endDate = null)
            => DataWrites.CreateEvent(GetContext(), name, venue, startDate, endDate);

        public void DeleteEvent(int eventId) => DataWrites.DeleteEvent(GetContext(), eventId);

        public void SetActiveEvent(int eventId) => DataWrites.SetActiveEvent(GetContext(), eventId);

        public void ArchiveEvent(int eventId) => DataWrites.ArchiveEvent(GetContext(), eventId);

        public void UnarchiveEvent(int eventId) => DataWrites.UnarchiveEvent(GetContext(), eventId);

        // ---- Classes ----------------------------------------------

        public List<ClassEntity> GetClasses() => DataReads.Classes(GetContext());

        public ClassEntity GetClass(int id) => DataReads.Class(GetContext(), id);

        public ClassEntity CreateClass(ClassEntity cls) => DataWrites.CreateClass(GetContext(), cls);

        public void UpdateClass(ClassEntity cls) => DataWrites.UpdateClass(GetContext(), cls);

        public void DeleteClass(int id) => DataWrites.DeleteClass(GetContext(), id);

        public int SetRaceLengthForAllClasses(int raceLength)
            => DataWrites.SetRaceLengthForAllClasses(GetContext(), raceLength);

        // ---- Drivers ----------------------------------------------

        public List<DriverEntity> GetDrivers() => DataReads.Drivers(GetContext());

        public List<DriverEntity> GetDriversByClass(int classId) => DataReads.DriversByClass(GetContext(), classId);

        public DriverEntity GetDriver(int id) => DataReads.Driver(GetContext(), id);

        public DriverEntity FindDriverByLandavel(string membershipNumber)
            => DataReads.DriverByLandavel(GetContext(), membershipNumber);

        public DriverEntity CreateDriver(DriverEntity driver) => DataWrites.CreateDriver(GetContext(), driver);

        public void UpdateDriver(DriverEntity driver) => DataWrites.UpdateDriver(GetContext(), driver);

        public void DeleteDriver(int id) => DataWrites.DeleteDriver(GetContext(), id);

        // ---- Registrations ----------------------------------------

        public List<RegistrationEntity> GetRegistrations(int eventId) => DataReads.Registrations(GetContext(), eventId);

        public int RegisterMany(int eventId, int classId, IReadOnlyList<(int, decimal)> entries)
            => DataWrites.RegisterMany(GetContext(), eventId, classId, entries);

        public RegistrationEntity Register(int eventId, int driverId, int classId, decimal dialIn)
            => DataWrites.Register(GetContext(), eventId, driverId, classId, dialIn);

        public void Unregister(int registrationId) => DataWrites.Unregister(GetContext(), registrationId);

        public EventEntity SaveEventRegistrationSettings(EventEntity settings)
            => DataWrites.SaveEventRegistrationSettings(GetContext(), settings);

        public void SetEventCloudPublishState(int eventId, string cloudEventId, bool live, string url, string notice, DateTime? publishedAtUtc)
            => DataWrites.SetEventCloudPublishState(GetContext(), eventId, cloudEventId, live, url, notice, publishedAtUtc);

        // ---- Pre-registrations ------------------------------------

        public List<PreRegistrationEntity> GetPreRegistrations(int? eventId = null, bool pendingOnly = false)
            => DataReads.PreRegistrations(GetContext(), eventId, pendingOnly);

        public PreRegistrationEntity GetPreRegistration(int id) => DataReads.PreRegistration(GetContext(), id);

        public bool AddPreRegistration(PreRegistrationEntity entry) => DataWrites.AddPreRegistration(GetContext(), entry);

        public List<Guid> GetUnackedPreRegistrationIds() => DataReads.UnackedPreRegistrationIds(GetContext());

        public int MarkPreRegistrationsAcked(IReadOnlyList<Guid> cloudRegistrationIds)
            => DataWrites.MarkPreRegistrationsAcked(GetContext(), cloudRegistrationIds);

        public RegistrationEntity PromotePreRegistration(int preRegistrationId, int classId, decimal dialIn, int? driverId = null)
            => DataWrites.PromotePreRegistration(GetContext(), preRegistrationId, classId, dialIn, driverId);

        public void RejectPreRegistration(int preRegistrationId, string reason)
            => DataWrites.RejectPreRegistration(GetContext(), preRegistrationId, reason);

        // ---- Results ----------------------------------------------

        public List<ResultEntity> GetResults(int eventId, string? mode = null, int? classId = null, bool includeDisqualified = false)
            => DataReads.Results(GetContext(), eventId, mode, classId, includeDisqualified);

        public List<ResultEntity> GetDriverResults(int driverId, int? eventId = null)
            => DataReads.DriverResults(GetContext(), driverId, eventId);

        public List<(ResultEntity, ResultEntity)> GetRunHistory(int? eventId = null, DateTime? from = null, DateTime? to = null,
            string? mode = null, int? classId = null, string? driverNameSubstring = null)
        {
            // The named Left/Right pairs are mapped to plain tuples with the same order, Left
            // first.
            return DataReads.RunHistory(GetContext(), eventId, from, to, mode, classId, driverNameSubstring)
                .Select(p => (p.Left, p.Right))
                .ToList();
        }

        public (ResultEntity, ResultEntity) GetRunPair(int resultId)
        {
            var pair = DataReads.RunPair(GetContext(), resultId);
            return (pair.Left, pair.Right);
        }

        public ResultEntity SaveResult(ResultEntity result) => DataWrites.SaveResult(GetContext(), result);

        public (ResultEntity, ResultEntity) SaveResultPair(ResultEntity left, ResultEntity right)
            => DataWrites.SaveResultPair(GetContext(), left, right);

        public void AcceptResult(int resultId) => DataWrites.AcceptResult(GetContext(), resultId);

        public void VoidResult(int resultId, string reason, int? correctionResultId = null)
            => DataWrites.VoidResult(GetContext(), resultId, reason, correctionResultId);

        public void DisqualifyResult(int resultId, string reason) => DataWrites.DisqualifyResult(GetContext(), resultId, reason);

        public void UndisqualifyResult(int resultId) => DataWrites.UndisqualifyResult(GetContext(), resultId);

        public void UpdateResultComment(int resultId, string comment)
            => DataWrites.UpdateResultComment(GetContext(), resultId, comment);

        // ---- DQ reasons -------------------------------------------

        public List<DqReasonEntity> GetDqReasons(bool activeOnly = true) => DataReads.DqReasons(GetContext(), activeOnly);

        public void SaveDqReasons(IReadOnlyList<DqReasonEntity> reasons) => DataWrites.SaveDqReasons(GetContext(), reasons);

        public DqReasonEntity SaveDqReason(DqReasonEntity reason) => DataWrites.SaveDqReason(GetContext(), reason);

        public void DeleteDqReason(int id) => DataWrites.DeleteDqReason(GetContext(), id);

        // ---- Qualifying overrides ---------------------------------

        public void SetQualifyingRankOverride(int registrationId, int? rank, string note)
            => DataWrites.SetQualifyingRankOverride(GetContext(), registrationId, rank, note);

        public List<RegistrationEntity> GetQualifyingOverrides(int eventId, int? classId = null)
            => DataReads.QualifyingOverrides(GetContext(), eventId, classId);

        // ---- Users / roles ----------------------------------------

        public List<UserEntity> GetUsers(bool activeOnly = false) => DataReads.Users(GetContext(), activeOnly);

        public UserEntity GetUserByUsername(string username) => DataReads.UserByUsername(GetContext(), username);

        public UserEntity? Authenticate(string username, string password) => Authenticate(GetContext(), username, password);

        /// <summary>
        /// Checks a username/password pair and returns the user on success, or
        /// null. The company support account authenticates with a support code
        /// instead and is mapped onto the System Admin role. Every successful
        /// login is written to the audit log.
        /// </summary>
        internal static UserEntity? Authenticate(PelritraDbContext db, string username, string password)
        {
            // The name is trimmed and compared ignoring case for this account only. A null
            // username throws here. This branch returns before any Users lookup, so a stored user
            // with this name can never log in through the normal path.
            if (string.Equals(username.Trim(), "velbetia", StringComparison.OrdinalIgnoreCase))
            {
                // The code check lives in SupportAccess. A rejected code returns null and writes
                // no audit row.
                if (!SupportAccess.IsValidCode(password))
                    return null;

                var adminRole = db.Roles.FirstOrDefault(r => r.Name == BuiltInRoles.SystemAdmin);
                // With no System Admin role, the support login fails.
                if (adminRole == null)
                    return null;

                db.AuditLog.Add(new AuditEntry
                {
                    Timestamp = DateTime.Now,
                    Category = "AUTH",
                    Action = "SupportLogin",
                    EntityType = "User",
                    EntityId = null,
                    Details = "Company rescue login (velbetia)",
                });
                db.SaveChanges();

                // Built in memory only and never added to the context, so no Users row is created.
                // Id 0 matches no stored user, because AUTOINCREMENT ids start at 1.
                return new UserEntity
                {
                    Id = 0,
                    Username = "velbetia",
                    DisplayName = BrandInfo.CompanyName + " Support",
                    RoleId = adminRole.Id,
                    Role = adminRole,
                    IsActive = true,
                    IsBuiltIn = true,
                    MustChangePassword = false,
                };
            }

            // Both sides are lowercased. EF turns ToLower into SQL lower(), which in SQLite folds
            // only ASCII letters.
            var user = db.Users.Include(u => u.Role)
                .FirstOrDefault(u => u.Username.ToLower() == username.ToLower());
            // Unknown and inactive users both return null, the same as a wrong password. Failed
            // attempts write no audit row.
            if (user == null || !user.IsActive)
                return null;
            if (!PasswordHasher.Verify(password, user.PasswordHash))
                return null;

            // LastLoginAt and the audit row are written together by the one SaveChanges below.
            user.LastLoginAt = DateTime.Now;
            db.AuditLog.Add(new AuditEntry
            {
                Timestamp = DateTime.Now,
                Category = "AUTH",
                Action = "Login",
                EntityType = "User",
                EntityId = user.Id,
                Details = "Login: " + user.Username,
            });
            db.SaveChanges();
            return user;
        }

        public UserEntity CreateUser(string username, string displayName, string password, int roleId, bool mustChangePassword)
            => DataWrites.CreateUser(GetContext(), username, displayName, password, roleId, mustChangePassword);

        public void UpdateUser(int userId, string displayName, int roleId, bool isActive)
            => DataWrites.UpdateUser(GetContext(), userId, displayName, roleId, isActive);

        public void ResetUserPassword(int userId, string newPassword, bool mustChangeOnNextLogin)
            => DataWrites.ResetUserPassword(GetContext(), userId, newPassword, mustChangeOnNextLogin);

        public bool ChangeOwnPassword(int userId, string oldPassword, string newPassword)
            => DataWrites.ChangeOwnPassword(GetContext(), userId, oldPassword, newPassword);

        public void DeleteUser(int userId) => DataWrites.DeleteUser(GetContext(), userId);

        public List<RoleEntity> GetRoles() => DataReads.Roles(GetContext());

        public RoleEntity GetRole(int roleId) => DataReads.Role(GetContext(), roleId);

        public RoleEntity CreateRole(string name, string description) => DataWrites.CreateRole(GetContext(), name, description);

        public void UpdateRole(int roleId, string name, string description)
            => DataWrites.UpdateRole(GetContext(), roleId, name, description);

        public void DeleteRole(int roleId) => DataWrites.DeleteRole(GetContext(), roleId);

        public void SetRolePermissions(int roleId, IEnumerable<string> screenKeys)
            => DataWrites.SetRolePermissions(GetContext(), roleId, screenKeys);

        public HashSet<string> GetRoleScreenKeys(int roleId) => DataReads.RoleScreenKeys(GetContext(), roleId);

        // ---- Staging ----------------------------------------------

        public List<StagingSlotEntity> GetStagingQueue(int eventId) => DataReads.StagingQueue(GetContext(), eventId);

        public void UpdateStagingSlot(StagingSlotEntity slot) => DataWrites.UpdateStagingSlot(GetContext(), slot);

        public void ClearStagingSlot(int slotId) => DataWrites.ClearStagingSlot(GetContext(), slotId);

        public void ReplaceStagingQueue(int eventId, IReadOnlyList<StagingSlotEntity> slots)
            => DataWrites.ReplaceStagingQueue(GetContext(), eventId, slots);

        // ---- Brackets ---------------------------------------------

        public BracketEntity GetBracket(int eventId, int classId) => DataReads.Bracket(GetContext(), eventId, classId);

        public BracketEntity CreateBracket(BracketEntity bracket) => DataWrites.CreateBracket(GetContext(), bracket);

        public void UpdatePairing(BracketPairingEntity pairing) => DataWrites.UpdatePairing(GetContext(), pairing);

        public int SaveLadderBracket(int? bracketId, int eventId, int classId, string name, int bracketSize, string stateJson)
            => DataWrites.SaveLadderBracket(GetContext(), bracketId, eventId, classId, name, bracketSize, stateJson);

        public List<BracketEntity> GetSavedLadderBrackets(int? eventId = null, int? classId = null)
            => DataReads.SavedLadderBrackets(GetContext(), eventId, classId);

        public BracketEntity LoadLadderBracket(int bracketId) => DataReads.LadderBracket(GetContext(), bracketId);

        public void DeleteLadderBracket(int bracketId) => DataWrites.DeleteLadderBracket(GetContext(), bracketId);

        // ---- Printers ---------------------------------------------

        public List<PrinterEntity> GetPrinters() => DataReads.Printers(GetContext());

        public List<PrinterEntity> GetEnabledPrinters() => DataReads.EnabledPrinters(GetContext());

        public PrinterEntity AddPrinter(PrinterEntity printer) => DataWrites.AddPrinter(GetContext(), printer);

        public void UpdatePrinter(PrinterEntity printer) => DataWrites.UpdatePrinter(GetContext(), printer);

        public void DeletePrinter(int id) => DataWrites.DeletePrinter(GetContext(), id);

        // ---- Configuration ----------------------------------------

        public string GetConfig(string key, string defaultValue = "") => DataReads.ConfigValue(GetContext(), key, defaultValue);

        public void SetConfig(string key, string value, string description = "")
            => DataWrites.SetConfigValue(GetContext(), key, value, description);

        public AppConfiguration LoadConfiguration() => LoadConfiguration(GetContext());

        /// <summary>
        /// Builds an <see cref="AppConfiguration"/> from the key/value config table.
        /// Booleans are stored as "Y"/"N"; missing or unparsable values fall back
        /// to their defaults. Out-of-range values are healed and logged.
        /// </summary>
        internal static AppConfiguration LoadConfiguration(PelritraDbContext db)
        {
            var cfg = new AppConfiguration();
            var all = db.Config.ToDictionary(c => c.Key, c => c.Value);

            // A missing key or a null value gives def. A stored empty string comes back as ""
            // rather than def.
            string Str(string key, string def = "") => all.TryGetValue(key, out var v) ? v ?? def : def;
            // Missing or non-numeric text ends at def. int.TryParse accepts surrounding spaces, so
            // "abc" gives def and " 42 " gives 42.
            int Int(string key, int def = 0) => int.TryParse(Str(key), out var n) ? n : def;
            // Only an exact uppercase "Y" reads as true. "y", "yes" or "1" read as false. A
            // missing key falls back through its default's Y/N string. Example: RedsEnabled with
            // no row gives true; a row holding "N" gives false.
            bool Flag(string key, bool def = false) => Str(key, def ? "Y" : "N") == "Y";

            cfg.Heading1 = Str("Heading1");
            cfg.Heading2 = Str("Heading2");
            cfg.Heading3 = Str("Heading3");
            cfg.Heading4 = Str("Heading4");
            cfg.DataCommPort = Str("DataCommPort", "- none -");
            cfg.PrinterCommPort = Str("PrinterCommPort", "- none -");
            cfg.DialInCommPort = Str("DialInCommPort", "- none -");
            cfg.LineFeedCount = Int("LineFeedCount");
            cfg.AutoPrint = Int("AutoPrint");
            cfg.ServerPort = Int("ServerPort", 9750);
            cfg.LocalPrinter = Str("LocalPrinter");
            cfg.ThermalPrinter = Flag("ThermalPrinter");
            cfg.PerfectRT = Flag("PerfectRT");
            cfg.EnableTowerReady = Flag("EnableTowerReady");
            cfg.SensorTestMonitor = Flag("SensorTestMonitor");
            cfg.Show60 = Flag("Show60");
            cfg.Show330 = Flag("Show330");
            cfg.Show660 = Flag("Show660");
            cfg.Show1000 = Flag("Show1000");
            cfg.Text60 = Str("Text60", "60 Ft");
            cfg.Text330 = Str("Text330", "330 Ft");
            cfg.Text660 = Str("Text660", "660 Ft");
            cfg.Text1000 = Str("Text1000", "1000 Ft");
            cfg.HtmlLadderElims = Flag("HtmlLadderElims");
            cfg.RefreshLadderElims = Int("RefreshLadderElims", 30);
            cfg.HtmlSingleElims = Flag("HtmlSingleElims");
            cfg.RefreshSingleElims = Int("RefreshSingleElims", 30);
            cfg.HtmlScoreboard = Flag("HtmlScoreboard");
            cfg.RefreshScoreboard = Int("RefreshScoreboard", 5);
            cfg.HtmlAnnouncer = Flag("HtmlAnnouncer");
            cfg.RefreshAnnouncer = Int("RefreshAnnouncer", 10);
            cfg.HtmlChicago = Flag("HtmlChicago");
            cfg.RefreshChicago = Int("RefreshChicago", 10);
            cfg.HtmlPractice = Flag("HtmlPractice");
            cfg.RefreshPractice = Int("RefreshPractice", 10);
            cfg.HtmlQualify = Flag("HtmlQualify");
            cfg.RefreshQualify = Int("RefreshQualify", 10);
            cfg.HtmlStaging = Flag("HtmlStaging");
            cfg.RefreshStaging = Int("RefreshStaging", 10);
            cfg.PrestageMode = Int("PrestageMode");
            cfg.SpeedUnit = Int("SpeedUnit");
            cfg.TrapDistance = Int("TrapDistance", 1);
            cfg.RedsEnabled = Flag("RedsEnabled", true);
            cfg.ColorsEnabled = Flag("ColorsEnabled");
            cfg.BufferSync = Int("BufferSync");
            cfg.StageQueue = Flag("StageQueue");
            cfg.StageQueue2 = Flag("StageQueue2");
            cfg.AutoAccept = Flag("AutoAccept");
            cfg.AutoAcceptDelay = Int("AutoAcceptDelay");
            cfg.ScoreboardHoldTime = Int("ScoreboardHoldTime", 10);
            cfg.LogoImageFile = Str("LogoImageFile");
            cfg.TrackRaceLength = Int("TrackRaceLength", 1320);
            cfg.ApiBaseUrl = Str("ApiBaseUrl");
            cfg.ApiKey = Str("ApiKey");
            cfg.ApiTrackId = Str("ApiTrackId");
            cfg.TrackName = Str("TrackName");
            cfg.TrackStreetAddress = Str("TrackStreetAddress");
            cfg.TrackCity = Str("TrackCity");
            cfg.TrackState = Str("TrackState");
            cfg.TrackPostalCode = Str("TrackPostalCode");
            cfg.TrackCountry = Str("TrackCountry");
            cfg.TrackPhone = Str("TrackPhone");
            cfg.TrackEmail = Str("TrackEmail");
            cfg.TrackWebsite = Str("TrackWebsite");
            cfg.TrackType = Str("TrackType");
            cfg.TrackLength = Str("TrackLength");
            cfg.TrackDirectorName = Str("TrackDirectorName");
            cfg.TrackTechInspectorName = Str("TrackTechInspectorName");
            cfg.TrackElevationFt = Str("TrackElevationFt");
            cfg.TrackTimeZone = Str("TrackTimeZone");
            cfg.TrackSanctioningBody = Str("TrackSanctioningBody");
            cfg.TrackNotes = Str("TrackNotes");
            cfg.VideoDelay = Int("VideoDelay", 30);
            cfg.VideoFilePath = Str("VideoFilePath");
            cfg.TimerModel = Str("TimerModel", "P2750");
            cfg.DataCommPort2 = Str("DataCommPort2", "- none -");
            cfg.TransportKind = Str("TransportKind", "Serial");
            cfg.EthernetHost = Str("EthernetHost");
            cfg.EthernetPort = Int("EthernetPort", 5000);
            cfg.EthernetHost2 = Str("EthernetHost2");
            cfg.EthernetPort2 = Int("EthernetPort2", 5000);
            cfg.DarkMode = Flag("DarkMode", true);
            cfg.IdleLogoutMinutes = Int("IdleLogoutMinutes");
            cfg.RaceControlTabByLane = Flag("RaceControlTabByLane");
            cfg.LandavelApiBaseUrl = Str("LandavelApiBaseUrl");
            cfg.LandavelApiKey = Str("LandavelApiKey");
            cfg.LandavelApiRaceTypeId = Str("LandavelApiRaceTypeId");
            cfg.LandavelApiVenueId = Str("LandavelApiVenueId");
            cfg.LandavelDataViewerEnabled = Flag("LandavelDataViewerEnabled");
            cfg.ScoreboardOutFileEnabled = Flag("ScoreboardOutFileEnabled");
            cfg.ScoreboardOutFilePath = Str("ScoreboardOutFilePath");
            cfg.ScoreboardOutFileFormat = Str("ScoreboardOutFileFormat", "Xml");
            cfg.ScoreboardOutRaVisionEnabled = Flag("ScoreboardOutRaVisionEnabled", true);
            cfg.ScoreboardShowRT = Flag("ScoreboardShowRT", true);
            cfg.ScoreboardShowDialIns = Flag("ScoreboardShowDialIns", true);
            cfg.ScoreboardShowSpeed = Flag("ScoreboardShowSpeed", true);
            cfg.ScoreboardShowET = Flag("ScoreboardShowET", true);
            cfg.ScoreboardBrightness = Int("ScoreboardBrightness");
            cfg.ScoreboardBlankAfter30Sec = Flag("ScoreboardBlankAfter30Sec");
            cfg.ScoreboardBlankOnNewResults = Flag("ScoreboardBlankOnNewResults", true);
            cfg.StreamEnabled = Flag("StreamEnabled");
            cfg.StreamHost = Str("StreamHost");
            cfg.StreamPort = Int("StreamPort", 41090);
            cfg.ScoreboardOutSerialEnabled = Flag("ScoreboardOutSerialEnabled");
            cfg.ScoreboardOutSerialPort = Str("ScoreboardOutSerialPort", "- none -");
            cfg.ScoreboardOutSerialBaud = Int("ScoreboardOutSerialBaud", 9600);
            // This is a regular string literal, so the default holds a backslash, r, backslash, n
            // as text, not a carriage-return/line-feed pair.
            cfg.ScoreboardOutSerialFormat = Str("ScoreboardOutSerialFormat", "{LET},{RET}\\r\\n");
            // Older configs only had the all-sport flag; it picks the default scoreboard type.
            cfg.ScoreboardType = Str("ScoreboardType", Flag("ScoreboardOutSerialAllSport") ? "Accutime" : "VelbeTia");
            cfg.ScoreboardOutSerialRightPort = Str("ScoreboardOutSerialRightPort", "- none -");
            cfg.ScoreboardOutTcpEnabled = Flag("ScoreboardOutTcpEnabled");
            cfg.ScoreboardOutTcpHost = Str("ScoreboardOutTcpHost");
            cfg.ScoreboardOutTcpPort = Int("ScoreboardOutTcpPort", 4000);
            cfg.ScoreboardOutHttpEnabled = Flag("ScoreboardOutHttpEnabled");
            cfg.ScoreboardOutHttpUrl = Str("ScoreboardOutHttpUrl");
            cfg.QuickStartConfigured = Flag("QuickStartConfigured");
            cfg.QuickStartPresetKey = Str("QuickStartPresetKey");
            cfg.QuickStartLanes = Int("QuickStartLanes", 2);
            cfg.QuickStartUseReactionTime = Flag("QuickStartUseReactionTime", true);
            cfg.QuickStartScoreboardConnected = Flag("QuickStartScoreboardConnected", true);
            cfg.QuickStartAdminPinHash = Str("QuickStartAdminPinHash");

            // RegNotes must hold at least 7 entries, and each note's current array value serves as
            // its default. SaveConfiguration writes the same seven keys.
            for (int i = 0; i < 7; i++)
                cfg.RegNotes[i] = Str($"RegNote{i}", cfg.RegNotes[i]);

            // Runs after every read, so healing sees the parsed values. Healed values are not
            // written back here; they are stored only when SaveConfiguration next runs.
            var healed = cfg.Sanitize();
            if (healed.Count > 0)
                AppLogger.Warning("Config", $"Loaded configuration had {healed.Count} out-of-range value(s), auto-healed: {string.Join("; ", healed)}");

            return cfg;
        }

        public void SaveConfiguration(AppConfiguration cfg) => DataWrites.SaveConfiguration(GetContext(), cfg);

        /// <summary>
        /// Writes every <see cref="AppConfiguration"/> field back to the key/value
        /// config table, updating existing rows and adding missing ones.
        /// </summary>
        internal static void SaveConfiguration(PelritraDbContext db, AppConfiguration cfg)
        {
            var all = db.Config.ToDictionary(c => c.Key, c => c);

            string YesNo(bool v) => v ? "Y" : "N";

            // Updates tracked rows in place and records new rows in the dictionary, so writing one
            // key twice in a single save updates the first new entity instead of adding a second.
            // Null is stored as "", which LoadConfiguration then returns as "" rather than the
            // key's default (TimerModel null loads back as "", not "P2750").
            void Put(string key, string value)
            {
                value ??= string.Empty;
                if (all.TryGetValue(key, out var existing))
                {
                    existing.Value = value;
                    return;
                }
                var entry = new ConfigEntry { Key = key, Value = value };
                db.Config.Add(entry);
                all[key] = entry;
            }

            // Keys must match LoadConfiguration exactly, or a setting does not round-trip. Rows
            // whose keys are not listed here are left as they are, never deleted.
            Put("Heading1", cfg.Heading1);
            Put("Heading2", cfg.Heading2);
            Put("Heading3", cfg.Heading3);
            Put("Heading4", cfg.Heading4);
            Put("DataCommPort", cfg.DataCommPort);
            Put("PrinterCommPort", cfg.PrinterCommPort);
            Put("DialInCommPort", cfg.DialInCommPort);
            Put("LineFeedCount", cfg.LineFeedCount.ToString());
            Put("AutoPrint", cfg.AutoPrint.ToString());
            Put("ServerPort", cfg.ServerPort.ToString());
            Put("LocalPrinter", cfg.LocalPrinter);
            Put("ThermalPrinter", YesNo(cfg.ThermalPrinter));
            Put("PerfectRT", YesNo(cfg.PerfectRT));
            Put("EnableTowerReady", YesNo(cfg.EnableTowerReady));
            Put("SensorTestMonitor", YesNo(cfg.SensorTestMonitor));
            Put("Show60", YesNo(cfg.Show60));
            Put("Show330", YesNo(cfg.Show330));
            Put("Show660", YesNo(cfg.Show660));
            Put("Show1000", YesNo(cfg.Show1000));
            Put("Text60", cfg.Text60);
            Put("Text330", cfg.Text330);
            Put("Text660", cfg.Text660);
            Put("Text1000", cfg.Text1000);
            Put("HtmlLadderElims", YesNo(cfg.HtmlLadderElims));
            Put("RefreshLadderElims", cfg.RefreshLadderElims.ToString());
            Put("HtmlSingleElims", YesNo(cfg.HtmlSingleElims));
            Put("RefreshSingleElims", cfg.RefreshSingleElims.ToString());
            Put("HtmlScoreboard", YesNo(cfg.HtmlScoreboard));
            Put("RefreshScoreboard", cfg.RefreshScoreboard.ToString());
            Put("HtmlAnnouncer", YesNo(cfg.HtmlAnnouncer));
            Put("RefreshAnnouncer", cfg.RefreshAnnouncer.ToString());
            Put("HtmlChicago", YesNo(cfg.HtmlChicago));
            Put("RefreshChicago", cfg.RefreshChicago.ToString());
            Put("HtmlPractice", YesNo(cfg.HtmlPractice));
            Put("RefreshPractice", cfg.RefreshPractice.ToString());
            Put("HtmlQualify", YesNo(cfg.HtmlQualify));
            Put("RefreshQualify", cfg.RefreshQualify.ToString());
            Put("HtmlStaging", YesNo(cfg.HtmlStaging));
            Put("RefreshStaging", cfg.RefreshStaging.ToString());
            Put("PrestageMode", cfg.PrestageMode.ToString());
            Put("SpeedUnit", cfg.SpeedUnit.ToString());
            Put("TrapDistance", cfg.TrapDistance.ToString());
            Put("RedsEnabled", YesNo(cfg.RedsEnabled));
            Put("ColorsEnabled", YesNo(cfg.ColorsEnabled));
            Put("BufferSync", cfg.BufferSync.ToString());
            Put("StageQueue", YesNo(cfg.StageQueue));
            Put("StageQueue2", YesNo(cfg.StageQueue2));
            Put("AutoAccept", YesNo(cfg.AutoAccept));
            Put("AutoAcceptDelay", cfg.AutoAcceptDelay.ToString());
            Put("ScoreboardHoldTime", cfg.ScoreboardHoldTime.ToString());
            Put("LogoImageFile", cfg.LogoImageFile);
            Put("TrackRaceLength", cfg.TrackRaceLength.ToString());
            Put("ApiBaseUrl", cfg.ApiBaseUrl);
            Put("ApiKey", cfg.ApiKey);
            Put("ApiTrackId", cfg.ApiTrackId);
            Put("TrackName", cfg.TrackName);
            Put("TrackStreetAddress", cfg.TrackStreetAddress);
            Put("TrackCity", cfg.TrackCity);
            Put("TrackState", cfg.TrackState);
            Put("TrackPostalCode", cfg.TrackPostalCode);
            Put("TrackCountry", cfg.TrackCountry);
            Put("TrackPhone", cfg.TrackPhone);
            Put("TrackEmail", cfg.TrackEmail);
            Put("TrackWebsite", cfg.TrackWebsite);
            Put("TrackType", cfg.TrackType);
            Put("TrackLength", cfg.TrackLength);
            Put("TrackDirectorName", cfg.TrackDirectorName);
            Put("TrackTechInspectorName", cfg.TrackTechInspectorName);
            Put("TrackElevationFt", cfg.TrackElevationFt);
            Put("TrackTimeZone", cfg.TrackTimeZone);
            Put("TrackSanctioningBody", cfg.TrackSanctioningBody);
            Put("TrackNotes", cfg.TrackNotes);
            Put("VideoDelay", cfg.VideoDelay.ToString());
            Put("VideoFilePath", cfg.VideoFilePath);
            Put("TimerModel", cfg.TimerModel);
            Put("DataCommPort2", cfg.DataCommPort2);
            Put("TransportKind", cfg.TransportKind);
            Put("EthernetHost", cfg.EthernetHost);
            Put("EthernetPort", cfg.EthernetPort.ToString());
            Put("EthernetHost2", cfg.EthernetHost2);
            Put("EthernetPort2", cfg.EthernetPort2.ToString());
            Put("DarkMode", YesNo(cfg.DarkMode));
            Put("IdleLogoutMinutes", cfg.IdleLogoutMinutes.ToString());
            Put("RaceControlTabByLane", YesNo(cfg.RaceControlTabByLane));
            Put("LandavelApiBaseUrl", cfg.LandavelApiBaseUrl);
            Put("LandavelApiKey", cfg.LandavelApiKey);
            Put("LandavelApiRaceTypeId", cfg.LandavelApiRaceTypeId);
            Put("LandavelApiVenueId", cfg.LandavelApiVenueId);
            Put("LandavelDataViewerEnabled", YesNo(cfg.LandavelDataViewerEnabled));
            Put("ScoreboardOutFileEnabled", YesNo(cfg.ScoreboardOutFileEnabled));
            Put("ScoreboardOutFilePath", cfg.ScoreboardOutFilePath);
            Put("ScoreboardOutFileFormat", cfg.ScoreboardOutFileFormat);
            Put("ScoreboardOutRaVisionEnabled", YesNo(cfg.ScoreboardOutRaVisionEnabled));
            Put("ScoreboardShowRT", YesNo(cfg.ScoreboardShowRT));
            Put("ScoreboardShowDialIns", YesNo(cfg.ScoreboardShowDialIns));
            Put("ScoreboardShowSpeed", YesNo(cfg.ScoreboardShowSpeed));
            Put("ScoreboardShowET", YesNo(cfg.ScoreboardShowET));
            Put("ScoreboardBrightness", cfg.ScoreboardBrightness.ToString());
            Put("ScoreboardBlankAfter30Sec", YesNo(cfg.ScoreboardBlankAfter30Sec));
            Put("ScoreboardBlankOnNewResults", YesNo(cfg.ScoreboardBlankOnNewResults));
            Put("StreamEnabled", YesNo(cfg.StreamEnabled));
            Put("StreamHost", cfg.StreamHost);
            Put("StreamPort", cfg.StreamPort.ToString());
            Put("ScoreboardOutSerialEnabled", YesNo(cfg.ScoreboardOutSerialEnabled));
            Put("ScoreboardOutSerialPort", cfg.ScoreboardOutSerialPort);
            Put("ScoreboardOutSerialBaud", cfg.ScoreboardOutSerialBaud.ToString());
            Put("ScoreboardOutSerialFormat", cfg.ScoreboardOutSerialFormat);
            // Always written, so after the first save LoadConfiguration stops deriving the type
            // from the older all-sport flag. That flag itself is never written here.
            Put("ScoreboardType", cfg.ScoreboardType);
            Put("ScoreboardOutSerialRightPort", cfg.ScoreboardOutSerialRightPort);
            Put("ScoreboardOutTcpEnabled", YesNo(cfg.ScoreboardOutTcpEnabled));
            Put("ScoreboardOutTcpHost", cfg.ScoreboardOutTcpHost);
            Put("ScoreboardOutTcpPort", cfg.ScoreboardOutTcpPort.ToString());
            Put("ScoreboardOutHttpEnabled", YesNo(cfg.ScoreboardOutHttpEnabled));
            Put("ScoreboardOutHttpUrl", cfg.ScoreboardOutHttpUrl);
            Put("QuickStartConfigured", YesNo(cfg.QuickStartConfigured));
            Put("QuickStartPresetKey", cfg.QuickStartPresetKey);
            Put("QuickStartLanes", cfg.QuickStartLanes.ToString());
            Put("QuickStartUseReactionTime", YesNo(cfg.QuickStartUseReactionTime));
            Put("QuickStartScoreboardConnected", YesNo(cfg.QuickStartScoreboardConnected));
            Put("QuickStartAdminPinHash", cfg.QuickStartAdminPinHash);

            for (int i = 0; i < 7; i++)
                Put($"RegNote{i}", cfg.RegNotes[i]);

            // Every key changed above is committed by this one SaveChanges.
            db.SaveChanges();
        }

        // ---- Audit ------------------------------------------------

        /// <summary>User name stamped on audit rows; pushed into the live context too.</summary>
        public string? CurrentUser
        {
            get => _currentUser;
            set
            {
                _currentUser = value;
                // Only a live context is updated here. A context created later picks the value up
                // in GetContext.
                if (_db != null)
                    _db.CurrentUser = value;
            }
        }

        public void Audit(string category, string action, string entityType, int? entityId, string details,
            string? oldValues = null, string? newValues = null, string? userId = null)
            => DataWrites.Audit(GetContext(), category, action, entityType, entityId, details, oldValues, newValues, userId);

        public List<AuditEntry> GetAuditLog(int count = 100, string? category = null)
            => DataReads.AuditLog(GetContext(), count, category);

        // ---- Driver statistics ------------------------------------

        public decimal? GetDriverBestET(int driverId) => DataReads.DriverBestET(GetContext(), driverId);

        public decimal? GetDriverBestQualifyingET(int driverId, int eventId)
            => DataReads.DriverBestQualifyingET(GetContext(), driverId, eventId);

        public List<ResultEntity> GetDriverHistory(int driverId) => DataReads.DriverHistory(GetContext(), driverId);

        public (int, int) GetDriverRecord(int driverId, int eventId)
        {
            var record = DataReads.DriverRecord(GetContext(), driverId, eventId);
            return (record.Wins, record.Losses);
        }

        public void Dispose()
        {
            // _db is cleared, so a GetContext call after Dispose would build a new context.
            _db?.Dispose();
            _db = null;
            GC.SuppressFinalize(this);
        }

        /// <summary>Names of the roles seeded on every boot.</summary>
        public static class BuiltInRoles
        {
            /// <summary>
            /// The seed matches these names ignoring case. Renaming a constant adds a new built-in
            /// role on the next boot and leaves the old row in place.
            /// </summary>
            public const string SystemAdmin = "System Admin";
            public const string RaceControl = "Race Control";
            public const string Announcer = "Announcer";
            public const string DataEntry = "Data Entry";
        }
    }
}
