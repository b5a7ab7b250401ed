/*
 * Runs three steps through EF Core's OpenConnectionAsync, each closing the connection again in
 * finally, whichever branch returns. The steps add the OnlineAllowAgWishRanking column to
 * AppSettings, insert the settings row with Id 1 and create the AdHocOfferings table, each only
 * when it is missing. The AppSettings table must exist before the first two run. The column must
 * exist before the row insert, because the insert lists that column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;

namespace GarlaDor.Services;

public partial class SchemaUpgradeService
{
    public async Task EnsureCriticalColumnsExistAsync()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        try
        {
            await _applicationDbContext.Database.OpenConnectionAsync();

            bool columnExists;
            await using (var checkCommand = connection.CreateCommand())
            {
                checkCommand.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";
                var tableParam = checkCommand.CreateParameter();
                tableParam.ParameterName = "@tbl";
                tableParam.Value = "AppSettings";
                checkCommand.Parameters.Add(tableParam);
                var columnParam = checkCommand.CreateParameter();
                columnParam.ParameterName = "@col";
                columnParam.Value = "OnlineAllowAgWishRanking";
                checkCommand.Parameters.Add(columnParam);

                var result = await checkCommand.ExecuteScalarAsync();
                columnExists = result != null && result != DBNull.Value;
            }

            if (!columnExists)
            {
                _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", 
                    "OnlineAllowAgWishRanking", "AppSettings");
                await using var alterCommand = connection.CreateCommand();
                // Existing rows receive 0 for the new NOT NULL column.
                alterCommand.CommandText = "ALTER TABLE AppSettings ADD COLUMN OnlineAllowAgWishRanking INTEGER NOT NULL DEFAULT 0";
                await alterCommand.ExecuteNonQueryAsync();
                _logger.LogInformation("Spalte {Column} in {Table} erfolgreich hinzugefügt", 
                    "OnlineAllowAgWishRanking", "AppSettings");
            }
            else
            {
                _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", 
                    "OnlineAllowAgWishRanking", "AppSettings");
            }
        }
        finally
        {
            await _applicationDbContext.Database.CloseConnectionAsync();
        }
    }

    public async Task EnsureSingletonRowExistsAsync()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        try
        {
            await _applicationDbContext.Database.OpenConnectionAsync();

            await using (var checkCommand = connection.CreateCommand())
            {
                // Only the row with Id 1 counts as the singleton; other rows are ignored.
                checkCommand.CommandText = "SELECT 1 FROM AppSettings WHERE Id = 1 LIMIT 1";

                var result = await checkCommand.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                {
                    _logger.LogDebug("Singleton-Zeile in {Table} existiert bereits", "AppSettings");
                    return;
                }
            }

            _logger.LogInformation("Singleton-Zeile in {Table} fehlt – wird ergänzt", "AppSettings");

            await using (var insertCommand = connection.CreateCommand())
            {
                // The insert lists the NOT NULL columns with values equal to the defaults in the
                // AppSettings DDL, for example SmtpPort 587 and SmtpUseSsl 1. Because the values
                // are explicit, a table with different column defaults still gets them. The text
                // columns are left out, so they get their column defaults or null. Every listed
                // column must exist, otherwise the insert fails.
                insertCommand.CommandText = @"
                    INSERT INTO AppSettings (
                        Id, RowVersion,
                        KeyTeacherFactor, KeyAG, KeyLearnTime, KeyLunch, KeyGroup, FactorSpecialEducation,
                        LetterToParentsHeadingFontSize, LetterToParentsContentFontSize, LetterToParentsClosingFontSize,
                        ShowOfferingTimes, ShowOfferingRooms, UseTableFormatInLetter,
                        OnlineRegistrationLetterHeadingFontSize, OnlineRegistrationLetterContentFontSize, OnlineRegistrationLetterClosingFontSize,
                        SmtpPort, SmtpUseSsl, SmtpTestMode, SmtpDelayBetweenEmails,
                        OnlineShowOfferingTimes, OnlineShowOfferingRooms, OnlineShowOfferingTeachers,
                        OnlineShowOfferingAdditionalInfo, OnlineAllowGapsInSelection, OnlineAllowAgWishRanking,
                        OnlineRequireAllOfferingTypes, OnlineRequireClassSelection, OnlineDocumentStorageEnabled
                    ) VALUES (
                        1, 1,
                        75, 15, 12, 25, 20, 2,
                        16, 12, 11,
                        0, 1, 1,
                        16, 12, 11,
                        587, 1, 0, 500,
                        1, 1, 0,
                        0, 0, 0,
                        0, 0, 0
                    )";
                await insertCommand.ExecuteNonQueryAsync();
            }

            // ImportedAt is not part of the insert, so it stays null.
            _logger.LogInformation("Singleton-Zeile in {Table} ergänzt (Id=1, ImportedAt=NULL)", "AppSettings");
        }
        finally
        {
            await _applicationDbContext.Database.CloseConnectionAsync();
        }
    }

    public async Task EnsureAdHocOfferingsTableExistsAsync()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        try
        {
            await _applicationDbContext.Database.OpenConnectionAsync();

            await using var checkCommand = connection.CreateCommand();
            checkCommand.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tbl";
            var param = checkCommand.CreateParameter();
            param.ParameterName = "@tbl";
            param.Value = "AdHocOfferings";
            checkCommand.Parameters.Add(param);

            var result = await checkCommand.ExecuteScalarAsync();
            if (result != null && result != DBNull.Value)
            {
                _logger.LogDebug("Tabelle {Table} existiert bereits", "AdHocOfferings");
                return;
            }

            _logger.LogInformation("Tabelle {Table} fehlt – wird erstellt", "AdHocOfferings");

            await using var createCommand = connection.CreateCommand();
            // The DDL already contains OfferingType, so EnsureOfferingTypeColumnAsync then finds
            // the column present. TeacherId may be null and is set to null when the teacher is
            // deleted, so the ad hoc offering is kept. New rows are public by default, because
            // IsPublic defaults to 1.
            createCommand.CommandText = @"
                    CREATE TABLE AdHocOfferings (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Acronym TEXT NOT NULL,
                        Day INTEGER NOT NULL,
                        Name TEXT,
                        OfferingType INTEGER NOT NULL DEFAULT 3,
                        Emoji TEXT,
                        StartTime TEXT,
                        EndTime TEXT,
                        TeacherId INTEGER,
                        AdditionalInformation TEXT,
                        Room TEXT,
                        MaxParticipants INTEGER,
                        IsPublic INTEGER NOT NULL DEFAULT 1,
                        OnlinePublishedAt TEXT,
                        RowVersion INTEGER DEFAULT 1,
                        FOREIGN KEY (TeacherId) REFERENCES Teachers(Id) ON DELETE SET NULL
                    )";
            await createCommand.ExecuteNonQueryAsync();
            _logger.LogInformation("Tabelle {Table} erfolgreich erstellt", "AdHocOfferings");
        }
        finally
        {
            await _applicationDbContext.Database.CloseConnectionAsync();
        }
    }
}
