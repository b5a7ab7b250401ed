/*
 * Hosts the real dashboard in memory against a throwaway SQLite planner database, and gives tests
 * helpers to drive it like a browser. CreateSchoolAsync builds and seeds the database file first.
 * The factory is then built over that file and points the app at it through in-memory
 * configuration, optionally adding extra services. Users go straight into the DashboardUsers table
 * with a hashed password, and SignInAsync then posts the login form. Every form post first GETs a
 * page to scrape the antiforgery token, so one client must carry both requests, and pages are
 * HTML-decoded before tests search them for text.
 */
using System.Net;
using System.Text.RegularExpressions;
using GarlaDor.Extensions;
using GarlaDor.Repositories.Context;
using GarlaDor.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VALRELIO.Entities;
using VALRELIO.Online.Protocol;
using VALRELIO.Types;

namespace VALRELIO.Tests;

/// <summary>The real dashboard program on a planner database file that the test makes.</summary>
public sealed class DashboardApp : WebApplicationFactory<Program>
{
    /// <summary>
    /// Default password shared by AddUser and SignInAsync, so a test that passes neither gets
    /// matching credentials.
    /// </summary>
    public const string Password = "Sommer-Ferien24";
    private readonly Dictionary<string, string?> _settings;

    public DashboardApp(TempDatabase db, bool requireLogin = true, Action<IServiceCollection>? services = null)
    {
        Db = db;
        // Only these two keys are set here; the rest of the configuration comes from the app.
        // RequireLogin is written as "True" or "False" by bool.ToString.
        _settings = new()
        {
            ["Dashboard:DatabasePath"] = db.Path,
            ["Dashboard:RequireLogin"] = requireLogin.ToString(),
        };
        ExtraServices = services;
    }

