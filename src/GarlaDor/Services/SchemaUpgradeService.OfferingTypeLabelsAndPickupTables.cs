/*
 * Creates two more tables when they are missing: a table of display labels for offering types,
 * seeded with one default row, and a table of people allowed to pick up a student. Both methods
 * open the context's connection only if it is closed, leave it open, look the table up in
 * sqlite_master and return on a hit. On a miss, the label method creates and then seeds its table,
 * and the pickup method creates its table and then one index.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Services;

public partial class SchemaUpgradeService
{
    /// <summary>
    /// Prüft die neuen Tabellen und erstellt sie falls nicht vorhanden.
    /// </summary>
    public async Task EnsureNewTablesExistAsync()
    {
        // Checks, creates and seeds only the OfferingTypeLabels table.
        var connection = _applicationDbContext.Database.GetDbConnection();
        
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        // Prüfe OfferingTypeLabels
        await using (var cmd1 = connection.CreateCommand())
        {
            cmd1.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
            var param1 = cmd1.CreateParameter();
            param1.ParameterName = "@tbl";
            param1.Value = "OfferingTypeLabels";
            cmd1.Parameters.Add(param1);
            
            var exists1 = await cmd1.ExecuteScalarAsync();
            if (exists1 != null && exists1 != DBNull.Value)
            {
                _logger.LogDebug("Tabelle {Table} existiert bereits", "OfferingTypeLabels");
                // Returning here also skips the seed insert, so the default row is written only on
                // the run that creates the table.
                return;
            }
        }

        _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "OfferingTypeLabels");
        
        await using (var cmd2 = connection.CreateCommand())
        {
            // Every label column has a default text, so an insert that supplies only LastUpdated
            // still yields a complete row.
            cmd2.CommandText = @"
                    CREATE TABLE OfferingTypeLabels (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        GroupUntil13Label TEXT NOT NULL DEFAULT 'Betreuung',
                        LunchLabel TEXT NOT NULL DEFAULT 'Mittagessen',
                        LearnTimeLabel TEXT NOT NULL DEFAULT 'Lernzeit',
                        AgLabel TEXT NOT NULL DEFAULT 'AG-Angebot',
                        LastUpdated TEXT NOT NULL,
                        IsPrimary INTEGER NOT NULL DEFAULT 1,
                        RowVersion BLOB
                    )";
            await cmd2.ExecuteNonQueryAsync();
        }
        
        _logger.LogInformation("Tabelle {Table} erfolgreich erstellt", "OfferingTypeLabels");
        
        // Standard-Datensatz einfügen
        await using (var cmd3 = connection.CreateCommand())
        {
            // The insert repeats the column defaults explicitly and sets RowVersion to 0. That
            // value lands in a BLOB-affinity column, where SQLite stores it as given without
            // conversion.
            cmd3.CommandText = @"
                    INSERT INTO OfferingTypeLabels 
                        (GroupUntil13Label, LunchLabel, LearnTimeLabel, AgLabel, LastUpdated, IsPrimary, RowVersion)
                    VALUES 
                        ('Betreuung', 'Mittagessen', 'Lernzeit', 'AG-Angebot', @now, 1, 0)";
            var paramNow = cmd3.CreateParameter();
            paramNow.ParameterName = "@now";
            // The round-trip format "o" writes local time in ISO 8601 form, with fractional
            // seconds and the local UTC offset.
            paramNow.Value = DateTime.Now.ToString("o");
            cmd3.Parameters.Add(paramNow);
            await cmd3.ExecuteNonQueryAsync();
        }
        
        _logger.LogInformation("Standard-Datensatz in {Table} erstellt mit RowVersion=0", "OfferingTypeLabels");
    }

    /// <summary>
    /// Prüft und erstellt die PickupAuthorizations Tabelle falls nicht vorhanden.
    /// </summary>
    public async Task EnsurePickupAuthorizationsTableExistsAsync()
    {
        // Adds the pickup table. Each row belongs to one student, only Name is required besides
        // StudentId, and the rows are removed with the student through ON DELETE CASCADE.
        var connection = _applicationDbContext.Database.GetDbConnection();
        
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        await using (var cmd1 = connection.CreateCommand())
        {
            cmd1.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
            var param1 = cmd1.CreateParameter();
            param1.ParameterName = "@tbl";
            param1.Value = "PickupAuthorizations";
            cmd1.Parameters.Add(param1);

            var exists1 = await cmd1.ExecuteScalarAsync();
            if (exists1 != null && exists1 != DBNull.Value)
            {
                _logger.LogDebug("Tabelle {Table} existiert bereits", "PickupAuthorizations");
                return;
            }
        }

        _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "PickupAuthorizations");
        
        await using (var cmd2 = connection.CreateCommand())
        {
            cmd2.CommandText = @"
                    CREATE TABLE PickupAuthorizations (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        StudentId INTEGER NOT NULL,
                        Name TEXT NOT NULL,
                        Relationship TEXT,
                        Phone TEXT,
                        Note TEXT,
                        RowVersion INTEGER DEFAULT 1,
                        FOREIGN KEY (StudentId) REFERENCES Students(Id) ON DELETE CASCADE
                    )";
            await cmd2.ExecuteNonQueryAsync();
        }

        // Index für bessere Performance
        await using (var cmd3 = connection.CreateCommand())
        {
            // Lets a student's pickup entries be read without a table scan. Like the other indexes
            // here, it is created only on the run that creates its table.
            cmd3.CommandText = @"
                    CREATE INDEX IX_PickupAuthorizations_StudentId 
                    ON PickupAuthorizations (StudentId)";
            await cmd3.ExecuteNonQueryAsync();
        }

        _logger.LogInformation("Tabelle {Table} erfolgreich erstellt mit Index", "PickupAuthorizations");
    }
}
