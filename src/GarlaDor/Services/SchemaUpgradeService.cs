/*
 * Holds the context and logger that every part of SchemaUpgradeService uses, plus the entry point
 * that brings an existing or empty SQLite database up to the expected layout.
 * EnsureSchemaUpToDateAsync runs a fixed sequence: core tables first, then added columns, further
 * tables, the settings row, and finally a repair of participations. Most steps are thin wrappers
 * over EnsureTableExistsAsync and EnsureColumnExistsAsync, which probe SQLite's catalog and change
 * the schema only when something is missing, so the sequence can run repeatedly. Any failure is
 * logged and rethrown, and steps completed before it stay applied.
 */
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;

namespace GarlaDor.Services;

public partial class SchemaUpgradeService
{
    /// <summary>
    /// The one context whose connection all schema helpers share; every open and close goes through
    /// it or through its DbConnection.
    /// </summary>
    private readonly ApplicationDbContext _applicationDbContext;
    private readonly ILogger<SchemaUpgradeService> _logger;

    /// <summary>
    /// Stores the context and logger as given. Nothing here touches the database, so construction
    /// does not depend on the schema.
    /// </summary>
    public SchemaUpgradeService(ApplicationDbContext applicationDbContext, ILogger<SchemaUpgradeService> logger)
    {
        _applicationDbContext = applicationDbContext;
        _logger = logger;
    }

    public async Task EnsureSchemaUpToDateAsync()
    {
        try
        {
            await EnsureCorePlanningTablesAsync();
            await EnsureStudentIsBusChildColumnAsync();
            await EnsureStudentBusInfoColumnAsync();
            await EnsureStudentOnlineRegistrationCodeColumnAsync();
            await EnsureStudentOnlineRegistrationUploadedAtColumnAsync();
            await EnsureStudentEmailColumnAsync();
            await EnsureOfferingIsPublicColumnAsync();
            await EnsureOfferingOnlinePublishedAtColumnAsync();
            await EnsureOfferingMaxParticipantsColumnAsync();
            await EnsureOfferingStartEndTimeColumnsAsync();
            await EnsureTeacherColorColumnAsync();
            await EnsureTeacherFullNameColumnAsync();
            await EnsureTeacherHrColumnsAsync();
            await EnsureTeacherDocumentsTableExists();
            await EnsureOfferingSchoolClassesTableAsync();
            await EnsureContactInformationTableExistsAsync();
            await EnsureNewTablesExistAsync();
            await EnsureAdHocOfferingsTableExistsAsync();
            await EnsureAdHocOfferingEmojiColumnAsync();
            await EnsureOfferingTypeColumnAsync();
            await EnsureAdHocOfferingSchoolClassesTableAsync();
            await EnsureAttendanceTableExistsAsync();
            await EnsurePickupAuthorizationsTableExistsAsync();
            await EnsureCourseRecordsTableExistsAsync();
            await EnsureDayReassignmentsTableAsync();
            await EnsureDocumentsTableAsync();
            await EnsureEmailLogsTableAsync();
            await EnsureDashboardUsersTableAsync();
            await EnsureAppSettingsTableExistsAsync();
            await EnsureCriticalColumnsExistAsync();
            await EnsureSingletonRowExistsAsync();
            await EnsureParticipationsWithoutRedundantAssignmentsAsync();
        }
        catch (Exception ex)
        {
            // Logs the exception with its stack here, then rethrows it with a bare throw so the
            // caller still receives the original failure.
            _logger.LogError(ex, "Schema-Upgrade fehlgeschlagen");
            throw;
        }
    }

