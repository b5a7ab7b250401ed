/*
 * Creates the AppSettings and AttendanceEntries tables with raw SQLite DDL when sqlite_master does
 * not list them. An existing table is left unchanged, even if its columns differ. The connection
 * is opened only when it is closed and is left open. The column defaults declared here apply to
 * any insert that omits a column, including the one in EnsureSingletonRowExistsAsync.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Services
{
    /// <summary>
    /// Hilfsklasse um die Datenbank zu initialisieren und fehlende Tabellen / Spalten zu erzeugen.
    /// </summary>
    public partial class SchemaUpgradeService
    {
        /// <summary>
        /// Creates AppSettings with every settings column in one statement. A database that already
        /// has the table is not extended here; missing columns are added by the column checks of
        /// this class.
        /// </summary>
        public async Task EnsureAppSettingsTableExistsAsync()
        {
            var connection = _applicationDbContext.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync();

            await using (var command = connection.CreateCommand())
            {
                // 1. Prüfen, ob die Tabelle existiert
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
                var param = command.CreateParameter();
                param.ParameterName = "@tbl";
                param.Value = "AppSettings";
                command.Parameters.Add(param);
                
                // The query returns the table name when the table exists and null otherwise.
                var result = await command.ExecuteScalarAsync();
                
                if (result != null && result != DBNull.Value)
                {
                    _logger.LogDebug("Tabelle {Table} existiert bereits", "AppSettings");
                    return;
                }
            }

            // 2. Tabelle erstellen
            _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "AppSettings");

            await using (var command = connection.CreateCommand())
            {
                // Id is an INTEGER PRIMARY KEY without AUTOINCREMENT, so the singleton row can be
                // inserted with the explicit Id 1. Defaults fill any column an insert leaves out.
                // For example, LetterToParentsHeading is not listed in the singleton insert and
                // gets its default text here. OnlineAllowAgWishRanking is part of this DDL, so the
                // later column check finds it in a newly created table. ImportedAt stays null
                // until it is set.
                command.CommandText = @"
                    CREATE TABLE AppSettings (
                        Id INTEGER PRIMARY KEY NOT NULL,
                        KeyTeacherFactor INTEGER NOT NULL DEFAULT 75,
                        KeyAG INTEGER NOT NULL DEFAULT 15,
                        KeyLearnTime INTEGER NOT NULL DEFAULT 12,
                        KeyLunch INTEGER NOT NULL DEFAULT 25,
                        KeyGroup INTEGER NOT NULL DEFAULT 20,
                        FactorSpecialEducation INTEGER NOT NULL DEFAULT 2,
                        LetterToParentsHeading TEXT NOT NULL DEFAULT 'Information Ganztagsangebot',
                        LetterToParentsText TEXT,
                        LetterToParentsEnding TEXT,
                        LetterToParentsFontFamily TEXT,
                        LetterToParentsHeadingFontSize INTEGER NOT NULL DEFAULT 16,
                        LetterToParentsContentFontSize INTEGER NOT NULL DEFAULT 12,
                        LetterToParentsClosingFontSize INTEGER NOT NULL DEFAULT 11,
                        ShowOfferingTimes INTEGER NOT NULL DEFAULT 0,
                        ShowOfferingRooms INTEGER NOT NULL DEFAULT 1,
                        UseTableFormatInLetter INTEGER NOT NULL DEFAULT 1,
                        OnlineRegistrationLetterHeading TEXT,
                        OnlineRegistrationLetterIntroText TEXT,
                        OnlineRegistrationLetterMainText TEXT,
                        OnlineRegistrationLetterClosingText TEXT,
                        OnlineRegistrationLetterFontFamily TEXT,
                        OnlineRegistrationLetterHeadingFontSize INTEGER NOT NULL DEFAULT 16,
                        OnlineRegistrationLetterContentFontSize INTEGER NOT NULL DEFAULT 12,
                        OnlineRegistrationLetterClosingFontSize INTEGER NOT NULL DEFAULT 11,
                        CancellationNoticeHeading TEXT,
                        CancellationNoticeText TEXT,
                        CancellationNoticeEnding TEXT,
                        SmtpServer TEXT,
                        SmtpPort INTEGER NOT NULL DEFAULT 587,
                        SmtpUsername TEXT,
                        SmtpPassword TEXT,
                        SmtpUseSsl INTEGER NOT NULL DEFAULT 1,
                        SmtpFromEmail TEXT,
                        SmtpFromName TEXT,
                        SmtpBccEmail TEXT,
                        SmtpTestMode INTEGER NOT NULL DEFAULT 0,
                        SmtpDelayBetweenEmails INTEGER NOT NULL DEFAULT 500,
                        EmailParentLetterSubject TEXT,
                        EmailParentLetterBody TEXT,
                        OnlineParentAppUrl TEXT,
                        OnlineShowOfferingTimes INTEGER NOT NULL DEFAULT 1,
                        OnlineShowOfferingRooms INTEGER NOT NULL DEFAULT 1,
                        OnlineShowOfferingTeachers INTEGER NOT NULL DEFAULT 0,
                        OnlineShowOfferingAdditionalInfo INTEGER NOT NULL DEFAULT 0,
                        OnlineAllowGapsInSelection INTEGER NOT NULL DEFAULT 0,
                        OnlineAllowAgWishRanking INTEGER NOT NULL DEFAULT 0,
                        OnlineRequireAllOfferingTypes INTEGER NOT NULL DEFAULT 0,
                        OnlineRequireClassSelection INTEGER NOT NULL DEFAULT 0,
                        OnlineDocumentStorageEnabled INTEGER NOT NULL DEFAULT 0,
                        OnlineTitle TEXT,
                        OnlineDescription TEXT,
                        OnlineSelectionDeadline TEXT,
                        OfferingTimesJson TEXT,
                        ConsentTopicsJson TEXT,
                        ImportedAt TEXT,
                        RowVersion INTEGER NOT NULL DEFAULT 1
                    )";
                
                await command.ExecuteNonQueryAsync();
            }

            _logger.LogInformation("Tabelle {Table} erfolgreich erstellt", "AppSettings");
        }

        /// <summary>
        /// Creates the AttendanceEntries table and its unique index when sqlite_master does not
        /// list the table. Like the AppSettings step, it leaves an existing table unchanged and
        /// leaves the connection open.
        /// </summary>
        public async Task EnsureAttendanceTableExistsAsync()
        {
            var connection = _applicationDbContext.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync();

            await using (var command = connection.CreateCommand())
            {
                // 1. Prüfen, ob die Tabelle existiert
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
                var param = command.CreateParameter();
                param.ParameterName = "@tbl";
                param.Value = "AttendanceEntries";
                command.Parameters.Add(param);
                
                // The query returns the table name when the table exists and null otherwise.
                var result = await command.ExecuteScalarAsync();
                
                if (result != null && result != DBNull.Value)
                {
                    _logger.LogDebug("Tabelle {Table} existiert bereits", "AttendanceEntries");
                    return;
                }
            }

            // 2. Tabelle erstellen
            _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "AttendanceEntries");

            await using (var command = connection.CreateCommand())
            {
                // The foreign key declares a cascade, so attendance rows go with their student.
                // RowVersion here may be null and defaults to 1. RecordedBy and RecordedAt have no
                // defaults, so every insert must supply them.
                command.CommandText = @"
                    CREATE TABLE AttendanceEntries (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        StudentId INTEGER NOT NULL,
                        Date TEXT NOT NULL,
                        Status INTEGER NOT NULL DEFAULT 0,
                        EventTime TEXT,
                        Reason TEXT,
                        RecordedBy TEXT NOT NULL,
                        RecordedAt TEXT NOT NULL,
                        RowVersion INTEGER DEFAULT 1,
                        FOREIGN KEY (StudentId) REFERENCES Students(Id) ON DELETE CASCADE
                    )";
                
                await command.ExecuteNonQueryAsync();
            }

            // 3. Index für bessere Performance erstellen
            await using (var command = connection.CreateCommand())
            {
                // The index name follows EF Core's IX_Table_Columns convention and matches the
                // unique index in the context model. Because the index is unique, a second entry
                // for the same student and date is rejected.
                command.CommandText = @"
                    CREATE UNIQUE INDEX IX_AttendanceEntries_StudentId_Date 
                    ON AttendanceEntries (StudentId, Date)";
                
                await command.ExecuteNonQueryAsync();
            }

            _logger.LogInformation("Tabelle {Table} erfolgreich erstellt mit Indizes", "AttendanceEntries");
        }
    }
}
