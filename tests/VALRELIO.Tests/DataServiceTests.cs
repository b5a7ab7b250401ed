/*
 * Integration tests for the data service against a temporary SQLite database. Before each test,
 * InitializeAsync builds a provider with the data service added, creates the database, opens one
 * kept scope and brings the schema up to date in it. Writes go through Data, which comes from that
 * kept scope. Most checks read through FreshData, whose new scope does not reuse the kept scope's
 * service, or count rows with raw SQL on the file, so a cached or tracked entity cannot make an
 * assertion pass.
 */
using GarlaDor.Extensions;
using GarlaDor.Services;
using Microsoft.Extensions.DependencyInjection;
using VALRELIO.Entities;
using VALRELIO.Services;
using VALRELIO.Types;

namespace VALRELIO.Tests;

/// <summary>IDataService joined as the planner (and the example) joins it.</summary>
public sealed class DataServiceTests : IAsyncLifetime, IDisposable
{
    /// <summary>
    /// Owns the temporary database file; it is released in Dispose, apart from the provider and
    /// scope that DisposeAsync releases.
    /// </summary>
    private readonly TempDatabase _db = new();
    /// <summary>
    /// Set in InitializeAsync; null! only defers the assignment, so nothing may touch these fields
    /// before that method has run.
    /// </summary>
    private ServiceProvider _provider = null!;
    private IServiceScope _scope = null!;
    private IDataService Data => _scope.ServiceProvider.GetRequiredService<IDataService>();

    public async Task InitializeAsync()
    {
        // The callback adds the data service to the persistence services that BuildPersistence
        // registers for the temp file.
        _provider = _db.BuildPersistence(s => s.AddDataService());
        await _provider.InitializeDatabaseAsync();
        _scope = _provider.CreateScope();
        // The upgrade runs in the kept scope after the database exists, so the tables and columns
        // the tests use are in place before the first step.
        await _scope.ServiceProvider.GetRequiredService<SchemaUpgradeService>().EnsureSchemaUpToDateAsync();
    }

