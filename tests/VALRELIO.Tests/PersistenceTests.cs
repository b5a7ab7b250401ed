/*
 * Tests of the persistence layer on temporary SQLite files: creating and upgrading the schema,
 * repairing duplicate participations, optimistic locking, the repositories, the separate backup
 * store and the unit of work. Most tests build a provider for a fresh database, bring the schema
 * up to date through UpgradeAsync and work in scopes, checking results through the context or with
 * raw SQL on the file. Some start from a hand-written older schema, showing that the upgrade adds
 * what the entities expect to an existing file without losing its rows. WriteAndReadEverySetAsync
 * is the shared check that a prepared file holds one row of every entity set.
 */
using GarlaDor.Extensions;
using GarlaDor.Repositories;
using GarlaDor.Repositories.Context;
using GarlaDor.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VALRELIO.Entities;
using VALRELIO.Persistence.Context;
using VALRELIO.Types;

namespace VALRELIO.Tests;

public class PersistenceTests
{
    /// <summary>
    /// Each call uses its own scope, disposed when the upgrade finishes, so calling it twice runs
    /// two independent upgrades.
    /// </summary>
    private static async Task UpgradeAsync(ServiceProvider provider)
    {
        using var scope = provider.CreateScope();
        await scope.ServiceProvider.GetRequiredService<SchemaUpgradeService>().EnsureSchemaUpToDateAsync();
    }

    /// <summary>Writes one row into every DbSet through EF and reads each back in a fresh context.</summary>
    private static async Task WriteAndReadEverySetAsync(ServiceProvider provider)
    {
        // The writes happen in two saves: the second batch sets StudentId, OfferingId and
        // TeacherId from ids that only exist after the first save.
        using (var scope = provider.CreateScope())
        {
            var ctx = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var teacher = new Teacher { Name = "Berg" };
            var schoolClass = new SchoolClass { Name = "1a", Teacher = teacher };
            var offering = new Offering { Acronym = "FB", Name = "Fußball", Day = Day.MONDAY, OfferingType = OfferingType.AG, Teacher = teacher };
            var student = new Student { FirstName = "Mia", LastName = "Adam", SchoolClass = schoolClass };
            // The participation and pickup authorization are saved through the student's
            // collections.
            student.Participations.Add(new Participation { Offering = offering });
            student.PickupAuthorizations.Add(new PickupAuthorization { Name = "Oma" });
            var adHoc = new AdHocOffering { Acronym = "KI", Name = "Kino", Day = Day.FRIDAY, OfferingType = OfferingType.AG };
            ctx.AddRange(teacher, schoolClass, offering, student, adHoc);
            ctx.OfferingSchoolClasses.Add(new OfferingSchoolClass { Offering = offering, SchoolClass = schoolClass });
            ctx.AdHocOfferingSchoolClasses.Add(new AdHocOfferingSchoolClass { AdHocOffering = adHoc, SchoolClass = schoolClass });
            ctx.OfferingTypeLabels.Add(new OfferingTypeLabels { GroupUntil13Label = "B", LunchLabel = "M", LearnTimeLabel = "L", AgLabel = "AG" });
            // The upgrade already seeds AppSettings row 1, so a row is only added here when none
            // exists.
            if (!await ctx.AppSettings.AnyAsync()) ctx.AppSettings.Add(new AppSettings { Id = 1 });
            ctx.ContactInformation.Add(new ContactInformation { FirstName = "Schule" });
            await ctx.SaveChangesAsync();

            // One timestamp is shared by all records of the second batch.
            var now = DateTime.Now;
            ctx.AttendanceEntries.Add(new AttendanceEntry { StudentId = student.Id, Date = now.Date, Status = AttendanceStatus.PRESENT, RecordedBy = "t", RecordedAt = now });
            ctx.CourseRecords.Add(new CourseRecord { StudentId = student.Id, OfferingId = offering.Id, Date = now.Date, RecordedBy = "t", RecordedAt = now });
            ctx.DayReassignments.Add(new DayReassignment { StudentId = student.Id, Date = now.Date, FromOfferingId = offering.Id, ToOfferingId = offering.Id, RecordedBy = "t", RecordedAt = now });
            ctx.Documents.Add(new Document { Title = "Plan", FileName = "p.pdf", ContentType = "application/pdf", Content = new byte[] { 1 }, FileSize = 1, Scope = 3, StudentId = student.Id, CreatedBy = "t" });
            ctx.TeacherDocuments.Add(new TeacherDocument { TeacherId = teacher.Id, Title = "V", FileName = "v.pdf", ContentType = "application/pdf", Content = new byte[] { 2 }, FileSize = 1, UploadedAt = now });
            ctx.EmailLogs.Add(new EmailLog { SentAt = now, RecipientEmail = "a@x.de", Subject = "s", EmailType = "t", StudentId = student.Id });
            await ctx.SaveChangesAsync();
        }

        // A new scope reads from the database rather than from the entities tracked above.
        using (var scope = provider.CreateScope())
        {
            var ctx = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // SingleAsync also proves that exactly one student was stored.
            var student = await ctx.Students.Include(s => s.Participations).ThenInclude(p => p.Offering).Include(s => s.PickupAuthorizations).SingleAsync();
            Assert.Equal("FB", student.Participations.Single().Offering.Acronym);
            Assert.Equal("Oma", student.PickupAuthorizations.Single().Name);
            Assert.Equal(1, await ctx.Teachers.CountAsync());
            Assert.Equal(1, await ctx.SchoolClasses.CountAsync());
            Assert.Equal(1, await ctx.OfferingSchoolClasses.CountAsync());
            Assert.Equal(1, await ctx.AdHocOfferingSchoolClasses.CountAsync());
            Assert.Equal("Kino", (await ctx.AdHocOfferings.SingleAsync()).Name);
            Assert.NotEmpty(await ctx.OfferingTypeLabels.ToListAsync());
            // Exactly one settings row shows that an existing row was reused, not duplicated.
            Assert.Single(await ctx.AppSettings.ToListAsync());
            Assert.Single(await ctx.ContactInformation.ToListAsync());
            Assert.Equal(AttendanceStatus.PRESENT, (await ctx.AttendanceEntries.SingleAsync()).Status);
            Assert.Single(await ctx.CourseRecords.ToListAsync());
            Assert.Single(await ctx.DayReassignments.ToListAsync());
            Assert.Equal(new byte[] { 1 }, (await ctx.Documents.SingleAsync()).Content);
            Assert.Single(await ctx.TeacherDocuments.ToListAsync());
            Assert.Equal("a@x.de", (await ctx.EmailLogs.SingleAsync()).RecipientEmail);
        }
    }

