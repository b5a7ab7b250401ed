/*
 * Covers the operational dashboard pages through real HTTP round trips against a freshly seeded
 * school: role-based visibility of children, pickup contacts, the organisation hub with its lists
 * and code gaps, occupancy, day reassignments and course documentation freshness. Each test builds
 * its own database, starts the app over it, adds Betreuung or Verwaltung users and signs them in.
 * Some tests start a second factory over the same file with login not required, to check how
 * guests are handled. Results are read from decoded page text, JSON endpoints and direct SQL on
 * the file, and several expectations depend on whether today is a weekday.
 */
using System.Net;
using System.Text.Json;
using VALRELIO.Entities;
using static VALRELIO.Tests.DashboardApp;

namespace VALRELIO.Tests;

public class DashboardOperationsTests
{
    /// <summary>
    /// Pages tied to today are expected to show children only when this is true.
    /// </summary>
    private static readonly bool SchoolDay = DateTime.Today.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
    /// <summary>
    /// Maps DayOfWeek, where Sunday is 0, onto a Monday-based index: Monday 1 → 0, Friday 5 → 4,
    /// Sunday 0 → 6, matching the Day column values the queries compare against.
    /// </summary>
    private static readonly int TodayIndex = ((int)DateTime.Today.DayOfWeek + 6) % 7;

    /// <summary>
    /// Looks a seeded child up by first name with direct SQL and returns the id as text, ready for
    /// query strings and form fields.
    /// </summary>
    private static string Id(TempDatabase db, string firstName) => db.Scalar($"SELECT Id FROM Students WHERE FirstName = '{firstName}'").ToString();

    [Fact]
    public async Task BetreuungSeesOnlyTheChildrenOfItsOwnGroups()
    {
        using var db = await CreateSchoolAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("eva", "Eva Berg", "Betreuung");
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var eva = await SignInAsync(app, "eva");

        // The Betreuung user's search lists the first 1a child only on school days and never the
        // 2b child.
        var search = await PageAsync(eva, "kind");
        Assert.Equal(SchoolDay, search.Contains("Mia Adam"));
        Assert.DoesNotContain("Ida Ost", search);
        // A name search for the 2b surname returns an empty hits array for this user.
        var hits = JsonDocument.Parse(await eva.GetStringAsync("kind/treffer?q=Ost")).RootElement.GetProperty("hits");
        Assert.Equal(0, hits.GetArrayLength());
        // The 2b child's card shows a notice instead of data, and the 1a child's card leaves out
        // the parent e-mail.
        Assert.Contains("nicht zu Ihren Gruppen", await PageAsync(eva, $"kind/karte?id={Id(db, "Ida")}"));
        Assert.DoesNotContain("eltern.adam@example.org", await PageAsync(eva, $"kind/karte?id={Id(db, "Mia")}"));

        // The Verwaltung user sees across groups: the JSON hit carries studentName, and the card
        // includes the parent e-mail.
        var vera = await SignInAsync(app, "vera");
        var treffer = JsonDocument.Parse(await vera.GetStringAsync("kind/treffer?q=Ost")).RootElement;
        Assert.Equal("Ida Ost", treffer.GetProperty("hits")[0].GetProperty("studentName").GetString());
        var card = await PageAsync(vera, $"kind/karte?id={Id(db, "Mia")}");
        Assert.Contains("eltern.adam@example.org", card);
        // The card is a fragment without an html root, while kind?id= renders the full child page.
        Assert.DoesNotContain("<html", card);
        Assert.Contains("Mia Adam", await PageAsync(vera, $"kind?id={Id(db, "Mia")}"));
        // An id that matches no student gives 404 on both routes.
        Assert.Equal(HttpStatusCode.NotFound, (await vera.GetAsync("kind?id=4711")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await vera.GetAsync("kind/karte?id=4711")).StatusCode);
    }

