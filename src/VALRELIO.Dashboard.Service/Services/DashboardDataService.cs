/*
 * Builds today's dashboard view model from two sources: a read-only snapshot of the local SQLite
 * planner database, and the daily selections and ad hoc offerings fetched from the online parent
 * app client. GetDashboardAsync maps the date to a school day and loads local data, which falls
 * back to an empty result on any failure other than cancellation. It queries the online client
 * only when that client reports itself available. Normalized registration codes are the only link
 * between local students and online selections. When demo mode is enabled and neither source
 * yields data, fixed sample lists replace the computed ones.
 */
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Entities;
using VALRELIO.Online.Protocol;
using VALRELIO.Types;
using GarlaDor.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace VALRELIO.Dashboard.Service.Services;

/// <summary>
/// Holds no per-request state; the only fields are the injected services and a static read-only
/// label array, so concurrent calls share nothing else.
/// </summary>
public sealed class DashboardDataService : IDashboardDataService
{
    /// <summary>
    /// Class labels handed out round-robin to demo participants by their position in a list; see
    /// DemoParticipants.
    /// </summary>
    private static readonly string[] DemoClasses = ["1a", "1b", "2a", "2b", "3a", "3b", "4a", "4b"];

    /// <summary>
    /// A monitor rather than a fixed options value, so each dashboard request and each URL build
    /// reads the configuration that is current at that moment.
    /// </summary>
    private readonly IOptionsMonitor<DashboardOptions> _options;
    /// <summary>
    /// GetDashboardAsync asks this client for selections and ad hoc offerings only after
    /// IsAvailableAsync returned true.
    /// </summary>
    private readonly IOnlineParentAppClient _onlineParentAppClient;
    /// <summary>
    /// Supplies the license owner that is shown as the school name.
    /// </summary>
    private readonly LicenseApiKeyService _licenseApiKeyService;
    private readonly ILogger<DashboardDataService> _logger;

    /// <summary>
    /// Everything read from the local database in one pass. Available is true only when the
    /// database file was found and every query finished. Every failure path returns the shared
    /// Empty instance instead.
    /// </summary>
    private sealed record LocalDashboardData(
        bool Available,
        IReadOnlyList<OfferingListItemViewModel> Offerings,
        IReadOnlyList<LunchListItemViewModel> LunchItems,
        IReadOnlyList<MissingSelectionViewModel> MissingSelections,
        IReadOnlyList<StudentCodeLookup> StudentsWithCode,
        IReadOnlyDictionary<string, string> StudentNamesByCode,
        IReadOnlyDictionary<string, string> TeacherColors,
        int StudentCount)
    {
        /// <summary>
        /// Shared result for an unreachable, unconfigured or failing database. Available is false
        /// and all lists and maps are empty, so callers can use it without null checks.
        /// </summary>
        public static LocalDashboardData Empty { get; } = new(
            false,
            Array.Empty<OfferingListItemViewModel>(),
            Array.Empty<LunchListItemViewModel>(),
            Array.Empty<MissingSelectionViewModel>(),
            Array.Empty<StudentCodeLookup>(),
            new Dictionary<string, string>(),
            new Dictionary<string, string>(),
            0);
    }

    /// <summary>
    /// Compact view of a local student who has an online registration code. Code is passed through
    /// NormalizeCode so it can be matched against online selection codes.
    /// WeeklyOfferingTypesForToday holds the integer values of the learning-time and AG offering
    /// types the student is booked into locally today, and that set decides eligibility for online
    /// daily offerings.
    /// </summary>
    private sealed record StudentCodeLookup(
        string Code,
        string StudentName,
        string SchoolClass,
        int? SchoolClassId,
        int StudentId,
        IReadOnlySet<int> WeeklyOfferingTypesForToday);

    public DashboardDataService(
        IOptionsMonitor<DashboardOptions> options,
        IOnlineParentAppClient onlineParentAppClient,
        LicenseApiKeyService licenseApiKeyService,
        ILogger<DashboardDataService> logger)
    {
        _options = options;
        _onlineParentAppClient = onlineParentAppClient;
        _licenseApiKeyService = licenseApiKeyService;
        _logger = logger;
    }