    [Fact]
    public async Task InitializeCreatesADatabaseThatUpgradesAndWorks()
    {
        using var db = new TempDatabase();
        // A missing file is reported as unopenable, and the check does not create it.
        Assert.False(PersistenceServiceExtensions.TryOpenSqliteDatabase(db.Path));
        Assert.False(File.Exists(db.Path));
        await using var provider = db.BuildPersistence();
        await provider.InitializeDatabaseAsync();
        // The second upgrade, on a schema already up to date, must also succeed.
        await UpgradeAsync(provider);
        await UpgradeAsync(provider);
        Assert.True(PersistenceServiceExtensions.TryOpenSqliteDatabase(db.Path));

        // The dashboard user table and the participation index both exist after these steps, and
        // so does the separate backup file.
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name = 'DashboardUsers'"));
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name = 'IX_Participations_Student_Id_OfferingId'"));
        Assert.True(File.Exists(Path.Combine(db.Folder, "backups.gtp")));
        await WriteAndReadEverySetAsync(provider);
    }

    [Fact]
    public async Task UpgradeBuildsAnEmptyFileToTheEntitiesShape()
    {
        // No InitializeDatabaseAsync here: the upgrade alone builds the schema on an empty file
        // and seeds AppSettings row 1.
        using var db = new TempDatabase();
        await using var provider = db.BuildPersistence();
        await UpgradeAsync(provider);

        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM AppSettings WHERE Id = 1"));
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('EmailLogs') AND sql LIKE '%TestMode%'"));
        await WriteAndReadEverySetAsync(provider);

        // A connection that the caller holds open (here the only copy of an in-memory database) stays open.
        await using var memory = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>().UseSqlite("Data Source=:memory:").Options);
        await memory.Database.OpenConnectionAsync();
        await new SchemaUpgradeService(memory, Microsoft.Extensions.Logging.Abstractions.NullLogger<SchemaUpgradeService>.Instance).EnsureSchemaUpToDateAsync();
        Assert.Equal(1, await memory.AppSettings.CountAsync());
    }

    [Fact]
    public async Task UpgradeAddsMissingColumnsToAnOlderFileAndRemovesDuplicateParticipations()
    {
        using var db = new TempDatabase();
        // An older layout without several columns the entities now have, such as IsBusChild,
        // BusInfo, Email, IsPublic and MaxParticipants, and without the unique participation
        // index; the same participation is stored three times.
        db.Execute("""
            CREATE TABLE Teachers (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, AdditionalInformation TEXT, RowVersion INTEGER DEFAULT 1);
            CREATE TABLE SchoolClasses (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, TeacherId INT, AdditionalInformation TEXT, Absent INT NOT NULL DEFAULT 0, RowVersion INTEGER DEFAULT 1);
            CREATE TABLE Students (Id INTEGER PRIMARY KEY, FirstName TEXT, LastName TEXT, SchoolClassId INT NOT NULL, NeedsSpecialEducation INT NOT NULL, AddInfo TEXT, RowVersion INTEGER DEFAULT 1);
            CREATE TABLE Offerings (Id INTEGER PRIMARY KEY, Acronym TEXT NOT NULL, Day INT NOT NULL, Name TEXT, OfferingType INT NOT NULL, TeacherId INT, AdditionalInformation TEXT, Room TEXT, FullDay INT NOT NULL DEFAULT 0, RowVersion INTEGER DEFAULT 1);
            CREATE TABLE Participations (Id INTEGER PRIMARY KEY, OfferingId INT NOT NULL, Student_Id INT, RowVersion INTEGER DEFAULT 1);
            INSERT INTO Teachers (Id, Name) VALUES (1, 'Berg');
            INSERT INTO SchoolClasses (Id, Name, TeacherId) VALUES (1, '2b', 1);
            INSERT INTO Students (Id, FirstName, LastName, SchoolClassId, NeedsSpecialEducation) VALUES (1, 'Ben', 'Kurz', 1, 0);
            INSERT INTO Offerings (Id, Acronym, Day, OfferingType, TeacherId) VALUES (1, 'CH', 2, 3, 1);
            INSERT INTO Participations (OfferingId, Student_Id) VALUES (1, 1), (1, 1), (1, 1);
            """);
        await using var provider = db.BuildPersistence();
        await UpgradeAsync(provider);

        using var scope = provider.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var student = await ctx.Students.Include(s => s.Participations).SingleAsync();
        // Two of the three identical rows were removed by the upgrade.
        Assert.Single(student.Participations);
        // Added columns come with defaults, IsBusChild false here and IsPublic true below.
        Assert.False(student.IsBusChild);
        student.BusInfo = "Linie 4";
        student.Email = "eltern@x.de";
        var offering = await ctx.Offerings.SingleAsync();
        Assert.True(offering.IsPublic);
        offering.MaxParticipants = 12;
        await ctx.SaveChangesAsync();
        // RowVersion started at 1 from the old column default and went up to 2 with this save.
        Assert.Equal(2, db.Scalar("SELECT RowVersion FROM Students WHERE Id = 1"));
        Assert.Equal(12, db.Scalar("SELECT MaxParticipants FROM Offerings WHERE Id = 1"));
        // The upgrade created the unique index, so another copy of the same pair is refused.
        Assert.Throws<SqliteException>(() => db.Execute("INSERT INTO Participations (OfferingId, Student_Id) VALUES (1, 1)"));
    }

    [Fact]
    public async Task RedundantParticipationRepairKeepsOneRowPerStudentAndOffering()
    {
        using var db = new TempDatabase();
        // The duplicates are one extra (1,1) and one extra (2,1), so two rows go and three stay.
        db.Execute("""
            CREATE TABLE Participations (Id INTEGER PRIMARY KEY, OfferingId INT NOT NULL, Student_Id INT);
            INSERT INTO Participations (OfferingId, Student_Id) VALUES (1, 1), (1, 1), (2, 1), (1, 2), (2, 1);
            """);
        await using var connection = new SqliteConnection($"Data Source={db.Path}");
        await connection.OpenAsync();

        Assert.Equal(2, await RedundantParticipationRepair.RepairAsync(connection, null, null));
        // A second run finds nothing left to remove.
        Assert.Equal(0, await RedundantParticipationRepair.RepairAsync(connection, null, null));
        await connection.CloseAsync();
        Assert.Equal(3, db.Scalar("SELECT COUNT(*) FROM Participations"));
        // The row with id 1 survives, so the first row of its group is the one kept.
        Assert.Equal(1, db.Scalar("SELECT MIN(Id) FROM Participations"));
        // The student and offering columns are found under either spelling, StudentId or
        // Offering_Id, and become the GROUP BY; without them no statement is built and false is
        // returned.
        Assert.True(RedundantParticipationRepair.TryBuildDeduplicatedInsert(new[] { "Id", "StudentId", "Offering_Id" }, "Participations", "old.Participations", out var sql));
        Assert.Contains("GROUP BY [StudentId], [Offering_Id]", sql);
        Assert.False(RedundantParticipationRepair.TryBuildDeduplicatedInsert(new[] { "Id" }, "Participations", "x", out _));
    }

    [Fact]
    public async Task OptimisticLockingAddsRowVersionAndRefusesAStaleUpdate()
    {
        using var db = new TempDatabase();
        await using var provider = db.BuildPersistence();
        await provider.InitializeDatabaseAsync();
        // ContactInformation is recreated without a RowVersion column, so the manager first
        // reports incomplete support and then has a column to add.
        db.Execute("DROP TABLE ContactInformation; CREATE TABLE ContactInformation (Id INTEGER PRIMARY KEY, FirstName TEXT, LastName TEXT, Email TEXT, Street TEXT, ZipCode TEXT, City TEXT, LastUpdated TEXT NOT NULL, IsPrimary INTEGER NOT NULL);");

        using (var scope = provider.CreateScope())
        {
            var manager = scope.ServiceProvider.GetRequiredService<OptimisticLockingManager>();
            Assert.False((await manager.GetStatusAsync()).IsFullySupported);
            await manager.EnsureOptimisticLockingAsync();
            // After EnsureOptimisticLockingAsync the status reports full support.
            Assert.True((await manager.GetStatusAsync()).IsFullySupported);
        }

        using (var scope = provider.CreateScope())
        {
            var ctx = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            ctx.Teachers.Add(new Teacher { Name = "Berg" });
            await ctx.SaveChangesAsync();
        }

        // Both scopes load the teacher at the same RowVersion; the first update raises it to 2, so
        // the second update, still holding the old value, is refused and the row stays at 2.
        using var first = provider.CreateScope();
        using var second = provider.CreateScope();
        var teachersA = first.ServiceProvider.GetRequiredService<TeacherRepository>();
        var teachersB = second.ServiceProvider.GetRequiredService<TeacherRepository>();
        var a = (await teachersA.GetAllAsync()).Single();
        var b = (await teachersB.GetAllAsync()).Single();
        a.Name = "Berg-Neu";
        await teachersA.UpdateAsync(a);
        b.Name = "Berg-Alt";
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => teachersB.UpdateAsync(b));
        Assert.Equal(2, db.Scalar("SELECT RowVersion FROM Teachers"));
    }

    [Fact]
    public async Task RepositoriesStoreSettingsRecordsDocumentsAndMails()
    {
        using var db = new TempDatabase();
        await using var provider = db.BuildPersistence();
        await provider.InitializeDatabaseAsync();
        await UpgradeAsync(provider);
        using var scope = provider.CreateScope();
        var sp = scope.ServiceProvider;
        var ctx = sp.GetRequiredService<ApplicationDbContext>();
        var teacher = new Teacher { Name = "Berg" };
        var offering = new Offering { Acronym = "FB", Day = Day.MONDAY, OfferingType = OfferingType.AG };
        var student = new Student { FirstName = "Mia", LastName = "Adam", SchoolClass = new SchoolClass { Name = "1a" } };
        ctx.AddRange(teacher, offering, student);
        await ctx.SaveChangesAsync();

        var settingsRepository = sp.GetRequiredService<AppSettingsRepository>();
        var settings = await settingsRepository.GetSingletonAsync();
        settings.SmtpServer = "127.0.0.1";
        // The changed Id is ignored on save: the row keeps Id 1 and no second settings row
        // appears.
        settings.Id = 7;
        await settingsRepository.SaveAsync(settings);
        var saved = await settingsRepository.GetSingletonAsync();
        Assert.Equal(("127.0.0.1", 1), (saved.SmtpServer, saved.Id));
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM AppSettings"));

        var records = sp.GetRequiredService<CourseRecordRepository>();
        await records.AddAsync(new CourseRecord { StudentId = student.Id, OfferingId = offering.Id, Date = new DateTime(2026, 3, 2), RecordedBy = "t", RecordedAt = DateTime.Now });
        await records.AddAsync(new CourseRecord { StudentId = student.Id, OfferingId = offering.Id, Date = new DateTime(2026, 3, 9), RecordedBy = "t", RecordedAt = DateTime.Now });
        // Records for an offering come back newest first.
        Assert.Equal(new DateTime(2026, 3, 9), (await records.GetByOfferingIdAsync(offering.Id)).First().Date);
        Assert.Equal(2, (await records.GetByStudentIdAsync(student.Id)).Count());

        var documents = sp.GetRequiredService<DocumentRepository>();
        var document = await documents.AddAsync(new Document { Title = "Attest", FileName = "a.pdf", ContentType = "application/pdf", Content = new byte[] { 7, 8 }, FileSize = 2, Scope = 3, StudentId = student.Id, CreatedBy = "t" });
        await documents.AddAsync(new Document { Title = "Alle", FileName = "b.pdf", ContentType = "application/pdf", Content = new byte[] { 1 }, FileSize = 1, Scope = 0, CreatedBy = "t" });
        // Only the document linked to the student is listed for that student, while all infos
        // include the general one.
        Assert.Equal("Attest", Assert.Single(await documents.GetInfosByStudentIdAsync(student.Id)).Title);
        Assert.Equal(2, (await documents.GetAllInfosAsync()).Count);
        Assert.Equal(new byte[] { 7, 8 }, await documents.GetContentAsync(document.Id));
        await documents.SetIsInternalAsync(document.Id, true);
        Assert.True((await documents.GetInfosByStudentIdAsync(student.Id)).Single().IsInternal);
        await documents.SetOnlinePublicationAsync(document.Id, "online-1", DateTime.Now);
        // The metadata update with null values, followed by clearing the online publication,
        // leaves the row checked below: new title, no student, no note and no online fields.
        await documents.UpdateMetadataAsync(document.Id, "Attest neu", 0, null, null, null, null, "t", false);
        await documents.SetOnlinePublicationAsync(document.Id, null, null);
        Assert.Equal(1, db.Scalar($"SELECT COUNT(*) FROM Documents WHERE Id = {document.Id} AND Title = 'Attest neu' AND StudentId IS NULL AND Note IS NULL AND OnlineDocumentId IS NULL AND OnlinePublishedAt IS NULL"));

        var teacherDocuments = sp.GetRequiredService<TeacherDocumentRepository>();
        var teacherDocument = await teacherDocuments.AddAsync(new TeacherDocument { TeacherId = teacher.Id, Title = "Vertrag", FileName = "v.pdf", ContentType = "application/pdf", Content = new byte[] { 3 }, FileSize = 1, UploadedAt = DateTime.Now });
        await teacherDocuments.UpdateTitleAsync(teacherDocument.Id, "Vertrag 2026");
        Assert.Equal("Vertrag 2026", (await teacherDocuments.GetInfosByTeacherIdAsync(teacher.Id)).Single().Title);
        Assert.Equal(new byte[] { 3 }, await teacherDocuments.GetContentAsync(teacherDocument.Id));

        // Built directly on the context instead of being resolved from the scope.
        var mails = new EmailLogRepository(ctx);
        await mails.AddAsync(new EmailLog { SentAt = new DateTime(2026, 1, 1), RecipientEmail = "a@x.de", Subject = "s", EmailType = "t", Success = true, StudentId = student.Id });
        await mails.AddAsync(new EmailLog { SentAt = new DateTime(2026, 2, 1), RecipientEmail = "b@x.de", Subject = "s", EmailType = "t", Success = false });
        Assert.Equal((1, 1), (await mails.GetSuccessCountAsync(), await mails.GetErrorCountAsync()));
        // The student navigation is loaded with the log entries.
        Assert.Equal("Mia", (await mails.GetByStudentIdAsync(student.Id)).Single().Student!.FirstName);
        // Only the second entry lies in the range.
        Assert.Single(await mails.GetByDateRangeAsync(new DateTime(2026, 1, 15), new DateTime(2026, 2, 15)));
        // Deletes entries sent before the cutoff, leaving the second one.
        await mails.DeleteOlderThanAsync(new DateTime(2026, 1, 15));
        Assert.Equal("b@x.de", (await mails.GetAllAsync()).Single().RecipientEmail);
    }

    [Fact]
    public async Task BackupRepositoryKeepsBackupInfosInTheirOwnFile()
    {
        using var db = new TempDatabase();
        await using var provider = db.BuildPersistence();
        // No database initialization is done; the backup repository works against its own file
        // beside the main one.
        using (var scope = provider.CreateScope())
        {
            var backups = scope.ServiceProvider.GetRequiredService<BackupRepository>();
            await backups.AddAsync(new BackupInfo { Name = "Montag", FullPath = "/b/1.gtp", CreateDate = DateTime.Now, Checksum = 42 });
            // A second entry with the same Checksum is refused by the database.
            await Assert.ThrowsAsync<DbUpdateException>(() => backups.AddAsync(new BackupInfo { Name = "Doppelt", FullPath = "/b/2.gtp", CreateDate = DateTime.Now, Checksum = 42 }));
        }
        using (var scope = provider.CreateScope())
        {
            var info = (await scope.ServiceProvider.GetRequiredService<BackupRepository>().GetAllAsync()).Single();
            // Type was not set on add and reads back as Manual.
            Assert.Equal((BackupType.Manual, "Montag"), (info.Type, info.Name));
            // The backup context can be resolved from the scope alongside the repository.
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<BackupDbContext>());
        }
        Assert.True(File.Exists(Path.Combine(db.Folder, "backups.gtp")));
    }

    [Fact]
    public async Task UnitOfWorkLoadsCollectionsAndRollsBackAFailedTransaction()
    {
        using var db = new TempDatabase();
        await using var provider = db.BuildPersistence();
        await provider.InitializeDatabaseAsync();
        using var scope = provider.CreateScope();
        var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        // The class is saved first so that its Id can go into the student.
        var schoolClass = await unitOfWork.SchoolClasses.AddAsync(new SchoolClass { Name = "3c" });
        await unitOfWork.Students.AddAsync(new Student { FirstName = "Ida", LastName = "Ost", SchoolClassId = schoolClass.Id });
        await unitOfWork.Offerings.AddAsync(new Offering { Acronym = "LZ", Day = Day.TUESDAY, OfferingType = OfferingType.LEARN_TIME });

        // LoadDataAsync fills the student, offering and class collections from the stored rows.
        await unitOfWork.LoadDataAsync();
        Assert.Equal("Ida", unitOfWork.StudentsCollection.Single().FirstName);
        Assert.Single(unitOfWork.OfferingsCollection);
        Assert.Single(unitOfWork.SchoolClassesCollection);

        var changes = new List<string>();
        unitOfWork.EntityTypeChanged += (_, e) => changes.Add(e.EntityType.Name + ":" + e.Operation);
        // Loading one entity type raises a single EntityTypeChanged event naming it.
        await unitOfWork.LoadEntityTypeAsync<Teacher>();
        Assert.Equal(new[] { "Teacher:Load" }, changes);

        // The delegate saves a teacher and then throws; the exception reaches the caller and the
        // save is rolled back, as the count of zero shows.
        await Assert.ThrowsAsync<InvalidOperationException>(() => unitOfWork.RunInTransactionAsync(async ctx =>
        {
            ctx.Teachers.Add(new Teacher { Name = "Weg" });
            await ctx.SaveChangesAsync();
            throw new InvalidOperationException("abbrechen");
        }));
        Assert.Equal(0, db.Scalar("SELECT COUNT(*) FROM Teachers"));
        // Clears the entries still tracked from the failed transaction, so the context no longer
        // holds the rolled-back teacher before the next one.
        unitOfWork.GetDbContext().ChangeTracker.Clear();
        // The delegate only adds the teacher; the count of one shows that the synchronous variant
        // saves and commits it.
        unitOfWork.RunInTransaction(ctx => ctx.Teachers.Add(new Teacher { Name = "Bleibt" }));
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM Teachers"));
    }
}
