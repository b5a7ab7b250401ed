/*
 * Reads and updates rows of the Documents table through the application's EF Core context. List
 * reads project each row to a DocumentInfo without the Content bytes and sort newest first, while
 * the bytes are fetched on their own by id. Writes are raw parameterized UPDATE statements that
 * also bump RowVersion, so no entity is loaded or tracked. Every call runs inside
 * SqliteRetryHelper.ExecuteWithRetryAsync with the logger, and an exception that still escapes is
 * logged with the document or student id and rethrown.
 */
using VALRELIO.Entities;
using GarlaDor.Extensions;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Repositories
{
    /// <summary>
    /// _dbSet, _context and _logger are not declared here, so they come from the generic Repository
    /// base that receives the constructor's arguments.
    /// </summary>
    public class DocumentRepository : Repository<Document, ApplicationDbContext>
    {
        public DocumentRepository(ApplicationDbContext context, ILogger<DocumentRepository> logger) : base(context, logger)
        {
        }

        /// <summary>
        /// Sorts by CreatedAt descending and breaks ties by Id descending, so rows with equal
        /// timestamps keep a fixed order. Content is left out of the projection, so the file bytes
        /// are not read. Returns an empty list when the table has no rows.
        /// </summary>
        public async Task<List<DocumentInfo>> GetAllInfosAsync()
        {
            try
            {
                return await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => _dbSet.AsNoTracking()
                        .OrderByDescending(d => d.CreatedAt)
                        .ThenByDescending(d => d.Id)
                        .Select(d => new DocumentInfo
                        {
                            Id = d.Id,
                            Title = d.Title,
                            FileName = d.FileName,
                            ContentType = d.ContentType,
                            FileSize = d.FileSize,
                            Scope = d.Scope,
                            SchoolClassId = d.SchoolClassId,
                            OfferingId = d.OfferingId,
                            StudentId = d.StudentId,
                            IsInternal = d.IsInternal,
                            OnlineDocumentId = d.OnlineDocumentId,
                            OnlinePublishedAt = d.OnlinePublishedAt,
                            Note = d.Note,
                            CreatedBy = d.CreatedBy,
                            CreatedAt = d.CreatedAt,
                        })
                        .ToListAsync(),
                    _logger);
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception with its stack trace after
                // logging, so callers still see the failure.
                _logger.LogError(ex, "Error getting document infos");
                throw;
            }
        }

        /// <summary>
        /// Both filters must hold: a document whose StudentId matches but whose Scope is not
        /// Student is left out. Ordering and projection match GetAllInfosAsync.
        /// </summary>
        public async Task<List<DocumentInfo>> GetInfosByStudentIdAsync(int studentId)
        {
            try
            {
                return await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => _dbSet.AsNoTracking()
                        .Where(d => d.Scope == DocumentScope.Student)
                        .Where(d => d.StudentId == studentId)
                        .OrderByDescending(d => d.CreatedAt)
                        .ThenByDescending(d => d.Id)
                        .Select(d => new DocumentInfo
                        {
                            Id = d.Id,
                            Title = d.Title,
                            FileName = d.FileName,
                            ContentType = d.ContentType,
                            FileSize = d.FileSize,
                            Scope = d.Scope,
                            SchoolClassId = d.SchoolClassId,
                            OfferingId = d.OfferingId,
                            StudentId = d.StudentId,
                            IsInternal = d.IsInternal,
                            OnlineDocumentId = d.OnlineDocumentId,
                            OnlinePublishedAt = d.OnlinePublishedAt,
                            Note = d.Note,
                            CreatedBy = d.CreatedBy,
                            CreatedAt = d.CreatedAt,
                        })
                        .ToListAsync(),
                    _logger);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting document infos for student {StudentId}", studentId);
                throw;
            }
        }

        /// <summary>
        /// FirstOrDefaultAsync on the projected column yields null both when no row has this id and
        /// when the row's Content is null, and callers cannot tell these two cases apart.
        /// </summary>
        public async Task<byte[]?> GetContentAsync(int id)
        {
            try
            {
                return await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => _dbSet
                        .AsNoTracking()
                        .Where(d => d.Id == id)
                        .Select(d => d.Content)
                        .FirstOrDefaultAsync(),
                    _logger);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting document content for {DocumentId}", id);
                throw;
            }
        }

        /// <summary>
        /// The bool is written as 1 or 0. COALESCE treats a null RowVersion as 1, so the first
        /// update stores 2, and a stored 5 becomes 6. The affected-row count is discarded, so an
        /// unknown id changes nothing and raises no error.
        /// </summary>
        public async Task SetIsInternalAsync(int id, bool isInternal)
        {
            try
            {
                await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => _context.Database.ExecuteSqlRawAsync(
                        "UPDATE Documents SET IsInternal = {0}, RowVersion = COALESCE(RowVersion, 1) + 1 WHERE Id = {1}",
                        isInternal ? 1 : 0,
                        id),
                    _logger);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting IsInternal for document {DocumentId}", id);
                throw;
            }
        }

        /// <summary>
        /// Scope is passed as a plain int and written as given. The empty-content form of every
        /// optional argument is null, which keeps the stored file.
        /// </summary>
        public async Task UpdateMetadataAsync(
            int id,
            string title,
            int scope,
            int? schoolClassId,
            int? offeringId,
            int? studentId,
            string? note,
            string createdBy,
            bool isInternal,
            string? newFileName = null,
            string? newContentType = null,
            byte[]? newContent = null)
        {
            try
            {
                // The file is replaced only when all three of content, name and type are non-null.
                // If any one of them is missing, the stored file fields stay as they were, even if
                // the other two were supplied.
                if (newContent != null && newFileName != null && newContentType != null)
                {
                    // FileSize is taken from the array length, so a 2048-byte upload stores 2048,
                    // which keeps the size in step with the stored bytes.
                    await SqliteRetryHelper.ExecuteWithRetryAsync(
                        () => _context.Database.ExecuteSqlRawAsync(
                            "UPDATE Documents SET Title = {0}, Scope = {1}, SchoolClassId = {2}, OfferingId = {3}, StudentId = {4}, Note = {5}, CreatedBy = {6}, IsInternal = {7}, FileName = {8}, ContentType = {9}, FileSize = {10}, Content = {11}, RowVersion = COALESCE(RowVersion, 1) + 1 WHERE Id = {12}",
                            title,
                            scope,
                            schoolClassId,
                            offeringId,
                            studentId,
                            note,
                            createdBy,
                            isInternal ? 1 : 0,
                            newFileName,
                            newContentType,
                            (long)newContent.Length,
                            newContent,
                            id),
                        _logger);
                    // Returning here stops the metadata-only UPDATE below from running a second
                    // time and bumping RowVersion again.
                    return;
                }

                // Leaves FileName, ContentType, FileSize and Content unchanged and updates only
                // the descriptive fields, IsInternal and RowVersion.
                await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => _context.Database.ExecuteSqlRawAsync(
                        "UPDATE Documents SET Title = {0}, Scope = {1}, SchoolClassId = {2}, OfferingId = {3}, StudentId = {4}, Note = {5}, CreatedBy = {6}, IsInternal = {7}, RowVersion = COALESCE(RowVersion, 1) + 1 WHERE Id = {8}",
                        title,
                        scope,
                        schoolClassId,
                        offeringId,
                        studentId,
                        note,
                        createdBy,
                        isInternal ? 1 : 0,
                        id),
                    _logger);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating metadata for document {DocumentId}", id);
                throw;
            }
        }

        /// <summary>
        /// A null onlineDocumentId or publishedAt writes NULL into its column, so passing both as
        /// null clears the publication. The time is stored as text formatted to whole seconds,
        /// which drops fractional seconds and the DateTime's Kind.
        /// </summary>
        public async Task SetOnlinePublicationAsync(int id, string? onlineDocumentId, DateTime? publishedAt)
        {
            try
            {
                await SqliteRetryHelper.ExecuteWithRetryAsync(
                    () => _context.Database.ExecuteSqlRawAsync(
                        "UPDATE Documents SET OnlineDocumentId = {0}, OnlinePublishedAt = {1}, RowVersion = COALESCE(RowVersion, 1) + 1 WHERE Id = {2}",
                        onlineDocumentId,
                        publishedAt.HasValue ? publishedAt.Value.ToString("yyyy-MM-dd HH:mm:ss") : null,
                        id),
                    _logger);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting online publication for document {DocumentId}", id);
                throw;
            }
        }
    }
}
