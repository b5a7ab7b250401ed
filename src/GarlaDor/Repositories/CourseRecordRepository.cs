/*
 * Reads course records filtered by offering or by student. Each query runs whole inside the retry
 * helper and returns a materialised list ordered by newest date first, with the higher id first on
 * equal dates. Failures are logged with the key and rethrown.
 */
using VALRELIO.Entities;
using GarlaDor.Extensions;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Repositories;
public class CourseRecordRepository : Repository<CourseRecord, ApplicationDbContext>
{
    public CourseRecordRepository(ApplicationDbContext context, ILogger<CourseRecordRepository> logger)
        : base(context, logger)
    {
    }

    /// <summary>
    /// An offering with no records yields an empty list, not null. For example, two records on the
    /// same date with ids 4 and 7 come back as 7, then 4.
    /// </summary>
    public async Task<IEnumerable<CourseRecord>> GetByOfferingIdAsync(int offeringId)
    {
        try
        {
            // The query is built inside the lambda, so each retry attempt runs it afresh.
            return await SqliteRetryHelper.ExecuteWithRetryAsync(
                () => _dbSet.Where(r => r.OfferingId == offeringId).OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).ToListAsync(),
                _logger);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting course records for offering {OfferingId}", offeringId);
            throw;
        }
    }

    /// <summary>
    /// This uses the same ordering and empty-result behaviour as GetByOfferingIdAsync, keyed on the
    /// student instead.
    /// </summary>
    public async Task<IEnumerable<CourseRecord>> GetByStudentIdAsync(int studentId)
    {
        try
        {
            return await SqliteRetryHelper.ExecuteWithRetryAsync(
                () => _dbSet.Where(r => r.StudentId == studentId).OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).ToListAsync(),
                _logger);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting course records for student {StudentId}", studentId);
            throw;
        }
    }
}
