using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Services
{
    public partial class SchemaUpgradeService
    {
        private async Task EnsureOfferingTypeColumnAsync()
        {
            var conn = _applicationDbContext.Database.GetDbConnection();
            // The connection is opened only if it is closed, and these methods leave it open.
            if (conn.State != ConnectionState.Open)
                await conn.OpenAsync();

            await using (var cmd1 = conn.CreateCommand())
            {
                cmd1.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";
                var p1 = cmd1.CreateParameter();
                p1.ParameterName = "@tbl";
                p1.Value = "AdHocOfferings";
                cmd1.Parameters.Add(p1);
                var p2 = cmd1.CreateParameter();
                p2.ParameterName = "@col";
                p2.Value = "OfferingType";
                cmd1.Parameters.Add(p2);
                var result = await cmd1.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", "OfferingType", "AdHocOfferings");
                    return;
                }
            }

            _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", "OfferingType", "AdHocOfferings");
            await using (var cmd2 = conn.CreateCommand())
            {
                // SQLite requires a default for an added NOT NULL column, so existing rows receive
                // 3.
                cmd2.CommandText = "ALTER TABLE AdHocOfferings ADD COLUMN OfferingType INTEGER NOT NULL DEFAULT 3";
                await cmd2.ExecuteNonQueryAsync();
            }
            _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", "OfferingType", "AdHocOfferings");
        }

        private async Task EnsureSchoolClassesPluralTableAsync()
        {
            var conn = _applicationDbContext.Database.GetDbConnection();
            if (conn.State != ConnectionState.Open)
                await conn.OpenAsync();

            await using (var cmd1 = conn.CreateCommand())
            {
                // The query returns the table name when the table exists and null when it does
                // not.
                cmd1.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
                var p = cmd1.CreateParameter();
                p.ParameterName = "@tbl";
                p.Value = "AdHocOfferingSchoolClasses";
                cmd1.Parameters.Add(p);
                var result = await cmd1.ExecuteScalarAsync();

                if (result != null && result != DBNull.Value)
                {
                    _logger.LogDebug("Tabelle {Table} existiert bereits", "AdHocOfferingSchoolClasses");
                    return;
                }
            }

            _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "AdHocOfferingSchoolClasses");

            // Tabelle erstellen
            await using (var cmd2 = conn.CreateCommand())
            {
                cmd2.CommandText = @"
                    CREATE TABLE AdHocOfferingSchoolClasses (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        AdHocOfferingId INTEGER NOT NULL,
                        SchoolClassId INTEGER NOT NULL,
                        RowVersion BLOB,
                        FOREIGN KEY (AdHocOfferingId) REFERENCES AdHocOfferings(Id) ON DELETE CASCADE,
                        FOREIGN KEY (SchoolClassId) REFERENCES SchoolClasses(Id) ON DELETE CASCADE
                    )";
                // The table and its indexes are created by separate statements. The next run
                // checks only whether the table exists before skipping all three.
                await cmd2.ExecuteNonQueryAsync();
            }

            // Unique-Index (kein Duplikat)
            await using (var cmd3 = conn.CreateCommand())
            {
                // These are the same columns as the unique index the context model declares for
                // AdHocOfferingSchoolClass, so a class is linked to an ad hoc offering at most
                // once.
                cmd3.CommandText = @"
                    CREATE UNIQUE INDEX IX_AdHocOfferingSchoolClasses_AdHocOfferingId_SchoolClassId 
                    ON AdHocOfferingSchoolClasses (AdHocOfferingId, SchoolClassId)";
                await cmd3.ExecuteNonQueryAsync();
            }

            // Index auf SchoolClassId
            await using (var cmd4 = conn.CreateCommand())
            {
                // The composite index starts with AdHocOfferingId and cannot serve lookups by
                // SchoolClassId alone, so that column gets its own index.
                cmd4.CommandText = @"
                    CREATE INDEX IX_AdHocOfferingSchoolClasses_SchoolClassId 
                    ON AdHocOfferingSchoolClasses (SchoolClassId)";
                await cmd4.ExecuteNonQueryAsync();
            }

            _logger.LogInformation("Tabelle {Table} erfolgreich erstellt mit Indizes", "AdHocOfferingSchoolClasses");
        }
    }
}