    [Fact]
    public async Task PickupContactsAreSavedAndDeletedByManagementOnly()
    {
        using var db = await CreateSchoolAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("eva", "Eva Berg", "Betreuung");
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var mia = Id(db, "Mia");
        var vera = await SignInAsync(app, "vera");

        // Saving posts the form and follows the redirect back to the child page.
        var saved = await FollowAsync(vera, await PostAsync(vera, $"kind?id={mia}", "kind/abholung", ("studentId", mia), ("name", "Oma Adam"), ("relationship", "Großmutter"), ("phone", "0171 555")));
        Assert.Contains("Oma Adam", saved);
        // A name of only a space is rejected with a message and stores no row, which the
        // single-row lookup after it relies on.
        var empty = await FollowAsync(vera, await PostAsync(vera, $"kind?id={mia}", "kind/abholung", ("studentId", mia), ("name", " ")));
        Assert.Contains("Bitte einen Namen angeben.", empty);
        var pickupId = db.Scalar("SELECT Id FROM PickupAuthorizations").ToString();

        var eva = await SignInAsync(app, "eva");
        // A Betreuung user's delete is redirected to the no-access page; the assert message shows
        // status and body if it is not a redirect.
        var denied = await PostAsync(eva, "", "kind/abholung/loeschen", ("pickupId", pickupId), ("studentId", mia));
        Assert.True(denied.StatusCode == HttpStatusCode.Redirect, $"{denied.StatusCode} {await denied.Content.ReadAsStringAsync()}");
        Assert.Contains("/kein-zugriff", denied.Headers.Location!.ToString());
        // A second factory over the same file with login not required still sends an anonymous
        // delete to the sign-in page.
        await using var guestApp = new DashboardApp(db, requireLogin: false);
        var guest = guestApp.Browser();
        var guestPost = await PostAsync(guest, "", "kind/abholung/loeschen", ("pickupId", pickupId), ("studentId", mia));
        Assert.Contains("/anmeldung", guestPost.Headers.Location!.ToString());
        // The count proves that neither refused attempt removed the contact.
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM PickupAuthorizations"));

        // Only the Verwaltung delete removes the row.
        Assert.Contains("Abholberechtigte Person entfernt.", await FollowAsync(vera, await PostAsync(vera, $"kind?id={mia}", "kind/abholung/loeschen", ("pickupId", pickupId), ("studentId", mia))));
        Assert.Equal(0, db.Scalar("SELECT COUNT(*) FROM PickupAuthorizations"));
    }

    [Fact]
    public async Task OrganisationHubListsAndCodes()
    {
        using var db = await CreateSchoolAsync(async ctx =>
        {
            // Adds a fourth child with neither code nor e-mail to the first tracked class. Without
            // code: the 2b child and the new one (2); without e-mail: the second 1a child and the
            // new one (2); both missing: only the new one (1).
            ctx.Students.Add(new Student { FirstName = "Tom", LastName = "Leer", SchoolClassId = ctx.SchoolClasses.Local.First().Id });
            await ctx.SaveChangesAsync();
        });
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var vera = await SignInAsync(app, "vera");

        var hub = await PageAsync(vera, "organisation");
        // All four children count as open, and the hub links to /ausfall.
        Assert.Contains("<strong>4</strong><span>offen</span>", hub);
        Assert.Contains("<strong>2</strong><span>ohne Eltern-E-Mail</span>", hub);
        Assert.Contains("/ausfall", hub);

        var lists = await PageAsync(vera, "listen");
        // The list page offers printing via window.print and shows the first 1a child only on
        // school days.
        Assert.Contains("window.print()", lists);
        Assert.Equal(SchoolDay, lists.Contains("Mia Adam"));

        var codes = await PageAsync(vera, "codes");
        Assert.Contains("Ohne Code</span><strong>2</strong>", codes);
        Assert.Contains("Ohne E-Mail</span><strong>2</strong>", codes);
        Assert.Contains("Beides fehlt</span><strong>1</strong>", codes);
    }

    [Fact]
    public async Task OccupancyShowsOverFullTightAndFree()
    {
        using var db = await CreateSchoolAsync(async ctx =>
        {
            // Extra offerings go on today's day value; at the weekend Min caps 5 and 6 to 4.
            var day = (VALRELIO.Types.Day)Math.Min(TodayIndex, 4);
            var theater = new Offering { Acronym = "TH", Name = "Theater", Day = day, OfferingType = VALRELIO.Types.OfferingType.AG, MaxParticipants = 1 };
            var kunst = new Offering { Acronym = "KU", Name = "Kunst", Day = day, OfferingType = VALRELIO.Types.OfferingType.AG, MaxParticipants = 7 };
            ctx.Offerings.AddRange(theater, kunst);
            var schoolClass = ctx.SchoolClasses.Local.First();
            // Three extra children make six tracked students. Each joins Kunst (6 of 7), and the
            // two 1a children also join Theater (2 of 1).
            for (var i = 0; i < 3; i++)
            {
                ctx.Students.Add(new Student { FirstName = "Kind" + i, LastName = "Extra", SchoolClass = schoolClass });
            }
            foreach (var student in ctx.Students.Local)
            {
                student.Participations.Add(new Participation { Offering = kunst });
                if (student.FirstName is "Mia" or "Ben") student.Participations.Add(new Participation { Offering = theater });
            }
            await ctx.SaveChangesAsync();
        });
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var page = await PageAsync(await SignInAsync(app, "vera"), "belegung");

        // On a school day today's offerings give one overbooked (Theater 2/1), one full (football
        // 2/2), one with free places (choir 1/10) and Kunst at 6/7 as nearly full. At the weekend
        // every count is 0.
        var expected = SchoolDay ? 1 : 0;
        Assert.Contains($"Überbucht</span><strong>{expected}</strong>", page);
        Assert.Contains($"Voll</span><strong>{expected}</strong>", page);
        Assert.Contains($"Mit freien Plätzen</span><strong>{expected}</strong>", page);
        Assert.Equal(SchoolDay, page.Contains("Fast voll"));
    }

