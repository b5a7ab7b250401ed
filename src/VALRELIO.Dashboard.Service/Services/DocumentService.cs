/*
 * Reads student-scoped document records from a SQLite database whose path comes from the live
 * dashboard options. It returns either per-student metadata listings or one document's file name,
 * content type and bytes. Both public methods follow the same path: normalize the path, run a
 * delegate through DashboardDatabaseAccess.RunWithConfiguredIdentityAsync, check that the file
 * exists, build a short-lived EF context, open its connection, confirm the Documents table exists,
 * then run a raw parameterized query. Every exception other than cancellation is logged and turned
 * into an empty dictionary or null.
 */
using System.Data.Common;
using System.Globalization;
using VALRELIO.Dashboard.Service.Models;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using VALRELIO.Entities;

namespace VALRELIO.Dashboard.Service.Services;

/// <inheritdoc cref="IDocumentService"/>
public sealed class DocumentService : IDocumentService
{
    /// <summary>
    /// Read through CurrentValue on each call, so a changed DatabasePath takes effect on the next
    /// request without restarting the service.
    /// </summary>
    private readonly IOptionsMonitor<DashboardOptions> _options;
    private readonly ILogger<DocumentService> _logger;

    /// <summary>
    /// Erstellt den Dokumentendienst.
    /// </summary>
    public DocumentService(
        IOptionsMonitor<DashboardOptions> options,
        ILogger<DocumentService> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<int, IReadOnlyList<StudentDocumentInfo>>> GetStudentDocumentsAsync(
        CancellationToken cancellationToken)
    {
        // The options are taken once per call, so the path check, the identity wrapper and the
        // connection all use the same settings.
        DashboardOptions options = _options.CurrentValue;
        string databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);
        // This one empty dictionary is returned for a missing file, a missing table and any caught
        // failure.
        var empty = new Dictionary<int, IReadOnlyList<StudentDocumentInfo>>();

        try
        {
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(
                options,
                databasePath,
                async () =>
                {
                    // The existence check runs inside the delegate, after
                    // RunWithConfiguredIdentityAsync has been entered, not before it.
                    if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                    {
                        _logger.LogWarning("Dateiablage: Datenbank nicht erreichbar. DatabasePath={DatabasePath}", databasePath);
                        return empty;
                    }

                    await using ApplicationDbContext context = CreateContext(databasePath);
                    // The connection belongs to the context, so it is not disposed separately and
                    // ends with the context's await using.
                    DbConnection connection = await OpenConnectionAsync(context, cancellationToken);

                    // Die Tabelle kommt aus einer EF-Migration. Fehlt sie (aeltere Datenbank),
                    // gibt es schlicht noch keine Dokumente.
                    if (!await DocumentsTableExistsAsync(connection, cancellationToken))
                    {
                        return empty;
                    }

                    await using DbCommand command = connection.CreateCommand();
                    // Rows without a StudentId are filtered out here, which keeps GetInt32(1)
                    // below from hitting NULL. Newest rows come first, and Id breaks ties between
                    // rows with the same CreatedAt.
                    command.CommandText = """
                        SELECT Id, StudentId, Title, FileName, FileSize, IsInternal, CreatedAt
                        FROM Documents
                        WHERE Scope = $scope AND StudentId IS NOT NULL
                        ORDER BY CreatedAt DESC, Id DESC
                        """;
                    // The scope is sent as a parameter instead of being written into the SQL text.
                    AddParameter(command, "$scope", DocumentScope.Student);

                    var documents = new Dictionary<int, List<StudentDocumentInfo>>();

                    await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // The column indexes follow the SELECT order: 0 Id, 1 StudentId, 2 Title
                        // and so on.
                        int studentId = reader.GetInt32(1);
                        int documentId = reader.GetInt32(0);
                        string title = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        string fileName = reader.IsDBNull(3) ? "" : reader.GetString(3);
                        long fileSize = reader.IsDBNull(4) ? 0L : reader.GetInt64(4);
                        // IsInternal is read as an integer, so NULL or 0 becomes false and any
                        // other value becomes true.
                        bool isInternal = !reader.IsDBNull(5) && reader.GetInt64(5) != 0;
                        // A timestamp that does not parse becomes null instead of failing the
                        // whole listing.
                        DateTime? createdAt = reader.IsDBNull(6) ? null : ParseTimestamp(reader.GetString(6));

                        var info = new StudentDocumentInfo(documentId, title, fileName, fileSize, isInternal, createdAt);
                        // The lists fill in reader order, so each one stays newest first. For
                        // example, rows (doc 12, student 7) and then (doc 9, student 7) give
                        // documents[7] = [12, 9].
                        if (!documents.TryGetValue(studentId, out List<StudentDocumentInfo>? list))
                        {
                            list = new List<StudentDocumentInfo>();
                            documents[studentId] = list;
                        }

                        list.Add(info);
                    }

                    // Only the dictionary is rebuilt here; each list is cast to IReadOnlyList and
                    // not copied.
                    return documents.ToDictionary(
                        pair => pair.Key,
                        pair => (IReadOnlyList<StudentDocumentInfo>)pair.Value);
                });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Dateiablage: Dokumente konnten nicht geladen werden. DatabasePath={DatabasePath}", databasePath);
            return empty;
        }
    }

    /// <inheritdoc />
    public async Task<DocumentDownload?> GetDocumentForDownloadAsync(int documentId, CancellationToken cancellationToken)
    {
        DashboardOptions options = _options.CurrentValue;
        string databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

        try
        {
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(
                options,
                databasePath,
                async () =>
                {
                    // Unlike the listing, a missing file returns null without a log entry.
                    if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                    {
                        return null;
                    }

                    await using ApplicationDbContext context = CreateContext(databasePath);
                    DbConnection connection = await OpenConnectionAsync(context, cancellationToken);

                    // Ohne Dokumenttabelle gibt es keine Datei.
                    if (!await DocumentsTableExistsAsync(connection, cancellationToken))
                    {
                        return null;
                    }

                    await using DbCommand command = connection.CreateCommand();
                    // Both Id and Scope must match, so the id of a document outside the student
                    // scope also yields null.
                    command.CommandText = """
                        SELECT FileName, ContentType, Content
                        FROM Documents
                        WHERE Id = $id AND Scope = $scope
                        """;
                    AddParameter(command, "$id", documentId);
                    AddParameter(command, "$scope", DocumentScope.Student);

                    await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
                    // Only the first row is read, and no row means null, the same result as a
                    // missing database.
                    if (!await reader.ReadAsync(cancellationToken))
                    {
                        return null;
                    }

                    string fileName = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    string contentType = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    // The whole Content blob is loaded into memory as one byte array.
                    byte[] content = reader.IsDBNull(2) ? Array.Empty<byte>() : reader.GetFieldValue<byte[]>(2);

                    return new DocumentDownload(fileName, contentType, content);
                });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure is logged and then reported as null, the same as not found.
            _logger.LogError(ex, "Dateiablage: Dokument konnte nicht geladen werden. DocumentId={DocumentId}", documentId);
            return null;
        }
    }

    /// <summary>
    /// Each call gets a fresh context built from DashboardDatabaseAccess.BuildConnectionString, so
    /// no context is shared between requests.
    /// </summary>
    private static ApplicationDbContext CreateContext(string databasePath)
    {
        DbContextOptions<ApplicationDbContext> contextOptions = new DbContextOptionsBuilder<ApplicationDbContext>()
            .UseSqlite(DashboardDatabaseAccess.BuildConnectionString(databasePath))
            .Options;
        return new ApplicationDbContext(contextOptions, null);
    }

    private static async Task<DbConnection> OpenConnectionAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        DbConnection connection = context.Database.GetDbConnection();
        // The connection is opened only if it is not already open, so calling this on an opened
        // connection does nothing.
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        return connection;
    }

    /// <summary>
    /// Prueft, ob die Tabelle <c>Documents</c> in der Datenbank vorhanden ist.
    /// </summary>
    private static async Task<bool> DocumentsTableExistsAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        await using DbCommand command = connection.CreateCommand();
        // Looks in SQLite's own catalog table, which has one row per table.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='Documents'";
        object? result = await command.ExecuteScalarAsync(cancellationToken);
        // When the table is missing the query returns no row, so ExecuteScalarAsync gives null;
        // DBNull is also treated as missing.
        return result is not null && result is not DBNull;
    }

    private static DateTime? ParseTimestamp(string text)
    {
        // Parsed with the invariant culture. Text that does not parse, such as "abc", returns null
        // instead of throwing.
        return DateTime.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTime value)
            ? value
            : null;
    }

    /// <summary>
    /// The name must match the placeholder in the SQL text exactly, including its $ prefix.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, object value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
