/*
 * Entity Framework Core context for backup records. Each construction creates the database and
 * schema if they are absent, logging and rethrowing any failure. OnModelCreating maps BackupInfo
 * with required columns, length limits, a Manual default for Type and a unique checksum index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using VALRELIO.Entities;
using System;

namespace VALRELIO.Persistence.Context;

public class BackupDbContext : DbContext
{
    private readonly ILogger<BackupDbContext>? _logger;

    public DbSet<BackupInfo> BackupInfos => Set<BackupInfo>();

    public BackupDbContext(DbContextOptions<BackupDbContext> options, ILogger<BackupDbContext>? logger = null)
        : base(options)
    {
        _logger = logger;
        
        var connectionString = Database.GetConnectionString();
        
        // EnsureCreated runs on every construction, so a missing database surfaces as an exception
        // from the constructor rather than on first query.
        try
        {
            // Ensure the database and schema are created
            Database.EnsureCreated();
        }
        catch (Exception ex)
        {
            // Without an injected logger this call does nothing, and the exception still
            // propagates.
            _logger?.LogError(ex, "Failed to ensure backup database creation");
            throw;
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<BackupInfo>(entity =>
        {
            // Primary key
            entity.HasKey(e => e.Id);
            
            // Properties configuration
            entity.Property(e => e.Name)
                .IsRequired()
                .HasMaxLength(255);
                
            entity.Property(e => e.FullPath)
                .IsRequired()
                .HasMaxLength(4000);
                
            entity.Property(e => e.CreateDate)
                .IsRequired();
                
            // The database supplies Manual whenever an insert omits this column.
            entity.Property(e => e.Type)
                .IsRequired()
                .HasDefaultValue(BackupType.Manual);
                
            // Because of the unique index configured below, saving a second backup with an already
            // stored checksum fails at SaveChanges.
            entity.Property(e => e.Checksum)
                .IsRequired();
                
            entity.Property(e => e.AdditionalInfo)
                .HasMaxLength(1000);

            // Create index on Checksum for faster lookups
            entity.HasIndex(e => e.Checksum)
                .IsUnique();
        });
    }
}