    /// <summary>
    /// Creates the five planning tables in the order of their foreign keys, parents before
    /// children. Each script already contains the columns that the later column steps add, so a
    /// fresh database needs none of those ALTERs and the column steps only log.
    /// </summary>
    private async Task EnsureCorePlanningTablesAsync()
    {
        // Id INTEGER with the table constraint PRIMARY KEY(Id) makes Id SQLite's rowid alias, so
        // inserts that omit Id get the next free number. The doubled quotes in the verbatim string
        // produce the quoted name "PK_dbo.Teachers", whose dot would not be valid unquoted.
        await EnsureTableExistsAsync("Teachers", @"
                CREATE TABLE Teachers (
                    Id INTEGER NOT NULL,
                    Name nvarchar(4000) NOT NULL,
                    AdditionalInformation nvarchar(4000),
                    RowVersion INTEGER DEFAULT 1,
                    Color TEXT,
                    FullName TEXT,
                    PersonnelNumber TEXT,
                    RoleTitle TEXT,
                    EmploymentType TEXT,
                    EntryDate TEXT,
                    ExitDate TEXT,
                    WeeklyHours TEXT,
                    Qualifications TEXT,
                    WorkPhone TEXT,
                    WorkEmail TEXT,
                    CONSTRAINT ""PK_dbo.Teachers"" PRIMARY KEY(Id)
                )");

        await EnsureTableExistsAsync("SchoolClasses", @"
                CREATE TABLE SchoolClasses (
                    Id INTEGER NOT NULL,
                    Name nvarchar(4000) NOT NULL,
                    TeacherId int,
                    AdditionalInformation nvarchar(4000),
                    Absent bit NOT NULL DEFAULT 0,
                    RowVersion INTEGER DEFAULT 1,
                    CONSTRAINT ""PK_dbo.SchoolClasses"" PRIMARY KEY(Id),
                    FOREIGN KEY(TeacherId) REFERENCES Teachers(Id) ON DELETE CASCADE
                )");

        // IsBusChild carries NOT NULL DEFAULT 0 here as in its ALTER, so old and new databases end
        // up with the same default.
        await EnsureTableExistsAsync("Students", @"
                CREATE TABLE Students (
                    Id INTEGER NOT NULL,
                    FirstName nvarchar(4000),
                    LastName nvarchar(4000),
                    SchoolClassId int NOT NULL,
                    NeedsSpecialEducation bit NOT NULL,
                    AddInfo nvarchar(255),
                    IsBusChild bit NOT NULL DEFAULT 0,
                    BusInfo TEXT,
                    Email TEXT,
                    OnlineRegistrationCode TEXT,
                    OnlineRegistrationUploadedAt TEXT,
                    RowVersion INTEGER DEFAULT 1,
                    CONSTRAINT ""PK_dbo.Students"" PRIMARY KEY(Id),
                    FOREIGN KEY(SchoolClassId) REFERENCES SchoolClasses(Id) ON DELETE CASCADE
                )");

        // IsPublic defaults to 1 both here and in its ALTER, so offerings in old and new databases
        // start public unless set otherwise.
        await EnsureTableExistsAsync("Offerings", @"
                CREATE TABLE Offerings (
                    Id INTEGER NOT NULL,
                    Acronym nvarchar(4000) NOT NULL,
                    Day int NOT NULL,
                    Name nvarchar(4000),
                    OfferingType int NOT NULL,
                    TeacherId int,
                    AdditionalInformation nvarchar(4000),
                    Room nvarchar(4000),
                    MaxParticipants int,
                    FullDay bit NOT NULL DEFAULT 0,
                    IsPublic bit NOT NULL DEFAULT 1,
                    OnlinePublishedAt TEXT,
                    StartTime TEXT,
                    EndTime TEXT,
                    RowVersion INTEGER DEFAULT 1,
                    CONSTRAINT ""PK_dbo.Offerings"" PRIMARY KEY(Id),
                    FOREIGN KEY(TeacherId) REFERENCES Teachers(Id) ON DELETE CASCADE
                )");

        // Student_Id is nullable and has no ON DELETE action, unlike OfferingId. Deleting an
        // offering cascades to its participations, while deleting a referenced student is rejected
        // when foreign keys are enforced.
        await EnsureTableExistsAsync("Participations", @"
                CREATE TABLE Participations (
                    Id INTEGER NOT NULL,
                    OfferingId int NOT NULL,
                    Student_Id int,
                    RowVersion INTEGER DEFAULT 1,
                    CONSTRAINT ""PK_dbo.Participations"" PRIMARY KEY(Id),
                    FOREIGN KEY(OfferingId) REFERENCES Offerings(Id) ON DELETE CASCADE,
                    FOREIGN KEY(Student_Id) REFERENCES Students(Id)
                )");
    }

    /// <summary>
    /// Passes the opened connection and the logger to RedundantParticipationRepair.RepairAsync,
    /// with null as the second argument. The close in finally runs even if the repair throws.
    /// </summary>
    private async Task EnsureParticipationsWithoutRedundantAssignmentsAsync()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        try
        {
            await _applicationDbContext.Database.OpenConnectionAsync();

            await RedundantParticipationRepair.RepairAsync(connection, null, _logger);
        }
        finally
        {
            if (connection is not null)
            {
                await _applicationDbContext.Database.CloseConnectionAsync();
            }
        }
    }

    /// <summary>
    /// SQLite accepts a NOT NULL column on a table that already has rows only because of DEFAULT 0.
    /// </summary>
    private async Task EnsureStudentIsBusChildColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "Students",
            "IsBusChild",
            "ALTER TABLE Students ADD COLUMN IsBusChild INTEGER NOT NULL DEFAULT 0");
    }

    private async Task EnsureStudentBusInfoColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "Students",
            "BusInfo",
            "ALTER TABLE Students ADD COLUMN BusInfo TEXT");
    }

