/*
 * Exposes the generic repository's operations for backup records over the backup database context,
 * without adding members of its own.
 */
using VALRELIO.Entities;
using VALRELIO.Persistence.Context;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Repositories;
public class BackupRepository : Repository<BackupInfo, BackupDbContext>
{
    public BackupRepository(BackupDbContext context, ILogger<Repository<BackupInfo, BackupDbContext>> logger) 
        : base(context, logger)
    {
    }
}