    /// <summary>
    /// Reads dashboard data from the local GTP database and from the online parent/admin api.
    ///
    /// Data sources used here:
    /// - Local GTP database:
    ///   Students with their SchoolClasses, Teachers, today's Offerings and Participations.
    ///   These feed student counts, missing selections and the local lunch list and offering list.
    ///   Student.OnlineRegistrationCode is converted to compact StudentCodeLookup entries.
    ///
    /// - Online App server:
    ///   Daily selections and today's AdHoc offerings with stats.
    ///   These are used to show the current state per daily offering and to identify students without daily choice.
    /// </summary>
    public async Task<DashboardViewModel> GetDashboardAsync(CancellationToken cancellationToken)
    {
        // Options are read once here and passed down, so the local load sees one consistent
        // configuration for this request.
        var options = _options.CurrentValue;
        // Saturday and Sunday map to null. A null day makes the local offering and participation
        // queries return nothing and leaves every online-derived list empty.
        var today = GetGtpDay(DateTime.Today);
        // Database problems other than cancellation do not throw here; a failed load yields
        // LocalDashboardData.Empty and the online part still runs.
        var localData = await LoadLocalDataAsync(options, today, cancellationToken);
        // When the client reports itself unavailable, neither online call below is made and all
        // online-derived collections stay empty.
        var onlineParentAppAvailable = await _onlineParentAppClient.IsAvailableAsync(cancellationToken);
        var dailySelections = onlineParentAppAvailable
            ? await _onlineParentAppClient.GetDailySelectionsAsync(cancellationToken)
            : Array.Empty<DailySelectionDto>();
        // Ad hoc offerings carry the weekday, offering type, allowed class ids and server-side
        // selection counts that the steps below filter and display.
        var adHocOfferings = onlineParentAppAvailable
            ? await _onlineParentAppClient.GetAdHocOfferingsWithStatsAsync(cancellationToken)
            : Array.Empty<PublishedAdHocOfferingWithStatsDto>();
        // Needs the local code lookup to turn online student codes into names and classes, and the
        // teacher colors to tint the cards.
        var dailyOfferings = onlineParentAppAvailable
            ? LoadDailyOfferings(localData.StudentsWithCode, localData.TeacherColors, dailySelections, adHocOfferings, today)
            : Array.Empty<OfferingListItemViewModel>();
        // Local offerings and lunch items are held in variables so demo mode can replace them
        // below.
        var offerings = localData.Offerings;
        var lunchItems = localData.LunchItems;

        /// Merge local missing selections with missing daily selections from the online parent/admin api
        var missingSelections = localData.MissingSelections
            .Concat(CreateMissingDailySelections(localData.StudentsWithCode, dailySelections, adHocOfferings, today))
            .OrderBy(x => x.SchoolClass)
            .ThenBy(x => x.StudentName)
            .ToList();

        // Only the online "Tageswahl" warnings feed the open-children count. Local "Mittag" and
        // "Angebote" warnings appear in the list but are not counted here.
        var dailySelectionCount = missingSelections.Where(x => x.MissingArea == "Tageswahl").ToList();
        // Restricted to today's learning-time and AG ad hoc offerings.
        // CreateMissingDailySelections builds the same set, so eligible and missing students are
        // judged by the same rule.
        var todaysSelectableAdHocOfferings = GetTodaysSelectableAdHocOfferings(adHocOfferings, today);
        // A student counts as eligible only if at least one selectable offering today matches a
        // type they are booked into locally and admits their class.
        var schoolDayStudentsWithCode = localData.StudentsWithCode
            .Where(student => CanChooseDailyOfferingToday(student, todaysSelectableAdHocOfferings))
            .ToList();
        // Shown both in the header of the view model and as the "wahlberechtigt" fact of the
        // open-children tile.
        var eligibleDailySelections = schoolDayStudentsWithCode.Count;
        // Codes are normalized the same way as StudentCodeLookup.Code. Blank codes are dropped so
        // they cannot match anything.
        var selectedDailyCodes = dailySelections
            .Select(s => NormalizeCode(s.StudentCode))
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToHashSet();
        // Counts eligible students who have at least one online selection, not the selections
        // themselves, so a student who chose twice counts once.
        var selectedDailyStudents = schoolDayStudentsWithCode.Count(student => selectedDailyCodes.Contains(student.Code));
        // Counts distinct class-and-name pairs, so a student listed twice for "Tageswahl" is still
        // one open child.
        var missingDailyStudents = CountDistinctStudents(dailySelectionCount);

        /// Fall back to demo data when there is neither local data nor any online daily offering
        var demoDataActive = options.UseDemoDataWhenUnavailable && !localData.Available && dailyOfferings.Count == 0;
        // Demo mode needs three things: the option enabled, no usable local database, and no
        // online daily offering for today. A reachable online app with zero offerings today
        // therefore still triggers it when the database is missing. Inside, every derived count is
        // recomputed from the sample lists. Example: the sample daily offerings have 18 + 12 + 9 +
        // 10 = 49 participants, and the sample warnings hold two "Tageswahl" students. That gives
        // 2 open and 51 eligible.
        if (demoDataActive)
        {
            dailyOfferings = CreateDailyOfferings(today);
            missingSelections = CreateMissingSelections().ToList();
            dailySelectionCount = missingSelections.Where(x => x.MissingArea == "Tageswahl").ToList();
            missingDailyStudents = CountDistinctStudents(dailySelectionCount);
            selectedDailyStudents = dailyOfferings.Sum(x => x.Participants);
            // Eligibility cannot be derived from sample data, so here it is defined as chosen plus
            // open.
            eligibleDailySelections = selectedDailyStudents + missingDailyStudents;
            lunchItems = CreateLunchItems();
            offerings = CreateOfferings(today);
        }

        /// Create Dashboard Tile fill with empty or demo data
        var tiles = new List<DashboardTileViewModel>
        {
            new(
                "tagesangebote",
                "Tagesangebote",
                "Was Kinder heute spontan wählen können, mit Zeit, Raum und aktueller Belegung.",
                "Tageswahl",
                "#2e7d32",
                "calendar",
                [
                    new DashboardFactViewModel(dailyOfferings.Count.ToString(), "heute aktiv"),
                    new DashboardFactViewModel(dailyOfferings.Sum(x => x.Participants).ToString(), "Teilnahmen"),
                    new DashboardFactViewModel(GetFreeSeats(dailyOfferings).ToString(), "freie Plätze"),
                    new DashboardFactViewModel(dailyOfferings.Select(x => x.Room).Distinct().Count().ToString(), "Räume")
                ]),
            new(
                "offen",
                "Noch nicht gewählt",
                "Kinder, bei denen für heute noch eine Auswahl oder Zuordnung fehlt.",
                "Klärung",
                "#c62828",
                "warning",
                [
                    new DashboardFactViewModel(missingDailyStudents.ToString(), "Kinder offen"),
                    new DashboardFactViewModel(selectedDailyStudents.ToString(), "gewählt"),
                    new DashboardFactViewModel(eligibleDailySelections.ToString(), "wahlberechtigt"),
                    new DashboardFactViewModel(dailyOfferings.Count.ToString(), "Tagesangebote")
                ]),
            new(
                "mittag",
                "Mittag",
                "Heutige Mittagsgruppen für Küche, Mensa und Aufsicht.",
                "Mensa",
                "#ef7d00",
                "lunch",
                [
                    new DashboardFactViewModel(lunchItems.Count.ToString(), "heute"),
                    new DashboardFactViewModel(lunchItems.Select(x => x.SchoolClass).Distinct().Count().ToString(), "Klassen"),
                    new DashboardFactViewModel(GetEarliestTime(lunchItems), "Beginn"),
                    new DashboardFactViewModel(lunchItems.Select(x => x.Group).Distinct().Count().ToString(), "Gruppen")
                ]),
            new(
                "angebote",
                "Angebote",
                "Heutige Ganztagsangebote mit Lehrkraft, Raum und Teilnehmenden.",
                "Ganztag",
                "#007c91",
                "chart",
                [
                    new DashboardFactViewModel(offerings.Count.ToString(), "Angebote"),
                    new DashboardFactViewModel(offerings.Sum(x => x.Participants).ToString(), "Teilnahmen"),
                    new DashboardFactViewModel(offerings.Select(x => x.Teacher).Distinct().Count().ToString(), "Lehrkräfte"),
                    new DashboardFactViewModel(GetCapacityPercent(offerings), "belegt")
                ])
        };

        // The demo text takes precedence over the per-source status text.
        var sourceMessage = demoDataActive
            ? "Beispieldaten aktiv, bis lokale Datenbank und Online-App erreichbar sind."
            : BuildSourceMessage(localData.Available, onlineParentAppAvailable);
        var schoolName = GetSchoolName();

        // The highlights come from CreateHighlights on every request, in demo mode or not.
        return new DashboardViewModel(
            schoolName,
            DateTime.Now,
            eligibleDailySelections,
            tiles,
            dailyOfferings,
            missingSelections,
            lunchItems,
            offerings,
            CreateHighlights(),
            new DashboardSourceState(
                demoDataActive,
                localData.Available,
                onlineParentAppAvailable,
                sourceMessage));
    }

