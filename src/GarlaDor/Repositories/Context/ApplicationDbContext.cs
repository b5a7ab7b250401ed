/*
 * Defines the EF Core context for the planner database. It exposes one set per entity and declares
 * the unique indexes and the email-log delete rule. On every save, it raises the RowVersion of
 * each modified BaseEntity before EF Core writes the changes. DetachPendingChanges discards added,
 * modified and deleted entries without touching the database.
 */
using Microsoft.EntityFrameworkCore;
using GarlaDor.Services;
using Microsoft.Extensions.Logging;
using VALRELIO.Entities;

namespace GarlaDor.Repositories.Context;

/// <summary>
/// EF-Core-Kontext der Planer-Datenbank (.gtp). Tabellennamen folgen den Entity-Attributen bzw. den DbSet-Namen,
/// wie sie auch der SchemaUpgradeService anlegt.
/// </summary>
public class ApplicationDbContext : DbContext
{
    /// <summary>
    /// This logger is optional and stays null when no logger is supplied. Only DetachPendingChanges
    /// uses it.
    /// </summary>
    private readonly ILogger<ApplicationDbContext>? _logger;

    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, ILogger<ApplicationDbContext>? logger = null)
        : base(options)
    {
        _logger = logger;
    }

    /// <summary>
    /// Each of these properties calls Set&lt;T&gt;() on every access instead of storing a field.
    /// </summary>
    public DbSet<Teacher> Teachers => Set<Teacher>();
    public DbSet<SchoolClass> SchoolClasses => Set<SchoolClass>();
    public DbSet<Student> Students => Set<Student>();
    public DbSet<Offering> Offerings => Set<Offering>();
    public DbSet<Participation> Participations => Set<Participation>();
    public DbSet<OfferingSchoolClass> OfferingSchoolClasses => Set<OfferingSchoolClass>();
    public DbSet<AdHocOffering> AdHocOfferings => Set<AdHocOffering>();
    public DbSet<AdHocOfferingSchoolClass> AdHocOfferingSchoolClasses => Set<AdHocOfferingSchoolClass>();
    public DbSet<OfferingTypeLabels> OfferingTypeLabels => Set<OfferingTypeLabels>();
    public DbSet<AppSettings> AppSettings => Set<AppSettings>();
    public DbSet<ContactInformation> ContactInformation => Set<ContactInformation>();
    public DbSet<AttendanceEntry> AttendanceEntries => Set<AttendanceEntry>();
    public DbSet<PickupAuthorization> PickupAuthorizations => Set<PickupAuthorization>();
    public DbSet<CourseRecord> CourseRecords => Set<CourseRecord>();
    public DbSet<DayReassignment> DayReassignments => Set<DayReassignment>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<TeacherDocument> TeacherDocuments => Set<TeacherDocument>();
    public DbSet<EmailLog> EmailLogs => Set<EmailLog>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // A student can join an offering only once. The index name is taken from
        // RedundantParticipationRepair, so that code and this model refer to the same index.
        modelBuilder.Entity<Participation>()
            .HasIndex(p => new { p.StudentId, p.OfferingId })
            .IsUnique()
            .HasDatabaseName(RedundantParticipationRepair.UniqueIndexName);
        // Each offering or ad hoc offering is linked to a class at most once.
        modelBuilder.Entity<OfferingSchoolClass>().HasIndex(l => new { l.OfferingId, l.SchoolClassId }).IsUnique();
        modelBuilder.Entity<AdHocOfferingSchoolClass>().HasIndex(l => new { l.AdHocOfferingId, l.SchoolClassId }).IsUnique();
        // Allows one attendance entry per student and date.
        modelBuilder.Entity<AttendanceEntry>().HasIndex(a => new { a.StudentId, a.Date }).IsUnique();
        // Allows one reassignment per student, date and source offering.
        modelBuilder.Entity<DayReassignment>().HasIndex(r => new { r.StudentId, r.Date, r.FromOfferingId }).IsUnique();
        // This index speeds up lookups by offering and date and does not enforce uniqueness.
        modelBuilder.Entity<CourseRecord>().HasIndex(r => new { r.OfferingId, r.Date });
        // Deleting a student keeps its email logs and sets their StudentId to null.
        modelBuilder.Entity<EmailLog>().HasOne(l => l.Student).WithMany().HasForeignKey(l => l.StudentId).OnDelete(DeleteBehavior.SetNull);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // The increment must come before the base save so that the new value is part of the
        // UPDATE. The parameterless SaveChanges and SaveChangesAsync of EF Core call these
        // overloads, so every save path gets the increment.
        IncrementRowVersions();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        IncrementRowVersions();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Geänderte Zeilen erhalten RowVersion = alte RowVersion + 1; die alte bleibt Bedingung des UPDATE.
    /// </summary>
    private void IncrementRowVersions()
    {
        foreach (var entry in ChangeTracker.Entries<BaseEntity>().Where(e => e.State == EntityState.Modified))
        {
            // The new value is computed from the original value, not the current one. An entity
            // loaded with RowVersion 4 is saved with 5 even if the in-memory value was changed.
            // Added and deleted entries are not touched.
            entry.Entity.RowVersion = entry.Property(e => e.RowVersion).OriginalValue + 1;
        }
    }

    /// <summary>
    /// Verwirft alle noch nicht gespeicherten Änderungen, indem die betroffenen Einträge gelöst werden.
    /// </summary>
    public void DetachPendingChanges()
    {
        // The entries are copied to a list first, because detaching changes the tracker while it
        // is being enumerated. Detached objects keep their in-memory values; unchanged entries
        // stay tracked.
        var pending = ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();
        foreach (var entry in pending)
        {
            entry.State = EntityState.Detached;
        }
        _logger?.LogDebug("{Count} ungespeicherte Änderungen verworfen", pending.Count);
    }
}
