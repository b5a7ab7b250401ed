/*
 * Builds a read-only overview of bus children from a SQLite database, grouped by bus stop and
 * optionally filtered to one school class. GetOverviewAsync reads the current options and runs its
 * work through DashboardDatabaseAccess.RunWithConfiguredIdentityAsync. Each call opens its own
 * context, loads students and turns them into rows, stop groups and counts. A missing database
 * file, or any failure other than cancellation, yields an empty overview marked unavailable.
 */
namespace VALRELIO.Dashboard.Service.Services;

using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Entities;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public sealed class BusChildrenService : IBusChildrenService
{
    /// <summary>
    /// This text is both the label for students with blank BusInfo and the key that grouping and
    /// counting compare against, so a real stop with this exact text would be treated as "no stop".
    /// </summary>
    public const string NoStopLabel = "Keine Haltestelle angegeben";

    private readonly IOptionsMonitor<DashboardOptions> _options;
    private readonly LicenseApiKeyService _licenseApiKeyService;
    private readonly ILogger<BusChildrenService> _logger;

    public BusChildrenService(IOptionsMonitor<DashboardOptions> options, LicenseApiKeyService licenseApiKeyService, ILogger<BusChildrenService> logger)
    {
        _options = options;
        _licenseApiKeyService = licenseApiKeyService;
        _logger = logger;
    }

    public async Task<BusChildrenOverviewViewModel> GetOverviewAsync(string? schoolClass, CancellationToken cancellationToken)
    {
        // Options are read once per call, so a configuration change applies from the next request
        // on.
        var options = _options.CurrentValue;
        var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

        try
        {
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(
                options,
                databasePath,
                async () =>
                {
                    // This check runs inside the delegate, so the file is checked under the
                    // configured identity.
                    if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                    {
                        _logger.LogWarning("Buskinder: Datenbank nicht erreichbar. DatabasePath={DatabasePath}", databasePath);
                        return EmptyOverview(databaseAvailable: false);
                    }

                    var context = CreateContext(databasePath);
                    try
                    {
                        // Students in a class marked Absent are dropped, but students with no
                        // class are kept.
                        var students = await context.Students
                            .IgnoreAutoIncludes()
                            .Include(s => s.SchoolClass)
                            .AsNoTracking()
                            .Where(s => s.IsBusChild && (s.SchoolClass == null || !s.SchoolClass.Absent))
                            .OrderBy(s => s.SchoolClass.Name)
                            .ThenBy(s => s.LastName)
                            .ThenBy(s => s.FirstName)
                            .ToListAsync(cancellationToken);

                        // Class names are gathered before the class filter is applied, so every
                        // class stays selectable. Students without a class appear as "-".
                        var schoolClassNames = students
                            .Select(s => s.SchoolClass?.Name ?? "-")
                            .Distinct()
                            .OrderBy(x => x)
                            .ToList();

                        // Matching ignores case, so "5a" selects class "5A", and "-" selects
                        // students without a class. A blank filter becomes null, so the model
                        // reports no active filter.
                        if (!string.IsNullOrWhiteSpace(schoolClass))
                            students = students.Where(s => (s.SchoolClass?.Name ?? "-").Equals(schoolClass, StringComparison.OrdinalIgnoreCase)).ToList();
                        else
                            schoolClass = null;

                        var rows = students.Select(s => new BusChildRowViewModel(
                            s.Id,
                            $"{s.FirstName} {s.LastName}".Trim(),
                            s.SchoolClass?.Name ?? "-",
                            string.IsNullOrWhiteSpace(s.BusInfo) ? NoStopLabel : s.BusInfo.Trim())).ToList();

                        // The no-stop group always sorts last. Other stops sort alphabetically,
                        // ignoring case, and rows within a group sort by class, then by name.
                        var groups = rows
                            .GroupBy(r => r.BusStop)
                            .OrderBy(g => g.Key == NoStopLabel ? 1 : 0)
                            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                            .Select(g => new BusStopGroupViewModel(g.Key, g.Count(), g.OrderBy(r => r.SchoolClass).ThenBy(r => r.StudentName, StringComparer.OrdinalIgnoreCase).ToList()))
                            .ToList();

                        var totalCount = rows.Count;
                        // Example: two students at "Markt", one at "Bahnhof" and three without a
                        // stop give a total of 6, a stop count of 2 and a without-stop count of 3.
                        var busStopCount = groups.Count(g => g.BusStop != NoStopLabel);
                        var withoutStopCount = rows.Count(r => r.BusStop == NoStopLabel);

                        return new BusChildrenOverviewViewModel(
                            GetSchoolName(),
                            DateTime.Now,
                            true,
                            totalCount,
                            busStopCount,
                            withoutStopCount,
                            schoolClassNames,
                            schoolClass,
                            groups);
                    }
                    finally
                    {
                        // Disposal sits in finally so the connection is released even when the
                        // query throws.
                        await context.DisposeAsync();
                    }
                });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates to the caller. Every other error gives the same unavailable
            // result as a missing file.
            _logger.LogError(ex, "Buskinder-Übersicht konnte nicht geladen werden. DatabasePath={DatabasePath}", databasePath);
            return EmptyOverview(databaseAvailable: false);
        }
    }

    /// <summary>
    /// Each call gets a fresh, short-lived context on the connection string built for that path.
    /// </summary>
    private static ApplicationDbContext CreateContext(string databasePath)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ApplicationDbContext>();
        optionsBuilder.UseSqlite(DashboardDatabaseAccess.BuildConnectionString(databasePath));
        return new ApplicationDbContext(optionsBuilder.Options);
    }

    /// <summary>
    /// An empty overview has zero counts, no classes and no active filter.
    /// </summary>
    private BusChildrenOverviewViewModel EmptyOverview(bool databaseAvailable)
    {
        return new BusChildrenOverviewViewModel(
            GetSchoolName(),
            DateTime.Now,
            databaseAvailable,
            0,
            0,
            0,
            Array.Empty<string>(),
            null,
            Array.Empty<BusStopGroupViewModel>());
    }

    /// <summary>
    /// Falls back to a fixed name when no license owner is returned.
    /// </summary>
    private string GetSchoolName()
    {
        return _licenseApiKeyService.GetLicenseOwner() ?? "Ganztagsplaner";
    }
}