    /// <summary>
    /// Falls back to a fixed application name when the license service reports no owner.
    /// </summary>
    private string GetSchoolName()
    {
        return _licenseApiKeyService.GetLicenseOwner() ?? "Ganztagsplaner";
    }

    /// <summary>
    /// Loads local GTP data from the database.
    ///
    /// This only reads local tables. Online API data is intentionally not loaded here.
    /// If the local database is unreachable, the online parent/admin api can still be requested independently
    /// </summary>
    private async Task<LocalDashboardData> LoadLocalDataAsync(DashboardOptions options, Day? today, CancellationToken cancellationToken)
    {
        // The normalized path is used for logging, the existence check and the connection string
        // alike.
        var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);
        // Records the path, whether it is a UNC path and whether a network username is configured,
        // before any access is attempted.
        _logger.LogInformation(
            "Lokale Dashboard-Daten werden geladen. DatabasePath={DatabasePath}, IsUncPath={IsUncPath}, NetworkCredentialsConfigured={NetworkCredentialsConfigured}",
            databasePath,
            DashboardDatabaseAccess.IsUncPath(databasePath),
            !string.IsNullOrWhiteSpace(options.DatabaseNetworkUsername));

        try
        {
            /// The local database is read as a snapshot. The database is also written by Ganztagsplaner itself,
            /// so the dashboard must not keep EF change tracking active while enriching the returned entities.
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(options, databasePath, async () =>
            {
                // The existence check runs inside the callback passed to
                // RunWithConfiguredIdentityAsync, together with all queries. A blank or absent
                // path yields Empty without opening a connection.
                if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                {
                    _logger.LogWarning(
                        "Lokale Dashboard-Datenbank ist nicht erreichbar oder nicht konfiguriert. DatabasePath={DatabasePath}",
                        databasePath);
                    return LocalDashboardData.Empty;
                }

                // A fresh context is built for each request from the configured path, rather than
                // taken from dependency injection.
                var dbOptions = new DbContextOptionsBuilder<ApplicationDbContext>()
                    .UseSqlite(DashboardDatabaseAccess.BuildConnectionString(databasePath))
                    .Options;

                // Disposed asynchronously when the callback ends, after all lists below have been
                // materialized.
                await using var context = new ApplicationDbContext(dbOptions, null);

                // All students are loaded regardless of day. Each query here ignores auto-includes
                // and loads only the navigations named explicitly.
                var students = await context.Students
                    .IgnoreAutoIncludes()
                    .AsNoTracking()
                    .Include(s => s.SchoolClass)
                    .ToListAsync(cancellationToken);

                var offeringsQuery = context.Offerings
                    .IgnoreAutoIncludes()
                    .AsNoTracking()
                    .Include(o => o.Teacher)
                    .AsQueryable();

                // On a weekend the filter Where(_ => false) still produces a valid query that
                // returns nothing, so the later code needs no separate null-day branch.
                if (today.HasValue)
                {
                    offeringsQuery = offeringsQuery.Where(o => o.Day == today.Value);
                }
                else
                {
                    offeringsQuery = offeringsQuery.Where(_ => false);
                }

                // Sorted by offering type and then acronym, which fixes the order of the local
                // offering cards.
                var offerings = await offeringsQuery
                    .OrderBy(o => o.OfferingType)
                    .ThenBy(o => o.Acronym)
                    .ToListAsync(cancellationToken);

                // Student with class and offering with teacher are included because lunch rows,
                // missing checks and participant lists all read them.
                var participationsQuery = context.Participations
                    .IgnoreAutoIncludes()
                    .AsNoTracking()
                    .Include(p => p.Student)
                    .ThenInclude(s => s!.SchoolClass)
                    .Include(p => p.Offering)
                    .ThenInclude(o => o!.Teacher)
                    .AsQueryable();

                if (today.HasValue)
                {
                    // Participations are limited to those whose offering falls on today, mirroring
                    // the offering filter above.
                    participationsQuery = participationsQuery.Where(p => p.Offering != null && p.Offering.Day == today.Value);
                }
                else
                {
                    participationsQuery = participationsQuery.Where(_ => false);
                }

                var participations = await participationsQuery.ToListAsync(cancellationToken);

                /// Materialize local display models before leaving the snapshot identity.
                var offeringItems = offerings
                    .Where(o => o.OfferingType != OfferingType.LUNCH)
                    .Select(o => MapOffering(
                        o,
                        participations.Where(p => p.OfferingId == o.Id)))
                    .ToList();

                // Produces one lunch row per student. Lunch participations are grouped by student
                // and the first one is kept, so a student booked into two lunch offerings appears
                // once. Rows are ordered by day, class name and last name, and blank additional
                // info is shown as "-".
                var lunchItems = participations
                    .Where(p => p.Offering?.OfferingType == OfferingType.LUNCH && p.Student != null)
                    .GroupBy(p => p.StudentId)
                    .Select(group => group.First())
                    .OrderBy(p => p.Offering?.Day)
                    .ThenBy(p => p.Student?.SchoolClass?.Name)
                    .ThenBy(p => p.Student?.LastName)
                    .Select(p => new LunchListItemViewModel(
                        StudentName(p.Student!),
                        p.Student!.SchoolClass?.Name ?? "-",
                        OfferingTitle(p.Offering!),
                        OfferingTimeRange(p.Offering!),
                        string.IsNullOrWhiteSpace(p.Student!.AddInfo) ? "-" : p.Student.AddInfo!,
                        p.StudentId))
                    .ToList();

                // Needs the full offering list, lunch included, to know which categories exist
                // today.
                var missing = CreateMissingLocalSelections(students, offerings, participations).ToList();
                // Only students with a registration code can be matched online. Example: a student
                // booked into today's learning time and lunch gets a set containing only the
                // learning-time type's integer value, because IsDailySelectionOfferingType filters
                // lunch out.
                var studentsWithCode = students
                    .Where(s => !string.IsNullOrWhiteSpace(s.OnlineRegistrationCode))
                    .Select(s => new StudentCodeLookup(
                        NormalizeCode(s.OnlineRegistrationCode),
                        StudentName(s),
                        s.SchoolClass?.Name ?? "-",
                        s.SchoolClassId,
                        s.Id,
                        participations
                            .Where(p => p.StudentId == s.Id && p.Offering != null)
                            .Select(p => p.Offering!.OfferingType)
                            .Where(IsDailySelectionOfferingType)
                            .Select(type => (int)type)
                            .Distinct()
                            .ToHashSet()))
                    .ToList();
                // Teachers are loaded separately because online cards carry only a teacher name,
                // and that name is looked up here to find a color.
                var teachers = await context.Teachers
                    .IgnoreAutoIncludes()
                    .AsNoTracking()
                    .ToListAsync(cancellationToken);

                _logger.LogInformation(
                    "Lokale Dashboard-Daten erfolgreich geladen. Students={StudentCount}, Offerings={OfferingCount}, Participations={ParticipationCount}, MissingSelections={MissingSelectionCount}",
                    students.Count,
                    offerings.Count,
                    participations.Count,
                    missing.Count);

                // For StudentNamesByCode, the first student is kept for each repeated code,
                // because ToDictionary would throw on a duplicate key.
                return new LocalDashboardData(
                    true,
                    offeringItems,
                    lunchItems,
                    missing,
                    studentsWithCode,
                    studentsWithCode.DistinctBy(x => x.Code).ToDictionary(x => x.Code, x => x.StudentName),
                    TeacherColorLookup(teachers),
                    students.Count);
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation is logged and turned into Empty. Cancellation
            // propagates, so an aborted request stops instead of rendering partial data.
            _logger.LogError(ex, "Lokale Dashboard-Daten konnten nicht geladen werden. DatabasePath={DatabasePath}", databasePath);
            return LocalDashboardData.Empty;
        }
    }

    /// <summary>
    /// Converts online daily selections into the planner offering cards.
    ///
    /// Data sources:
    /// - Online App server / Parent API:
    ///   "DailySelections" tells which student selected which daily offering.
    ///   "AdHocOfferings" provides room, teacher, time and planned participant count.
    /// - Local GTP database:
    ///   "StudentsWithCode" resolves a student code to a display name and class name.
    /// </summary>
    private static IReadOnlyList<OfferingListItemViewModel> LoadDailyOfferings(
        IReadOnlyList<StudentCodeLookup> studentsWithCode,
        IReadOnlyDictionary<string, string> teacherColors,
        IReadOnlyList<DailySelectionDto> dailySelections,
        IReadOnlyList<PublishedAdHocOfferingWithStatsDto> adHocOfferings,
        Day? today)
    {
        // A weekend yields no daily cards.
        if (today is null)
        {
            return Array.Empty<OfferingListItemViewModel>();
        }

        // A code shared by several students resolves to the first of them.
        var studentsByCode = studentsWithCode
            .GroupBy(s => s.Code)
            .ToDictionary(g => g.Key, g => g.First());

        // All of today's ad hoc offerings become cards, whatever their type; only the
        // missing-selection logic narrows to learning-time and AG offerings. Cards are ordered by
        // start time text, then acronym.
        return adHocOfferings
            .Where(o => o.DayOfWeek == (int)today)
            .OrderBy(o => o.DayOfWeek)
            .ThenBy(o => o.StartTime)
            .ThenBy(o => o.Acronym)
            .Select(o =>
            {
                // Selections are matched to an offering by its external id. Repeated selections
                // with the same name, class and student id collapse to the most recent one by
                // SelectedAt.
                var participants = dailySelections
                    .Where(s => s.OfferingExternalId == o.ExternalId)
                    .Select(s =>
                    {
                        // An unknown code leaves student null. The card then shows the raw code as
                        // the name, with an empty class and no student id.
                        studentsByCode.TryGetValue(NormalizeCode(s.StudentCode), out var student);
                        return new ParticipantViewModel(
                            student?.StudentName ?? s.StudentCode,
                            "Tageswahl",
                            s.SelectedAt,
                            student?.SchoolClass ?? "",
                            student?.StudentId,
                            NormalizeCode(s.StudentCode));
                    })
                    .GroupBy(x => (x.Name, x.SchoolClass, x.StudentId))
                    .Select(group => group.OrderByDescending(x => x.SelectedAt).First())
                    .OrderBy(x => x.Name)
                    .ToList();

                // The participant count falls back to the server's SelectionsCount when no
                // selection matched this offering. Example: with no matching selection and
                // SelectionsCount 7 the card shows 7; with three matched students it shows 3,
                // whatever SelectionsCount says. The summary text lists at most five names.
                return new OfferingListItemViewModel(
                    o.Acronym,
                    o.Name,
                    "Tagesangebot",
                    DayName(o.DayOfWeek),
                    TimeRange(o.StartTime, o.EndTime),
                    o.Room ?? "-",
                    o.TeacherName ?? "-",
                    participants.Count > 0 ? participants.Count : (int)o.SelectionsCount,
                    o.MaxParticipants,
                    string.Join(", ", participants.Select(x => x.Name).Take(5)),
                    participants,
                    LookupTeacherColor(teacherColors, o.TeacherName));
            })
            .ToList();
    }

    /// <summary>
    /// Creates missing selections based on local planner data only.
    ///
    /// This does not know which students already selected daily offerings online.
    /// Use CreateMissingDailySelections for the per-child daily selection overview.
    /// </summary>
    private IEnumerable<MissingSelectionViewModel> CreateMissingLocalSelections(
        IReadOnlyList<Student> students,
        IReadOnlyList<Offering> offerings,
        IReadOnlyList<Participation> participations)
    {
        // Each category is checked only if at least one offering of it exists today, so on a day
        // without lunch offerings nobody is reported as missing lunch.
        var hasLunchOfferings = offerings.Any(o => o.OfferingType == OfferingType.LUNCH);
        var hasRegularOfferings = offerings.Any(o => o.OfferingType != OfferingType.LUNCH);

        // Students whose class is flagged absent are skipped. Students without a class are still
        // checked, because a null Absent is not true.
        foreach (var student in students.Where(s => s.SchoolClass?.Absent != true))
        {
            var studentParticipations = participations
                .Where(p => p.StudentId == student.Id)
                .ToList();
            // Null when the student has no code or no parent app URL is configured.
            var dailyChoiceUrl = BuildDailyChoiceUrl(student.OnlineRegistrationCode, student.SchoolClassId);

            /// Students without a participation in an offering category of today are reported as missing,
            /// together with a link to the online daily choice.
            if (hasLunchOfferings && studentParticipations.All(p => p.Offering?.OfferingType != OfferingType.LUNCH))
            {
                yield return new MissingSelectionViewModel(
                    StudentName(student),
                    student.OnlineRegistrationCode ?? "-",
                    student.SchoolClass?.Name ?? "-",
                    "Mittag",
                    "Keine Mittagsteilnahme hinterlegt",
                    "Lokale DB",
                    dailyChoiceUrl,
                    student.Id);
            }

            // A student with no participations at all satisfies All and is reported here. Example:
            // a student with only a lunch participation gets an "Angebote" warning but no "Mittag"
            // warning. A student with none gets both when both categories exist today.
            if (hasRegularOfferings && studentParticipations.All(p => p.Offering == null || p.Offering.OfferingType == OfferingType.LUNCH))
            {
                yield return new MissingSelectionViewModel(
                    StudentName(student),
                    student.OnlineRegistrationCode ?? "-",
                    student.SchoolClass?.Name ?? "-",
                    "Angebote",
                    "Keine reguläre Angebotswahl hinterlegt",
                    "Lokale DB",
                    dailyChoiceUrl,
                    student.Id);
            }
        }
    }

    /// <summary>
    /// Creates missing daily selections from the online parent/admin api.
    ///
    /// Data usage:
    /// - StudentCodeLookup entries are the local students with an online registration code.
    /// - DailySelections are the selections already made for the current day.
    /// - students without a daily selection are emitted as missing "Tageswahl" warnings.
    /// </summary>
    private IEnumerable<MissingSelectionViewModel> CreateMissingDailySelections(
        IReadOnlyList<StudentCodeLookup> studentsWithCode,
        IReadOnlyList<DailySelectionDto> dailySelections,
        IReadOnlyList<PublishedAdHocOfferingWithStatsDto> adHocOfferings,
        Day? today)
    {
        // No warnings on weekends or when no learning-time or AG offering is published for today,
        // since there is then nothing to choose from.
        if (today is null)
        {
            yield break;
        }
        var todaysAdHocOfferings = GetTodaysSelectableAdHocOfferings(adHocOfferings, today);
        if (todaysAdHocOfferings.Count == 0)
        {
            yield break;
        }

        // Blank codes may enter this set but cannot match, because StudentCodeLookup only holds
        // students with non-blank codes.
        var selectedCodes = dailySelections.Select(s => NormalizeCode(s.StudentCode)).ToHashSet();

        // Uses the same eligibility check as the eligible count in GetDashboardAsync, so every
        // warning here is counted among the eligible students.
        foreach (var student in studentsWithCode.Where(s => !selectedCodes.Contains(s.Code) && CanChooseDailyOfferingToday(s, todaysAdHocOfferings)))
        {
            yield return new MissingSelectionViewModel(
                student.StudentName,
                student.Code,
                student.SchoolClass,
                "Tageswahl",
                "Heute ist noch kein Tagesangebot gewählt",
                "Online-App",
                BuildDailyChoiceUrl(student.Code, student.SchoolClassId),
                student.StudentId);
        }
    }

    /// <summary>
    /// Builds the link to the online daily choice page for one student, or returns null.
    /// </summary>
    private string? BuildDailyChoiceUrl(string? code, int? classId)
    {
        // "-" is treated like a missing code, matching the placeholder written for missing codes
        // in warnings.
        if (string.IsNullOrWhiteSpace(code) || code == "-")
        {
            return null;
        }

        // Trailing slashes are removed so the base joins the path with exactly one slash.
        var baseUrl = _options.CurrentValue.OnlineParentAppUrl?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        // The code is escaped with Uri.EscapeDataString. Example: code " ab1 " with class id 5
        // gives "/tageswahl?code=AB1&classId=5" after the base URL. A null or non-positive class
        // id leaves the classId parameter out.
        var normalizedCode = code.Trim().ToUpperInvariant();
        var url = $"{baseUrl}/tageswahl?code={Uri.EscapeDataString(normalizedCode)}";
        if (classId is > 0)
        {
            url += $"&classId={classId.Value}";
        }

        return url;
    }

    /// <summary>
    /// Today's published offerings whose type allows daily selection, or an empty list on weekends.
    /// </summary>
    private static IReadOnlyList<PublishedAdHocOfferingWithStatsDto> GetTodaysSelectableAdHocOfferings(
        IReadOnlyList<PublishedAdHocOfferingWithStatsDto> adHocOfferings,
        Day? today)
    {
        if (today is null)
        {
            return Array.Empty<PublishedAdHocOfferingWithStatsDto>();
        }

        return adHocOfferings
            .Where(o => o.DayOfWeek == (int)today)
            .Where(o => IsDailySelectionOfferingType(o.OfferingType))
            .ToList();
    }

    /// <summary>
    /// Example: a student booked locally into learning time only is eligible for a learning-time
    /// offering open to their class. The same student is not eligible when today offers only an AG.
    /// </summary>
    private static bool CanChooseDailyOfferingToday(
        StudentCodeLookup student,
        IReadOnlyList<PublishedAdHocOfferingWithStatsDto> todaysAdHocOfferings)
    {
        return todaysAdHocOfferings.Any(o =>
            student.WeeklyOfferingTypesForToday.Contains(o.OfferingType) &&
            IsAllowedForClass(o, student.SchoolClassId));
    }

    /// <summary>
    /// A null or empty class list means the offering is open to every class. A restricted list
    /// excludes students without a class id.
    /// </summary>
    private static bool IsAllowedForClass(PublishedAdHocOfferingWithStatsDto offering, int? schoolClassId)
    {
        if (offering.AllowedSchoolClassIds is null || offering.AllowedSchoolClassIds.Count == 0)
        {
            return true;
        }

        return schoolClassId is not null && offering.AllowedSchoolClassIds.Contains(schoolClassId.Value);
    }

    /// <summary>
    /// This overload tests local entity types and the int overload tests online DTO values. Both
    /// accept only learning time and AG.
    /// </summary>
    private static bool IsDailySelectionOfferingType(OfferingType offeringType)
    {
        return offeringType is OfferingType.LEARN_TIME or OfferingType.AG;
    }

    /// <summary>
    /// Compares against the enum's integer values because the online DTOs carry the offering type
    /// as an int.
    /// </summary>
    private static bool IsDailySelectionOfferingType(int offeringType)
    {
        return offeringType is (int)OfferingType.LEARN_TIME or (int)OfferingType.AG;
    }

    /// <summary>
    /// Builds one local offering card. Participations without a loaded student are dropped, and
    /// each student appears once, grouped by id. The time comes from the fixed slot for the
    /// offering type rather than from stored data. The card color is the teacher's color when it
    /// passes SanitizeCssColor.
    /// </summary>
    private static OfferingListItemViewModel MapOffering(Offering offering, IEnumerable<Participation> participations)
    {
        var participants = participations
            .Where(p => p.Student is not null)
            .Select(p => new ParticipantViewModel(
                StudentName(p.Student!),
                OfferingTypeLabel(offering.OfferingType),
                null,
                p.Student!.SchoolClass?.Name ?? "",
                p.Student.Id))
            .GroupBy(x => x.StudentId ?? x.Name.GetHashCode())
            .Select(group => group.First())
            .OrderBy(x => x.Name)
            .ToList();

        return new OfferingListItemViewModel(
            offering.Acronym,
            offering.Name,
            OfferingTypeLabel(offering.OfferingType),
            DayName((int)offering.Day),
            OfferingTimeRange(offering),
            offering.Room ?? "-",
            TeacherName(offering.Teacher),
            participants.Count,
            offering.MaxParticipants,
            string.Join(", ", participants.Select(x => x.Name).Take(5)),
            participants,
            SanitizeCssColor(offering.Teacher?.Color));
    }

    /// <summary>
    /// Status text for the four combinations of source availability.
    /// </summary>
    private static string BuildSourceMessage(bool localDatabaseAvailable, bool onlineParentAppAvailable)
    {
        return (localDatabaseAvailable, onlineParentAppAvailable) switch
        {
            (true, true) => "Lokale Datenbank und Online-App sind erreichbar.",
            (true, false) => "Lokale Datenbank ist erreichbar, Online-App ist nicht erreichbar oder der Lizenzschlüssel fehlt.",
            (false, true) => "Online-App ist erreichbar, lokale Datenbank ist nicht konfiguriert.",
            _ => "Keine Datenquelle ist erreichbar."
        };
    }

    /// <summary>
    /// Trimmed so a missing first or last name leaves no stray space.
    /// </summary>
    private static string StudentName(Student student) => $"{student.FirstName} {student.LastName}".Trim();

    /// <summary>
    /// Prefers the full name and falls back to the short name; returns "-" when no teacher is
    /// loaded.
    /// </summary>
    private static string TeacherName(Teacher? teacher)
    {
        if (teacher is null)
        {
            return "-";
        }

        return string.IsNullOrWhiteSpace(teacher.FullName) ? teacher.Name : teacher.FullName;
    }

    /// <summary>
    /// Maps both the full name and the short name to the same color, case-insensitively, so online
    /// cards match whichever form they carry. Teachers without a valid color are skipped, and when
    /// two teachers share a key the later one wins.
    /// </summary>
    private static IReadOnlyDictionary<string, string> TeacherColorLookup(IEnumerable<Teacher> teachers)
    {
        var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var teacher in teachers)
        {
            var color = SanitizeCssColor(teacher.Color);
            if (color is null)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(teacher.FullName))
            {
                colors[teacher.FullName.Trim()] = color;
            }

            if (!string.IsNullOrWhiteSpace(teacher.Name))
            {
                colors[teacher.Name.Trim()] = color;
            }
        }

