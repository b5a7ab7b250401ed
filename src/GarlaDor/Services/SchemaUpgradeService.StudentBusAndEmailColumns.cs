using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Services;

/// <summary>
/// Stellt sicher, dass wichtige Schema-Änderungen (hinzugefügte Spalten)
/// auch dann in der Datenbank vorhanden sind, wenn sie ohne Entity-Framework-
/// Migrations eingeführt wurden (z.B. bei der Bus-Schnittstellen-Implementierung).
/// </summary>
public partial class SchemaUpgradeService
{
    /// <summary>
    /// BusInfo-Spalte sicherstellen – für den Bus-Export (idempotent).
    /// </summary>
    public async Task EnsureBusInfoColumnAsync()
    {
        // The connection belongs to the EF Core context and is shared with the other helpers of
        // this class. It is opened here only if it is closed, and this method does not close it
        // again.
        var connection = _applicationDbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";
            var p1 = cmd.CreateParameter(); p1.ParameterName = "@tbl"; p1.Value = "Students";
            cmd.Parameters.Add(p1);
            var p2 = cmd.CreateParameter(); p2.ParameterName = "@col"; p2.Value = "BusInfo";
            cmd.Parameters.Add(p2);

            var exists = await cmd.ExecuteScalarAsync();
            // With no matching row ExecuteScalarAsync yields null, so a non-null, non-DBNull value
            // such as 1 means the column is already there. The method then stops before touching
            // the schema.
            if (exists is not null && exists != DBNull.Value)
            {
                _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", "BusInfo", "Students");
                return;
            }
        }

        _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", "BusInfo", "Students");

        await using (var alterCmd = connection.CreateCommand())
        {
            // Nullable TEXT lets SQLite add the column to a table that already has rows; existing
            // rows read NULL.
            alterCmd.CommandText = "ALTER TABLE Students ADD COLUMN BusInfo TEXT";
            await alterCmd.ExecuteNonQueryAsync();
        }

        _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", "BusInfo", "Students");
    }

    /// <summary>
    /// Email-Spalte sicherstellen – für den Bus-Export (idempotent).
    /// </summary>
    public async Task EnsureEmailColumnAsync()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";
            var p1 = cmd.CreateParameter(); p1.ParameterName = "@tbl"; p1.Value = "Students";
            cmd.Parameters.Add(p1);
            var p2 = cmd.CreateParameter(); p2.ParameterName = "@col"; p2.Value = "Email";
            cmd.Parameters.Add(p2);

            var exists = await cmd.ExecuteScalarAsync();
            if (exists is not null && exists != DBNull.Value)
            {
                _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", "Email", "Students");
                return;
            }
        }

        _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", "Email", "Students");

        await using (var alterCmd = connection.CreateCommand())
        {
            alterCmd.CommandText = "ALTER TABLE Students ADD COLUMN Email TEXT";
            await alterCmd.ExecuteNonQueryAsync();
        }

        _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", "Email", "Students");
    }

    /// <summary>
    /// IsBusChild-Spalte sicherstellen – für den Bus-Export (idempotent).
    /// </summary>
    public async Task EnsureIsBusChildColumnAsync()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";
            var p1 = cmd.CreateParameter(); p1.ParameterName = "@tbl"; p1.Value = "Students";
            cmd.Parameters.Add(p1);
            var p2 = cmd.CreateParameter(); p2.ParameterName = "@col"; p2.Value = "IsBusChild";
            cmd.Parameters.Add(p2);

            var exists = await cmd.ExecuteScalarAsync();
            if (exists is not null && exists != DBNull.Value)
            {
                _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", "IsBusChild", "Students");
                return;
            }
        }

        _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", "IsBusChild", "Students");

        await using (var alterCmd = connection.CreateCommand())
        {
            // SQLite refuses to add a NOT NULL column without a non-null default. DEFAULT 0 gives
            // every existing row the value 0 instead of violating the constraint.
            alterCmd.CommandText = "ALTER TABLE Students ADD COLUMN IsBusChild INTEGER NOT NULL DEFAULT 0";
            await alterCmd.ExecuteNonQueryAsync();
        }

        _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", "IsBusChild", "Students");
    }
}