    private async Task EnsureStudentOnlineRegistrationCodeColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "Students",
            "OnlineRegistrationCode",
            "ALTER TABLE Students ADD COLUMN OnlineRegistrationCode TEXT");
    }

    private async Task EnsureStudentEmailColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "Students",
            "Email",
            "ALTER TABLE Students ADD COLUMN Email TEXT");
    }

    private async Task EnsureStudentOnlineRegistrationUploadedAtColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "Students",
            "OnlineRegistrationUploadedAt",
            "ALTER TABLE Students ADD COLUMN OnlineRegistrationUploadedAt TEXT");
    }

    private async Task EnsureOfferingIsPublicColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "Offerings",
            "IsPublic",
            "ALTER TABLE Offerings ADD COLUMN IsPublic INTEGER NOT NULL DEFAULT 1");
    }

    private async Task EnsureOfferingOnlinePublishedAtColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "Offerings",
            "OnlinePublishedAt",
            "ALTER TABLE Offerings ADD COLUMN OnlinePublishedAt TEXT");
    }

    /// <summary>
    /// Runs two independent checks, so a database that has StartTime but lacks EndTime gains only
    /// EndTime.
    /// </summary>
    private async Task EnsureOfferingStartEndTimeColumnsAsync()
    {
        await EnsureOfferingTextColumnAsync("StartTime");
        await EnsureOfferingTextColumnAsync("EndTime");
    }

    /// <summary>
    /// columnName is interpolated unquoted into the ALTER; the callers here pass fixed names
    /// without spaces or quotes.
    /// </summary>
    private async Task EnsureOfferingTextColumnAsync(string columnName)
    {
        await EnsureColumnExistsAsync(
            "Offerings",
            columnName,
            $"ALTER TABLE Offerings ADD COLUMN {columnName} TEXT");
    }

    /// <summary>
    /// Nullable INTEGER, so existing offerings read NULL once the column is added.
    /// </summary>
    private async Task EnsureOfferingMaxParticipantsColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "Offerings",
            "MaxParticipants",
            "ALTER TABLE Offerings ADD COLUMN MaxParticipants INTEGER");
    }

    private async Task EnsureTeacherColorColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "Teachers",
            "Color",
            "ALTER TABLE Teachers ADD COLUMN Color TEXT");
    }

    private async Task EnsureTeacherFullNameColumnAsync()
    {
        await EnsureTeacherTextColumnAsync("FullName");
    }

    /// <summary>
    /// Each HR field is checked and added separately as nullable TEXT, so a database missing only
    /// some of them gains just those.
    /// </summary>
    private async Task EnsureTeacherHrColumnsAsync()
    {
        await EnsureTeacherTextColumnAsync("PersonnelNumber");
        await EnsureTeacherTextColumnAsync("RoleTitle");
        await EnsureTeacherTextColumnAsync("EmploymentType");
        await EnsureTeacherTextColumnAsync("EntryDate");
        await EnsureTeacherTextColumnAsync("ExitDate");
        await EnsureTeacherTextColumnAsync("WeeklyHours");
        await EnsureTeacherTextColumnAsync("Qualifications");
        await EnsureTeacherTextColumnAsync("WorkPhone");
        await EnsureTeacherTextColumnAsync("WorkEmail");
    }

    private async Task EnsureTeacherTextColumnAsync(string columnName)
    {
        await EnsureColumnExistsAsync(
            "Teachers",
            columnName,
            $"ALTER TABLE Teachers ADD COLUMN {columnName} TEXT");
    }

    private async Task EnsureTeacherDocumentsTableAsync()
    {
        await EnsureTableExistsAsync("TeacherDocuments", @"
CREATE TABLE TeacherDocuments (
    Id INTEGER NOT NULL,
    TeacherId INTEGER NOT NULL,
    FileName nvarchar(4000) NOT NULL,
    MimeType nvarchar(4000),
    Description nvarchar(4000),
    Content BLOB NOT NULL,
    UploadedAt TEXT NOT NULL,
    RowVersion INTEGER DEFAULT 1,
    CONSTRAINT ""PK_dbo.TeacherDocuments"" PRIMARY KEY(Id),
    FOREIGN KEY(TeacherId) REFERENCES Teachers(Id) ON DELETE CASCADE
)");
    }

    private async Task EnsureOfferingSchoolClassesTableAsync()
    {
        // The UNIQUE pair links each class to a given offering at most once. Deleting either side
        // removes the link where cascades apply.
        await EnsureTableExistsAsync("OfferingSchoolClasses", @"
                CREATE TABLE OfferingSchoolClasses (
                    Id INTEGER NOT NULL,
                    OfferingId int NOT NULL,
                    SchoolClassId int NOT NULL,
                    RowVersion INTEGER DEFAULT 1,
                    CONSTRAINT ""PK_dbo.OfferingSchoolClasses"" PRIMARY KEY(Id),
                    FOREIGN KEY(OfferingId) REFERENCES Offerings(Id) ON DELETE CASCADE,
                    FOREIGN KEY(SchoolClassId) REFERENCES SchoolClasses(Id) ON DELETE CASCADE,
                    UNIQUE(OfferingId, SchoolClassId)
                )");
    }

    private async Task EnsureContactInformationTableAsync()
    {
        // The INSERT is part of the creation script, so row Id 1 with intensity 2 and interval 15
        // is seeded only when the table is created. An existing table that lacks that row stays
        // without it.
        await EnsureTableExistsAsync("ContactInformation", @"
                CREATE TABLE ContactInformation (
                    Id INTEGER NOT NULL,
                    UpdateIntensity int NOT NULL DEFAULT 2,
                    UpdateIntervalMinutes INT NOT NULL DEFAULT 15,
                    RowVersion INTEGER DEFAULT 1,
                    CONSTRAINT ""PK_dbo.ContactInformation"" PRIMARY KEY(Id)
                );

                INSERT INTO ContactInformation (Id, UpdateIntensity, UpdateIntervalMinutes, RowVersion)
                VALUES (1, 2, 15, 1);
            ");
    }

    private async Task EnsureAdHocOfferingsTableAsync()
    {
        // OfferingType defaults to 2 here and in the ALTER for older tables, so both paths give
        // existing rows the same value.
        await EnsureTableExistsAsync("AdHocOfferings", @"
CREATE TABLE AdHocOfferings (
    Id INTEGER NOT NULL,
    SchoolYear nvarchar(4000) NOT NULL,
    Year int NOT NULL,
    Week int NOT NULL,
    Day int NOT NULL,
    StartTime TEXT NOT NULL,
    EndTime TEXT NOT NULL,
    Acronym nvarchar(4000) NOT NULL,
    Name nvarchar(4000),
    OfferingType int NOT NULL DEFAULT 2,
    FullDay bit NOT NULL DEFAULT 0,
    Emoji nvarchar(4000),
    RowVersion INTEGER DEFAULT 1,
    CONSTRAINT ""PK_dbo.AdHocOfferings"" PRIMARY KEY(Id)
)");
    }

    /// <summary>
    /// Added as TEXT although the CREATE script declares nvarchar(4000); SQLite gives both
    /// declarations text affinity.
    /// </summary>
    private async Task EnsureAdHocOfferingEmojiColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "AdHocOfferings",
            "Emoji",
            "ALTER TABLE AdHocOfferings ADD COLUMN Emoji TEXT");
    }

    private async Task EnsureAdHocOfferingTypeColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "AdHocOfferings",
            "OfferingType",
            "ALTER TABLE AdHocOfferings ADD COLUMN OfferingType INTEGER NOT NULL DEFAULT 2");
    }

    private async Task EnsureAdHocOfferingSchoolClassesTableAsync()
    {
        await EnsureTableExistsAsync("AdHocOfferingSchoolClasses", @"
CREATE TABLE AdHocOfferingSchoolClasses (
    Id INTEGER NOT NULL,
    AdHocOfferingId INT NOT NULL,
    SchoolClassId INT NOT NULL,
    RowVersion INTEGER DEFAULT 1,
    CONSTRAINT ""PK_dbo.AdHocOfferingSchoolClasses"" PRIMARY KEY(Id),
    FOREIGN KEY(AdHocOfferingId) REFERENCES AdHocOfferings(Id) ON DELETE CASCADE,
    FOREIGN KEY(SchoolClassId) REFERENCES SchoolClasses(Id) ON DELETE CASCADE,
    UNIQUE(AdHocOfferingId, SchoolClassId)
)");
    }

    private async Task EnsureAttendanceEntriesTableAsync()
    {
        // SQLite treats NULLs in a UNIQUE constraint as distinct. Two entries that match in every
        // key column but have NULL SlotNumber or Custom_StartTime therefore do not conflict.
        await EnsureTableExistsAsync("AttendanceEntries", @"
CREATE TABLE AttendanceEntries (
    Id INTEGER NOT NULL,
    StudentId INT NOT NULL,
    SchoolYear nvarchar(4000) NOT NULL,
    Year INT NOT NULL,
    Week INT NOT NULL,
    Day INT NOT NULL,
    SlotKind INT NOT NULL,
    SlotNumber INT,
    Custom_StartTime TEXT,
    Custom_EndTime TEXT,
    Status INT NOT NULL,
    AbsenceReason INT,
    LateMinutes INT,
    Note nvarchar(4000),
    Source INT NOT NULL DEFAULT 1,
    RowVersion INTEGER DEFAULT 1,
    CONSTRAINT ""PK_dbo.AttendanceEntries"" PRIMARY KEY(Id),
    UNIQUE(StudentId, SchoolYear, Year, Week, Day, SlotKind, SlotNumber, Custom_StartTime),
    FOREIGN KEY(StudentId) REFERENCES Students(Id) ON DELETE CASCADE
)");
    }

    private async Task EnsurePickupAuthorizationsTableAsync()
    {
        // No UNIQUE key here, so several authorizations for the same student and day can coexist.
        await EnsureTableExistsAsync("PickupAuthorizations", @"
CREATE TABLE PickupAuthorizations (
    Id INTEGER NOT NULL,
    StudentId INT NOT NULL,
    SchoolYear nvarchar(4000) NOT NULL,
    Year INT NOT NULL,
    Week INT NOT NULL,
    Day INT NOT NULL,
    Mode INT NOT NULL,
    PickupTime TEXT NOT NULL,
    ByParent bit NOT NULL DEFAULT 0,
    PersonNames nvarchar(4000) NOT NULL,
    Phone nvarchar(4000),
    Email nvarchar(4000),
    Note nvarchar(4000),
    Source INT NOT NULL DEFAULT 1,
    RowVersion INTEGER DEFAULT 1,
    CONSTRAINT ""PK_dbo.PickupAuthorizations"" PRIMARY KEY(Id),
    FOREIGN KEY(StudentId) REFERENCES Students(Id) ON DELETE CASCADE
)");
    }

    private async Task EnsureCourseRecordsTableAsync()
    {
        // Custom_StartTime and Summary are NOT NULL, so the UNIQUE key always applies. A second
        // record for the same student, day, start time and summary is rejected.
        await EnsureTableExistsAsync("CourseRecords", @"
CREATE TABLE CourseRecords (
    Id INTEGER NOT NULL,
    StudentId INT NOT NULL,
    SchoolYear nvarchar(4000) NOT NULL,
    Year INT NOT NULL,
    Week INT NOT NULL,
    Day INT NOT NULL,
    Custom_StartTime TEXT NOT NULL,
    Custom_EndTime TEXT NOT NULL,
    Summary nvarchar(4000) NOT NULL,
    Note nvarchar(4000),
    LeftWithParentAt TEXT,
    FetchedByParentAt TEXT,
    Source INT NOT NULL DEFAULT 1,
    RowVersion INTEGER DEFAULT 1,
    CONSTRAINT ""PK_dbo.CourseRecords"" PRIMARY KEY(Id),
    UNIQUE(StudentId, SchoolYear, Year, Week, Day, Custom_StartTime, Summary),
    FOREIGN KEY(StudentId) REFERENCES Students(Id) ON DELETE CASCADE
)");
    }

    private async Task EnsureOfferingTypeLabelsTableAsync()
    {
        // OfferingType is itself the INTEGER primary key, so there is one label row per offering
        // type value.
        await EnsureTableExistsAsync("OfferingTypeLabels", @"
CREATE TABLE OfferingTypeLabels (
    OfferingType INTEGER NOT NULL PRIMARY KEY,
    FullDayLabel TEXT,
    ShortTimeLabel TEXT,
    TextColor TEXT,
    BackgroundColor TEXT,
    Emoji TEXT,
    RowVersion INTEGER DEFAULT 1
)");
    }

    private async Task EnsureAppSettingsTableAsync()
    {
        // The Sync_ columns have no NOT NULL and no default, so they stay NULL until written. The
        // three NOT NULL columns default to 2, 15 and 0.
        await EnsureTableExistsAsync("AppSettings", @"
CREATE TABLE AppSettings (
    Id INTEGER NOT NULL PRIMARY KEY,
    SchoolYear nvarchar(4000),
    Assistants nvarchar(4000),
    SocialWorkers nvarchar(4000),
    Management nvarchar(4000),
    RowVersion INTEGER DEFAULT 1,
    AttendanceIntensity INTEGER NOT NULL DEFAULT 2,
    AttendanceIntervalMinutes INTEGER NOT NULL DEFAULT 15,
    Sync_Enabled INTEGER,
    Sync_ServerIp nvarchar(4000),
    Sync_Port INTEGER,
    Sync_Role INTEGER,
    Sync_MasterUrl nvarchar(4000),
    Sync_ApiKeyToSlave nvarchar(4000),
    Sync_ApiKeyFromMaster nvarchar(4000),
    Sync_MergeStrategy INTEGER,
    AllowAgWishRanking INTEGER NOT NULL DEFAULT 0
)");
    }

    /// <summary>
    /// INSERT OR IGNORE skips the insert when a row with Id 1 already exists, so the stored values
    /// are kept. Otherwise it adds that row with the table's defaults, leaving the Sync_ columns
    /// NULL. The AppSettings table must exist before this runs.
    /// </summary>
    private async Task EnsureAppSettingsSingletonRowAsync()
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        try
        {
            await _applicationDbContext.Database.OpenConnectionAsync();

            // Disposed when the try block ends, which is before the finally closes the connection.
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT OR IGNORE INTO AppSettings (Id, SchoolYear, Assistants, SocialWorkers, Management, RowVersion, AttendanceIntensity, AttendanceIntervalMinutes, AllowAgWishRanking)"
                + " VALUES (1, NULL, NULL, NULL, NULL, 1, 2, 15, 0)";
            await command.ExecuteNonQueryAsync();
        }
        finally
        {
            if (connection is not null)
            {
                await _applicationDbContext.Database.CloseConnectionAsync();
            }
        }
    }

    /// <summary>
    /// Covers AppSettings tables created before AllowAgWishRanking existed. DEFAULT 0 satisfies NOT
    /// NULL for rows already present.
    /// </summary>
    private async Task EnsureAppSettingsAllowAgWishRankingColumnAsync()
    {
        await EnsureColumnExistsAsync(
            "AppSettings",
            "AllowAgWishRanking",
            "ALTER TABLE AppSettings ADD COLUMN AllowAgWishRanking INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// The generic step behind the column wrappers. tableName and columnName only feed the probe,
    /// while alterSql runs verbatim, so alterSql must add exactly the named column. If it does not,
    /// the probe keeps reporting that column missing and the ALTER runs again on the next call.
    /// </summary>
    private async Task EnsureColumnExistsAsync(string tableName, string columnName, string alterSql)
    {
        var connection = _applicationDbContext.Database.GetDbConnection();
        // Opens the shared connection directly when it is closed; this method leaves it open.
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync();
        }

        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT 1 FROM pragma_table_info(@tbl) WHERE name = @col LIMIT 1";
            var tableParameter = command.CreateParameter();
            tableParameter.ParameterName = "@tbl";
            tableParameter.Value = tableName;
            command.Parameters.Add(tableParameter);
            var columnParameter = command.CreateParameter();
            columnParameter.ParameterName = "@col";
            columnParameter.Value = columnName;
            command.Parameters.Add(columnParameter);

            var existsValue = await command.ExecuteScalarAsync();
            // No row means the column is missing; a present column yields 1.
            if (existsValue is not null && existsValue != DBNull.Value)
            {
                _logger.LogDebug("Spalte {Column} in {Table} existiert bereits", columnName, tableName);
                return;
            }
        }

        _logger.LogInformation("Spalte {Column} in {Table} fehlt – wird hinzugefügt", columnName, tableName);
        await using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = alterSql;
        await alterCommand.ExecuteNonQueryAsync();
    }

    private async Task EnsureEmailLogsTableAsync()
    {
        // ON DELETE SET NULL keeps log rows when their student is deleted and clears StudentId
        // instead, where foreign keys are enforced.
        await EnsureTableExistsAsync("EmailLogs", @"
CREATE TABLE EmailLogs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SentAt TEXT NOT NULL,
    RecipientEmail TEXT,
    RecipientName TEXT,
    Subject TEXT,
    EmailType TEXT,
    Success INTEGER NOT NULL DEFAULT 0,
    ErrorMessage TEXT,
    StudentId INTEGER,
    TestMode INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (StudentId) REFERENCES Students(Id) ON DELETE SET NULL
)");
    }

    private async Task EnsureDashboardUsersTableAsync()
    {
        // COLLATE NOCASE on the UNIQUE LoginName makes uniqueness ignore ASCII case: with Admin
        // stored, inserting admin fails.
        await EnsureTableExistsAsync("DashboardUsers", @"
CREATE TABLE DashboardUsers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    LoginName TEXT NOT NULL UNIQUE COLLATE NOCASE,
    DisplayName TEXT NOT NULL,
    PasswordHash TEXT NOT NULL,
    Role TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
)");
    }
}
