/*
 * Builds the dashboard's weekly selection views by merging students and offerings read from a
 * local SQLite database with parent selections fetched from an online client. Both public methods
 * call LoadWeeklyDataAsync on every request, and no data is kept between calls. Students are
 * joined to their selection by a trimmed, upper-cased registration code, and only the newest
 * selection per code is kept. GetOverviewAsync builds a row per student with acronyms per weekday,
 * then filters; GetChildAsync expands one student's selections into full offering details per
 * weekday. Load failures other than cancellation produce empty data instead of an exception.
 */
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Entities;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace VALRELIO.Dashboard.Service.Services;


public sealed class WeeklySelectionService : IWeeklySelectionService
{
    /// <summary>
    /// Only these five days are shown, so a known offering whose Day is any other value never
    /// appears in either view.
    /// </summary>
    private static readonly VALRELIO.Types.Day[] WeekDays =
    [
        VALRELIO.Types.Day.MONDAY,
        VALRELIO.Types.Day.TUESDAY,
        VALRELIO.Types.Day.WEDNESDAY,
        VALRELIO.Types.Day.THURSDAY,
        VALRELIO.Types.Day.FRIDAY
    ];

    /// <summary>
    /// Read through CurrentValue on every load, so a reloaded database path or credential setting
    /// applies to the next request.
    /// </summary>
    private readonly IOptionsMonitor<DashboardOptions> _options;
    private readonly IOnlineParentAppClient _onlineParentAppClient;
    private readonly LicenseApiKeyService _licenseApiKeyService;
    private readonly ILogger<WeeklySelectionService> _logger;

    public WeeklySelectionService(
        IOptionsMonitor<DashboardOptions> options,
        IOnlineParentAppClient onlineParentAppClient,
        LicenseApiKeyService licenseApiKeyService,
        ILogger<WeeklySelectionService> logger)
    {
        _options = options;
        _onlineParentAppClient = onlineParentAppClient;
        _licenseApiKeyService = licenseApiKeyService;
        _logger = logger;
    }

