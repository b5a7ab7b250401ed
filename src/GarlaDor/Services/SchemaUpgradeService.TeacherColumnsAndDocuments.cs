using System;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Services;

public partial class SchemaUpgradeService
{
    /// <summary>
    /// Uses the same check-then-add as the general column helper, with table and column fixed as
    /// constants.
    /// </summary>
    private async Task EnsureColorColumnExists()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync();

        const string tableName  = "Teachers";
        const string columnName = "Color";

        await using (var checkCmd = connection.CreateCommand())
        {
            checkCmd.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";

            var tblParam = checkCmd.CreateParameter();
            tblParam.ParameterName = "@tbl";
            tblParam.Value         = tableName;
            checkCmd.Parameters.Add(tblParam);

            var colParam = checkCmd.CreateParameter();
            colParam.ParameterName = "@col";
            colParam.Value         = columnName;
            checkCmd.Parameters.Add(colParam);

            var result = await checkCmd.ExecuteScalarAsync();
            if (result != null && result != DBNull.Value)
            {
                _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", columnName, tableName);
                return;
            }
        }

        _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", columnName, tableName);

        await using (var alterCmd = connection.CreateCommand())
        {
            // Interpolation only inserts the two constants above, giving ALTER TABLE Teachers ADD
            // COLUMN Color TEXT.
            alterCmd.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} TEXT";
            await alterCmd.ExecuteNonQueryAsync();
        }

        _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", columnName, tableName);
    }

    /// <summary>
    /// Creates TeacherDocuments and its index on the first run. If the table is already there, the
    /// method returns before the index step, so the index is neither created nor checked in that
    /// case.
    /// </summary>
    private async Task EnsureTeacherDocumentsTableExists()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync();

        const string tableName = "TeacherDocuments";

        // Prüfen, ob die Tabelle existiert
        await using (var checkCmd = connection.CreateCommand())
        {
            checkCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";

            var tblParam = checkCmd.CreateParameter();
            tblParam.ParameterName = "@tbl";
            tblParam.Value         = tableName;
            checkCmd.Parameters.Add(tblParam);

            var result = await checkCmd.ExecuteScalarAsync();
            if (result != null && result != DBNull.Value)
            {
                _logger.LogDebug("Tabelle {Table} existiert bereits", tableName);
                return;
            }
        }

        _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", tableName);

        // Tabelle erstellen
        await using (var createCmd = connection.CreateCommand())
        {
            // AUTOINCREMENT keeps SQLite from reusing the Id of a deleted document. ON DELETE
            // CASCADE removes a teacher's documents together with the teacher when foreign-key
            // enforcement is on. RowVersion starts at 1 for inserts that omit it.
            createCmd.CommandText = @"
                    CREATE TABLE TeacherDocuments (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        TeacherId INTEGER NOT NULL,
                        Title TEXT NOT NULL,
                        FileName TEXT NOT NULL,
                        ContentType TEXT NOT NULL,
                        FileSize INTEGER NOT NULL,
                        Content BLOB NOT NULL,
                        UploadedAt TEXT NOT NULL,
                        RowVersion INTEGER DEFAULT 1,
                        FOREIGN KEY (TeacherId) REFERENCES Teachers(Id) ON DELETE CASCADE
                    )";
            await createCmd.ExecuteNonQueryAsync();
        }

        // Index erstellen
        await using (var indexCmd = connection.CreateCommand())
        {
            // Indexes TeacherId so that lookups of one teacher's documents need not scan the whole
            // table.
            indexCmd.CommandText = @"
                    CREATE INDEX IX_TeacherDocuments_TeacherId
                    ON TeacherDocuments (TeacherId)";
            await indexCmd.ExecuteNonQueryAsync();
        }

        _logger.LogInformation("Tabelle {Table} erfolgreich erstellt mit Index", tableName);
    }

    /// <summary>
    /// Takes any column name and always adds it as nullable TEXT. The name reaches the probe as a
    /// parameter and reaches the ALTER as a quoted identifier.
    /// </summary>
    private async Task EnsureTeacherColumnExists(string columnName)
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync();

        const string tableName = "Teachers";

        await using (var checkCmd = connection.CreateCommand())
        {
            checkCmd.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";

            var tblParam = checkCmd.CreateParameter();
            tblParam.ParameterName = "@tbl";
            tblParam.Value         = tableName;
            checkCmd.Parameters.Add(tblParam);

            var colParam = checkCmd.CreateParameter();
            colParam.ParameterName = "@col";
            colParam.Value         = columnName;
            checkCmd.Parameters.Add(colParam);

            var result = await checkCmd.ExecuteScalarAsync();
            if (result != null && result != DBNull.Value)
            {
                _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", columnName, tableName);
                return;
            }
        }

        _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", columnName, tableName);

        await using (var alterCmd = connection.CreateCommand())
        {
            // Identifiers cannot be bound as parameters, so the name is wrapped in double quotes
            // with inner quotes doubled. WorkPhone becomes "WorkPhone", and a"b becomes "a""b",
            // which SQLite reads back as a"b.
            var quotedColumn = "\"" + columnName?.Replace("\"", "\"\"") + "\"";
            alterCmd.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {quotedColumn} TEXT";
            await alterCmd.ExecuteNonQueryAsync();
        }

        _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", columnName, tableName);
    }
}
