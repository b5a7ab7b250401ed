/*
 * Exercises the dashboard's data pages end to end: weekly choices with and without the online
 * parent app, attendance recording, document download, bus children, statistics and notes,
 * daily-choice history, course records and cancelling a daily choice. Features that depend on the
 * online parent app use a FakeOnlineParentApp, registered as IOnlineParentAppClient through
 * WithFake. Its prepared lists feed the pages, and the calls it records are checked afterwards.
 * Without the fake, the same pages are expected to report the app as unreachable or to treat every
 * child as open. Writes go through antiforgery form posts, and guests on a login-optional factory
 * are checked to be refused.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VALRELIO.Dashboard.Service.Services;
using VALRELIO.Entities;
using VALRELIO.Types;
using static VALRELIO.Tests.DashboardApp;

namespace VALRELIO.Tests;

public class DashboardPagesTests
{
    /// <summary>
    /// Registers the fake as a singleton through the factory's extra-services hook, so the pages
    /// read its prepared data and its recorded calls can be inspected.
    /// </summary>
    private static DashboardApp WithFake(TempDatabase db, FakeOnlineParentApp fake)
        => new(db, services: s => s.AddSingleton<IOnlineParentAppClient>(fake));

    [Fact]
    public async Task WeeklyChoicesWithoutOnlineAppShowEveryChildOpen()
    {
        using var db = await CreateSchoolAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var client = await SignInAsync(app, "vera");

        // Without the fake all three seeded children are open.
        var all = await PageAsync(client, "wochenwahl");
        Assert.Contains("<strong>3</strong><span>offen</span>", all);
        Assert.Contains("Ida Ost", all);
        // Filtering by class and open status keeps only 1a children, and the submitted filter
        // shows none.
        var filtered = await PageAsync(client, "wochenwahl?klasse=1a&status=offen");
        Assert.Contains("Mia Adam", filtered);
        Assert.DoesNotContain("Ida Ost", filtered);
        Assert.DoesNotContain("Mia Adam", await PageAsync(client, "wochenwahl?status=abgegeben"));
    }

    [Fact]
    public async Task WeeklyChoicesBehindTheLicenceMatchChildrenByCode()
    {
        using var db = await CreateSchoolAsync();
        var fake = new FakeOnlineParentApp();
        // Choir on day value 0; a selection can point at this real offering id.
        var mondayAg = (int)db.Scalar("SELECT Id FROM Offerings WHERE Acronym = 'CH' AND Day = 0");
        // The padded, lower-case code is expected to match the first 1a child, and 999 is no
        // offering id.
        fake.ParentSelections.Add(new ParentSelectionDto(" mia1 ", new[] { mondayAg, 999 }, new DateTime(2026, 12, 14, 7, 30, 0)));
        // This code belongs to no child and is not counted, leaving 1 submitted and 2 open.
        fake.ParentSelections.Add(new ParentSelectionDto("GONE9", new[] { mondayAg }, new DateTime(2026, 12, 14, 7, 45, 0)));
        await using var app = WithFake(db, fake);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var client = await SignInAsync(app, "vera");

        var submitted = await PageAsync(client, "wochenwahl?status=abgegeben");
        Assert.Contains("Mia Adam", submitted);
        Assert.DoesNotContain("Ben Kurz", submitted);
        Assert.Contains("<strong>1</strong><span>abgegeben</span>", submitted);
        Assert.Contains("<strong>2</strong><span>offen</span>", submitted);
        var miaId = db.Scalar("SELECT Id FROM Students WHERE FirstName = 'Mia'");
        // The child page lists the existing offering by name and the unknown id as a placeholder
        // with its number; an unknown student id gives 404.
        var child = await PageAsync(client, $"wochenwahl/kind/{miaId}");
        Assert.Contains("Chor", child);
        Assert.Contains("Nicht mehr vorhandenes Angebot (999)", child);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("wochenwahl/kind/4711")).StatusCode);
    }

    [Fact]
    public async Task AttendanceIsRecordedAndCountedAndGuestsCannotWrite()
    {
        using var db = await CreateSchoolAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("eva", "Eva Berg", "Betreuung");
        var client = await SignInAsync(app, "eva");
        string Id(string first) => db.Scalar($"SELECT Id FROM Students WHERE FirstName = '{first}'").ToString();

        // Only this first post is followed to check the count; the later posts are checked through
        // the page read afterwards.
        var present = await FollowAsync(client, await PostAsync(client, "anwesenheit", "anwesenheit/status", ("studentId", Id("Mia")), ("status", "anwesend"), ("klasse", "1a")));
        Assert.Contains("<strong>1</strong><span>anwesend</span>", present);
        await PostAsync(client, "anwesenheit", "anwesenheit/status", ("studentId", Id("Ben")), ("status", "abwesend"), ("reason", "krank"));
        await PostAsync(client, "anwesenheit", "anwesenheit/status", ("studentId", Id("Ida")), ("status", "abgeholt"), ("eventTime", "14:05"));
        var page = await PageAsync(client, "anwesenheit");
        Assert.Contains("krank", page);
        Assert.Contains("14:05", page);
        Assert.Contains("<strong>1</strong><span>abwesend</span>", page);
        Assert.Contains("<strong>1</strong><span>abgeholt</span>", page);

        // Resetting the first child leaves exactly one open, and the absent child stays out of the
        // open filter.
        var reset = await PostAsync(client, "anwesenheit", "anwesenheit/status", ("studentId", Id("Mia")), ("status", "zuruecksetzen"));
        Assert.Contains("<strong>1</strong><span>offen</span>", await FollowAsync(client, reset));
        Assert.DoesNotContain("Ben Kurz", await PageAsync(client, "anwesenheit?status=offen"));

        // A note saved before the bulk post is still shown afterwards.
        await PostAsync(client, "anwesenheit", "anwesenheit/bemerkung", ("studentId", Id("Ben")), ("note", "Oma holt ab"));
        // The bulk form repeats the studentIds key once per child and sets both 1a children
        // present.
        var bulk = await PostAsync(client, "anwesenheit", "anwesenheit/status/bulk", ("studentIds", Id("Mia")), ("studentIds", Id("Ben")), ("status", "anwesend"));
        var afterBulk = await FollowAsync(client, bulk);
        Assert.Contains("<strong>2</strong><span>anwesend</span>", afterBulk);
        Assert.Contains("Oma holt ab", afterBulk);

        // With the fetch header the endpoint answers in JSON, and an unknown status gives success
        // false.
        var json = await PostFetchAsync(client, "anwesenheit/status", ("studentId", Id("Ida")), ("status", "unbekannt"));
        Assert.False(json.GetProperty("success").GetBoolean());

        await using var guestApp = new DashboardApp(db, requireLogin: false);
        var guest = guestApp.Browser();
        // A guest on the login-optional factory is redirected back with a request to sign in
        // personally.
        var refused = await FollowAsync(guest, await PostAsync(guest, "anwesenheit", "anwesenheit/status", ("studentId", Id("Ida")), ("status", "anwesend")));
        Assert.Contains("Zum Erfassen bitte persönlich anmelden.", refused);
        // Direct SQL confirms that nothing with status value 0 was stored for the 2b child.
        Assert.Equal(0, db.Scalar("SELECT COUNT(*) FROM AttendanceEntries WHERE Status = 0 AND StudentId = " + Id("Ida")));
    }

    private static async Task<System.Text.Json.JsonElement> PostFetchAsync(HttpClient client, string path, params (string Key, string Value)[] fields)
    {
        // The token read from the attendance page pairs with this client's antiforgery cookie, so
        // it is valid for the POST below.
        var token = await TokenAsync(client, "anwesenheit");
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)).Append(new("__RequestVerificationToken", token)))
        };
        // The header marks the request as a script call, and the response body is then read as
        // JSON instead of being followed as a redirect.
        request.Headers.Add("X-Requested-With", "fetch");
        var response = await client.SendAsync(request);
        // ReadFromJsonAsync throws if the body is not JSON, which fails the test.
        return await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
    }

    [Fact]
    public async Task DocumentsAreDownloadedWithTheirType()
    {
        using var db = await CreateSchoolAsync(async ctx =>
        {
            var mia = ctx.Students.Local.First(s => s.FirstName == "Mia");
            // The stored file name has a relative directory part. The text has five characters,
            // but six UTF-8 bytes because ü takes two, matching FileSize.
            ctx.Documents.Add(new Document { Title = "Allergiepass", FileName = "../pass.txt", ContentType = "text/plain", Content = "Nüsse"u8.ToArray(), FileSize = 6, Scope = DocumentScope.Student, StudentId = mia.Id, CreatedBy = "t" });
            await ctx.SaveChangesAsync();
        });
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var client = await SignInAsync(app, "vera");
        var id = db.Scalar("SELECT Id FROM Documents");

        // The attendance page links the document by its id.
        Assert.Contains($"dokumente/{id}\">Allergiepass", await PageAsync(client, "anwesenheit"));
        var response = await client.GetAsync($"dokumente/{id}");
        // The download keeps the stored content type and drops the directory from the file name,
        // and the body decodes back to the original text.
        Assert.Equal("text/plain", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("pass.txt", response.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal("Nüsse", await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("dokumente/4711")).StatusCode);
    }

    [Fact]
    public async Task BusChildrenAreGroupedByStop()
    {
        using var db = await CreateSchoolAsync(async ctx =>
        {
            // The 2b child becomes a bus child without a stop text, while the first 1a child
            // already has one; the second 1a child is not a bus child and must not appear.
            var ida = ctx.Students.Local.First(s => s.FirstName == "Ida");
            ida.IsBusChild = true;
            await ctx.SaveChangesAsync();
        });
        await using var app = new DashboardApp(db);
        app.AddUser("eva", "Eva Berg", "Betreuung");
        var html = await PageAsync(await SignInAsync(app, "eva"), "buskinder");
        Assert.Contains("Linie 3, Haltestelle Markt", html);
        Assert.Contains("Mia Adam", html);
        Assert.Contains("Ida Ost", html);
        Assert.DoesNotContain("Ben Kurz", html);
    }

    [Fact]
    public async Task StatisticsAndNotesComeFromRecordedAttendance()
    {
        // A date seven days back; every seeded entry is written for it.
        var monday = DateTime.Today.AddDays(-7);
        using var db = await CreateSchoolAsync(async ctx =>
        {
            // One entry per child: present, absent, picked up.
            foreach (var (name, status) in new[] { ("Mia", AttendanceStatus.PRESENT), ("Ben", AttendanceStatus.ABSENT), ("Ida", AttendanceStatus.PICKED_UP) })
            {
                var student = ctx.Students.Local.First(s => s.FirstName == name);
                ctx.AttendanceEntries.Add(new AttendanceEntry { StudentId = student.Id, Date = monday, Status = status, RecordedBy = "Eva", RecordedAt = monday.AddHours(14) });
            }
            await ctx.SaveChangesAsync();
        });
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var client = await SignInAsync(app, "vera");
        // A note for today on the second 1a child, saved before the reset runs.
        await PostAsync(client, "anwesenheit", "anwesenheit/bemerkung", ("studentId", db.Scalar("SELECT Id FROM Students WHERE FirstName = 'Ben'").ToString()), ("note", "Zahnarzt um 15 Uhr"));
        // Runs the nightly reset directly on the hosted service instance found in the container,
        // so the test does not wait for its schedule. Single fails unless exactly one such service
        // is registered.
        await app.Services.GetServices<IHostedService>().OfType<NightlyAttendanceResetService>().Single().RunResetAsync(CancellationToken.None);

        // The period runs from the seeded date to today and covers the entries and today's note.
        var period = $"von={monday:yyyy-MM-dd}&bis={DateTime.Today:yyyy-MM-dd}";
        var stats = await PageAsync(client, "statistik?" + period);
        // 66.7 % is 2 of 3 entries, and the 1a row's 50.0 % is 1 of its 2 entries, both shown with
        // a decimal comma.
        Assert.Contains("<strong>3</strong><span>Einträge</span>", stats);
        Assert.Contains("<strong>66,7 %</strong>", stats);
        Assert.Contains("<td>1a</td><td>1</td><td>2</td><td>1</td><td>0</td><td>1</td><td>50,0 %</td>", stats);
        var csv = await client.GetStringAsync("statistik/export?" + period);
        Assert.Contains("2b", csv);
        Assert.Contains("Zahnarzt um 15 Uhr", await PageAsync(client, "bemerkungen?" + period));
    }

    [Fact]
    public async Task DailyChoiceHistoryNeedsTheOnlineApp()
    {
        using var db = await CreateSchoolAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var client = await SignInAsync(app, "vera");
        // Without the fake the history page reports the parent app unreachable, and a delete of
        // everything says so instead of deleting.
        Assert.Contains("Eltern-App nicht erreichbar", await PageAsync(client, "tageswahl-verlauf"));
        var deleted = await FollowAsync(client, await PostAsync(client, "tageswahl-verlauf", "tageswahl-verlauf/loeschen", ("umfang", "alles")));
        Assert.Contains("nicht erreichbar war", deleted);
    }

    [Fact]
    public async Task DailyChoiceHistoryFiguresCsvAndDeleteBehindTheLicence()
    {
        // Monday of the previous week: on a Wednesday (3 + 6) % 7 = 2, so 2 + 7 = 9 days back; on
        // a Monday 0 + 7 days back.
        var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7) - 7);
        // Rows: Kino on that Monday and the next with 4 and 6 of 8, Kino a week earlier marked
        // cancelled with 0, and Malen on the Tuesday with 2 of 4. DeletedCount is what the fake
        // reports for a delete.
        var fake = new FakeOnlineParentApp { DeletedCount = 5 };
        fake.History.AddRange(new[]
        {
            new DailySelectionHistoryRowDto(monday, 7, "KI", "Kino", 0, 4, 8, false, null),
            new DailySelectionHistoryRowDto(monday.AddDays(7), 7, "KI", "Kino", 0, 6, 8, false, null),
            new DailySelectionHistoryRowDto(monday.AddDays(-7), 7, "KI", "Kino", 0, 0, 8, true, "Hitzefrei"),
            new DailySelectionHistoryRowDto(monday.AddDays(1), 9, "MA", "Malen", 1, 2, 4, false, null),
        });
        using var db = await CreateSchoolAsync();
        await using var app = WithFake(db, fake);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var client = await SignInAsync(app, "vera");
        // The period starts a week before that Monday, so the cancelled row falls inside it.
        var period = $"von={monday.AddDays(-7):yyyy-MM-dd}&bis={DateTime.Today:yyyy-MM-dd}";

        var page = await PageAsync(client, "tageswahl-verlauf?" + period);
        Assert.Contains("Kino", page);
        var csv = await client.GetStringAsync("tageswahl-verlauf/export?" + period);
        // Kino has 2 counted days and 1 cancelled one left out: mean (4 + 6) / 2 = 5.0, low 4,
        // high 6 and 10 of 16 = 62.5 %. Malen has one day at 2 of 4 = 50.0 %. Fields are
        // semicolon-separated with decimal commas.
        Assert.Contains("KI;Kino;Montag;2;1;5,0;4;6;62,5", csv);
        Assert.Contains("MA;Malen;Dienstag;1;0;2,0;2;2;50,0", csv);
        Assert.Contains("Ausgefallene Angebotstage (nicht gewertet);1", csv);
        // With tag=0 the export is expected to drop Malen, which lies on a Tuesday.
        Assert.DoesNotContain("MA;Malen", await client.GetStringAsync("tageswahl-verlauf/export?tag=0&" + period));

        // The delete posts its own range from that Monday to today. The message shows the fake's
        // count of 5, and the fake records the exact range it was given.
        var deleted = await FollowAsync(client, await PostAsync(client, "tageswahl-verlauf?" + period, "tageswahl-verlauf/loeschen",
            ("von", monday.ToString("yyyy-MM-dd")), ("bis", DateTime.Today.ToString("yyyy-MM-dd"))));
        Assert.Contains("wurde gelöscht (5 Einträge)", deleted);
        Assert.Equal((monday, DateTime.Today), (fake.HistoryDeletes.Single().From!.Value, fake.HistoryDeletes.Single().To!.Value));
    }

    [Fact]
    public async Task CourseRecordsNeedAPersonalSignInAndGuardForeignEntries()
    {
        using var db = await CreateSchoolAsync();
        await using var guestApp = new DashboardApp(db, requireLogin: false);
        // A guest without personal sign-in gets the notice on the course record page.
        Assert.Contains("nur mit persönlicher Anmeldung", await PageAsync(guestApp.Browser(), "kursdoku"));

        await using var app = new DashboardApp(db);
        app.AddUser("eva", "Eva Berg", "Betreuung");
        app.AddUser("tom", "Tom Sand", "Betreuung");
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var eva = await SignInAsync(app, "eva");
        var offeringId = db.Scalar("SELECT Id FROM Offerings WHERE Acronym = 'FB' AND Day = 0").ToString();
        var miaId = db.Scalar("SELECT Id FROM Students WHERE FirstName = 'Mia'").ToString();
        // The Monday football roster lists both 1a children, and neither page reports the database
        // as unreachable.
        var overview = await PageAsync(eva, $"kursdoku?angebot={offeringId}");
        Assert.Contains("Mia Adam", overview);
        Assert.Contains("Ben Kurz", overview);
        Assert.DoesNotContain("Datenbank ist nicht erreichbar", overview);
        Assert.DoesNotContain("Datenbank ist nicht erreichbar", await PageAsync(eva, "kursdoku"));

        // The record is stored with the signed-in user's display name as author.
        var created = await FollowAsync(eva, await PostAsync(eva, $"kursdoku?angebot={offeringId}", "kursdoku/eintrag",
            ("offeringId", offeringId), ("studentId", miaId), ("datum", "2026-12-14"), ("teilnahme", "1"), ("mitarbeit", "2"), ("beobachtung", "trifft gut"), ("herkunft", "kind")));
        Assert.Contains("trifft gut", created);
        Assert.Contains("Eva Berg", created);
        var recordId = db.Scalar("SELECT Id FROM CourseRecords").ToString();
        (string, string)[] Change(string note) => [("recordId", recordId), ("offeringId", offeringId), ("studentId", miaId), ("datum", "2026-12-14"), ("teilnahme", "2"), ("mitarbeit", ""), ("beobachtung", note), ("herkunft", "kind")];

        var tom = await SignInAsync(app, "tom");
        // A second Betreuung user tries to edit and delete a record written by someone else; the
        // unchanged note shows both attempts were refused.
        await PostAsync(tom, $"kursdoku/kind/{miaId}?angebot={offeringId}", "kursdoku/eintrag/bearbeiten", Change("von Tom"));
        await PostAsync(tom, $"kursdoku/kind/{miaId}?angebot={offeringId}", "kursdoku/eintrag/loeschen", ("recordId", recordId), ("offeringId", offeringId), ("studentId", miaId));
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM CourseRecords WHERE Note = 'trifft gut'"));

        var vera = await SignInAsync(app, "vera");
        // The Verwaltung user may change the record. The empty engagement is stored as NULL, the
        // author becomes the editor's display name, and the delete then removes the record.
        await PostAsync(vera, $"kursdoku/kind/{miaId}?angebot={offeringId}", "kursdoku/eintrag/bearbeiten", Change("korrigiert"));
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM CourseRecords WHERE Note = 'korrigiert' AND Participation = 2 AND Engagement IS NULL"));
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM CourseRecords WHERE RecordedBy = 'Vera Wald'"));
        await PostAsync(vera, $"kursdoku/kind/{miaId}?angebot={offeringId}", "kursdoku/eintrag/loeschen", ("recordId", recordId), ("offeringId", offeringId), ("studentId", miaId));
        Assert.Equal(0, db.Scalar("SELECT COUNT(*) FROM CourseRecords"));

        // Moving the file away makes the next page load report the database unreachable.
        File.Move(db.Path, db.Path + ".weg");
        Assert.Contains("Datenbank ist nicht erreichbar", await PageAsync(vera, "kursdoku"));
    }

    [Fact]
    public async Task CancellingADailyChoiceNeedsACodeAndCallsTheOnlineApp()
    {
        using var db = await CreateSchoolAsync();
        var fake = new FakeOnlineParentApp();
        await using var app = WithFake(db, fake);
        app.AddUser("eva", "Eva Berg", "Betreuung");
        var client = await SignInAsync(app, "eva");

        // A blank code gives 400. A padded code is accepted, and the fake receives it trimmed.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(client, "", "tageswahl/stornieren", ("code", " "))).StatusCode);
        var ok = await PostAsync(client, "", "tageswahl/stornieren", ("code", " MIA1 "));
        Assert.True((await ok.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("success").GetBoolean());
        Assert.Equal(new[] { "MIA1" }, fake.CancelledCodes);
    }
}