    [Fact]
    public async Task DayReassignmentMovesAChildForTodayAndIsUndone()
    {
        using var db = await CreateSchoolAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var vera = await SignInAsync(app, "vera");
        // Today's football and choir ids; the first 1a child attends football every day, so it can
        // be moved to choir.
        var fb = db.Scalar($"SELECT Id FROM Offerings WHERE Acronym = 'FB' AND Day = {TodayIndex}").ToString();
        var ch = db.Scalar($"SELECT Id FROM Offerings WHERE Acronym = 'CH' AND Day = {TodayIndex}").ToString();
        var mia = Id(db, "Mia");

        var moved = await FollowAsync(vera, await PostAsync(vera, "umbuchung", "umbuchung", ("studentId", mia), ("fromOfferingId", fb), ("toOfferingId", ch)));
        // At the weekend the app answers that the child does not attend the source offering today,
        // and the test ends there.
        if (!SchoolDay)
        {
            Assert.Contains("Bitte ein Angebot wählen, das das Kind heute auch besucht.", moved);
            return;
        }
        Assert.Contains("Umbuchung für heute gespeichert.", moved);
        Assert.Contains("Vera Wald", moved);
        // A target equal to the source is rejected, so only the first move is stored and the
        // single-row lookup finds it.
        Assert.Contains("Bitte ein anderes Ziel-Angebot wählen.", await FollowAsync(vera, await PostAsync(vera, "umbuchung", "umbuchung", ("studentId", mia), ("fromOfferingId", fb), ("toOfferingId", fb))));
        var id = db.Scalar("SELECT Id FROM DayReassignments").ToString();

        await using var guestApp = new DashboardApp(db, requireLogin: false);
        var guest = guestApp.Browser();
        // An anonymous GET on the guest factory is redirected to sign-in.
        Assert.Contains("/anmeldung", (await guest.GetAsync("umbuchung")).Headers.Location!.ToString());

        // Undoing by id removes the reassignment row.
        Assert.Contains("Umbuchung zurückgenommen.", await FollowAsync(vera, await PostAsync(vera, "umbuchung", "umbuchung/loeschen", ("id", id))));
        Assert.Equal(0, db.Scalar("SELECT COUNT(*) FROM DayReassignments"));
    }

    [Fact]
    public async Task CourseDocumentationFreshness()
    {
        using var db = await CreateSchoolAsync(async ctx =>
        {
            // Two records for the first 1a child on Monday offerings: football two days ago and
            // lunch sixty days ago.
            var mia = ctx.Students.Local.First(s => s.FirstName == "Mia");
            var monday = ctx.Offerings.Local.Where(o => o.Day == VALRELIO.Types.Day.MONDAY).ToList();
            ctx.CourseRecords.Add(new CourseRecord { StudentId = mia.Id, OfferingId = monday.Single(o => o.Acronym == "FB").Id, Date = DateTime.Today.AddDays(-2), RecordedBy = "Eva", RecordedAt = DateTime.Now });
            ctx.CourseRecords.Add(new CourseRecord { StudentId = mia.Id, OfferingId = monday.Single(o => o.Acronym == "ME").Id, Date = DateTime.Today.AddDays(-60), RecordedBy = "Eva", RecordedAt = DateTime.Now.AddDays(-60) });
            await ctx.SaveChangesAsync();
        });
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var page = await PageAsync(await SignInAsync(app, "vera"), "kursuebersicht");
        // Of 15 courses, the sixty-day-old lunch record counts as not documented for a while, and
        // 15 minus the two documented leaves 13 never documented.
        Assert.Contains("<strong>15</strong><span>Kurse</span>", page);
        Assert.Contains("<strong>1</strong><span>länger nicht dokumentiert</span>", page);
        Assert.Contains("<strong>13</strong><span>nie dokumentiert</span>", page);
        Assert.Contains("FB – Fußball (Montag)", page);
    }
}