    public async Task DisposeAsync()
    {
        _scope.Dispose();
        await _provider.DisposeAsync();
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Each call opens a new scope, so the returned service is not the kept scope's instance and
    /// its reads show what was stored.
    /// </summary>
    private IDataService FreshData() => _provider.CreateScope().ServiceProvider.GetRequiredService<IDataService>();

    /// <summary>
    /// Adds a class, an offering and a student taking part in it, in that order: the student needs
    /// the class id and the participation needs the offering id. className lets a test add a second
    /// such set.
    /// </summary>
    private async Task<(SchoolClass SchoolClass, Offering Offering, Student Student)> SmallSchoolAsync(string className = "1a")
    {
        var schoolClass = await Data.AddSchoolClassAsync(new SchoolClass { Name = className });
        var offering = await Data.AddOfferingAsync(new Offering { Acronym = "FB", Name = "Fußball", Day = Day.MONDAY, OfferingType = OfferingType.AG });
        var student = new Student { FirstName = "Mia", LastName = "Adam", SchoolClassId = schoolClass.Id };
        // Only OfferingId is set; the participation is stored with the student, which supplies the
        // other side.
        student.Participations.Add(new Participation { OfferingId = offering.Id });
        student = await Data.AddStudentAsync(student);
        return (schoolClass, offering, student);
    }

    [Fact]
    public async Task CrudWithCachesBatchesAndClearAll()
    {
        var teacher = await Data.AddTeacherAsync(new Teacher { Name = "Berg" });
        teacher.FullName = "Eva Berg";
        await Data.UpdateTeacherAsync(teacher);
        Data.ClearTeacherCache();
        Assert.Equal("Eva Berg", (await FreshData().GetTeacherByIdAsync(teacher.Id)).FullName);

        var (schoolClass, offering, student) = await SmallSchoolAsync();
        // The class now points at the teacher, which the delete further down relies on to show
        // TeacherId being cleared.
        schoolClass.TeacherId = teacher.Id;
        await Data.UpdateSchoolClassAsync(schoolClass);
        offering.MaxParticipants = 8;
        await Data.UpdateOfferingAsync(offering);
        student.IsBusChild = true;
        await Data.UpdateStudentAsync(student);
        var adHoc = await Data.AddAdHocOfferingAsync(new AdHocOffering { Acronym = "KI", Name = "Kino", Day = Day.FRIDAY, OfferingType = OfferingType.AG });
        adHoc.Room = "Aula";
        await Data.UpdateAdHocOfferingAsync(adHoc);

        var fresh = FreshData();
        Assert.Equal("Berg", (await fresh.GetSchoolClassByIdAsync(schoolClass.Id)).Teacher.Name);
        Assert.Equal(8, (await fresh.GetOfferingByIdAsync(offering.Id)).MaxParticipants);
        Assert.True((await fresh.GetStudentByIdAsync(student.Id)).IsBusChild);
        Assert.Equal("Aula", (await fresh.GetAllAdHocOfferingsFreshAsync()).Single().Room);

        await Data.DeleteTeacherAsync(teacher.Id);
        Assert.False(await Data.TeacherExistsAsync(teacher.Id));
        // Deleting the teacher leaves the class in place with a null TeacherId.
        Assert.Null((await FreshData().GetSchoolClassByIdAsync(schoolClass.Id)).TeacherId);
        await Data.DeleteAdHocOfferingAsync(adHoc.Id);
        Assert.False(await Data.AdHocOfferingExistsAsync(adHoc.Id));

        // The batch add hands back the teachers with database ids, which the batch update and
        // delete below depend on.
        var added = (await Data.AddTeachersAsync(new[] { new Teacher { Name = "A" }, new Teacher { Name = "B" } })).ToList();
        Assert.All(added, t => Assert.True(t.Id > 0));
        added[0].Name = "A2";
        await Data.UpdateTeachersAsync(added);
        await Data.DeleteTeachersAsync(new[] { added[1].Id });
        // A single teacher named A2 remains: B was deleted by the batch, and the first teacher
        // earlier by DeleteTeacherAsync.
        Assert.Equal("A2", (await FreshData().GetAllTeachersFreshAsync()).Single().Name);

        // Tables are cleared from the rows that point at others down to the ones they point at:
        // students, offerings, classes, then teachers.
        await Data.ClearAllStudentsAsync();
        await Data.ClearAllOfferingsAsync();
        await Data.ClearAllSchoolClassesAsync();
        await Data.ClearAllTeachersAsync();
        var empty = FreshData();
        Assert.Empty(await empty.GetAllStudentsFreshAsync());
        Assert.Empty(await empty.GetAllOfferingsFreshAsync());
        Assert.Empty(await empty.GetAllSchoolClassesFreshAsync());
        Assert.Empty(await empty.GetAllTeachersFreshAsync());
        // Participations are counted in the table itself, showing that clearing students and
        // offerings left none behind.
        Assert.Equal(0, _db.Scalar("SELECT COUNT(*) FROM Participations"));
    }

    [Fact]
    public async Task ParticipationsAndCascadingDeletes()
    {
        var (schoolClass, offering, student) = await SmallSchoolAsync();
        var other = await Data.AddStudentAsync(new Student { FirstName = "Ben", LastName = "Kurz", SchoolClassId = schoolClass.Id });
        await Data.AddParticipationAsync(new Participation { StudentId = other.Id, OfferingId = offering.Id });
        Assert.Equal(2, (await Data.GetParticipationsByOfferingIdAsync(offering.Id)).Count());
        Assert.Equal("FB", (await Data.GetParticipationsByStudentIdAsync(student.Id)).Single().Offering.Acronym);

        // An email log row is inserted by SQL for the second student, so the delete can be checked
        // for keeping it with StudentId set to null.
        _db.Execute($"INSERT INTO EmailLogs (SentAt, RecipientEmail, Subject, EmailType, Success, StudentId, TestMode) VALUES ('2026-03-02 08:00:00', 'a@x.de', 's', 'Ausfall', 1, {other.Id}, 0)");
        await Data.DeleteStudentWithParticipationsByIdAsync(other.Id);
        Assert.Equal(1, _db.Scalar("SELECT COUNT(*) FROM Participations"));
        Assert.Equal(1, _db.Scalar("SELECT COUNT(*) FROM EmailLogs WHERE StudentId IS NULL"));
        await Data.DeleteOfferingWithParticipationsByIdAsync(offering.Id);
        Assert.Equal(0, _db.Scalar("SELECT COUNT(*) FROM Participations"));
        Assert.Equal(0, _db.Scalar("SELECT COUNT(*) FROM Offerings"));

        var second = await SmallSchoolAsync("2b");
        // Both classes go at once, and with them both students and the second set's participation.
        await Data.DeleteSchoolClassesWithStudentsByIdsAsync(new[] { schoolClass.Id, second.SchoolClass.Id });
        Assert.Equal(0, _db.Scalar("SELECT COUNT(*) FROM Students"));
        Assert.Equal(0, _db.Scalar("SELECT COUNT(*) FROM SchoolClasses"));
        Assert.Equal(0, _db.Scalar("SELECT COUNT(*) FROM Participations"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SchoolYearChangeClearsParticipationsAndMovesClassesUp(bool classChange)
    {
        // Four classes with one student each; with the 2c set below that makes five classes, five
        // students and one participation.
        foreach (var name in new[] { "1a", "3b", "4a", "Vorklasse" })
        {
            var schoolClass = await Data.AddSchoolClassAsync(new SchoolClass { Name = name });
            await Data.AddStudentAsync(new Student { FirstName = "K", LastName = name, SchoolClassId = schoolClass.Id });
        }
        await SmallSchoolAsync("2c");

        await Data.PerformSchoolYearChangeAsync(classChange);

        // Participations are gone in both cases, whether or not classes are moved.
        Assert.Equal(0, _db.Scalar("SELECT COUNT(*) FROM Participations"));
        var names = (await FreshData().GetAllSchoolClassesFreshAsync()).Select(c => c.Name).OrderBy(n => n).ToArray();
        // With classChange, 1a becomes 2a, 2c becomes 3c and 3b becomes 4b; 4a is dropped with its
        // student, and Vorklasse, which has no leading grade, keeps its name, so five students
        // become four. Without it all names and students stay.
        Assert.Equal(classChange ? new[] { "2a", "3c", "4b", "Vorklasse" } : new[] { "1a", "2c", "3b", "4a", "Vorklasse" }, names);
        Assert.Equal(classChange ? 4 : 5, _db.Scalar("SELECT COUNT(*) FROM Students"));
    }

    [Fact]
    public async Task RawSqlQueriesCommandsAndTransactions()
    {
        await SmallSchoolAsync();
        // Parameters bind by position to @p0, @p1 and so on; the first row of the returned data is
        // read by column name.
        var result = await Data.ExecuteQueryAsync("SELECT FirstName FROM Students WHERE LastName = @p0", "Adam");
        Assert.Equal("Mia", result.Data.Rows[0]["FirstName"]);

        // A command waits while another operation works on the shared context.
        var release = new TaskCompletionSource();
        // This operation holds the shared context until release completes, so the command started
        // next must wait.
        var running = Data.ExecuteAdvancedOperationAsync(async _ => await release.Task);
        var waiting = Data.ExecuteCommandAsync("UPDATE Students SET AddInfo = @p0", "Hut");
        Assert.False(waiting.IsCompleted);
        release.SetResult();
        await running;
        // Once released, the waiting command runs and reports one changed row, the single student.
        Assert.Equal(1, await waiting);
        Assert.Equal(1, await Data.ExecuteCommandAsync("UPDATE Students SET AddInfo = @p0", "Brille"));
        Assert.Equal(1, await Data.ExecuteCommandInTransactionAsync("UPDATE Students SET FirstName = @p0", "Mila"));
        Assert.Equal(new[] { 1, 1 }, await Data.ExecuteMultipleCommandsInTransactionAsync(
            "INSERT INTO Teachers (Name, RowVersion) VALUES ('T1', 1)", "INSERT INTO Teachers (Name, RowVersion) VALUES ('T2', 1)"));
        // The second statement fails, so the whole transaction rolls back and T3 is not kept, as
        // the count of two below confirms.
        await Assert.ThrowsAnyAsync<Exception>(() => Data.ExecuteMultipleCommandsInTransactionAsync(
            "INSERT INTO Teachers (Name, RowVersion) VALUES ('T3', 1)", "INSERT INTO NoSuchTable VALUES (1)"));

        Assert.Equal(2, _db.Scalar("SELECT COUNT(*) FROM Teachers"));
        // The first name comes from the transaction command and AddInfo from the later plain
        // command, so both reached the single student.
        Assert.Equal(1, _db.Scalar("SELECT COUNT(*) FROM Students WHERE FirstName = 'Mila' AND AddInfo = 'Brille'"));
        // The result is nullable, hence the null-forgiving operator; it lists DashboardUsers as
        // well as the entity tables.
        var tables = await FreshData().GetDatabaseTablesAsync();
        Assert.Contains("Students", tables!);
        Assert.Contains("DashboardUsers", tables!);
    }

    [Fact]
    public async Task MaintenanceBackupAndRestore()
    {
        var (_, offering, student) = await SmallSchoolAsync();
        // The checkpoint moves pending write-ahead log content into the main file before the
        // copies below are taken.
        await Data.ExecuteWalCheckpointAsync();
        var vacuumed = Path.Combine(_db.Folder, "vacuum.gtp");
        await Data.ExecuteVacuumIntoAsync(vacuumed);
        Assert.True(new FileInfo(vacuumed).Length > 0);

        var backup = Path.Combine(_db.Folder, "sicherung", "backup.gtp");
        await Data.CreateSqliteBackupAsync(backup);
        using (var backupDb = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={backup}"))
        {
            backupDb.Open();
            using var command = backupDb.CreateCommand();
            // The backup is altered before restoring: the unique index is dropped and every
            // participation doubled, so the restore is shown to end with one participation per
            // student and offering.
            command.CommandText = "DROP INDEX IX_Participations_Student_Id_OfferingId; INSERT INTO Participations (OfferingId, Student_Id, RowVersion) SELECT OfferingId, Student_Id, 1 FROM Participations";
            command.ExecuteNonQuery();
        }
        // Closes the pooled connection to the backup file so none stays open while the restore
        // reads it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        await Data.ExecuteCommandAsync("UPDATE Students SET FirstName = 'Geändert'");
        await Data.ExecuteCommandAsync("DELETE FROM Offerings WHERE Id = @p0", offering.Id);
        await Data.RestoreSqliteBackupAsync(backup, _db.Path);

        Assert.Equal(1, _db.Scalar("SELECT COUNT(*) FROM Students WHERE FirstName = 'Mia'"));
        Assert.Equal(1, _db.Scalar("SELECT COUNT(*) FROM Offerings"));
        Assert.Equal(1, _db.Scalar($"SELECT COUNT(*) FROM Participations WHERE Student_Id = {student.Id}"));
    }

    [Fact]
    public async Task TeacherDocumentsLifeCycle()
    {
        var teacher = await Data.AddTeacherAsync(new Teacher { Name = "Berg" });
        // UploadedAt is left unset; the next check shows the service fills it.
        var info = await Data.AddTeacherDocumentAsync(new TeacherDocument { TeacherId = teacher.Id, Title = "Vertrag", FileName = "v.pdf", ContentType = "application/pdf", Content = new byte[] { 1, 2 }, FileSize = 2 });
        Assert.NotEqual(default, info.UploadedAt);
        Assert.Equal(new byte[] { 1, 2 }, await Data.GetTeacherDocumentContentAsync(info.Id));
        await Data.UpdateTeacherDocumentTitleAsync(info.Id, "Vertrag 2027");
        Assert.Equal("Vertrag 2027", (await Data.GetTeacherDocumentsAsync(teacher.Id)).Single().Title);
        await Data.DeleteTeacherDocumentAsync(info.Id);
        Assert.Empty(await Data.GetTeacherDocumentsAsync(teacher.Id));
    }

    [Fact]
    public async Task MissingOnlineCodesAreFilledUniquelyAndSaved()
    {
        var (schoolClass, _, first) = await SmallSchoolAsync();
        // A whitespace-only code counts as missing, while the odd code ab cd is kept as it is.
        var second = await Data.AddStudentAsync(new Student { FirstName = "Ben", LastName = "Kurz", SchoolClassId = schoolClass.Id, OnlineRegistrationCode = "  " });
        var third = await Data.AddStudentAsync(new Student { FirstName = "Ida", LastName = "Ost", SchoolClassId = schoolClass.Id, OnlineRegistrationCode = "ab cd" });
        // Tracing the queue: ABCD is skipped as used, QWER goes to the first student, its repeat
        // is skipped, and ZUIO goes to the second.
        var proposals = new Queue<string>(new[] { "ABCD", "QWER", "QWER", "ZUIO" });

        var changed = StudentOnlineCodeAssigner.AssignMissingCodes(await Data.GetAllStudentsAsync(), isUsed =>
        {
            string code;
            do code = proposals.Dequeue(); while (isUsed(code));
            return code;
        });
        await Data.UpdateStudentOnlineRegistrationFieldsAsync(changed);

        Assert.Equal(2, changed.Count);
        var fresh = FreshData();
        Assert.Equal("QWER", (await fresh.GetStudentByIdAsync(first.Id)).OnlineRegistrationCode);
        Assert.Equal("ZUIO", (await fresh.GetStudentByIdAsync(second.Id)).OnlineRegistrationCode);
        Assert.Equal("ab cd", (await fresh.GetStudentByIdAsync(third.Id)).OnlineRegistrationCode);
    }

    [Fact]
    public async Task LoadingFillsCollectionsAndRaisesEntityTypeChanged()
    {
        await SmallSchoolAsync();
        var data = FreshData();
        await data.LoadDataAsync();
        Assert.Equal("Mia", data.StudentsCollection.Single().FirstName);
        Assert.Single(data.OfferingsCollection);
        Assert.Single(data.SchoolClassesCollection);

        var events = new List<string>();
        // The handler is attached after LoadDataAsync, so only the two calls below are recorded.
        data.EntityTypeChanged += (_, e) => events.Add($"{e.EntityType.Name}:{e.Operation}");
        await data.LoadEntityTypeAsync<Offering>();
        await data.DeleteStudentWithParticipationsByIdAsync(data.StudentsCollection.Single().Id);
        Assert.Equal(new[] { "Offering:Load", "Student:Delete" }, events);
    }
}
