/*
 * Builds and runs the dashboard web host as a Windows service. Settings come from an optional JSON
 * file, then environment variables, then the command line. The host serves MVC views on the
 * configured port, with cookie sign-in and three role policies. Every thread's culture is set to
 * de-DE. In the request pipeline, a middleware between authentication and authorization turns
 * anonymous visitors into a guest principal when login is not required, so the Verwaltung and
 * Betreuung policies already see the guest claim.
 */
using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Options;
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Dashboard.Service.Services;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});

// Later sources override earlier ones, so a command-line value beats an environment variable,
// which beats the file; reloadOnChange lets readers through IOptionsMonitor see edits to the file
// without a restart.
builder.Configuration.AddJsonFile(DashboardConstants.DefaultConfigPath, optional: true, reloadOnChange: true);
builder.Configuration.AddEnvironmentVariables();
builder.Configuration.AddCommandLine(args);
builder.Host.UseWindowsService(options => options.ServiceName = DashboardConstants.ServiceName);

builder.Services.Configure<DashboardOptions>(builder.Configuration.GetSection(DashboardOptions.SectionName));
// The port is read once here because Kestrel must be configured before the host is built, so a
// changed port needs a restart; if the key is absent the DashboardOptions default is used.
var port = builder.Configuration.GetValue<int?>($"{DashboardOptions.SectionName}:{nameof(DashboardOptions.Port)}") ?? new DashboardOptions().Port;
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenAnyIP(port));

builder.Services.AddControllersWithViews();
builder.Services.AddHttpClient("OnlineParentAppClient");
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/anmeldung";
        options.AccessDeniedPath = "/kein-zugriff";
        options.LogoutPath = "/abmelden";
        options.Cookie.Name = "VALRELIO.Dashboard";
        // With sliding expiration the 12-hour window restarts whenever the cookie handler reissues
        // the cookie on a request, so an active session does not expire after 12 hours.
        options.ExpireTimeSpan = TimeSpan.FromHours(12);
        options.SlidingExpiration = true;
    });

// Both assertion policies use this; the Admin policy does not, so a guest never passes Admin.
static bool IsGuest(ClaimsPrincipal user) => user.HasClaim(c => c.Type == DashboardClaimTypes.Guest);
builder.Services.AddAuthorization(options =>
{
    options.AddPolicy(DashboardPolicies.Admin, policy => policy.RequireRole(DashboardRoles.Admin));
    // Allows the guest principal, Admin or Verwaltung; Betreuung below allows the guest or any
    // role listed in DashboardRoles.All.
    options.AddPolicy(DashboardPolicies.Verwaltung, policy => policy.RequireAssertion(context =>
        IsGuest(context.User) || context.User.IsInRole(DashboardRoles.Admin) || context.User.IsInRole(DashboardRoles.Verwaltung)));
    options.AddPolicy(DashboardPolicies.Betreuung, policy => policy.RequireAssertion(context =>
        IsGuest(context.User) || DashboardRoles.All.Any(context.User.IsInRole)));
});

// Registered as singletons so their state is shared by all requests; LoginThrottle in particular
// must be a single instance to count failures across requests.
builder.Services.AddSingleton<LicenseApiKeyService>();
builder.Services.AddSingleton<LoginThrottle>();
builder.Services.AddSingleton<DashboardSmtpMailer>();
builder.Services.AddSingleton<DashboardUserStore>();
builder.Services.AddSingleton<IOnlineParentAppClient, OnlineParentAppClient>();
builder.Services.AddScoped<IDashboardDataService, DashboardDataService>();
builder.Services.AddScoped<IWeeklySelectionService, WeeklySelectionService>();
builder.Services.AddScoped<IAttendanceService, AttendanceService>();
builder.Services.AddScoped<IBusChildrenService, BusChildrenService>();
builder.Services.AddScoped<IAttendanceStatisticsService, AttendanceStatisticsService>();
builder.Services.AddScoped<IDailySelectionHistoryService, DailySelectionHistoryService>();
builder.Services.AddScoped<ICourseRecordService, CourseRecordService>();
builder.Services.AddScoped<IDocumentService, DocumentService>();
builder.Services.AddScoped<IOperationsService, OperationsService>();
// This singleton background service reaches the scoped IAttendanceService only through a scope it
// creates itself.
builder.Services.AddHostedService<NightlyAttendanceResetService>();

var app = builder.Build();

// Setting the default culture for all threads gives German date and number formats outside
// requests too, for example in the nightly background service.
var culture = CultureInfo.GetCultureInfo("de-DE");
CultureInfo.DefaultThreadCurrentCulture = culture;
CultureInfo.DefaultThreadCurrentUICulture = culture;

if (OperatingSystem.IsWindows())
{
    // Runs once at startup, with the database path normalized the same way DashboardDatabaseAccess
    // normalizes it for connections.
    DatabaseAccessEnsurer.EnsureDirectoryAccess(
        DashboardDatabaseAccess.NormalizePath(app.Services.GetRequiredService<IOptionsMonitor<DashboardOptions>>().CurrentValue.DatabasePath),
        app.Logger);
}

// UsePathBase comes first so routing and the cookie paths work on the request path with the base
// already removed.
app.UsePathBase(DashboardConstants.PathBase);
app.UseRequestLocalization(new RequestLocalizationOptions
{
    DefaultRequestCulture = new RequestCulture(culture),
    SupportedCultures = [culture],
    SupportedUICultures = [culture]
});
app.UseExceptionHandler("/Dashboard/Error");
app.UseStaticFiles();
app.UseRouting();
app.UseAuthentication();

// Ohne Anmeldepflicht gilt ein nicht angemeldeter Besucher als Gast: er sieht die Seiten, schreiben darf er nicht.
app.Use(async (context, next) =>
{
    // Options are read on each request through the monitor, so a changed RequireLogin applies
    // without a restart.
    var options = context.RequestServices.GetRequiredService<IOptionsMonitor<DashboardOptions>>().CurrentValue;
    if (!options.RequireLogin && context.User.Identity?.IsAuthenticated != true)
    {
        // A non-empty authentication type ("Guest") makes the identity count as authenticated, so
        // plain authorization checks pass for the guest.
        context.User = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim(ClaimTypes.Name, "Gast"), new Claim(DashboardClaimTypes.Guest, "true")],
            "Guest"));
    }

    await next();
});

// Authorization must follow the guest middleware; if it ran earlier, guests would be sent to the
// login page.
app.UseAuthorization();
app.MapControllerRoute("default", "{controller=Dashboard}/{action=Index}/{id?}");

app.Run();

public partial class Program;