    public async Task<WeeklySelectionOverviewViewModel> GetOverviewAsync(
        string? schoolClass,
        string? status,
        CancellationToken cancellationToken)
    {
        var data = await LoadWeeklyDataAsync(cancellationToken);

        // Every loaded student gets a row, whether or not a selection matched; rows are re-sorted
        // by display class, so students without a class sort under "-".
        var rows = data.Students
            .Select(student => MapChildRow(student, data.SelectionByCode, data.OfferingsById))
            .OrderBy(x => x.SchoolClass)
            .ThenBy(x => x.StudentName)
            .ToList();
        // Counted before the class and status filters, so the header totals describe all loaded
        // students regardless of the active filter.
        var submittedCount = rows.Count(x => x.HasSubmitted);

        // Matches the displayed class name case-insensitively, so passing "-" selects the students
        // without a class.
        if (!string.IsNullOrWhiteSpace(schoolClass))
        {
            rows = rows
                .Where(x => x.SchoolClass.Equals(schoolClass, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Only these two exact literals filter; any other status, including null, leaves the rows
        // unfiltered but is still echoed back as ActiveStatus.
        if (status == "abgegeben")
        {
            rows = rows.Where(x => x.HasSubmitted).ToList();
        }
        else if (status == "offen")
        {
            rows = rows.Where(x => !x.HasSubmitted).ToList();
        }

        // Newest UpdatedAt across all kept selections, including any whose code matches no loaded
        // student; the nullable cast makes an empty dictionary yield null rather than
        // DateTime.MinValue.
        var lastUpdate = data.SelectionByCode.Values
            .Select(x => (DateTime?)x.UpdatedAt)
            .OrderByDescending(x => x)
            .FirstOrDefault();

        // OpenCount is total minus submitted, e.g. 25 students with 18 submitted gives 7.
        // SchoolClasses comes from all students, not the filtered rows, so the class list stays
        // complete while a filter is active.
        return new WeeklySelectionOverviewViewModel(
            SchoolName: GetSchoolName(),
            DataTimestamp: DateTime.Now,
            ChildrenTotal: data.Students.Count,
            SubmittedCount: submittedCount,
            OpenCount: Math.Max(data.Students.Count - submittedCount, 0),
            LastSubmittedAt: lastUpdate,
            SchoolClasses: data.Students
                .Select(x => x.SchoolClass?.Name ?? "-")
                .Distinct()
                .OrderBy(x => x)
                .ToList(),
            ActiveClass: schoolClass,
            ActiveStatus: status,
            Children: rows);
    }

    /// <summary>
    /// Returns null when the id is not among the loaded students, which also covers students in
    /// absent classes and any failed load that produced empty data.
    /// </summary>
    public async Task<WeeklySelectionChildDetailViewModel?> GetChildAsync(
        int studentId,
        CancellationToken cancellationToken)
    {
        var data = await LoadWeeklyDataAsync(cancellationToken);

        var student = data.Students.FirstOrDefault(x => x.Id == studentId);
        if (student is null)
            return null;

        // Uses the same normalization as the dictionary keys, so " ab12 " finds "AB12"; a student
        // without a code becomes an empty key, which only matches a selection whose own code is
        // blank.
        var code = NormalizeCode(student.OnlineRegistrationCode);
        data.SelectionByCode.TryGetValue(code, out var selection);
        // The set removes duplicate ids; a missing selection or a null id list both give an empty
        // set.
        var selectedIds = selection?.SelectedOfferingIds?.ToHashSet() ?? [];

        // Ids missing from OfferingsById become placeholders that pass the day filter for every
        // weekday, so they appear under all five days. The short-circuit on IsUnknown keeps the
        // indexer from running on ids that are absent. Sorting is by the German type label as
        // text, not by enum order.
        var days = WeekDays
            .Select(day => new WeeklySelectionDayViewModel(
                ShortDayName: DayShortName(day),
                FullDayName: DayName(day),
                Offerings: selectedIds
                    .Select(id => data.OfferingsById.TryGetValue(id, out var offering)
                        ? MapOffering(offering)
                        : UnknownOffering(id))
                    .Where(x => x.IsUnknown || data.OfferingsById[x.OfferingId].Day == day)
                    .OrderBy(x => x.Type)
                    .ThenBy(x => x.Time)
                    .ThenBy(x => x.Acronym)
                    .ToList()))
            .ToList();

        // HasSubmitted is true whenever a selection matched, even if it selected no offerings.
        return new WeeklySelectionChildDetailViewModel(
            StudentId: student.Id,
            StudentName: StudentName(student),
            SchoolClass: student.SchoolClass?.Name ?? "-",
            StudentCode: string.IsNullOrWhiteSpace(student.OnlineRegistrationCode)
                ? "kein Code"
                : student.OnlineRegistrationCode,
            HasCode: !string.IsNullOrWhiteSpace(student.OnlineRegistrationCode),
            HasSubmitted: selection is not null,
            SubmittedAt: selection?.UpdatedAt,
            Days: days);
    }

    private async Task<WeeklySelectionData> LoadWeeklyDataAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

        // Only whether a network username is set is logged, never the username itself.
        _logger.LogInformation(
            "Wochenübersicht wird geladen. DatabasePath={DatabasePath}, IsUncPath={IsUncPath}, NetworkCredentialsConfigured={NetworkCredentialsConfigured}",
            databasePath,
            DashboardDatabaseAccess.IsUncPath(databasePath),
            !string.IsNullOrWhiteSpace(options.DatabaseNetworkUsername));

        try
        {
            // The whole load runs inside this callback, and its result is returned unchanged to
            // the caller.
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(options, databasePath, async () =>
            {
            // Checked inside the callback, so the file test happens before any context is built
            // and the online client is not called.
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
            {
                _logger.LogWarning(
                    "Datenbank für Wochenübersicht ist nicht erreichbar oder nicht konfiguriert. DatabasePath={DatabasePath}",
                    databasePath);

                return WeeklySelectionData.Empty;
            }

            // A fresh context is built for each call from the normalized path and disposed when
            // the callback ends.
            var contextOptions = new DbContextOptionsBuilder<ApplicationDbContext>()
                .UseSqlite(DashboardDatabaseAccess.BuildConnectionString(databasePath))
                .Options;

            await using var context = new ApplicationDbContext(contextOptions);

            // Auto-includes are switched off and only the class is loaded; students in a class
            // marked Absent are excluded, students with no class are kept.
            var students = await context.Students.IgnoreAutoIncludes()
                .Include(s => s.SchoolClass)
                .AsNoTracking()
                .Where(s => s.SchoolClass == null || !s.SchoolClass.Absent)
                .OrderBy(s => s.SchoolClass.Name)
                .ThenBy(s => s.LastName)
                .ThenBy(s => s.FirstName)
                .ToListAsync(cancellationToken);

            // The teacher is included because MapOffering needs it for the teacher name.
            var offerings = await context.Offerings.IgnoreAutoIncludes()
                .Include(o => o.Teacher)
                .AsNoTracking()
                .OrderBy(o => o.Day)
                .ThenBy(o => o.OfferingType)
                .ThenBy(o => o.Acronym)
                .ToListAsync(cancellationToken);

            IReadOnlyList<ParentSelectionDto> selections;
            try
            {
                // An online failure other than cancellation degrades to no selections, so every
                // student then shows as not submitted; cancellation propagates past both catch
                // blocks.
                selections = await _onlineParentAppClient.GetParentSelectionsAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Online-Wochenwahlen konnten nicht geladen werden. Wochenübersicht nutzt nur lokale Daten.");
                selections = [];
            }

            _logger.LogInformation(
                "Wochenübersicht erfolgreich geladen. Students={StudentCount}, Offerings={OfferingCount}, OnlineSelections={OnlineSelectionCount}",
                students.Count,
                offerings.Count,
                selections.Count);

            // Grouping by normalized code merges variants, e.g. "ab12" at 08:00 and "AB12 " at
            // 09:30 become one "AB12" entry holding the 09:30 selection.
            return new WeeklySelectionData(
                Students: students,
                OfferingsById: offerings.ToDictionary(x => x.Id),
                SelectionByCode: selections
                    .GroupBy(x => NormalizeCode(x.StudentCode))
                    .ToDictionary(x => x.Key, x => x.OrderByDescending(s => s.UpdatedAt).First()));
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure, such as opening or querying the database, is logged and returns
            // empty data, so the views show zero children instead of an error.
            _logger.LogError(ex,
                "Wochenübersicht konnte nicht geladen werden. DatabasePath={DatabasePath}",
                databasePath);

            return WeeklySelectionData.Empty;
        }
    }

    /// <summary>
    /// Unlike the detail view, ids not found in offeringsById are dropped here without a
    /// placeholder, and offerings sort by the OfferingType enum value rather than by label.
    /// </summary>
    private WeeklySelectionChildRowViewModel MapChildRow(
        Student student,
        IReadOnlyDictionary<string, ParentSelectionDto> selectionByCode,
        IReadOnlyDictionary<int, Offering> offeringsById)
    {
        var code = NormalizeCode(student.OnlineRegistrationCode);
        selectionByCode.TryGetValue(code, out var selection);
        var selectedIds = selection?.SelectedOfferingIds?.ToHashSet() ?? [];

        var days = WeekDays.Select(day =>
        {
            var names = selectedIds
                .Where(offeringsById.ContainsKey)
                .Select(id => offeringsById[id])
                .Where(offering => offering.Day == day)
                .OrderBy(offering => offering.OfferingType)
                .ThenBy(offering => offering.Acronym)
                .Select(offering => offering.Acronym)
                .ToList();

            return new WeeklySelectionDaySummaryViewModel(
                DayShortName(day),
                DayName(day),
                names);
        }).ToList();

        return new WeeklySelectionChildRowViewModel(
            StudentId: student.Id,
            StudentName: StudentName(student),
            SchoolClass: student.SchoolClass?.Name ?? "-",
            StudentCode: string.IsNullOrWhiteSpace(student.OnlineRegistrationCode)
                ? "kein Code"
                : student.OnlineRegistrationCode,
            HasCode: !string.IsNullOrWhiteSpace(student.OnlineRegistrationCode),
            HasSubmitted: selection is not null,
            SubmittedAt: selection?.UpdatedAt,
            Days: days);
    }

    /// <summary>
    /// Time is derived from the offering type alone, not from stored times or the day.
    /// </summary>
    private static WeeklySelectionOfferingViewModel MapOffering(Offering offering)
    {
        return new WeeklySelectionOfferingViewModel(
            OfferingId: offering.Id,
            Acronym: offering.Acronym,
            Name: offering.Name,
            Type: OfferingTypeLabel(offering.OfferingType),
            Time: OfferingTimeRange(offering),
            Room: offering.Room ?? "-",
            Teacher: TeacherName(offering.Teacher),
            IsUnknown: false);
    }

    /// <summary>
    /// Keeps the original id for display, and IsUnknown marks it so the day filter in GetChildAsync
    /// skips the dictionary lookup.
    /// </summary>
    private static WeeklySelectionOfferingViewModel UnknownOffering(int offeringId)
    {
        return new WeeklySelectionOfferingViewModel(
            OfferingId: offeringId,
            Acronym: "?",
            Name: $"Nicht mehr vorhandenes Angebot ({offeringId})",
            Type: "Unbekannt",
            Time: "-",
            Room: "-",
            Teacher: "-",
            IsUnknown: true);
    }

    private string GetSchoolName()
    {
        // Falls back to a fixed name only when the license owner is null; an empty string is
        // passed through.
        return _licenseApiKeyService.GetLicenseOwner() ?? "Ganztagsplaner";
    }

    private static string NormalizeCode(string? code)
    {
        // Null becomes an empty string; the invariant culture keeps the upper-casing the same on
        // every server locale.
        return (code ?? "").Trim().ToUpperInvariant();
    }

    private static string StudentName(Student student)
    {
        // Trim removes the leftover space when the first or last name is empty.
        return $"{student.FirstName} {student.LastName}".Trim();
    }

    private static string TeacherName(Teacher? teacher)
    {
        if (teacher is null)
            return "-";

        // The full name wins; the short name is used only when the full name is blank.
        return string.IsNullOrWhiteSpace(teacher.FullName)
            ? teacher.Name
            : teacher.FullName;
    }

    /// <summary>
    /// The default arm is unreachable from this class, since only WeekDays values are passed in.
    /// </summary>
    private static string DayName(VALRELIO.Types.Day day) => day switch
    {
        VALRELIO.Types.Day.MONDAY => "Montag",
        VALRELIO.Types.Day.TUESDAY => "Dienstag",
        VALRELIO.Types.Day.WEDNESDAY => "Mittwoch",
        VALRELIO.Types.Day.THURSDAY => "Donnerstag",
        VALRELIO.Types.Day.FRIDAY => "Freitag",
        _ => "-"
    };

    private static string DayShortName(VALRELIO.Types.Day day) => day switch
    {
        VALRELIO.Types.Day.MONDAY => "Mo",
        VALRELIO.Types.Day.TUESDAY => "Di",
        VALRELIO.Types.Day.WEDNESDAY => "Mi",
        VALRELIO.Types.Day.THURSDAY => "Do",
        VALRELIO.Types.Day.FRIDAY => "Fr",
        _ => "-"
    };

    private static string OfferingTimeRange(Offering offering)
    {
        // Fixed slots per type, the same on every day; unmapped types show "-".
        return offering.OfferingType switch
        {
            VALRELIO.Types.OfferingType.GROUP_UNTIL_13 => "12:15 - 13:00",
            VALRELIO.Types.OfferingType.LUNCH => "13:00 - 13:45",
            VALRELIO.Types.OfferingType.LEARN_TIME => "13:45 - 14:30",
            VALRELIO.Types.OfferingType.AG => "14:30 - 15:30",
            _ => "-"
        };
    }

    private static string OfferingTypeLabel(VALRELIO.Types.OfferingType offeringType)
    {
        return offeringType switch
        {
            VALRELIO.Types.OfferingType.GROUP_UNTIL_13 => "Betreuung",
            VALRELIO.Types.OfferingType.LUNCH => "Mittagessen",
            VALRELIO.Types.OfferingType.LEARN_TIME => "Lernzeit",
            VALRELIO.Types.OfferingType.AG => "AG-Angebot",
            _ => offeringType.ToString()
        };
    }

    /// <summary>
    /// Empty is one shared instance returned for every unconfigured or failed load; nothing in this
    /// class changes its collections.
    /// </summary>
    private sealed record WeeklySelectionData(
        IReadOnlyList<Student> Students,
        IReadOnlyDictionary<int, Offering> OfferingsById,
        IReadOnlyDictionary<string, ParentSelectionDto> SelectionByCode)
    {
        public static WeeklySelectionData Empty { get; } = new(
            Array.Empty<Student>(),
            new Dictionary<int, Offering>(),
            new Dictionary<string, ParentSelectionDto>());
    }
}
