/*
 * Loads teachers together with their SchoolClasses and Offerings, and deletes a teacher only after
 * unlinking those rows. The read queries run through SqliteRetryHelper.ExecuteWithRetryAsync.
 * GetAllFreshAsync empties the context's change tracker before reusing GetAllAsync. DeleteAsync
 * first calls DeleteRelatedEntitiesAsync, which nulls the teacher references and saves, and then
 * removes the teacher in a second save. Every method logs and rethrows failures.
 */
using VALRELIO.Entities;
using GarlaDor.Repositories.Context;
using GarlaDor.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace GarlaDor.Repositories;

public class TeacherRepository : Repository<Teacher, ApplicationDbContext>
{
    public TeacherRepository(ApplicationDbContext context, ILogger<TeacherRepository> logger) : base(context, logger)
    {
    }
    
    public override async Task<Teacher?> GetByIdAsync(int id)
    {
        try
        {
            // Unlike the document queries, this one tracks its results, so the teacher and both
            // included collections stay attached to the context. An unknown id returns null.
            return await SqliteRetryHelper.ExecuteWithRetryAsync(() =>
                _dbSet
                    .Include(t => t.SchoolClasses)
                    .Include(t => t.Offerings)
                    .FirstOrDefaultAsync(t => t.Id == id), _logger);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting teacher with id {Id}", id);
            throw;
        }
    }
    
    public override async Task<IEnumerable<Teacher>> GetAllAsync()
    {
        try
        {
            return await SqliteRetryHelper.ExecuteWithRetryAsync(() =>
                _dbSet
                    .Include(t => t.SchoolClasses)
                    .Include(t => t.Offerings)
                    .ToListAsync(), _logger);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting all teachers");
            throw;
        }
    }
    
    public override async Task<IEnumerable<Teacher>> GetAllFreshAsync()
    {
        try
        {
            // Change Tracker leeren, um alle gecachten Daten zu verwerfen
            _context.ChangeTracker.Clear();
            // Clear detaches every tracked entity of any type, not only teachers, so unsaved
            // changes elsewhere in this context are dropped. GetAllAsync then builds new instances
            // from the database.
            _logger.LogDebug("Change-Tracker geleert für Fresh-Load von Teachers");
            
            // Datenbankabfrage erneut ausführen
            return await GetAllAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting fresh teacher data");
            throw;
        }
    }

    public override async Task DeleteRelatedEntitiesAsync(int id)
    {
        try
        {
            // Lade SchoolClasses zum Teacher
            var classes = await _context.SchoolClasses
                .Where(sc => sc.TeacherId == id)
                .ToListAsync();
            
            // Entferne Teacher-Beziehungen
            foreach (var schoolClass in classes)
            {
                // The foreign key and the navigation are both cleared, so neither still points at
                // the teacher when the changes are saved.
                schoolClass.TeacherId = null;
                schoolClass.Teacher = null;
            }
            
            // Lade Offerings zum Teacher
            var offerings = await _context.Offerings
                .Where(o => o.TeacherId == id)
                .ToListAsync();
            
            // Entferne Teacher-Beziehungen
            foreach (var offering in offerings)
            {
                offering.TeacherId = null;
                offering.Teacher = null;
            }
            
            // Speichere alle Änderungen
            await _context.SaveChangesAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error updating related entities for teacher with id {Id}", id);
            throw;
        }
    }

    public override async Task DeleteAsync(int id)
    {
        try
        {
            // Erst alle verknüpften Entitäten entfernen, bevor wir den Teacher löschen
            await DeleteRelatedEntitiesAsync(id);
            
            // Dann den Teacher selbst löschen
            var localTeacher = _context.Teachers.Local.FirstOrDefault(t => t.Id == id);
            // Any tracked copy, for example one loaded by GetByIdAsync with its collections, is
            // detached. This makes FindAsync query the database instead of returning that copy.
            if (localTeacher != null)
            {
                _context.Entry(localTeacher).State = EntityState.Detached;
            }
            
            var entity = await _context.Teachers.FindAsync(id);
            // A missing teacher is ignored. The related rows were already unlinked by the earlier
            // save, and that change is not undone.
            if (entity != null)
            {
                _context.Teachers.Remove(entity);
                await _context.SaveChangesAsync();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error deleting teacher with id {Id}", id);
            throw;
        }
    }
}
