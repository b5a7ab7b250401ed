using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Services;

/// <summary>
/// Service, der fehlende Datenbank-Schemaobjekte beim Start erstellt.
/// Notwendig für bestehende Datenbanken, die nicht über EF Core Migrations neu erstellt werden.
/// </summary>
public partial class SchemaUpgradeService
{
    /// <summary>
    /// Stellt sicher, dass die OfferingSchoolClasses-Tabelle existiert.
    /// Erstellt sie bei Bedarf.
    /// </summary>
    public async Task EnsureOfferingSchoolClassesTableExists()
    {
        // Creates the join table and its two indexes only on the path where the lookup finds no
        // table.
        var connection = _applicationDbContext.Database.GetDbConnection();
        
        try
        {
            await _applicationDbContext.Database.OpenConnectionAsync();

            // Prüfe, ob die Tabelle bereits existiert
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
            var tableParam = command.CreateParameter();
            tableParam.ParameterName = "@tbl";
            tableParam.Value = "OfferingSchoolClasses";
            command.Parameters.Add(tableParam);

            var exists = await command.ExecuteScalarAsync();
            
            if (exists != null && exists != DBNull.Value)
            {
                _logger.LogDebug("Tabelle {Table} existiert bereits", "OfferingSchoolClasses");
                return;
            }

            _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "OfferingSchoolClasses");

            // Tabelle erstellen
            await using var createCommand = connection.CreateCommand();
            // Each row pairs one offering with one class. Deleting either the offering or the
            // class removes the pairing through the cascades. RowVersion is a nullable blob with
            // no default.
            createCommand.CommandText = @"
                    CREATE TABLE OfferingSchoolClasses (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        OfferingId INTEGER NOT NULL,
                        SchoolClassId INTEGER NOT NULL,
                        RowVersion BLOB,
                        FOREIGN KEY (OfferingId) REFERENCES Offerings(Id) ON DELETE CASCADE,
                        FOREIGN KEY (SchoolClassId) REFERENCES SchoolClasses(Id) ON DELETE CASCADE
                    )";
            await createCommand.ExecuteNonQueryAsync();

            // Unique Index erstellen
            await using var indexCommand = connection.CreateCommand();
            // The unique pair rejects linking the same class to the same offering twice. Since
            // OfferingId leads, this index also serves lookups by offering, while the separate
            // index below covers lookups by class alone.
            indexCommand.CommandText = @"
                    CREATE UNIQUE INDEX IX_OfferingSchoolClasses_OfferingId_SchoolClassId 
                    ON OfferingSchoolClasses (OfferingId, SchoolClassId)";
            await indexCommand.ExecuteNonQueryAsync();

            // Index für Performance
            await using var schoolClassIndexCommand = connection.CreateCommand();
            schoolClassIndexCommand.CommandText = @"
                    CREATE INDEX IX_OfferingSchoolClasses_SchoolClassId 
                    ON OfferingSchoolClasses (SchoolClassId)";
            await schoolClassIndexCommand.ExecuteNonQueryAsync();

            _logger.LogInformation("Tabelle {Table} erfolgreich erstellt mit Indizes", "OfferingSchoolClasses");
        }
        finally
        {
            // The await using locals are scoped to the try block, so they are disposed before this
            // finally closes the connection.
            await _applicationDbContext.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// Adds columnName to Offerings as TEXT when it is absent. A column name cannot be bound as a
    /// parameter in DDL, so it is interpolated inside double quotes with any embedded quote
    /// doubled; for example, Room"A is written as "Room""A".
    /// </summary>
    private async Task AddColumnIfNotExistsAsync(string columnName)
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // SQLite: pragma_table_info table function (SQLite 3.16+)
        command.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";
        var tblParam = command.CreateParameter(); tblParam.ParameterName = "@tbl"; tblParam.Value = "Offerings"; command.Parameters.Add(tblParam);
        var colParam = command.CreateParameter(); colParam.ParameterName = "@col"; colParam.Value = columnName; command.Parameters.Add(colParam);
        var result = await command.ExecuteScalarAsync();
        // Only the existence query is parameterized. On a hit the helper returns without logging,
        // unlike the table and column checks elsewhere in this class.
        if (result != null && result != DBNull.Value)
            return;
        await using var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE Offerings ADD COLUMN \"{columnName?.Replace("\"", "\"\"")}\" TEXT";
        await alter.ExecuteNonQueryAsync();
        _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", columnName, "Offerings");
    }
}
