/*
 * Runs the cancellation-notice pages end to end against a local netDumbster SMTP server. Each test
 * builds a school database whose mail settings point at that server and signs in a Verwaltung
 * user. It then calls the preview or send endpoint for the Monday football offering on the coming
 * Monday. The assertions check the listed recipients, the delivered messages with their
 * placeholders filled in, and the EmailLogs rows. xUnit creates a fresh instance for each test, so
 * each test gets its own server, which Dispose stops.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using netDumbster.smtp;
using VALRELIO.Entities;
using static VALRELIO.Tests.DashboardApp;

namespace VALRELIO.Tests;

public sealed class CancellationMailTests : IDisposable
{
    private readonly SimpleSmtpServer _smtp = SimpleSmtpServer.Start();
    /// <summary>
    /// Days since Monday are (DayOfWeek + 6) % 7, so the offset is 1 to 7 and the date always lies
    /// after today. On a Tuesday (2) it is 7 - 1 = 6 days ahead, on a Sunday (0) it is 7 - 6 = 1,
    /// and on a Monday it is a full week.
    /// </summary>
    private static readonly DateTime NextMonday = DateTime.Today.AddDays(7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);

    public void Dispose() => _smtp.Stop();

    /// <summary>
    /// With configured false the SMTP host is null, which the no-settings test needs. A zero delay
    /// keeps sending fast, and the BCC address is where test mode delivers.
    /// </summary>
    private async Task<TempDatabase> SchoolWithMailAsync(bool configured = true, bool testMode = false)
        => await CreateSchoolAsync(async ctx =>
        {
            var settings = ctx.AppSettings.Single();
            settings.SmtpServer = configured ? "localhost" : null;
            settings.SmtpPort = _smtp.Configuration.Port;
            settings.SmtpUseSsl = false;
            settings.SmtpFromEmail = "ganztag@schule.example";
            settings.SmtpFromName = "Ganztag";
            settings.SmtpDelayBetweenEmails = 0;
            settings.SmtpTestMode = testMode;
            settings.SmtpBccEmail = "leitung@schule.example";
            settings.CancellationNoticeHeading = "Ausfall: [Angebot] am [Datum]";
            settings.CancellationNoticeText = "Ihr Kind [Vorname] [Nachname] ([Klasse]) ist betroffen: [Kürzel], [Tag].";
            await ctx.SaveChangesAsync();
        });

    /// <summary>
    /// The tests expect Day 0 to be rendered as Montag. Scalar returns an object, so the id is
    /// turned into text for form and query values.
    /// </summary>
    private static string MondayFootball(TempDatabase db) => db.Scalar("SELECT Id FROM Offerings WHERE Acronym = 'FB' AND Day = 0").ToString();

    private static async Task<JsonElement> SendAsync(HttpClient client, string offeringId)
    {
        var response = await PostAsync(client, "ausfall", "ausfall/senden", ("offeringId", offeringId), ("date", NextMonday.ToString("yyyy-MM-dd")), ("info", "Halle gesperrt"));
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task PreviewListsTheOfferingsChildrenWithTheDaysReassignments()
    {
        using var db = await SchoolWithMailAsync();
        var football = MondayFootball(db);
        // INSERT ... SELECT takes both ids from the seeded rows and moves Ida from the Monday CH
        // offering into football. The preview is then expected to list her with the offering's own
        // children.
        db.Execute($"INSERT INTO DayReassignments (StudentId, Date, FromOfferingId, ToOfferingId, RecordedBy, RecordedAt, RowVersion) " +
                   $"SELECT s.Id, '{DateTime.Today:yyyy-MM-dd} 00:00:00', o.Id, {football}, 'Vera', '{DateTime.Now:yyyy-MM-dd HH:mm:ss}', 1 FROM Students s, Offerings o WHERE s.FirstName = 'Ida' AND o.Acronym = 'CH' AND o.Day = 0");
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var client = await SignInAsync(app, "vera");
        Assert.Contains("Fußball", await PageAsync(client, "ausfall"));

        var preview = JsonDocument.Parse(await client.GetStringAsync($"ausfall/vorschau?offeringId={football}&date={NextMonday:yyyy-MM-dd}&info=x")).RootElement;
        var names = preview.GetProperty("recipients").EnumerateArray().Select(r => r.GetProperty("studentName").GetString()).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "Ben Kurz", "Ida Ost", "Mia Adam" }, names);
        // There are three recipients but okCount is 2 and missingEmailCount is 1. A child without
        // a parent address is still listed and counted, not dropped.
        Assert.Equal(2, preview.GetProperty("okCount").GetInt32());
        Assert.Equal(1, preview.GetProperty("missingEmailCount").GetInt32());
        Assert.True(preview.GetProperty("smtpConfigured").GetBoolean());

        // An unknown offering id gives 404. An unparseable date does not fail; the response falls
        // back to today.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"ausfall/vorschau?offeringId=4711&date={NextMonday:yyyy-MM-dd}")).StatusCode);
        var badDate = JsonDocument.Parse(await client.GetStringAsync($"ausfall/vorschau?offeringId={football}&date=kein-datum")).RootElement;
        Assert.Equal(DateTime.Today, badDate.GetProperty("date").GetDateTime());
    }

    [Fact]
    public async Task SendMailsOneNoticePerFamilyAndLogsIt()
    {
        using var db = await SchoolWithMailAsync();
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var result = await SendAsync(await SignInAsync(app, "vera"), MondayFootball(db));

        Assert.True(result.GetProperty("success").GetBoolean());
        // Of the two football children only one family has an address, so one notice is sent and
        // one is skipped.
        Assert.Equal((1, 1), (result.GetProperty("sent").GetInt32(), result.GetProperty("skipped").GetInt32()));
        var mail = Assert.Single(_smtp.ReceivedEmail);
        Assert.Equal("eltern.adam@example.org", mail.ToAddresses.Single().Address);
        Assert.Equal($"Ausfall: Fußball am {NextMonday:dd.MM.yyyy}", mail.Subject);
        // Decodes quoted-printable by hand. Soft breaks =\r\n are dropped and each =XX becomes one
        // char per byte, so only ASCII text decodes reliably, as the asserted phrases are.
        var body = System.Text.RegularExpressions.Regex.Replace(mail.MessageParts[0].BodyData.Replace("=\r\n", ""), "=([0-9A-F]{2})",
            m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
        // [Vorname] [Nachname] ([Klasse]) became Mia Adam (1a), [Kürzel] became FB and [Tag]
        // became Montag.
        Assert.Contains("Ihr Kind Mia Adam (1a) ist betroffen: FB, Montag.", body);
        Assert.Contains("Halle gesperrt", body);
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM EmailLogs WHERE Success = 1 AND EmailType = 'CancellationNotice' AND RecipientEmail = 'eltern.adam@example.org'"));
    }

    [Fact]
    public async Task WithoutSmtpSettingsNothingIsSent()
    {
        using var db = await SchoolWithMailAsync(configured: false);
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var client = await SignInAsync(app, "vera");
        Assert.Contains("E-Mail-Versand ist nicht eingerichtet", await PageAsync(client, "ausfall"));

        var result = await SendAsync(client, MondayFootball(db));
        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Contains("nicht eingerichtet", result.GetProperty("message").GetString());
        // Without a host nothing reaches the server and not a single EmailLogs row is written.
        Assert.Equal(0, _smtp.ReceivedEmailCount);
        Assert.Equal(0, db.Scalar("SELECT COUNT(*) FROM EmailLogs"));
    }

    [Fact]
    public async Task InTestModeOnlyTheBccAddressReceivesMail()
    {
        using var db = await SchoolWithMailAsync(testMode: true);
        await using var app = new DashboardApp(db);
        app.AddUser("vera", "Vera Wald", "Verwaltung");
        var result = await SendAsync(await SignInAsync(app, "vera"), MondayFootball(db));

        // In test mode each notice goes to the BCC address instead of the family. The subject gets
        // a [TEST] prefix, and the log row carries TestMode = 1.
        Assert.Contains("Testmodus: 1 Nachrichten an leitung@schule.example", result.GetProperty("message").GetString());
        var mail = Assert.Single(_smtp.ReceivedEmail);
        Assert.Equal("leitung@schule.example", mail.ToAddresses.Single().Address);
        Assert.StartsWith("[TEST] ", mail.Subject);
        Assert.Equal(1, db.Scalar("SELECT COUNT(*) FROM EmailLogs WHERE TestMode = 1"));
    }
}
