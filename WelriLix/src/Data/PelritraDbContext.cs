using Microsoft.EntityFrameworkCore;

namespace WelriLix.Data
{
    /// <summary>
    /// The EF Core context over the event database (<c>racd.db</c>, SQLite). Table names follow the
    /// DbSet names, which the schema patch in <see cref="DatabaseService"/> writes raw SQL against.
    /// </summary>
    public class PelritraDbContext : DbContext
    {
        private readonly string _dbPath;

        public PelritraDbContext(string dbPath) => _dbPath = dbPath;

        /// <summary>Stamped into the audit rows this context writes.</summary>
        public string? CurrentUser { get; set; }

        public DbSet<EventEntity> Events => Set<EventEntity>();
        public DbSet<ClassEntity> Classes => Set<ClassEntity>();
        public DbSet<DriverEntity> Drivers => Set<DriverEntity>();
        public DbSet<RegistrationEntity> Registrations => Set<RegistrationEntity>();
        public DbSet<PreRegistrationEntity> PreRegistrations => Set<PreRegistrationEntity>();
        public DbSet<ResultEntity> Results => Set<ResultEntity>();
        public DbSet<DqReasonEntity> DqReasons => Set<DqReasonEntity>();
        public DbSet<StagingSlotEntity> StagingSlots => Set<StagingSlotEntity>();
        public DbSet<RoleEntity> Roles => Set<RoleEntity>();
        public DbSet<RolePermissionEntity> RolePermissions => Set<RolePermissionEntity>();
        public DbSet<UserEntity> Users => Set<UserEntity>();
        public DbSet<PrinterEntity> Printers => Set<PrinterEntity>();
        public DbSet<ConfigEntry> Config => Set<ConfigEntry>();
        public DbSet<AuditEntry> AuditLog => Set<AuditEntry>();
        public DbSet<BracketEntity> Brackets => Set<BracketEntity>();
        public DbSet<BracketPairingEntity> BracketPairings => Set<BracketPairingEntity>();

        protected override void OnConfiguring(DbContextOptionsBuilder options)
            => options.UseSqlite($"Data Source={_dbPath}");

        protected override void ConfigureConventions(ModelConfigurationBuilder builder)
        {
            // SQLite has no decimal type; stored as REAL so times compare and aggregate in SQL.
            builder.Properties<decimal>().HaveConversion<double>();
        }

        protected override void OnModelCreating(ModelBuilder b)
        {
            b.Entity<ClassEntity>().HasQueryFilter(c => !c.IsDeleted);
            b.Entity<PreRegistrationEntity>().HasIndex(p => p.CloudRegistrationId).IsUnique();
            b.Entity<RoleEntity>().HasMany(r => r.Permissions).WithOne().HasForeignKey(p => p.RoleId);
            b.Entity<BracketEntity>().HasMany(x => x.Pairings).WithOne().HasForeignKey(p => p.BracketId);
        }
    }

    /// <summary>Opens a new <see cref="PelritraDbContext"/> on one database file per call.</summary>
    public class PelritraDbContextFactory
    {
        private readonly string _dbPath;

        public PelritraDbContextFactory(string dbPath) => _dbPath = dbPath;

        public PelritraDbContext Create() => new(_dbPath);
    }
}
