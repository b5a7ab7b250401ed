/*
 * Reads and updates TeacherDocument rows while keeping the stored file bytes out of queries that
 * do not need them. List queries project only metadata into TeacherDocumentInfo, the content is
 * fetched on its own by id, and title edits go straight to SQL. Each method passes its database
 * work to SqliteRetryHelper.ExecuteWithRetryAsync with the logger. Any exception that escapes is
 * logged with the relevant id and rethrown, so callers still see the failure.
 */
using VALRELIO.Entities;
using GarlaDor.Repositories.Context;
using GarlaDor.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace GarlaDor.Repositories;

public class TeacherDocumentRepository : Repository<TeacherDocument, ApplicationDbContext>
{
    public TeacherDocumentRepository(ApplicationDbContext context, ILogger<TeacherDocumentRepository> logger) : base(context, logger)
    {
    }

    /// <summary>
    /// Holt alle TeacherDocuments OHNE Content (für Listen-Übersicht)
    /// </summary>
    public async Task<List<TeacherDocumentInfo>> GetInfosByTeacherIdAsync(int teacherId)
    {
        try
        {
            // The projection leaves Content out of the SELECT, so file bytes are not read. Rows
            // are ordered newest upload first, and ties are broken by the higher Id. A teacher
            // with no documents yields an empty list.
            return await SqliteRetryHelper.ExecuteWithRetryAsync(async () =>
                await _dbSet.AsNoTracking()
                    .Where(d => d.TeacherId == teacherId)
                    .OrderByDescending(d => d.UploadedAt)
                    .ThenByDescending(d => d.Id)
                    .Select(d => new TeacherDocumentInfo
                    {
                        Id = d.Id,
                        TeacherId = d.TeacherId,
                        Title = d.Title,
                        FileName = d.FileName,
                        ContentType = d.ContentType,
                        FileSize = d.FileSize,
                        UploadedAt = d.UploadedAt
                    })
                    .ToListAsync(), _logger);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting teacher document infos for teacher {TeacherId}", teacherId);
            throw;
        }
    }

    /// <summary>
    /// Holt nur den Dateiinhalt eines TeacherDocuments per ID (ohne Metadaten)
    /// </summary>
    public async Task<byte[]?> GetContentAsync(int id)
    {
        try
        {
            // Selecting only Content keeps the metadata columns out of the query. An unknown id
            // gives null.
            return await SqliteRetryHelper.ExecuteWithRetryAsync(() =>
                _dbSet.AsNoTracking()
                    .Where(d => d.Id == id)
                    .Select(d => d.Content)
                    .FirstOrDefaultAsync(), _logger);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting teacher document content for {DocumentId}", id);
            throw;
        }
    }

    /// <summary>
    /// Serverseitiges UPDATE des Titels ohne Content zu laden
    /// </summary>
    public async Task UpdateTitleAsync(int id, string title)
    {
        try
        {
            // Raw SQL changes the row without loading the entity or touching the change tracker. A
            // NULL RowVersion counts as 1, so it becomes 2. The {0} and {1} placeholders are sent
            // as parameters, and an unknown id updates zero rows without error.
            await SqliteRetryHelper.ExecuteWithRetryAsync(() =>
                _context.Database.ExecuteSqlRawAsync(
                    "UPDATE TeacherDocuments SET Title = {0}, RowVersion = COALESCE(RowVersion, 1) + 1 WHERE Id = {1}",
                    title, id), _logger);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error updating title for teacher document {DocumentId}", id);
            throw;
        }
    }
}
