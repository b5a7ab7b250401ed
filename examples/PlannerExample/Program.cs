// The library's example: makes a small planner database the way the planner does, through IDataService.
// Usage: dotnet run --project examples/PlannerExample -- <db.gtp> [smtp-host] [smtp-port]
using System.Security.Cryptography;
using GarlaDor.Extensions;
using GarlaDor.Repositories;
using GarlaDor.Services;
using Microsoft.Extensions.DependencyInjection;
using VALRELIO.Entities;
using VALRELIO.Services;
using VALRELIO.Types;

// Creates or extends a small sample planner database at the path given as the first argument,
// using the same services the planner itself uses. The steps run in a fixed order. Persistence and
// the data service are registered, the database is initialized and its schema is upgraded, and
// only then is IDataService used. Teachers, classes, offerings and students are then added in that
// order, because each step uses the Ids of the objects returned by the step before it. Online
// codes, one document and the SMTP settings are stored after that, and the program prints a
// summary. It returns 0 on success and 1 when no path is given.
if (args.Length == 0)
{
    Console.Error.WriteLine("Aufruf: PlannerExample <Datenbankdatei> [SMTP-Server] [SMTP-Port]");
    return 1;
}

var databasePath = Path.GetFullPath(args[0]);
var smtpHost = args.Length > 1 ? args[1] : "localhost";
// int.Parse throws on a port that is not a number. The defaults localhost and 2525 apply only when
// the argument is absent.
var smtpPort = args.Length > 2 ? int.Parse(args[2]) : 2525;
// The full path always has a directory part unless it is a root, so the parent folder can be
// created before the database file is opened. The call does nothing if the folder already exists.
Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);

var services = new ServiceCollection();
services.AddLogging();
services.AddGanztagsplanerPersistence(databasePath);
services.AddDataService();
await using var provider = services.BuildServiceProvider();
// The database is initialized on the root provider before any scope is created. The schema upgrade
// then runs inside the scope, before the data service touches any table.
await provider.InitializeDatabaseAsync();

using var scope = provider.CreateScope();
await scope.ServiceProvider.GetRequiredService<SchemaUpgradeService>().EnsureSchemaUpToDateAsync();
var data = scope.ServiceProvider.GetRequiredService<IDataService>();

var teachers = (await data.AddTeachersAsync(new[]
{
    new Teacher { Name = "Berg", FullName = "Eva Berg" },
    new Teacher { Name = "Kaya", FullName = "Deniz Kaya" },
    new Teacher { Name = "Nowak", FullName = "Jan Nowak" },
    new Teacher { Name = "Schulz", FullName = "Lea Schulz" },
})).ToList();

// Builds the names 1a, 1b, 2a, … 4b, which gives 8 classes, and assigns the teachers round-robin.
// For example, i = 4 ("3a") gets teachers[4 % 4], which is Berg.
var classes = (await data.AddSchoolClassesAsync(
    Enumerable.Range(1, 4).SelectMany(grade => new[] { "a", "b" }.Select(letter => $"{grade}{letter}"))
        .Select((name, i) => new SchoolClass { Name = name, TeacherId = teachers[i % teachers.Count].Id }))).ToList();

// Holds one AG per day, looked up by the numeric value of the day. Any Day value outside 0–4 would
// throw IndexOutOfRangeException at ags[(int)day].
var ags = new[] { ("FB", "Fußball"), ("CH", "Chor"), ("KU", "Kunst"), ("TH", "Theater"), ("SC", "Schach") };
var offerings = new List<Offering>();
// Each day gets four offerings in a fixed order: care, lunch, learning time, AG. The student loop
// below picks offerings by their position in this order.
foreach (var day in Enum.GetValues<Day>())
{
    var (agAcronym, agName) = ags[(int)day];
    offerings.Add(new Offering { Acronym = "BT", Name = "Betreuung", Day = day, OfferingType = OfferingType.GROUP_UNTIL_13, StartTime = "12:15", EndTime = "13:00", Room = "Mensa", TeacherId = teachers[0].Id });
    offerings.Add(new Offering { Acronym = "ME", Name = "Mittagessen", Day = day, OfferingType = OfferingType.LUNCH, FullDay = true, StartTime = "13:00", EndTime = "13:45", Room = "Mensa", TeacherId = teachers[1].Id });
    offerings.Add(new Offering { Acronym = "LZ", Name = "Lernzeit", Day = day, OfferingType = OfferingType.LEARN_TIME, StartTime = "13:45", EndTime = "14:30", Room = "R 12", MaxParticipants = 12, TeacherId = teachers[2].Id });
    offerings.Add(new Offering { Acronym = agAcronym, Name = agName, Day = day, OfferingType = OfferingType.AG, StartTime = "14:30", EndTime = "15:30", Room = "R 7", MaxParticipants = 4, TeacherId = teachers[3].Id });
}
// Replaces the list with the returned offerings so that their Ids can be used for the
// participations.
offerings = (await data.AddOfferingsAsync(offerings)).ToList();

