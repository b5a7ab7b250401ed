/*
 * Ensures that the Students table has the OnlineRegistrationCode and OnlineRegistrationUploadedAt
 * columns, and that a named table exists, creating it from caller-supplied SQL when it does not.
 * All three methods open the context's connection through EF Core's OpenConnectionAsync and close
 * it through CloseConnectionAsync in an outer finally, so the close runs on early return and on
 * exceptions alike. Inside, each command is created, run and disposed in its own try/finally. A
 * read-only probe comes first, and the schema change runs only when the probe finds nothing.
 * EnsureTableExistsAsync is the building block that the table helpers of this class call with
 * their CREATE scripts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace GarlaDor.Services;

public partial class SchemaUpgradeService
{
    private async Task EnsureStudentColumnAsync()
    {
        // Stays null only if GetDbConnection throws, which is the case where the finally's null
        // check skips closing.
        DbConnection? connection = null;
        try
        {
            connection = _applicationDbContext.Database.GetDbConnection();
            // Opened through the database facade so that it pairs with the CloseConnectionAsync in
            // the outer finally.
            await _applicationDbContext.Database.OpenConnectionAsync();

            DbCommand? cmd = null;
            try
            {
                cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";
                DbParameter tblParam = cmd.CreateParameter();
                tblParam.ParameterName = "@tbl";
                tblParam.Value = "Students";
                cmd.Parameters.Add(tblParam);
                DbParameter colParam = cmd.CreateParameter();
                colParam.ParameterName = "@col";
                colParam.Value = "OnlineRegistrationCode";
                cmd.Parameters.Add(colParam);

                var exists = await cmd.ExecuteScalarAsync();
                // A returned row means the column exists. Returning here still runs both finally
                // blocks, which dispose the probe and close the connection.
                if (exists != null && exists != DBNull.Value)
                {
                    _logger.LogDebug("Spalte {Column} in {Table} existiert bereits",
                        "OnlineRegistrationCode", "Students");
                    return;
                }
            }
            finally
            {
                if (cmd != null)
                    await cmd.DisposeAsync();
            }

            _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt",
                "OnlineRegistrationCode", "Students");

            // The probe command is disposed by this point, so a fresh command carries the ALTER.
            cmd = connection.CreateCommand();
            try
            {
                cmd.CommandText = "ALTER TABLE Students ADD COLUMN OnlineRegistrationCode TEXT";
                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                if (cmd != null)
                    await cmd.DisposeAsync();
            }

            _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt",
                "OnlineRegistrationCode", "Students");
        }
        finally
        {
            if (connection != null)
                await _applicationDbContext.Database.CloseConnectionAsync();
        }
    }

    private async Task EnsureStudentUploadedAtColumnAsync()
    {
        DbConnection? connection = null;
        try
        {
            connection = _applicationDbContext.Database.GetDbConnection();
            await _applicationDbContext.Database.OpenConnectionAsync();

            DbCommand? cmd = null;
            try
            {
                cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";
                DbParameter tblParam = cmd.CreateParameter();
                tblParam.ParameterName = "@tbl";
                tblParam.Value = "Students";
                cmd.Parameters.Add(tblParam);
                DbParameter colParam = cmd.CreateParameter();
                colParam.ParameterName = "@col";
                colParam.Value = "OnlineRegistrationUploadedAt";
                cmd.Parameters.Add(colParam);

                var exists = await cmd.ExecuteScalarAsync();
                if (exists != null && exists != DBNull.Value)
                {
                    _logger.LogDebug("Spalte {Column} in {Table} existiert bereits",
                        "OnlineRegistrationUploadedAt", "Students");
                    return;
                }
            }
            finally
            {
                if (cmd != null)
                    await cmd.DisposeAsync();
            }

            _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt",
                "OnlineRegistrationUploadedAt", "Students");

            cmd = connection.CreateCommand();
            try
            {
                // Nullable TEXT, so existing students read NULL once the column is added.
                cmd.CommandText = "ALTER TABLE Students ADD COLUMN OnlineRegistrationUploadedAt TEXT";
                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                if (cmd != null)
                    await cmd.DisposeAsync();
            }

            _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt",
                "OnlineRegistrationUploadedAt", "Students");
        }
        finally
        {
            if (connection != null)
                await _applicationDbContext.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// Runs createSql only when sqlite_master lists no table named tableName. An existing table is
    /// left exactly as it is, even with an older layout, so columns added later must be ensured by
    /// the column helpers.
    /// </summary>
    private async Task EnsureTableExistsAsync(string tableName, string createSql)
    {
        DbConnection? connection = null;
        try
        {
            connection = _applicationDbContext.Database.GetDbConnection();
            await _applicationDbContext.Database.OpenConnectionAsync();

            DbCommand? cmd = null;
            try
            {
                cmd = connection.CreateCommand();
                // type='table' limits the match to tables, so a view or index with the same name
                // does not count as present.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
                DbParameter tblParam = cmd.CreateParameter();
                tblParam.ParameterName = "@tbl";
                tblParam.Value = tableName;
                cmd.Parameters.Add(tblParam);

                var exists = await cmd.ExecuteScalarAsync();
                if (exists != null && exists != DBNull.Value)
                    return; // Table exists, nothing to do
            }
            finally
            {
                if (cmd != null)
                    await cmd.DisposeAsync();
            }

            _logger.LogWarning("Tabelle {Table} fehlt – wird neu angelegt", tableName);

            cmd = connection.CreateCommand();
            try
            {
                // createSql is passed through unchanged. Whatever it holds, such as a following
                // INSERT, runs only on this creation path.
                cmd.CommandText = createSql;
                await cmd.ExecuteNonQueryAsync();
                _logger.LogInformation("Tabelle {Table} erfolgreich neu angelegt", tableName);
            }
            finally
            {
                if (cmd != null)
                    await cmd.DisposeAsync();
            }
        }
        finally
        {
            if (connection != null)
                await _applicationDbContext.Database.CloseConnectionAsync();
        }
    }
}
