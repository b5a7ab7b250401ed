/*
 * Reads and deletes school classes through Entity Framework Core, extending a generic repository.
 * Reads eagerly load each class's teacher and its students with their participations, running the
 * query through a retry helper. The fresh variant clears the change tracker before delegating to
 * the normal read. Deletion first removes and saves the class's students and participations, then
 * removes the class in a second save. Every failure is logged with context and rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using VALRELIO.Entities;
using GarlaDor.Repositories.Context;
using GarlaDor.Extensions;

namespace GarlaDor.Repositories
{
    public class SchoolClassRepository : Repository<SchoolClass, ApplicationDbContext>
    {
        public SchoolClassRepository(ApplicationDbContext context, ILogger<SchoolClassRepository> logger)
            : base(context, logger)
        {
        }

        /// <summary>
        /// Yields null when no class has this id, since FirstOrDefaultAsync returns the default on
        /// no match.
        /// </summary>
        public override async Task<SchoolClass> GetByIdAsync(int id)
        {
            try
            {
                // Passing the query as a lambda lets the helper build and run it again on each
                // attempt.
                return await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => _dbSet
                        .Include(sc => sc.Teacher)
                        .Include(sc => sc.Students)
                            .ThenInclude(s => s.Participations)
                        .FirstOrDefaultAsync(sc => sc.Id == id),
                    _logger);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting school class with id {Id}", id);
                // A bare throw keeps the original stack trace for callers.
                throw;
            }
        }

        public override async Task<IEnumerable<SchoolClass>> GetAllAsync()
        {
            try
            {
                return await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => _dbSet
                        .Include(sc => sc.Teacher)
                        .Include(sc => sc.Students)
                            .ThenInclude(s => s.Participations)
                        .ToListAsync(),
                    _logger);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all school classes");
                throw;
            }
        }

        public override async Task<IEnumerable<SchoolClass>> GetAllFreshAsync()
        {
            try
            {
                // Clearing detaches every tracked entity in this context, not only school classes;
                // otherwise EF would hand back already tracked instances without their stored
                // values.
                _context.ChangeTracker.Clear();
                _logger.LogDebug("Change-Tracker geleert für Fresh-Load von SchoolClasses");
                
                return await GetAllAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting fresh school class data");
                throw;
            }
        }

        public override async Task DeleteRelatedEntitiesAsync(int id)
        {
            try
            {
                // Loads the students of class id with their participations, so both sets are known
                // before deletion.
                var participations = await _context.Students
                    .Where(s => s.SchoolClassId == id)
                    .Include(s => s.Participations)
                    .ToListAsync();

                var allParticipations = participations.SelectMany(s => s.Participations).ToList();
                
                if (allParticipations.Any())
                {
                    _context.Participations.RemoveRange(allParticipations);
                }

                if (participations.Any())
                {
                    _context.Students.RemoveRange(participations);
                }

                // One save deletes participations and students together; with no students it has
                // nothing to write.
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting related entities for school class with id {Id}", id);
                throw;
            }
        }

        /// <summary>
        /// The two saves are separate, so related rows stay deleted even if removing the class then
        /// fails.
        /// </summary>
        public override async Task DeleteAsync(int id)
        {
            try
            {
                await DeleteRelatedEntitiesAsync(id);
                
                var entity = await _context.SchoolClasses.FindAsync(id);
                // An unknown id removes nothing and skips the second save.
                if (entity != null)
                {
                    _context.SchoolClasses.Remove(entity);
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting school class with id {Id}", id);
                throw;
            }
        }
    }
}
