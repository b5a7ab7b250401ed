/*
 * Adds three columns to an existing Offerings table, one private method each. Each method checks
 * whether its column exists and alters the table only when it is missing. Every method opens the
 * connection through EF Core's database facade and closes it in an outer finally, so the
 * connection is released on the early return and also when a command throws. The check command is
 * disposed in an inner finally before ALTER TABLE runs on a fresh command. The three methods
 * differ only in the column name and its definition.
 */
using System;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;


namespace GarlaDor.Services
{
    /// <summary>
    /// Service für die Prüfung und Anwendung von Schema-Upgrades.
    /// Sichert die Datenbankstruktur für bestehende Installationen ab.
    /// </summary>
    public partial class SchemaUpgradeService
    {
        /// <summary>
        /// Prüft und fügt die OnlinePublishedAt-Spalte bei Bedarf hinzu.
        /// </summary>
        /// <returns>Task</returns>
        private async Task CheckOnlinePublishedAtAsync()
        {
            // Adds OnlinePublishedAt as nullable TEXT, so offerings that existed before the change
            // read null there.
            System.Data.Common.DbConnection conn = _applicationDbContext.Database.GetDbConnection();

            try
            {
                // The connection is opened through the facade so that the matching
                // CloseConnectionAsync in the outer finally belongs to this open.
                await _applicationDbContext.Database.OpenConnectionAsync();

                System.Data.Common.DbCommand cmd = conn.CreateCommand();
                try
                {
                    cmd.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";

                    System.Data.Common.DbParameter tableParam = cmd.CreateParameter();
                    tableParam.ParameterName = "@tbl";
                    tableParam.Value = "Offerings";
                    cmd.Parameters.Add(tableParam);

                    System.Data.Common.DbParameter colParam = cmd.CreateParameter();
                    colParam.ParameterName = "@col";
                    colParam.Value = "OnlinePublishedAt";
                    cmd.Parameters.Add(colParam);

                    object? result = await cmd.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        // Spalte existiert bereits
                        _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", "OnlinePublishedAt", "Offerings");
                        // Returning inside the try still runs both finally blocks: first the
                        // command is disposed, then the connection is closed.
                        return;
                    }
                }
                finally
                {
                    if (cmd != null)
                    {
                        await cmd.DisposeAsync();
                    }
                }

                // Spalte muss hinzugefügt werden
                _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", "OnlinePublishedAt", "Offerings");
                // A new command is needed for the alter, because the check command was already
                // disposed by the inner finally.
                await using (System.Data.Common.DbCommand alterCmd = conn.CreateCommand())
                {
                    // SQLite appends the new column at the end of the table. No default is given,
                    // so every existing row holds null.
                    alterCmd.CommandText = "ALTER TABLE Offerings ADD COLUMN OnlinePublishedAt TEXT";
                    await alterCmd.ExecuteNonQueryAsync();
                }

                _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", "OnlinePublishedAt", "Offerings");
            }
            finally
            {
                if (conn != null)
                {
                    // Runs in every case: when the check returned early, when the alter succeeded,
                    // or when a command threw.
                    await _applicationDbContext.Database.CloseConnectionAsync();
                }
            }
        }

        /// <summary>
        /// Prüft und fügt die IsPublic-Spalte bei Bedarf hinzu.
        /// </summary>
        /// <returns>Task</returns>
        private async Task CheckIsPublicAsync()
        {
            // Adds IsPublic as a required integer flag, using the same check-then-alter steps.
            System.Data.Common.DbConnection conn = _applicationDbContext.Database.GetDbConnection();

            try
            {
                await _applicationDbContext.Database.OpenConnectionAsync();

                System.Data.Common.DbCommand cmd = conn.CreateCommand();
                try
                {
                    cmd.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";

                    System.Data.Common.DbParameter tableParam = cmd.CreateParameter();
                    tableParam.ParameterName = "@tbl";
                    tableParam.Value = "Offerings";
                    cmd.Parameters.Add(tableParam);

                    System.Data.Common.DbParameter colParam = cmd.CreateParameter();
                    colParam.ParameterName = "@col";
                    colParam.Value = "IsPublic";
                    cmd.Parameters.Add(colParam);

                    object? result = await cmd.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        // Spalte existiert bereits
                        _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", "IsPublic", "Offerings");
                        return;
                    }
                }
                finally
                {
                    if (cmd != null)
                    {
                        await cmd.DisposeAsync();
                    }
                }

                // Spalte muss hinzugefügt werden
                _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", "IsPublic", "Offerings");
                await using (System.Data.Common.DbCommand alterCmd = conn.CreateCommand())
                {
                    // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is
                    // supplied. DEFAULT 1 fills every existing offering, so an Offerings table
                    // with 5 rows ends up with IsPublic = 1 in all 5.
                    alterCmd.CommandText = "ALTER TABLE Offerings ADD COLUMN IsPublic INTEGER NOT NULL DEFAULT 1";
                    await alterCmd.ExecuteNonQueryAsync();
                }

                _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", "IsPublic", "Offerings");
            }
            finally
            {
                if (conn != null)
                {
                    await _applicationDbContext.Database.CloseConnectionAsync();
                }
            }
        }

        /// <summary>
        /// Prüft und fügt die MaxParticipants-Spalte bei Bedarf hinzu.
        /// </summary>
        /// <returns>Task</returns>
        private async Task CheckMaxParticipantsAsync()
        {
            // Adds MaxParticipants as a nullable integer; offerings present before the change hold
            // null until a value is written.
            System.Data.Common.DbConnection conn = _applicationDbContext.Database.GetDbConnection();

            try
            {
                await _applicationDbContext.Database.OpenConnectionAsync();

                System.Data.Common.DbCommand cmd = conn.CreateCommand();
                try
                {
                    cmd.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";

                    System.Data.Common.DbParameter tableParam = cmd.CreateParameter();
                    tableParam.ParameterName = "@tbl";
                    tableParam.Value = "Offerings";
                    cmd.Parameters.Add(tableParam);

                    System.Data.Common.DbParameter colParam = cmd.CreateParameter();
                    colParam.ParameterName = "@col";
                    colParam.Value = "MaxParticipants";
                    cmd.Parameters.Add(colParam);

                    object? result = await cmd.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        // Spalte existiert bereits
                        _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", "MaxParticipants", "Offerings");
                        return;
                    }
                }
                finally
                {
                    if (cmd != null)
                    {
                        await cmd.DisposeAsync();
                    }
                }

                // Spalte muss hinzugefügt werden
                _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", "MaxParticipants", "Offerings");
                await using (System.Data.Common.DbCommand alterCmd = conn.CreateCommand())
                {
                    alterCmd.CommandText = "ALTER TABLE Offerings ADD COLUMN MaxParticipants INTEGER";
                    await alterCmd.ExecuteNonQueryAsync();
                }

                _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", "MaxParticipants", "Offerings");
            }
            finally
            {
                if (conn != null)
                {
                    await _applicationDbContext.Database.CloseConnectionAsync();
                }
            }
        }
    }
}