var firstNames = new[] { "Mia", "Ben", "Emma", "Paul", "Lina", "Noah", "Ella", "Leon", "Ida", "Finn", "Lea", "Jonas" };
var lastNames = new[] { "Adam", "Becker", "Cakir", "Dietz", "Engel", "Fuchs", "Graf", "Hahn" };
var students = new List<Student>();
// Creates 24 students. First names repeat every 12, last names and classes every 8.
// NeedsSpecialEducation is set for i = 0, 11 and 22. No email is set for i = 4, 9, 14 and 19.
// Every fourth child is a bus child. For example, i = 4 gets "Linie 2, Haltestelle Kirche",
// because 4 % 3 + 1 = 2 and 4 % 8 is not below 4.
for (var i = 0; i < 24; i++)
{
    var student = new Student
    {
        FirstName = firstNames[i % firstNames.Length],
        LastName = lastNames[i % lastNames.Length],
        SchoolClassId = classes[i % classes.Count].Id,
        NeedsSpecialEducation = i % 11 == 0,
        Email = i % 5 == 4 ? null : $"eltern.{lastNames[i % lastNames.Length].ToLowerInvariant()}{i}@example.org",
        IsBusChild = i % 4 == 0,
        BusInfo = i % 4 == 0 ? $"Linie {i % 3 + 1}, Haltestelle {(i % 8 < 4 ? "Markt" : "Kirche")}" : null,
    };
    // Skips a day when its value plus i is divisible by 4. For example, for i = 1 the day with
    // value 3 is skipped.
    foreach (var day in Enum.GetValues<Day>().Where(d => ((int)d + i) % 4 != 0))
    {
        // Offerings are picked by position within the day. With the build order above, 0 and 1 are
        // care and lunch, even i takes 2 (learning time) and odd i takes 3 (the AG).
        var ofDay = offerings.Where(o => o.Day == day).ToList();
        student.Participations.Add(new Participation { OfferingId = ofDay[0].Id });
        student.Participations.Add(new Participation { OfferingId = ofDay[1].Id });
        student.Participations.Add(new Participation { OfferingId = ofDay[i % 2 == 0 ? 2 : 3].Id });
    }
    students.Add(student);
}
students = (await data.AddStudentsAsync(students)).ToList();

// The callback draws random 8-character codes from the given alphabet until isUsed reports one as
// free. The collection returned here is saved by the next call and counted in the summary.
var changed = StudentOnlineCodeAssigner.AssignMissingCodes(students, isUsed =>
{
    string code;
    do code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
    while (isUsed(code));
    return code;
});
await data.UpdateStudentOnlineRegistrationFieldsAsync(changed);

// The document is stored through the DocumentRepository directly, not through IDataService.
// FileSize is the UTF-8 byte count of the same text: 13, because "ü" takes two bytes.
var document = await scope.ServiceProvider.GetRequiredService<DocumentRepository>().AddAsync(new Document
{
    Title = "Allergiepass",
    FileName = "allergiepass.txt",
    ContentType = "text/plain",
    Content = "Keine Nüsse."u8.ToArray(),
    FileSize = "Keine Nüsse."u8.Length,
    Scope = DocumentScope.Student,
    StudentId = students[0].Id,
    CreatedBy = "PlannerExample",
});

var settingsRepository = scope.ServiceProvider.GetRequiredService<AppSettingsRepository>();
// Reuses the existing settings row when there is one. Only the SMTP fields set below are
// overwritten; all other settings keep their stored values.
var settings = await settingsRepository.GetSingletonAsync() ?? new AppSettings();
settings.SmtpServer = smtpHost;
settings.SmtpPort = smtpPort;
settings.SmtpUseSsl = false;
settings.SmtpFromEmail = "ganztag@schule.example";
settings.SmtpFromName = "Ganztag Grundschule am Markt";
await settingsRepository.SaveAsync(settings);

Console.WriteLine($"Datenbank: {databasePath}");
// The participation count is summed from the student objects returned by AddStudentsAsync.
Console.WriteLine($"{teachers.Count} Lehrkräfte, {classes.Count} Klassen, {offerings.Count} Angebote, {students.Count} Kinder, " +
                  $"{students.Sum(s => s.Participations.Count)} Teilnahmen, {changed.Count} Online-Codes, Dokument #{document.Id}");
Console.WriteLine($"SMTP: {smtpHost}:{smtpPort} ohne SSL, Absender {settings.SmtpFromEmail}");
return 0;
