/*
 * Tests the dashboard accounts over HTTP. It covers sign-in, sign-out and role redirects, and the
 * slowing of repeated failed sign-ins. It also covers the password policy, admin user management
 * with its guards, the day overview for each role, and the nightly attendance reset. Every test
 * builds its own temporary school database and DashboardApp and adds users with AddUser, so no
 * state carries over between tests.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VALRELIO.Dashboard.Service.Services;
using static VALRELIO.Tests.DashboardApp;

namespace VALRELIO.Tests;

public class DashboardAccountTests
{
    [Fact]
    public async Task SignInSignOutAndAccessDenied()
    {
        using var db = await CreateSchoolAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("eva", "Eva Berg", "Betreuung");
        var client = app.Browser();

        // An anonymous request to the home page is redirected to the sign-in page, not answered.
        var anonymous = await client.GetAsync("");
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        Assert.Contains("/anmeldung", anonymous.Headers.Location!.ToString());

        // An empty password gets the fill-in message. A wrong one gets a generic message that does
        // not say which field was wrong.
        var empty = await PostAsync(client, "anmeldung", "anmeldung", ("loginName", "eva"), ("password", ""));
        Assert.Contains("Bitte Anmeldename und Passwort eingeben.", await empty.Content.ReadAsStringAsync());
        var wrong = await PostAsync(client, "anmeldung", "anmeldung", ("loginName", "eva"), ("password", "falsch-falsch1"));
        Assert.Contains("Anmeldename oder Passwort ist falsch.", WebUtility.HtmlDecode(await wrong.Content.ReadAsStringAsync()));

        // EVA signs in as the stored eva, so login names compare without case. The returnUrl
        // becomes the exact redirect target.
        var signIn = await PostAsync(client, "anmeldung", "anmeldung", ("loginName", "EVA"), ("password", Password), ("returnUrl", "/XXUBF/buskinder"));
        Assert.Equal("/XXUBF/buskinder", signIn.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("")).StatusCode);

        // A Betreuung user may not open the statistics page and is sent to kein-zugriff.
        var denied = await client.GetAsync("statistik");
        Assert.Contains("/kein-zugriff", denied.Headers.Location!.ToString());
        Assert.Contains("Kein Zugriff", await client.GetStringAsync("kein-zugriff"));

        // Sign-out is a POST. Afterwards the home page redirects to sign-in again.
        var signOut = await PostAsync(client, "", "abmelden");
        Assert.Equal(HttpStatusCode.Redirect, signOut.StatusCode);
        Assert.Contains("/anmeldung", (await client.GetAsync("")).Headers.Location!.ToString());
    }

    [Fact]
    public async Task RepeatedFailuresAreSlowedAndSuccessResets()
    {
        using var db = await CreateSchoolAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("eva", "Eva Berg", "Betreuung");
        var client = app.Browser();

        async Task<long> AttemptAsync(string password)
        {
            // The antiforgery token is fetched before the stopwatch starts, so only the POST is
            // timed.
            var token = await TokenAsync(client, "anmeldung");
            var watch = Stopwatch.StartNew();
            await client.PostAsync("anmeldung", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["loginName"] = "eva", ["password"] = password, ["__RequestVerificationToken"] = token
            }));
            return watch.ElapsedMilliseconds;
        }

        // The third failure takes at least 900 ms, and the correct password right after still
        // takes at least 1400 ms. So the delay follows the earlier failures and applies even to a
        // success. After that success, a fourth failure is under 400 ms, which shows the success
        // reset the count.
        await AttemptAsync("falsch-1");
        await AttemptAsync("falsch-2");
        Assert.True(await AttemptAsync("falsch-3") >= 900);
        Assert.True(await AttemptAsync(Password) >= 1400);
        await PostAsync(client, "", "abmelden");
        Assert.True(await AttemptAsync("falsch-4") < 400);
    }

    [Fact]
    public async Task ChangeOwnPasswordFollowsThePolicy()
    {
        using var db = await CreateSchoolAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("eva", "Eva Berg", "Betreuung");
        var client = await SignInAsync(app, "eva");

        async Task<string> ChangeAsync(string current, string next, string repeat)
        {
            var response = await PostAsync(client, "passwort", "passwort", ("currentPassword", current), ("newPassword", next), ("newPasswordRepeat", repeat));
            return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
        }

        // Each rule is checked while the password is still the original. Only the last call
        // changes it, so the calls must stay in this order.
        Assert.Contains("stimmen nicht überein", await ChangeAsync(Password, "Neues-Passwort7", "Neues-Passwort8"));
        Assert.Contains("mindestens 10 Zeichen", await ChangeAsync(Password, "kurz", "kurz"));
        Assert.Contains("konnte nicht geändert werden", await ChangeAsync("falsch-falsch1", "Neues-Passwort7", "Neues-Passwort7"));
        Assert.Contains("Ihr Passwort wurde geändert.", await ChangeAsync(Password, "Neues-Passwort7", "Neues-Passwort7"));

        await PostAsync(client, "", "abmelden");
        // Signing in with the new password proves the change was stored.
        await SignInAsync(app, "eva", "Neues-Passwort7");
    }

    [Fact]
    public async Task AdminManagesUsersAndKeepsTheLastAdmin()
    {
        using var db = await CreateSchoolAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("anna", "Anna Admin", "Admin");
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var verwaltung = await SignInAsync(app, "vera");
        // User management is for Admin only, so a Verwaltung user is redirected to kein-zugriff.
        Assert.Contains("/kein-zugriff", (await verwaltung.GetAsync("benutzer")).Headers.Location!.ToString());

        var admin = await SignInAsync(app, "anna");
        Assert.Contains("Vera Wald", await PageAsync(admin, "benutzer"));

        var created = await FollowAsync(admin, await PostAsync(admin, "benutzer", "benutzer/anlegen",
            ("loginName", "tom"), ("displayName", "Tom Sand"), ("password", "Garten-Zaun17"), ("passwordRepeat", "Garten-Zaun17"), ("role", "Betreuung")));
        Assert.Contains("Benutzer „tom“ wurde angelegt (Rolle Betreuung).", created);
        // TOM is refused as already taken, so uniqueness of login names ignores case.
        Assert.Contains("bereits vergeben", await FollowAsync(admin, await PostAsync(admin, "benutzer", "benutzer/anlegen",
            ("loginName", "TOM"), ("displayName", "Tom 2"), ("password", "Garten-Zaun17"), ("passwordRepeat", "Garten-Zaun17"), ("role", "Betreuung"))));
        var tomId = db.Scalar("SELECT Id FROM DashboardUsers WHERE LoginName = 'tom'").ToString();
        var annaId = db.Scalar("SELECT Id FROM DashboardUsers WHERE LoginName = 'anna'").ToString();

        Assert.Contains("wurden gespeichert", await FollowAsync(admin, await PostAsync(admin, "benutzer", "benutzer/aendern",
            ("userId", tomId), ("displayName", "Tom Sander"), ("role", "Verwaltung"))));
        Assert.Contains("wurde geändert", await FollowAsync(admin, await PostAsync(admin, "benutzer", "benutzer/passwort-zuruecksetzen",
            ("userId", tomId), ("password", "Neues-Passwort7"), ("passwordRepeat", "Neues-Passwort7"))));
        // The reset password must work for sign-in. The edit is checked in the table, not only in
        // the page message.
        await SignInAsync(app, "tom", "Neues-Passwort7");
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM DashboardUsers WHERE LoginName = 'tom' AND Role = 'Verwaltung' AND DisplayName = 'Tom Sander'"));

        // Anna is the only Admin, so demoting her is refused, and so is deleting her own account.
        // Deleting tom works and leaves anna and vera.
        Assert.Contains("einzige Konto mit der Rolle Admin", await FollowAsync(admin, await PostAsync(admin, "benutzer", "benutzer/aendern",
            ("userId", annaId), ("displayName", "Anna"), ("role", "Verwaltung"))));
        Assert.Contains("eigenes Konto nicht löschen", await FollowAsync(admin, await PostAsync(admin, "benutzer", "benutzer/loeschen", ("userId", annaId))));
        Assert.Contains("wurde gelöscht", await FollowAsync(admin, await PostAsync(admin, "benutzer", "benutzer/loeschen", ("userId", tomId))));
        Assert.Equal(2, db.Scalar("SELECT COUNT(*) FROM DashboardUsers"));
    }

    /// <summary>
    /// With a null role the app runs without login. It shows the guest name Gast and the same
    /// heading as Verwaltung.
    /// </summary>
    [Theory]
    [InlineData("Betreuung", "Eva Berg", "Meine Gruppen heute")]
    [InlineData("Verwaltung", "Vera Wald", "Heute im Blick")]
    [InlineData(null, null, "Heute im Blick")]
    public async Task DayOverviewShowsTheOperationsHome(string? role, string? name, string heading)
    {
        // Ida's code is Mia's once trimmed and upper-cased; the local data stays available.
        using var db = await CreateSchoolAsync(ctx =>
        {
            ctx.Students.Local.Single(s => s.FirstName == "Ida").OnlineRegistrationCode = " mia1 ";
            return ctx.SaveChangesAsync();
        });
        await using var app = new DashboardApp(db, requireLogin: role != null);
        HttpClient client;
        if (role != null)
        {
            app.AddUser("user", name!, role);
            client = await SignInAsync(app, "user");
        }
        else
        {
            client = app.Browser();
        }

        var html = await PageAsync(client, "");
        Assert.Contains(heading, html);
        // Every variant expects the local database to be reachable and the online app not.
        Assert.Contains("Lokale Datenbank ist erreichbar, Online-App ist nicht erreichbar", html);
        Assert.Contains(role == null ? "Gast" : name!, html);
        // The group check runs only Monday to Friday, so the test also passes at weekends. On
        // weekdays the assignment line names Eva Berg and lists Mia Adam.
        if (role == "Betreuung" && DateTime.Today.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
        {
            Assert.Contains("zugeordnet: Eva Berg", html);
            Assert.Contains("Mia Adam", html);
        }
    }

    [Fact]
    public async Task DayOverviewWithoutDatabaseSaysSo()
    {
        using var db = new TempDatabase();
        await using var app = new DashboardApp(db, requireLogin: false);
        var html = await PageAsync(app.Browser(), "");
        Assert.Contains("Keine Datenquelle ist erreichbar.", html);
        // A bare TempDatabase has no file, and rendering the page must not create one.
        Assert.False(File.Exists(db.Path));

        // The online app answers but offers nothing today: the demo data that fills the page is named as such.
        await using var demoApp = new DashboardApp(db, requireLogin: false, services: s => s
            .AddSingleton<IOnlineParentAppClient>(new FakeOnlineParentApp())
            .Configure<VALRELIO.Dashboard.Service.Models.DashboardOptions>(o => o.UseDemoDataWhenUnavailable = true));
        Assert.Contains("Beispieldaten aktiv", await PageAsync(demoApp.Browser(), ""));
    }

    [Fact]
    public async Task NightlyResetArchivesYesterdaysAttendance()
    {
        var yesterday = DateTime.Today.AddDays(-1);
        using var db = await CreateSchoolAsync(async ctx =>
        {
            var mia = ctx.Students.Local.First(s => s.FirstName == "Mia");
            ctx.AttendanceEntries.Add(new VALRELIO.Entities.AttendanceEntry { StudentId = mia.Id, Date = yesterday, Status = VALRELIO.Types.AttendanceStatus.PICKED_UP, EventTime = "15:10", RecordedBy = "Eva", RecordedAt = yesterday.AddHours(15) });
            ctx.AttendanceEntries.Add(new VALRELIO.Entities.AttendanceEntry { StudentId = mia.Id, Date = DateTime.Today, Status = VALRELIO.Types.AttendanceStatus.PRESENT, RecordedBy = "Eva", RecordedAt = DateTime.Now });
            await ctx.SaveChangesAsync();
        });
        await using var app = new DashboardApp(db);
        // Single() needs exactly one NightlyAttendanceResetService among the hosted services.
        // RunResetAsync is called directly instead of waiting for the timer.
        var timer = app.Services.GetServices<IHostedService>().OfType<NightlyAttendanceResetService>().Single();

        await timer.RunResetAsync(CancellationToken.None);

        // Of the two entries, today's stays and yesterday's moves into AttendanceArchive under its
        // date.
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM AttendanceEntries"));
        Assert.Equal(1, db.Scalar($"SELECT COUNT(*) FROM AttendanceArchive WHERE Date = '{yesterday:yyyy-MM-dd}'"));
    }
}
