/*
 * Creates two SQLite tables when a lookup in sqlite_master finds them missing: one for contact
 * details and one for per-student course records. Both methods take the connection from the
 * class's database context, open it only if it is closed, and leave it open when they return. Each
 * runs a parameterized existence query first and returns after a debug log if a row comes back.
 * Otherwise it issues CREATE TABLE, and for course records two CREATE INDEX statements after it,
 * since an index needs its table.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Services;

public partial class SchemaUpgradeService
{
    /// <summary>
    /// Builds the contact table with nullable name and address fields. On insert only LastUpdated
    /// must be supplied, and IsPrimary falls back to 1 when omitted.
    /// </summary>
    private async Task EnsureContactInformationTableExistsAsync()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync();
        }

        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
            var p = command.CreateParameter();
            p.ParameterName = "@tbl"; p.Value = "ContactInformation";
            command.Parameters.Add(p);
            // ExecuteScalarAsync yields the first column of the first row, here the table name, or
            // null when sqlite_master has no matching row. Both null and DBNull are treated as
            // "table missing".
            var res = await command.ExecuteScalarAsync();
            if (res != null && res != DBNull.Value)
            {
                _logger.LogDebug("Tabelle {Table} existiert bereits", "ContactInformation");
                return;
            }
        }

        _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "ContactInformation");
        // The statement has no IF NOT EXISTS, so the existence check above is the only guard;
        // reaching this point with the table present would make it throw.
        await using (var createCmd = connection.CreateCommand())
        {
            createCmd.CommandText = @"
                    CREATE TABLE ContactInformation (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        FirstName TEXT,
                        LastName TEXT,
                        Email TEXT,
                        Street TEXT,
                        ZipCode TEXT,
                        City TEXT,
                        LastUpdated TEXT NOT NULL,
                        IsPrimary INTEGER NOT NULL DEFAULT 1,
                        RowVersion BLOB
                    )";
            await createCmd.ExecuteNonQueryAsync();
        }
        _logger.LogInformation("Tabelle {Table} erfolgreich erstellt", "ContactInformation");
    }

    /// <summary>
    /// Adds the course record table. Every row must name a student and an offering, and deleting
    /// either parent removes its records through ON DELETE CASCADE. SQLite applies that only when
    /// foreign key enforcement is on for the connection.
    /// </summary>
    private async Task EnsureCourseRecordsTableExistsAsync()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync();
        }

        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
            var p = command.CreateParameter();
            p.ParameterName = "@tbl"; p.Value = "CourseRecords";
            command.Parameters.Add(p);
            var res = await command.ExecuteScalarAsync();
            if (res != null && res != DBNull.Value)
            {
                _logger.LogDebug("Tabelle {Table} existiert bereits", "CourseRecords");
                return;
            }
        }

        _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "CourseRecords");
        await using (var createCmd = connection.CreateCommand())
        {
            createCmd.CommandText = @"
                    CREATE TABLE CourseRecords (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        StudentId INTEGER NOT NULL,
                        OfferingId INTEGER NOT NULL,
                        Date TEXT NOT NULL,
                        Participation INTEGER,
                        Engagement INTEGER,
                        Note TEXT,
                        RecordedBy TEXT NOT NULL,
                        RecordedAt TEXT NOT NULL,
                        RowVersion INTEGER DEFAULT 1,
                        FOREIGN KEY (StudentId) REFERENCES Students(Id) ON DELETE CASCADE,
                        FOREIGN KEY (OfferingId) REFERENCES Offerings(Id) ON DELETE CASCADE
                    )";
            await createCmd.ExecuteNonQueryAsync();
        }

        // The indexes are built only on the call that creates the table. A later call stops at the
        // existence check and does not revisit them.
        await using (var studentIndexCmd = connection.CreateCommand())
        {
            studentIndexCmd.CommandText = @"
                    CREATE INDEX IX_CourseRecords_StudentId 
                    ON CourseRecords (StudentId)";
            await studentIndexCmd.ExecuteNonQueryAsync();
        }

        // OfferingId leads this composite index, so it serves lookups by offering alone and by
        // offering plus date, but not by date alone.
        await using (var offeringIndexCmd = connection.CreateCommand())
        {
            offeringIndexCmd.CommandText = @"
                    CREATE INDEX IX_CourseRecords_OfferingId_Date 
                    ON CourseRecords (OfferingId, Date)";
            await offeringIndexCmd.ExecuteNonQueryAsync();
        }

        _logger.LogInformation("Tabelle {Table} erfolgreich erstellt mit Indizes", "CourseRecords");
    }
}