    public TempDatabase Db { get; }
    private Action<IServiceCollection>? ExtraServices { get; }

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        // Adds the settings as an in-memory configuration source, so the app opens this test's
        // database file and uses the chosen login mode.
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(_settings));
        // Tests use this hook to register a fake online parent app client; without it the app
        // keeps its own registrations.
        if (ExtraServices != null)
        {
            builder.ConfigureServices(ExtraServices);
        }
    }

    /// <summary>
    /// Redirects are not followed, so tests can assert on the 302 and its Location, while cookies
    /// from sign-in and antiforgery stay on this client. The trailing slash in the base address
    /// makes relative paths such as "kind" resolve beneath it instead of replacing its last
    /// segment.
    /// </summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions
    {
        AllowAutoRedirect = false,
        BaseAddress = new Uri("http://localhost/XXUBF/")
    });

    /// <summary>Creates the planner database the way the planner does and fills a small school.</summary>
    public static async Task<TempDatabase> CreateSchoolAsync(Func<ApplicationDbContext, Task>? seed = null)
    {
        var db = new TempDatabase();
        // The persistence provider is only used to create and fill the file and is disposed when
        // this method returns; the app later opens the same file itself.
        await using var provider = db.BuildPersistence();
        await provider.InitializeDatabaseAsync();
        using var scope = provider.CreateScope();
        await scope.ServiceProvider.GetRequiredService<SchemaUpgradeService>().EnsureSchemaUpToDateAsync();
        var ctx = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var berg = new Teacher { Name = "Berg", FullName = "Eva Berg" };
        var kaya = new Teacher { Name = "Kaya", FullName = "Deniz Kaya" };
        var class1a = new SchoolClass { Name = "1a", Teacher = berg };
        var class2b = new SchoolClass { Name = "2b", Teacher = kaya };
        ctx.AddRange(berg, kaya, class1a, class2b);
        // Three offerings for each Day value: a football AG capped at 2, a choir AG capped at 10
        // and a lunch with no cap set, so each acronym exists once per day.
        foreach (var day in Enum.GetValues<Day>())
        {
            ctx.Offerings.Add(new Offering { Acronym = "FB", Name = "Fußball", Day = day, OfferingType = OfferingType.AG, Teacher = berg, MaxParticipants = 2, Room = "Halle", StartTime = "14:30", EndTime = "15:30" });
            ctx.Offerings.Add(new Offering { Acronym = "CH", Name = "Chor", Day = day, OfferingType = OfferingType.AG, Teacher = kaya, MaxParticipants = 10, Room = "Aula", StartTime = "14:30", EndTime = "15:30" });
            ctx.Offerings.Add(new Offering { Acronym = "ME", Name = "Mittagessen", Day = day, OfferingType = OfferingType.LUNCH, Teacher = kaya, Room = "Mensa" });
        }
        // Saved before the children are built, so the offerings are tracked in Local and can be
        // linked by acronym below.
        await ctx.SaveChangesAsync();
        var offerings = ctx.Offerings.Local.ToList();
        // Enrols a child in every offering whose acronym is listed, on every day; only the child
        // with the first code is flagged as a bus child with a stop text.
        Student Child(string first, string last, SchoolClass c, string? email, string? code, params string[] acronyms)
        {
            var s = new Student { FirstName = first, LastName = last, SchoolClass = c, Email = email, OnlineRegistrationCode = code, IsBusChild = code == "MIA1", BusInfo = code == "MIA1" ? "Linie 3, Haltestelle Markt" : null };
            s.Participations.AddRange(offerings.Where(o => acronyms.Contains(o.Acronym)).Select(o => new Participation { Offering = o }));
            return s;
        }
        // Two 1a children with codes, only one of them with a parent e-mail, take football and
        // lunch; one 2b child with e-mail but no code takes choir.
        ctx.Students.AddRange(
            Child("Mia", "Adam", class1a, "eltern.adam@example.org", "MIA1", "FB", "ME"),
            Child("Ben", "Kurz", class1a, null, "BEN2", "FB", "ME"),
            Child("Ida", "Ost", class2b, "ost@example.org", null, "CH"));
        await ctx.SaveChangesAsync();
        // The seed hook runs on the same context after the base data is saved, so Local still
        // holds every entity; the hook must call SaveChangesAsync itself.
        if (seed != null)
        {
            await seed(ctx);
        }
        return db;
    }

    public void AddUser(string login, string displayName, string role, string password = Password)
    {
        // Writes straight to the database file with its own connection, outside the app's
        // services.
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Db.Path}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO DashboardUsers (LoginName, DisplayName, PasswordHash, Role, CreatedAt, UpdatedAt) VALUES ($l, $d, $h, $r, datetime('now'), datetime('now'))";
        command.Parameters.AddWithValue("$l", login);
        command.Parameters.AddWithValue("$d", displayName);
        // Only the hash is stored, so SignInAsync must send the same plain password.
        command.Parameters.AddWithValue("$h", PasswordHasher.Hash(password));
        command.Parameters.AddWithValue("$r", role);
        command.ExecuteNonQuery();
    }

    public static async Task<string> TokenAsync(HttpClient client, string path)
    {
        var html = await client.GetStringAsync(path);
        // Takes the value of the first hidden input whose attributes appear in the order name,
        // type, value; without a match Groups[1].Value is an empty string.
        return Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
    }

    public static async Task<HttpResponseMessage> PostAsync(HttpClient client, string formPath, string postPath, params (string Key, string Value)[] fields)
    {
        // The token pairs with the antiforgery cookie set by this GET, so formPath must render a
        // form and the POST must use the same client; an empty formPath requests the base address
        // itself.
        var token = await TokenAsync(client, formPath);
        var form = fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)).Append(new("__RequestVerificationToken", token));
        return await client.PostAsync(postPath, new FormUrlEncodedContent(form));
    }

    public static async Task<HttpClient> SignInAsync(DashboardApp app, string login, string password = Password)
    {
        var client = app.Browser();
        // The assert stops the test unless the login post answers with a redirect; the auth cookie
        // then stays on the returned client.
        var response = await PostAsync(client, "anmeldung", "anmeldung", ("loginName", login), ("password", password));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    public static async Task<string> FollowAsync(HttpClient client, HttpResponseMessage redirect)
    {
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        // A relative Location is resolved against the base address, and decoding turns entities
        // back into characters such as umlauts so assertions can use plain text.
        return WebUtility.HtmlDecode(await client.GetStringAsync(redirect.Headers.Location));
    }

    /// <summary>
    /// Same decoding for a plain GET; GetStringAsync throws on a non-success status, so a 404 page
    /// cannot be read this way.
    /// </summary>
    public static async Task<string> PageAsync(HttpClient client, string path)
        => WebUtility.HtmlDecode(await client.GetStringAsync(path));
}
