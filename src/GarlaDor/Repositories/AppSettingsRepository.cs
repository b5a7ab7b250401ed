/*
 * Loads and saves one application settings row, fixed at id 1, through the generic repository's
 * set and context. Reads run untracked inside the retry helper. A save forces the id to 1, then
 * either inserts the object or copies its values onto the tracked row while keeping the stored row
 * version, and saves with retry. Errors are logged and rethrown.
 */
using VALRELIO.Entities;
using GarlaDor.Extensions;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Repositories;
public class AppSettingsRepository : Repository<AppSettings, ApplicationDbContext>
{
    /// <summary>
    /// Every query and save here uses this key, so this class only ever touches one row.
    /// </summary>
    private const int SingletonId = 1;

    public AppSettingsRepository(ApplicationDbContext context, ILogger<Repository<AppSettings, ApplicationDbContext>> logger)
        : base(context, logger)
    {
    }

    /// <summary>
    /// Holt die Singleton-Instanz der AppSettings
    /// </summary>
    public async Task<AppSettings> GetSingletonAsync()
    {
        try
        {
            // The result is a detached copy, and it is null when no row with id 1 exists yet, so
            // callers must handle null.
            return await SqliteRetryHelper.ExecuteWithRetryAsync(
                () => _dbSet.AsNoTracking().FirstOrDefaultAsync(a => a.Id == SingletonId),
                _logger);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Laden der AppSettings (Singleton)");
            throw;
        }
    }

    /// <summary>
    /// Speichert die Singleton-Instanz der AppSettings
    /// </summary>
    public async Task SaveAsync(AppSettings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        
        // Sicherstellen, dass die ID immer 1 ist
        settings.Id = SingletonId;
        
        try
        {
            // This read is tracked, unlike the one in GetSingletonAsync, so that changes to
            // existing are picked up by SaveChangesAsync.
            var existing = await _dbSet.FirstOrDefaultAsync(a => a.Id == SingletonId);

            if (existing == null)
            {
                // Falls noch nicht vorhanden, einfügen
                settings.ImportedAt ??= DateTime.Now;
                // On a first save, ImportedAt falls back to local now when the caller left it
                // null.
                await _dbSet.AddAsync(settings);
            }
            else
            {
                // Falls vorhanden, aktualisieren
                settings.ImportedAt ??= existing.ImportedAt ?? DateTime.Now;
                // SetValues also copies the caller's RowVersion, so the loaded value is restored
                // afterwards.
                var originalRowVersion = existing.RowVersion;
                _context.Entry(existing).CurrentValues.SetValues(settings);
                existing.RowVersion = originalRowVersion;
                // Marks every column as modified, so all of them are written even if their values
                // did not change.
                _context.Entry(existing).State = EntityState.Modified;
            }
            
            await SqliteRetryHelper.ExecuteWithRetryAsync(
                () => _context.SaveChangesAsync(),
                _logger);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler beim Speichern der AppSettings (Singleton)");
            throw;
        }
    }
}
