/*
 * Two public methods each add one SQLite table when it is missing. One stores day reassignment
 * rows, which link a student and a date to a from-offering and a to-offering; the other stores
 * documents together with their file bytes. Both follow the same sequence: reuse the context's
 * connection, opening it only if closed and leaving it open, then query sqlite_master for the
 * table name and return on a hit. On a miss they run CREATE TABLE followed by the index
 * statements. Indexes are therefore created only on the run that creates their table.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Services
{
    /// <summary>
    /// Service for checking and upgrading database schema.
    /// </summary>
    public partial class SchemaUpgradeService
    {
        /// <summary>
        /// Ensures the DayReassignments table exists in the database.
        /// If the table is missing, creates it and its indexes.
        /// Idempotent: safe to call multiple times.
        /// </summary>
        public async Task EnsureDayReassignmentsTableAsync()
        {
            // GetDbConnection returns the context's own connection, so opening it here also
            // affects later work through the same context. This method never closes it.
            var connection = _applicationDbContext.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await connection.OpenAsync();

            await using (var command = connection.CreateCommand())
            {
                // First check if table already exists
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
                var tableNameParam = command.CreateParameter();
                tableNameParam.ParameterName = "@tbl";
                tableNameParam.Value = "DayReassignments";
                command.Parameters.Add(tableNameParam);

                var result = await command.ExecuteScalarAsync();
                // A row here only proves the table exists. The check does not compare its columns
                // or indexes with the statement below.
                if (result != null && result != DBNull.Value)
                {
                    _logger.LogDebug("Tabelle {Table} existiert bereits", "DayReassignments");
                    return;
                }
            }

            // Table doesn't exist, create it
            _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "DayReassignments");

            // Both offering columns reference Offerings. Deleting an offering therefore cascades
            // to every reassignment that names it on either side, once foreign key enforcement is
            // on.
            await using (var command = connection.CreateCommand())
            {
                // Create the table with foreign key constraints
                command.CommandText = @"
                    CREATE TABLE DayReassignments (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        StudentId INTEGER NOT NULL,
                        Date TEXT NOT NULL,
                        FromOfferingId INTEGER NOT NULL,
                        ToOfferingId INTEGER NOT NULL,
                        RecordedBy TEXT NOT NULL,
                        RecordedAt TEXT NOT NULL,
                        RowVersion INTEGER DEFAULT 1,
                        FOREIGN KEY (StudentId) REFERENCES Students(Id) ON DELETE CASCADE,
                        FOREIGN KEY (FromOfferingId) REFERENCES Offerings(Id) ON DELETE CASCADE,
                        FOREIGN KEY (ToOfferingId) REFERENCES Offerings(Id) ON DELETE CASCADE
                    )";
                
                await command.ExecuteNonQueryAsync();
            }

            // Because this index is unique, a second row with the same student, the same Date text
            // and the same from-offering fails with a constraint error. Date is TEXT, so the same
            // day written in two formats counts as two distinct values.
            await using (var command = connection.CreateCommand())
            {
                // Create unique index on StudentId, Date, FromOfferingId
                command.CommandText = @"
                    CREATE UNIQUE INDEX IX_DayReassignments_StudentId_Date_FromOfferingId
                    ON DayReassignments (StudentId, Date, FromOfferingId)";
                
                await command.ExecuteNonQueryAsync();
            }

            _logger.LogInformation("Tabelle {Table} erfolgreich erstellt mit Indizes", "DayReassignments");
        }

        /// <summary>
        /// Ensures the Documents table exists in the database.
        /// If the table is missing, creates it and its indexes.
        /// Idempotent: safe to call multiple times.
        /// </summary>
        public async Task EnsureDocumentsTableAsync()
        {
            var connection = _applicationDbContext.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open)
                await connection.OpenAsync();

            await using (var command = connection.CreateCommand())
            {
                // First check if table already exists
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
                var tableNameParam = command.CreateParameter();
                tableNameParam.ParameterName = "@tbl";
                tableNameParam.Value = "Documents";
                command.Parameters.Add(tableNameParam);

                var result = await command.ExecuteScalarAsync();
                // Returning here skips both CREATE statements below, including the index
                // statements.
                if (result != null && result != DBNull.Value)
                {
                    _logger.LogDebug("Tabelle {Table} existiert bereits", "Documents");
                    return;
                }
            }

            // Table doesn't exist, create it
            _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "Documents");

            // Scope is stored as an integer, and the three target ids are nullable. A null foreign
            // key is not checked, so a document may point at a class, an offering, a student, or
            // none of them. The whole file goes into the Content blob, with FileSize kept beside
            // it, and IsInternal is 0 when not given.
            await using (var command = connection.CreateCommand())
            {
                // Create the table with foreign key constraints
                command.CommandText = @"
                    CREATE TABLE Documents (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Title TEXT NOT NULL,
                        FileName TEXT NOT NULL,
                        ContentType TEXT NOT NULL,
                        FileSize INTEGER NOT NULL,
                        Content BLOB NOT NULL,
                        Scope INTEGER NOT NULL,
                        SchoolClassId INTEGER,
                        OfferingId INTEGER,
                        StudentId INTEGER,
                        IsInternal INTEGER NOT NULL DEFAULT 0,
                        OnlineDocumentId TEXT,
                        OnlinePublishedAt TEXT,
                        Note TEXT,
                        CreatedBy TEXT NOT NULL,
                        CreatedAt TEXT NOT NULL,
                        RowVersion INTEGER DEFAULT 1,
                        FOREIGN KEY (SchoolClassId) REFERENCES SchoolClasses(Id) ON DELETE CASCADE,
                        FOREIGN KEY (OfferingId) REFERENCES Offerings(Id) ON DELETE CASCADE,
                        FOREIGN KEY (StudentId) REFERENCES Students(Id) ON DELETE CASCADE
                    )";
                
                await command.ExecuteNonQueryAsync();
            }

            // Supports fetching a student's documents without scanning the table.
            await using (var command = connection.CreateCommand())
            {
                // Create index on StudentId
                command.CommandText = @"
                    CREATE INDEX IX_Documents_StudentId 
                    ON Documents (StudentId)";
                
                await command.ExecuteNonQueryAsync();
            }

            // Scope gets its own single-column index, while SchoolClassId and OfferingId get none.
            await using (var command = connection.CreateCommand())
            {
                // Create index on Scope
                command.CommandText = @"
                    CREATE INDEX IX_Documents_Scope 
                    ON Documents (Scope)";
                
                await command.ExecuteNonQueryAsync();
            }

            _logger.LogInformation("Tabelle {Table} erfolgreich erstellt mit Indizes", "Documents");
        }
    }
}