        return colors;
    }

    /// <summary>
    /// Trims the name before the lookup so it matches the trimmed keys.
    /// </summary>
    private static string? LookupTeacherColor(IReadOnlyDictionary<string, string> teacherColors, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return teacherColors.TryGetValue(name.Trim(), out var color) ? color : null;
    }

    /// <summary>
    /// Accepts only "#" followed by 3, 6 or 8 hex digits, after trimming. Example: " #2e7d32 "
    /// becomes "#2e7d32", while "red" or "#12345" give null.
    /// </summary>
    private static string? SanitizeCssColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return null;
        }

        var normalized = color.Trim();
        var valid = normalized.Length is 4 or 7 or 9 &&
                    normalized[0] == '#' &&
                    normalized[1..].All(Uri.IsHexDigit);

        return valid ? normalized : null;
    }

    /// <summary>
    /// Yields "ACR - Name", or just the name when the acronym is blank.
    /// </summary>
    private static string OfferingTitle(Offering offering)
    {
        return string.IsNullOrWhiteSpace(offering.Acronym)
            ? offering.Name
            : $"{offering.Acronym} - {offering.Name}";
    }

    /// <summary>
    /// Times are fixed per offering type, not read from the offering. Unknown types show "-".
    /// </summary>
    private static string OfferingTimeRange(Offering offering)
    {
        return offering.OfferingType switch
        {
            OfferingType.GROUP_UNTIL_13 => "12:15 - 13:00",
            OfferingType.LUNCH => "13:00 - 13:45",
            OfferingType.LEARN_TIME => "13:45 - 14:30",
            OfferingType.AG => "14:30 - 15:30",
            _ => "-"
        };
    }

    /// <summary>
    /// Example: ("14:00", null) gives "14:00", (null, "15:00") gives "bis 15:00", and both blank
    /// gives "-".
    /// </summary>
    private static string TimeRange(string? startTime, string? endTime)
    {
        if (string.IsNullOrWhiteSpace(startTime) && string.IsNullOrWhiteSpace(endTime))
        {
            return "-";
        }

        if (string.IsNullOrWhiteSpace(endTime))
        {
            return startTime ?? "-";
        }

        if (string.IsNullOrWhiteSpace(startTime))
        {
            return $"bis {endTime}";
        }

        return $"{startTime} - {endTime}";
    }

    /// <summary>
    /// Expects 0 for Monday through 4 for Friday; any other value gives "-".
    /// </summary>
    private static string DayName(int day)
    {
        return day switch
        {
            0 => "Montag",
            1 => "Dienstag",
            2 => "Mittwoch",
            3 => "Donnerstag",
            4 => "Freitag",
            _ => "-"
        };
    }

    /// <summary>
    /// Returns null for Saturday and Sunday, and callers treat null as a day without offerings.
    /// </summary>
    private static Day? GetGtpDay(DateTime date)
    {
        return date.DayOfWeek switch
        {
            DayOfWeek.Monday => Day.MONDAY,
            DayOfWeek.Tuesday => Day.TUESDAY,
            DayOfWeek.Wednesday => Day.WEDNESDAY,
            DayOfWeek.Thursday => Day.THURSDAY,
            DayOfWeek.Friday => Day.FRIDAY,
            _ => null
        };
    }

    /// <summary>
    /// Unlisted types fall back to the enum member name.
    /// </summary>
    private static string OfferingTypeLabel(OfferingType offeringType)
    {
        return offeringType switch
        {
            OfferingType.GROUP_UNTIL_13 => "Betreuung",
            OfferingType.LUNCH => "Mittagessen",
            OfferingType.LEARN_TIME => "Lernzeit",
            OfferingType.AG => "AG-Angebot",
            _ => offeringType.ToString()
        };
    }

    /// <summary>
    /// Makes codes comparable regardless of case and surrounding whitespace, with null becoming the
    /// empty string. Example: " ab12 " and "AB12" both become "AB12".
    /// </summary>
    private static string NormalizeCode(string? code)
    {
        return (code ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Example: entries for "2b|Amelie Hoffmann" and "2B|amelie hoffmann" count as one student,
    /// because the comparison ignores case.
    /// </summary>
    private static int CountDistinctStudents(IEnumerable<MissingSelectionViewModel> missingSelections)
    {
        return missingSelections
            .Select(x => $"{x.SchoolClass}|{x.StudentName}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    /// <summary>
    /// Offerings without a maximum contribute no free seats, and overbooked ones contribute zero
    /// rather than a negative number. Example: 18 of 24 gives 6, 12 of 10 gives 0, and 5 with no
    /// maximum gives 0.
    /// </summary>
    private static int GetFreeSeats(IEnumerable<OfferingListItemViewModel> offerings)
    {
        return offerings.Sum(x => Math.Max((x.MaxParticipants ?? x.Participants) - x.Participants, 0));
    }

    /// <summary>
    /// Only offerings with a positive maximum count, and "-" is returned if there are none.
    /// Example: 30 participants over a capacity of 40 gives "75%". Math.Round on a decimal rounds
    /// midpoints to even by default, so 12.5 becomes "12%".
    /// </summary>
    private static string GetCapacityPercent(IEnumerable<OfferingListItemViewModel> offerings)
    {
        var limitedOfferings = offerings.Where(x => x.MaxParticipants > 0).ToList();
        if (limitedOfferings.Count == 0)
        {
            return "-";
        }

        var participants = limitedOfferings.Sum(x => x.Participants);
        var capacity = limitedOfferings.Sum(x => x.MaxParticipants!.Value);
        return $"{Math.Round((participants * 100m / capacity), 0):0}%";
    }

    /// <summary>
    /// Takes the text before the first "-" of each time, so "13:00 - 13:45" yields "13:00" and a
    /// plain "13:20" stays as it is. It then picks the smallest value by string order, ignoring
    /// blanks and placeholders, and returns "-" when nothing remains.
    /// </summary>
    private static string GetEarliestTime(IEnumerable<LunchListItemViewModel> lunchItems)
    {
        return lunchItems
            .Select(x => x.Time.Split('-', 2)[0].Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x) && x != "-")
            .OrderBy(x => x)
            .FirstOrDefault() ?? "-";
    }

    /// <summary>
    /// Sample daily cards used only in demo mode. A null day falls back to Wednesday's name. The
    /// summary strings are fixed text and are not derived from the participant lists.
    /// </summary>
    private static IReadOnlyList<OfferingListItemViewModel> CreateDailyOfferings(Day? today)
    {
        return
        [
            new OfferingListItemViewModel(
                "BEW",
                "Bewegung auf dem Schulhof",
                "Tagesangebot",
                DayName((int)(today ?? Day.WEDNESDAY)),
                "14:00 - 14:45",
                "Schulhof",
                "Frau Neumann",
                18,
                24,
                "Ali Y., Emma K., Mia S., Tom B.",
                DemoParticipants("Tageswahl", [
                    "Ali Yilmaz", "Emma Krüger", "Mia Schulte", "Tom Becker", "Luca Hoffmann", "Nora Fuchs",
                    "Ben Wagner", "Lea Winter", "Jona Brandt", "Mila Fischer", "Theo Jung", "Sara Petersen",
                    "Noah Richter", "Lina Mertens", "Karim Aydin", "Marie Lange", "Anton Seidel", "Ella Müller"
                ])),
            new OfferingListItemViewModel(
                "KRE",
                "Kreativwerkstatt",
                "Tagesangebot",
                DayName((int)(today ?? Day.WEDNESDAY)),
                "14:00 - 15:00",
                "Kunstraum",
                "Herr Brandt",
                12,
                12,
                "Lina M., Noah R., Sara P., Ben H.",
                DemoParticipants("Tageswahl", [
                    "Lina Mertens", "Noah Richter", "Sara Petersen", "Ben Hoffmann", "Mila Fischer", "Theo Jung",
                    "Lea Winter", "Jona Brandt", "Ella Müller", "Ali Yilmaz", "Nora Fuchs", "Tom Becker"
                ])),
            new OfferingListItemViewModel(
                "LES",
                "Ruheinsel und Lesen",
                "Tagesangebot",
                DayName((int)(today ?? Day.WEDNESDAY)),
                "14:15 - 15:00",
                "Bücherei",
                "Frau Vogt",
                9,
                16,
                "Jonas T., Marie L., Anton S.",
                DemoParticipants("Tageswahl", [
                    "Jonas Thiel", "Marie Lange", "Anton Seidel", "Emma Krüger", "Nora Fuchs", "Noah Richter",
                    "Mia Schulte", "Karim Aydin", "Luca Hoffmann"
                ])),
            new OfferingListItemViewModel(
                "MED",
                "Computerzeit",
                "Tagesangebot",
                DayName((int)(today ?? Day.WEDNESDAY)),
                "15:00 - 15:45",
                "Medienraum",
                "Herr Peters",
                10,
                10,
                "Lea W., Karim A., Theo J., Mila F.",
                DemoParticipants("Tageswahl", [
                    "Lea Winter", "Karim Aydin", "Theo Jung", "Mila Fischer", "Jona Brandt", "Ben Wagner",
                    "Lina Mertens", "Tom Becker", "Ella Müller", "Sara Petersen"
                ]))
        ];
    }

    /// <summary>
    /// Sample warnings, two of which carry "Tageswahl", and the demo counts in GetDashboardAsync
    /// rely on that. Links are null and student ids are zero.
    /// </summary>
    private static IReadOnlyList<MissingSelectionViewModel> CreateMissingSelections()
    {
        return
        [
            new MissingSelectionViewModel("Amelie Hoffmann", "4K9-2LA", "2b", "Tageswahl", "Heute im Ganztag, aber kein Tagesangebot ausgewählt", "Online-App", null, 0),
            new MissingSelectionViewModel("Yusuf Kaya", "8TR-P22", "3a", "Mittag", "Mittagsstatus für Mittwoch fehlt", "Lokale DB", null, 0),
            new MissingSelectionViewModel("Nele Schmitz", "C19-7QF", "4c", "Angebote", "Keine AG für Donnerstag hinterlegt", "Lokale DB", null, 0),
            new MissingSelectionViewModel("Leon Wagner", "X3N-K80", "1a", "Tageswahl", "QR-Code heute noch nicht genutzt", "Online-App", null, 0)
        ];
    }

    /// <summary>
    /// Sample lunch rows whose time field is a single start time, which GetEarliestTime handles
    /// without a dash.
    /// </summary>
    private static IReadOnlyList<LunchListItemViewModel> CreateLunchItems()
    {
        return
        [
            new LunchListItemViewModel("Emma Krüger", "1b", "Gruppe A", "13:00", "vegetarisch", 0),
            new LunchListItemViewModel("Ben Hoffmann", "2a", "Gruppe B", "13:20", "-", 0),
            new LunchListItemViewModel("Sara Petersen", "3c", "Gruppe C", "13:40", "Allergiehinweis", 0),
            new LunchListItemViewModel("Anton Seidel", "4a", "Gruppe C", "13:40", "-", 0)
        ];
    }

    /// <summary>
    /// Sample local offerings for demo mode. Each card falls back to a different weekday name when
    /// there is no school day.
    /// </summary>
    private static IReadOnlyList<OfferingListItemViewModel> CreateOfferings(Day? today)
    {
        return
        [
            new OfferingListItemViewModel(
                "FUS",
                "Fußball",
                "AG",
                DayName((int)(today ?? Day.MONDAY)),
                "14:30 - 15:30",
                "Sporthalle",
                "Herr Schneider",
                19,
                20,
                "Jona B., Mila F., Kerem S., Luis P., Ella M.",
                DemoParticipants("AG", [
                    "Jona Brandt", "Mila Fischer", "Kerem Sahin", "Luis Peters", "Ella Müller", "Tom Becker",
                    "Ali Yilmaz", "Ben Wagner", "Theo Jung", "Luca Hoffmann", "Noah Richter", "Anton Seidel",
                    "Karim Aydin", "Jonas Thiel", "Emma Krüger", "Nora Fuchs", "Sara Petersen", "Mia Schulte", "Lea Winter"
                ])),
            new OfferingListItemViewModel(
                "LER2",
                "Lernzeit 2",
                "Lernzeit",
                DayName((int)(today ?? Day.TUESDAY)),
                "13:45 - 14:30",
                "R 2.04",
                "Frau Meier",
                16,
                24,
                "Noah R., Marie L., Ali Y., Mia S.",
                DemoParticipants("Lernzeit", [
                    "Noah Richter", "Marie Lange", "Ali Yilmaz", "Mia Schulte", "Emma Krüger", "Lina Mertens",
                    "Tom Becker", "Ben Hoffmann", "Sara Petersen", "Ella Müller", "Lea Winter", "Anton Seidel",
                    "Jona Brandt", "Mila Fischer", "Nora Fuchs", "Theo Jung"
                ])),
            new OfferingListItemViewModel(
                "CHOR",
                "Schulchor",
                "AG",
                DayName((int)(today ?? Day.WEDNESDAY)),
                "14:30 - 15:30",
                "Musikraum",
                "Frau Sommer",
                28,
                28,
                "Lea W., Theo J., Lina M., Ben H.",
                DemoParticipants("AG", [
                    "Lea Winter", "Theo Jung", "Lina Mertens", "Ben Hoffmann", "Emma Krüger", "Noah Richter",
                    "Sara Petersen", "Anton Seidel", "Ali Yilmaz", "Mia Schulte", "Tom Becker", "Nora Fuchs",
                    "Jona Brandt", "Mila Fischer", "Ella Müller", "Karim Aydin", "Marie Lange", "Jonas Thiel",
                    "Luca Hoffmann", "Ben Wagner", "Luis Peters", "Kerem Sahin", "Amelie Hoffmann", "Yusuf Kaya",
                    "Nele Schmitz", "Leon Wagner", "Mara Klein", "Paul Berger"
                ])),
            new OfferingListItemViewModel(
                "BET",
                "Betreuung bis 14 Uhr",
                "Betreuung",
                DayName((int)(today ?? Day.FRIDAY)),
                "13:00 - 14:00",
                "Mensa / Hof",
                "Team Ganztag",
                42,
                55,
                "Sammelgruppe im Mensa-Flur",
                DemoParticipants("Betreuung", [
                    "Emma Krüger", "Ben Hoffmann", "Sara Petersen", "Anton Seidel", "Ali Yilmaz", "Mia Schulte",
                    "Tom Becker", "Nora Fuchs", "Noah Richter", "Marie Lange", "Lina Mertens", "Theo Jung",
                    "Lea Winter", "Jona Brandt", "Mila Fischer", "Ella Müller", "Karim Aydin", "Jonas Thiel",
                    "Luca Hoffmann", "Ben Wagner", "Luis Peters", "Kerem Sahin", "Amelie Hoffmann", "Yusuf Kaya",
                    "Nele Schmitz", "Leon Wagner", "Mara Klein", "Paul Berger", "Clara Neumann", "Finja Roth", "Oskar Braun", "Ida Weber",
                    "Henry Wolf", "Leni Koch", "Matteo Graf", "Sophie Adler", "Erik Busch", "Frieda Hahn", "Lotte Keller",
                    "Max Vogel", "Pia Schuster", "Samir Öztürk"
                ]))
        ];
    }

    /// <summary>
    /// Classes are assigned by position modulo the length of DemoClasses. Only "Tageswahl"
    /// participants get a selection time, 08:10 today plus one minute per position. Example: index
    /// 9 gets class "1b" and 08:19.
    /// </summary>
    private static IReadOnlyList<ParticipantViewModel> DemoParticipants(string context, IEnumerable<string> names)
    {
        return names
            .Select((name, index) => new ParticipantViewModel(
                name,
                context,
                context == "Tageswahl" ? DateTime.Today.AddHours(8).AddMinutes(10 + index) : null,
                DemoClasses[index % DemoClasses.Length]))
            .ToList();
    }

    /// <summary>
    /// Fixed info cards returned on every request.
    /// </summary>
    private static IReadOnlyList<InfoCardViewModel> CreateHighlights()
    {
        return
        [
            new InfoCardViewModel("FUS Teilnehmerauszug", "Jona B., Mila F., Kerem S., Luis P., Ella M."),
            new InfoCardViewModel("CHOR voll belegt", "Keine freien Plätze, Warteliste später möglich."),
            new InfoCardViewModel("BET Sammelpunkt", "Freitag ab 13:00 Uhr im Mensa-Flur.")
        ];
    }
}
