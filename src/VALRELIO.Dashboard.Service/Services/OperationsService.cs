/*
 * Serves the school day's operations pages from an SQLite database: start page, child search and
 * profile, printable lists, occupancy, day reassignments, code and course checks, pickup contacts
 * and cancellation e-mails. Every public read runs through WithContext and every write through
 * WithWrite. Both open a fresh context per call, create the DayReassignments table if needed, and
 * turn database failures into fallback models or failure results. Most reads start from
 * LoadSnapshotAsync, which loads the day into one in-memory Snapshot and applies today's
 * reassignments to the offering rosters before any filtering or mapping. The role string decides
 * whether a caller sees everything or only the groups matched to their display name.
 */
using System.Text;
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Entities;
using VALRELIO.Helpers;
using VALRELIO.Types;
using GarlaDor.Repositories.Context;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using QRCoder;
using System.Net;

namespace VALRELIO.Dashboard.Service.Services;

public sealed class OperationsService : IOperationsService
{
    private const string DateStorageFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Callers read CurrentValue at the start of each call, so a changed database path or portal
    /// address applies from the next request on.
    /// </summary>
    private readonly IOptionsMonitor<DashboardOptions> _options;
    private readonly LicenseApiKeyService _licenseApiKeyService;
    private readonly DashboardSmtpMailer _mailer;
    private readonly IOnlineParentAppClient _onlineParentAppClient;
    private readonly ILogger<OperationsService> _logger;

    public OperationsService(
        IOptionsMonitor<DashboardOptions> options,
        LicenseApiKeyService licenseApiKeyService,
        DashboardSmtpMailer mailer,
        IOnlineParentAppClient onlineParentAppClient,
        ILogger<OperationsService> logger)
    {
        _options = options;
        _licenseApiKeyService = licenseApiKeyService;
        _mailer = mailer;
        _onlineParentAppClient = onlineParentAppClient;
        _logger = logger;
    }

    /// <summary>
    /// Builds the start page from one snapshot: role flags, the caller's groups, key figures and
    /// the most urgent occupancy rows. The EmptyHome model is the fallback, so an unreadable or
    /// missing database yields a page with all figures at zero rather than an error.
    /// </summary>
    public Task<OperationsHomeViewModel> GetHomeAsync(string role, string displayName, CancellationToken cancellationToken)
    {
        return WithContext(
            async (ctx, today) =>
            {
                var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
                // Role names are compared without regard to case. Any role other than Betreuung,
                // Admin or Verwaltung gets the unrestricted group view but no write flag.
                var betreuungOnly = string.Equals(role, DashboardRoles.Betreuung, StringComparison.OrdinalIgnoreCase);
                var canWrite = string.Equals(role, DashboardRoles.Admin, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(role, DashboardRoles.Verwaltung, StringComparison.OrdinalIgnoreCase);

                var groups = FilterGroups(snapshot.Groups, displayName, betreuungOnly);
                // The first teacher whose Name or FullName overlaps the display name in either
                // direction is shown as the caller. Without a match the model carries null and a
                // false flag.
                var matchedTeacher = snapshot.Teachers.FirstOrDefault(t => TeacherMatches(t, displayName));
                var kpis = BuildKpis(snapshot);
                // Snapshot.Occupancy is already ordered over, full, tight, then the rest. This
                // keeps at most six overbooked or full offerings, overbooked first, and never
                // shows tight or free ones here.
                var occupancy = snapshot.Occupancy
                    .Where(r => r.State is "over" or "full")
                    .Take(6)
                    .ToList();

                return new OperationsHomeViewModel(
                    GetSchoolName(),
                    DateTime.Now,
                    role,
                    betreuungOnly,
                    canWrite,
                    displayName,
                    matchedTeacher is null ? null : DisplayTeacher(matchedTeacher),
                    matchedTeacher is not null,
                    kpis,
                    groups,
                    occupancy);
            },
            EmptyHome(role, displayName));
    }

    public Task<ChildSearchResultViewModel> SearchChildrenAsync(string query, string role, string displayName, CancellationToken cancellationToken)
    {
        return WithContext(
            async (ctx, today) =>
            {
                var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
                var betreuungOnly = string.Equals(role, DashboardRoles.Betreuung, StringComparison.OrdinalIgnoreCase);
                // Null means no restriction. For Betreuung the set holds the children of the
                // caller's own groups, or of all today's groups when none matched, so children
                // without an offering today never appear for that role.
                HashSet<int>? allowed = null;

                if (betreuungOnly)
                {
                    allowed = OwnStudentIds(snapshot, displayName);
                }

                // A null or blank query becomes empty, and an empty query lists every allowed
                // child instead of matching nothing.
                var q = (query ?? "").Trim();
                // Hits are ordered by class, last name and first name, then capped: 40 for the
                // unfiltered list, 80 for a real search. Children without a class sort by a null
                // class name.
                var hits = snapshot.Students
                    .Where(s => allowed is null || allowed.Contains(s.Id))
                    .Where(s => q.Length == 0 || MatchesSearch(s, q, snapshot))
                    .OrderBy(s => s.SchoolClass?.Name)
                    .ThenBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .Take(q.Length == 0 ? 40 : 80)
                    .Select(s => MapSearchHit(s, snapshot))
                    .ToList();

                return new ChildSearchResultViewModel(GetSchoolName(), DateTime.Now, q, betreuungOnly, hits);
            },
            new ChildSearchResultViewModel(GetSchoolName(), DateTime.Now, query ?? "", false, Array.Empty<ChildSearchHitViewModel>()));
    }

    public Task<ChildProfileViewModel?> GetChildAsync(
        int studentId,
        string role,
        string displayName,
        bool canSeeContacts,
        bool canEditPickup,
        bool canCancelDailySelection,
        CancellationToken cancellationToken)
    {
        return WithContext(
            async (ctx, today) =>
            {
                var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
                var betreuungOnly = string.Equals(role, DashboardRoles.Betreuung, StringComparison.OrdinalIgnoreCase);

                // The group check runs before the existence lookup. A Betreuung caller therefore
                // gets the explanatory placeholder profile even for an id that does not exist,
                // while other roles get null for it.
                if (betreuungOnly)
                {
                    var allowed = OwnStudentIds(snapshot, displayName);
                    if (!allowed.Contains(studentId))
                    {
                        return new ChildProfileViewModel(
                            GetSchoolName(),
                            DateTime.Now,
                            studentId,
                            "",
                            "",
                            null, null, false, false, false, null,
                            "offen",
                            "Nicht erfasst",
                            null,
                            null,
                            null,
                            Array.Empty<ChildOfferingViewModel>(),
                            Array.Empty<ChildOfferingViewModel>(),
                            Array.Empty<AttendancePickupContact>(),
                            false,
                            false,
                            null,
                            null,
                            "Dieses Kind gehört heute nicht zu Ihren Gruppen.",
                            null,
                            false);
                    }
                }

                var student = snapshot.Students.FirstOrDefault(s => s.Id == studentId);
                // Null tells the caller the child is unknown, or was filtered out of the snapshot
                // because its class is marked absent.
                if (student is null)
                {
                    return null;
                }

                snapshot.Attendance.TryGetValue(studentId, out var attendance);
                snapshot.Notes.TryGetValue(studentId, out var dayNote);
                snapshot.Pickups.TryGetValue(studentId, out var pickups);
                var (statusKey, statusLabel) = StatusOf(attendance);
                // The offerings the child attends today, after today's reassignments are applied.
                // An empty set on weekends or when nothing is booked.
                var todayIds = snapshot.StudentOfferingsToday.TryGetValue(studentId, out var onDay)
                    ? onDay
                    : new HashSet<int>();
                // The target offerings of today's reassignments for this child. They only flag
                // matching entries of the enrolled list below and add no new ones.
                var reassigned = snapshot.Reassignments
                    .Where(r => r.StudentId == studentId)
                    .Select(r => r.ToOfferingId)
                    .ToHashSet();

                // Built from the raw weekly participations, so an offering the child reaches only
                // through a reassignment today is not listed. An offering is flagged as today's
                // when it is in todayIds or its weekday is today's.
                var enrolled = snapshot.Participations
                    .Where(p => p.StudentId == studentId)
                    .Select(p => snapshot.Offerings.FirstOrDefault(o => o.Id == p.OfferingId))
                    .Where(o => o is not null)
                    .Select(o => MapChildOffering(o!, today, todayIds.Contains(o!.Id), reassigned.Contains(o.Id)))
                    .OrderBy(o => DayIndex(o.Day))
                    .ThenBy(o => LaufkarteTime.ParseStart(o.Time))
                    .ThenBy(o => o.Acronym)
                    .ToList();

                var planToday = enrolled.Where(o => o.IsToday).ToList();
                // The URL and QR image depend only on the stored code and the configured portal
                // address. The daily selection is fetched from the online portal on every profile
                // view.
                var (choiceUrl, choiceQrCodeBase64) = DailyChoice(student);
                var dailySelection = await TryGetTodayDailySelectionAsync(student, cancellationToken);

                // The parent e-mail is only included when canSeeContacts is set, but the
                // has-valid-mail flag is always filled. The cancel flag needs both the permission
                // and an existing selection.
                return new ChildProfileViewModel(
                    GetSchoolName(),
                    DateTime.Now,
                    student.Id,
                    StudentName(student),
                    student.SchoolClass?.Name ?? "-",
                    TrimToNull(student.AddInfo),
                    canSeeContacts ? TrimToNull(student.Email) : null,
                    ParentEmailHelper.HasAnyValid(student.Email),
                    !string.IsNullOrWhiteSpace(student.OnlineRegistrationCode),
                    student.IsBusChild,
                    TrimToNull(student.BusInfo),
                    statusKey,
                    statusLabel,
                    TrimToNull(attendance?.Reason),
                    TrimToNull(attendance?.EventTime),
                    TrimToNull(dayNote),
                    planToday,
                    enrolled,
                    pickups ?? Array.Empty<AttendancePickupContact>(),
                    canEditPickup,
                    canSeeContacts,
                    choiceUrl,
                    choiceQrCodeBase64,
                    null,
                    dailySelection,
                    canCancelDailySelection && dailySelection is not null);
            },
            null);
    }

    public Task<OperationResult> SavePickupAsync(PickupSaveRequest request, string recordedBy, CancellationToken cancellationToken)
    {
        return WithWrite(async ctx =>
        {
            // A name is required. Blank input is rejected before the database is touched.
            var name = (request.Name ?? "").Trim();
            if (name.Length == 0)
            {
                return new OperationResult(false, "Bitte einen Namen angeben.");
            }

            // A positive PickupId edits an existing row. Null, zero or a negative id inserts a new
            // contact for request.StudentId.
            if (request.PickupId.HasValue && request.PickupId.Value > 0)
            {
                var id = request.PickupId.Value;
                var row = await ctx.PickupAuthorizations.FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
                if (row is null)
                {
                    return new OperationResult(false, "Eintrag nicht gefunden.");
                }

                // The edit branch keeps the row's StudentId and stores null for blank optional
                // fields, while the insert branch below stores empty strings for them.
                row.Name = name;
                row.Relationship = TrimToNull(request.Relationship);
                row.Phone = TrimToNull(request.Phone);
                row.Note = TrimToNull(request.Note);
            }
            else
            {
                ctx.PickupAuthorizations.Add(new PickupAuthorization
                {
                    StudentId = request.StudentId,
                    Name = name,
                    Relationship = TrimToNull(request.Relationship) ?? "",
                    Phone = TrimToNull(request.Phone) ?? "",
                    Note = TrimToNull(request.Note) ?? ""
                });
            }

            // One SaveChanges covers both branches. A failure here is caught by WithWrite and
            // reported as a failed save.
            await ctx.SaveChangesAsync(cancellationToken);
            return new OperationResult(true, "Abholberechtigte Person gespeichert.");
        });
    }

    public Task<OperationResult> DeletePickupAsync(int pickupId, CancellationToken cancellationToken)
    {
        return WithWrite(async ctx =>
        {
            // Looks the contact up by id alone. An unknown id returns a failure message and
            // changes nothing.
            var row = await ctx.PickupAuthorizations.FirstOrDefaultAsync(p => p.Id == pickupId, cancellationToken);
            if (row is null)
            {
                return new OperationResult(false, "Eintrag nicht gefunden.");
            }

            ctx.PickupAuthorizations.Remove(row);
            await ctx.SaveChangesAsync(cancellationToken);
            return new OperationResult(true, "Abholberechtigte Person entfernt.");
        });
    }

    public Task<CancellationPageViewModel> GetCancellationPageAsync(CancellationToken cancellationToken)
    {
        return WithContext(
            async (ctx, today) =>
            {
                var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
                // Only the first AppSettings row is used. Null is passed on to the mailer check
                // and the test-mode flag then defaults to false.
                var settings = await ctx.AppSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
                var mailConfigured = _mailer.IsConfigured(settings);

                // Offers every offering of any weekday, ordered by the Day value then acronym.
                // Participant counts come from OfferingStudents, which already include today's
                // reassignments, and offerings left with no participants are dropped.
                var options = snapshot.Offerings
                    .OrderBy(o => o.Day)
                    .ThenBy(o => o.Acronym)
                    .Select(o =>
                    {
                        var ids = snapshot.OfferingStudents.TryGetValue(o.Id, out var setRow) ? setRow : [];
                        // Counts the offering's participants who have no valid parent address and
                        // can only be informed by phone.
                        var withoutMail = snapshot.Students.Count(s => ids.Contains(s.Id) && !ParentEmailHelper.HasAnyValid(s.Email));
                        return new CancellationOfferingOption(o.Id, OfferingLabel(o), ids.Count, withoutMail);
                    })
                    .Where(o => o.ParticipantCount > 0)
                    .ToList();

                return new CancellationPageViewModel(
                    GetSchoolName(),
                    DateTime.Now,
                    mailConfigured,
                    mailConfigured,
                    settings?.SmtpTestMode ?? false,
                    mailConfigured ? null : "E-Mail-Versand ist nicht eingerichtet. Sie können die Empfänger trotzdem prüfen und Eltern telefonisch informieren.",
                    options);
            },
            new CancellationPageViewModel(GetSchoolName(), DateTime.Now, false, false, false, "Datenbank nicht erreichbar.", Array.Empty<CancellationOfferingOption>()));
    }

    public Task<CancellationPreviewViewModel?> PreviewCancellationAsync(int offeringId, DateTime date, string? additionalInformation, CancellationToken cancellationToken)
    {
        return WithContext(
            async (ctx, today) =>
            {
                var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
                var offering = snapshot.Offerings.FirstOrDefault(o => o.Id == offeringId);
                if (offering is null)
                {
                    return null;
                }

                var settings = await ctx.AppSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
                // Uses the same reassignment-adjusted roster as the cancellation page. An offering
                // without participations gives an empty recipient list.
                var ids = snapshot.OfferingStudents.TryGetValue(offering.Id, out var setRow) ? setRow : [];
                var rows = snapshot.Students
                    .Where(s => ids.Contains(s.Id))
                    .OrderBy(s => s.SchoolClass?.Name)
                    .ThenBy(s => s.LastName)
                    .Select(s => new CancellationRecipientRow(
                        s.Id,
                        StudentName(s),
                        s.SchoolClass?.Name ?? "-",
                        TrimToNull(s.Email),
                        ParentEmailHelper.HasAnyValid(s.Email)))
                    .ToList();

                // Only the calendar date is kept, so a time part in the input changes neither the
                // check nor the e-mails.
                var localDate = date.Date;
                // For example, an offering planned for Day.MONDAY previewed for a Wednesday gets
                // the hint. A Saturday or Sunday never matches, since GetGtpDay returns null for
                // those days.
                var dateMatchesWeekday = MatchesOfferingDay(offering.Day, localDate);
                string? hint = null;
                if (!dateMatchesWeekday)
                {
                    hint = $"Hinweis: {OfferingLabel(offering)} findet laut Plan am {DayLabel(offering.Day)} statt.";
                }

                // The two counts split the rows: rows with a valid address will get mail, and the
                // others are skipped when sending.
                return new CancellationPreviewViewModel(
                    offering.Id,
                    OfferingLabel(offering),
                    localDate,
                    TrimToNull(additionalInformation),
                    dateMatchesWeekday,
                    hint,
                    _mailer.IsConfigured(settings),
                    settings?.SmtpTestMode ?? false,
                    settings?.SmtpBccEmail,
                    rows,
                    rows.Count(r => r.HasValidEmail),
                    rows.Count(r => !r.HasValidEmail));
            },
            null);
    }

    public async Task<CancellationSendResult> SendCancellationAsync(
        int offeringId,
        DateTime date,
        string? additionalInformation,
        string recordedBy,
        CancellationToken cancellationToken)
    {
        // The recipient list is taken from the preview, which reads in its own context. Because
        // the preview's fallback is null, an unreadable database also ends in the not-found
        // answer.
        var preview = await PreviewCancellationAsync(offeringId, date, additionalInformation, cancellationToken);
        if (preview is null)
        {
            return new CancellationSendResult(false, "Angebot nicht gefunden.", 0, 0, 0);
        }

        return await WithWrite(async ctx =>
        {
            var settings = await ctx.AppSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
            // Sending stops before any mail when there is no settings row or the mailer reports it
            // is not configured. The missing-address count is still passed back.
            if (settings is null || !_mailer.IsConfigured(settings))
            {
                return new CancellationSendResult(
                    false,
                    "E-Mail-Versand ist nicht eingerichtet. Bitte im Ganztagsplaner unter Administration die E-Mail-Einstellungen prüfen.",
                    0,
                    0,
                    preview.MissingEmailCount);
            }

            // FirstAsync throws if the offering was removed after the preview. WithWrite then
            // returns a failed result whose message starts with the send-failure text.
            var offering = await ctx.Offerings.AsNoTracking().FirstAsync(o => o.Id == offeringId, cancellationToken);
            // The configured pause is kept within 0 to 5000 ms. For example, 8000 becomes 5000 and
            // -200 becomes 0, which means no pause.
            var delayMs = Math.Clamp(settings.SmtpDelayBetweenEmails, 0, 5000);
            var sent = 0;
            var failed = 0;
            var skipped = 0;
            var extra = TrimToNull(additionalInformation) ?? "";

            foreach (var recipient in preview.Recipients)
            {
                // Children without a valid address only raise the skipped count. They get no log
                // entry and no pause.
                if (!recipient.HasValidEmail)
                {
                    skipped++;
                    continue;
                }

                var student = preview.Recipients.First(r => r.StudentId == recipient.StudentId);
                var to = _mailer.ResolveRecipients(settings, student.Email);
                // Both subject and body fill placeholders per child, so every mail carries its own
                // names and class.
                var subject = ReplacePlaceholders(settings.CancellationNoticeHeading, student, offering, date, extra);
                if (settings.SmtpTestMode)
                {
                    subject = "[TEST] " + subject;
                }

                var html = BuildCancellationHtml(settings, student, offering, date, extra, settings.SmtpTestMode);
                var (ok, error) = await _mailer.SendAsync(settings, to, subject, html, cancellationToken);

                // A successful send logs the resolved address list joined with "; ". A failed one
                // logs the child's stored address and the mailer's error text.
                if (ok)
                {
                    sent++;
                    ctx.EmailLogs.Add(new EmailLog
                    {
                        SentAt = DateTime.Now,
                        RecipientEmail = string.Join("; ", to),
                        RecipientName = student.StudentName,
                        Subject = subject,
                        EmailType = "CancellationNotice",
                        Success = true,
                        StudentId = student.StudentId,
                        TestMode = settings.SmtpTestMode
                    });
                }
                else
                {
                    failed++;
                    ctx.EmailLogs.Add(new EmailLog
                    {
                        SentAt = DateTime.Now,
                        RecipientEmail = student.Email ?? "",
                        RecipientName = student.StudentName,
                        Subject = subject,
                        EmailType = "CancellationNotice",
                        Success = false,
                        ErrorMessage = error,
                        StudentId = student.StudentId,
                        TestMode = settings.SmtpTestMode
                    });
                }

                // The pause follows every attempted mail, the last one too. For example, 3
                // attempts with 1000 ms add about 3 seconds.
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs, cancellationToken);
                }
            }

            // All log entries are saved together after the loop. A cancellation during the loop
            // propagates past WithWrite's catch, and the entries for mails already sent are then
            // not saved.
            await ctx.SaveChangesAsync(cancellationToken);

            var message = settings.SmtpTestMode
                ? $"Testmodus: {sent} Nachrichten an {settings.SmtpBccEmail}, {skipped} ohne Adresse, {failed} fehlgeschlagen."
                : $"{sent} E-Mails gesendet, {skipped} ohne Adresse, {failed} fehlgeschlagen.";

            // The result is successful only when nothing failed and at least one child was
            // handled. For example, 8 sent, 2 skipped and 0 failed is true. An empty list, or any
            // single failure, is false.
            return new CancellationSendResult(failed == 0 && sent + skipped > 0, message, sent, failed, skipped);
        });
    }

    public Task<ListsPageViewModel> GetListsAsync(string role, string displayName, CancellationToken cancellationToken)
    {
        return WithContext(
            async (ctx, today) =>
            {
                var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
                var betreuungOnly = string.Equals(role, DashboardRoles.Betreuung, StringComparison.OrdinalIgnoreCase);
                var groups = FilterGroups(snapshot.Groups, displayName, betreuungOnly);
                var sections = new List<ListSectionViewModel>();

                if (!betreuungOnly)
                {
                    // The kitchen list covers every lunch group today, without the role filter.
                    // Lunch groups with no participants were already dropped in the snapshot.
                    var mittag = snapshot.Groups
                        .Where(g => g.Type == "Mittagessen")
                        .Select(g => TableFromGroup(g, includeHint: true))
                        .ToList();
                    sections.Add(new ListSectionViewModel("mittag", "Mittag heute", "Für Küche und Mensa", mittag));

                    // Bus children come from all loaded students, not only today's participants.
                    // They are ordered by stop text, then last name, and "—" stands in for a
                    // missing stop.
                    var busRows = snapshot.Students
                        .Where(s => s.IsBusChild)
                        .OrderBy(s => s.BusInfo)
                        .ThenBy(s => s.LastName)
                        .Select(s => (IReadOnlyList<string>)
                        [
                            StudentName(s),
                            s.SchoolClass?.Name ?? "-",
                            s.BusInfo ?? "—"
                        ])
                        .ToList();

                    sections.Add(new ListSectionViewModel(
                        "bus",
                        "Buskinder",
                        $"{busRows.Count} Kinder",
                        [
                            new ListTableViewModel("Buskinder", $"{busRows.Count} Kinder", ["Kind", "Klasse", "Haltestelle"], busRows, "bus-kinder")
                        ]));
                }

                // The group lists follow the role filter, so Betreuung users see their own
                // non-lunch groups, or all of them when none matched their name.
                var others = groups
                    .Where(g => g.Type != "Mittagessen")
                    .Select(g => TableFromGroup(g, includeHint: true))
                    .ToList();
                sections.Add(new ListSectionViewModel(
                    "gruppen",
                    betreuungOnly ? "Meine Gruppen heute" : "Angebote heute",
                    "Teilnehmerlisten zum Ausdrucken",
                    others));

                return new ListsPageViewModel(GetSchoolName(), DateTime.Now, sections);
            },
            new ListsPageViewModel(GetSchoolName(), DateTime.Now, Array.Empty<ListSectionViewModel>()));
    }

    public Task<OccupancyPageViewModel> GetOccupancyAsync(CancellationToken cancellationToken)
    {
        return WithContext(
            async (ctx, today) =>
            {
                var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
                var rows = snapshot.Occupancy;
                // Tight and open rows count toward the total but have no count of their own. For
                // example, 10 rows with 1 over, 2 full and 4 free leave 3 that are tight or open.
                return new OccupancyPageViewModel(
                    GetSchoolName(),
                    DateTime.Now,
                    rows.Count,
                    rows.Count(r => r.State == "over"),
                    rows.Count(r => r.State == "full"),
                    rows.Count(r => r.State == "free"),
                    rows);
            },
            new OccupancyPageViewModel(GetSchoolName(), DateTime.Now, 0, 0, 0, 0, Array.Empty<OccupancyRowViewModel>()));
    }

    public Task<ReassignmentPageViewModel> GetReassignmentPageAsync(bool canWrite, CancellationToken cancellationToken)
    {
        return WithContext(
            async (ctx, today) =>
            {
                var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
                // Lists today's reassignments. A missing child shows as "#" plus its id, and a
                // missing offering shows as "?".
                var recent = snapshot.Reassignments
                    .Select(r =>
                    {
                        var student = snapshot.Students.FirstOrDefault(s => s.Id == r.StudentId);
                        var from = snapshot.Offerings.FirstOrDefault(o => o.Id == r.FromOfferingId);
                        var to = snapshot.Offerings.FirstOrDefault(o => o.Id == r.ToOfferingId);
                        return new ReassignmentRowViewModel(
                            r.Id,
                            r.StudentId,
                            student is null ? $"#{r.StudentId}" : StudentName(student),
                            student?.SchoolClass?.Name ?? "-",
                            from is null ? "?" : OfferingLabel(from),
                            to is null ? "?" : OfferingLabel(to),
                            r.RecordedBy);
                    })
                    .OrderBy(r => r.StudentName)
                    .ToList();

                // Targets come from today's groups only, so lunch groups without participants
                // cannot be chosen.
                var offeringOptions = snapshot.Groups
                    .Select(g => new ReassignmentOfferingOption(g.OfferingId, g.Acronym + " – " + g.Name))
                    .ToList();

                var students = snapshot.Students
                    .OrderBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .Select(s => MapSearchHit(s, snapshot))
                    .ToList();

                return new ReassignmentPageViewModel(
                    GetSchoolName(),
                    DateTime.Now,
                    canWrite,
                    canWrite ? null : "Umbuchungen sind nur mit Anmeldung und der Rolle Verwaltung oder Admin möglich.",
                    recent,
                    offeringOptions,
                    students);
            },
            new ReassignmentPageViewModel(
                GetSchoolName(),
                DateTime.Now,
                false,
                "Datenbank nicht erreichbar.",
                Array.Empty<ReassignmentRowViewModel>(),
                Array.Empty<ReassignmentOfferingOption>(),
                Array.Empty<ChildSearchHitViewModel>()));
    }

    public Task<OperationResult> ReassignTodayAsync(ReassignRequest request, string recordedBy, CancellationToken cancellationToken)
    {
        return WithWrite(async ctx =>
        {
            // Moving a child into the offering it already attends is rejected before any database
            // work.
            if (request.FromOfferingId == request.ToOfferingId)
            {
                return new OperationResult(false, "Bitte ein anderes Ziel-Angebot wählen.");
            }

            await EnsureDayReassignmentsTableAsync(ctx, cancellationToken);
            // The reassignment is always for the current day, and that date is also used for the
            // snapshot.
            var today = DateTime.Today;
            var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
            // The source offering must be in the child's reassignment-adjusted plan for today. On
            // weekends that plan is empty, so every request is rejected.
            if (!snapshot.StudentOfferingsToday.TryGetValue(request.StudentId, out var fromSet)
                || !fromSet.Contains(request.FromOfferingId))
            {
                return new OperationResult(false, "Bitte ein Angebot wählen, das das Kind heute auch besucht.");
            }

            // The unique index on student, date and source offering allows one row per
            // combination. An existing row is therefore updated instead of a second one being
            // inserted.
            var existing = await ctx.DayReassignments.FirstOrDefaultAsync(
                r => r.StudentId == request.StudentId
                    && r.Date == today
                    && r.FromOfferingId == request.FromOfferingId,
                cancellationToken);

            if (existing is not null)
            {
                existing.ToOfferingId = request.ToOfferingId;
                existing.RecordedBy = recordedBy;
                existing.RecordedAt = DateTime.Now;
            }
            else
            {
                ctx.DayReassignments.Add(new DayReassignment
                {
                    StudentId = request.StudentId,
                    Date = today,
                    FromOfferingId = request.FromOfferingId,
                    ToOfferingId = request.ToOfferingId,
                    RecordedBy = recordedBy,
                    RecordedAt = DateTime.Now
                });
            }

            await ctx.SaveChangesAsync(cancellationToken);
            return new OperationResult(true, "Umbuchung für heute gespeichert. Der Wochenplan bleibt unverändert.");
        });
    }

    public Task<OperationResult> ClearReassignmentAsync(int reassignmentId, CancellationToken cancellationToken)
    {
        return WithWrite(async ctx =>
        {
            // Removes a reassignment by id, from any date. The next snapshot then puts the child
            // back into the original roster.
            var row = await ctx.DayReassignments.FirstOrDefaultAsync(r => r.Id == reassignmentId, cancellationToken);
            if (row is null)
            {
                return new OperationResult(false, "Umbuchung nicht gefunden.");
            }

            ctx.DayReassignments.Remove(row);
            await ctx.SaveChangesAsync(cancellationToken);
            return new OperationResult(true, "Umbuchung zurückgenommen.");
        });
    }

    public Task<CodesHealthViewModel> GetCodesHealthAsync(CancellationToken cancellationToken)
    {
        return WithContext(
            async (ctx, today) =>
            {
                var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
                var rows = snapshot.Students.Select(s =>
                {
                    // A whitespace-only code counts as missing here, matching the profile's check.
                    var code = TrimToNull(s.OnlineRegistrationCode);
                    var hasEmail = ParentEmailHelper.HasAnyValid(s.Email);
                    return new CodesHealthRowViewModel(
                        s.Id,
                        StudentName(s),
                        s.SchoolClass?.Name ?? "-",
                        code is not null,
                        hasEmail,
                        code,
                        DailyChoiceUrl(s),
                        TrimToNull(s.Email));
                }).OrderBy(r => r.SchoolClass).ThenBy(r => r.StudentName).ToList();

                // onlyCode holds the children without a code and onlyEmail those without a valid
                // parent address. A child lacking both appears in both lists and in the separate
                // count.
                var onlyCode = rows.Where(r => !r.HasCode).ToList();
                var onlyEmail = rows.Where(r => !r.HasEmail).ToList();

                return new CodesHealthViewModel(
                    GetSchoolName(),
                    DateTime.Now,
                    rows.Count,
                    onlyCode.Count,
                    onlyEmail.Count,
                    rows.Count(r => !r.HasCode && !r.HasEmail),
                    onlyCode,
                    onlyEmail,
                    rows);
            },
            new CodesHealthViewModel(GetSchoolName(), DateTime.Now, 0, 0, 0, 0, Array.Empty<CodesHealthRowViewModel>(), Array.Empty<CodesHealthRowViewModel>(), Array.Empty<CodesHealthRowViewModel>()));
    }

    public Task<CourseHealthViewModel> GetCourseHealthAsync(CancellationToken cancellationToken)
    {
        return WithContext(
            async (ctx, today) =>
            {
                var snapshot = await LoadSnapshotAsync(ctx, today, cancellationToken);
                // Course records older than 28 days count as stale. For example, a last entry 30
                // days ago gives "stale", one 10 days ago gives "ok", and no entry at all gives
                // "never".
                var cutoff = DateTime.Today.AddDays(-28);
                // Participant numbers here come from the raw weekly participations, without
                // today's reassignments.
                var partCounts = snapshot.Participations.GroupBy(p => p.OfferingId).ToDictionary(g => g.Key, g => g.Count());
                var rows = snapshot.Offerings
                    .OrderBy(o => DayIndex(DayLabel(o.Day)))
                    .ThenBy(o => o.Acronym)
                    .Select(o =>
                    {
                        var last = snapshot.CourseLast.TryGetValue(o.Id, out var lastRow) ? lastRow : null;
                        var count = snapshot.CourseCounts.TryGetValue(o.Id, out var countRow) ? countRow : 0;
                        var state = last is null ? "never" : last < cutoff ? "stale" : "ok";
                        var label = string.IsNullOrWhiteSpace(o.Name) ? o.Acronym : o.Name;
                        var day = DayLabel(o.Day);
                        // The day suffix is left out when the day has no label, so a Monday AG
                        // reads "AG – Name (Montag)".
                        var display = string.IsNullOrWhiteSpace(day)
                            ? $"{o.Acronym} – {label}"
                            : $"{o.Acronym} – {label} ({day})";
                        return new CourseHealthRowViewModel(
                            o.Id,
                            display,
                            DisplayTeacher(o.Teacher),
                            partCounts.GetValueOrDefault(o.Id),
                            count,
                            last,
                            state);
                    })
                    .ToList();

                return new CourseHealthViewModel(
                    GetSchoolName(),
                    DateTime.Now,
                    rows.Count,
                    rows.Count(r => r.State == "stale"),
                    rows.Count(r => r.State == "never"),
                    rows);
            },
            new CourseHealthViewModel(GetSchoolName(), DateTime.Now, 0, 0, 0, Array.Empty<CourseHealthRowViewModel>()));
    }

    /// <summary>
    /// Runs a read inside the configured database identity and passes DateTime.Today to the action
    /// as today. The fallback is built by the caller before this runs, so it is returned as is when
    /// the file is missing or any error other than cancellation occurs.
    /// </summary>
    private async Task<T> WithContext<T>(Func<ApplicationDbContext, DateTime, Task<T>> action, T fallback)
    {
        var options = _options.CurrentValue;
        var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

        try
        {
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(
                options,
                databasePath,
                async () =>
                {
                    // A missing or unset database file returns the fallback without a log entry.
                    // Only exceptions are logged.
                    if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                    {
                        return fallback;
                    }

                    await using var ctx = CreateContext(databasePath);
                    // The DayReassignments table is created if needed before every read, because
                    // LoadSnapshotAsync queries it.
                    await EnsureDayReassignmentsTableAsync(ctx, CancellationToken.None);
                    return await action(ctx, DateTime.Today);
                });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Organisation: Lesen fehlgeschlagen.");
            return fallback;
        }
    }

    /// <summary>
    /// Runs a write the same way as WithContext, but failure results depend on the result type.
    /// OperationResult and CancellationSendResult get ready failure messages, and any other type
    /// gets an exception.
    /// </summary>
    private async Task<T> WithWrite<T>(Func<ApplicationDbContext, Task<T>> action) where T : class
    {
        var options = _options.CurrentValue;
        var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

        try
        {
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(
                options,
                databasePath,
                async () =>
                {
                    if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                    {
                        // A missing database gives a failure result of the matching type.
                        if (typeof(T) == typeof(OperationResult))
                        {
                            return (T)(object)new OperationResult(false, "Datenbank nicht erreichbar.");
                        }

                        if (typeof(T) == typeof(CancellationSendResult))
                        {
                            return (T)(object)new CancellationSendResult(false, "Datenbank nicht erreichbar.", 0, 0, 0);
                        }

                        // This exception is caught by the handler below and thrown again for other
                        // result types.
                        throw new InvalidOperationException("Datenbank nicht erreichbar.");
                    }

                    await using var ctx = CreateContext(databasePath);
                    await EnsureDayReassignmentsTableAsync(ctx, CancellationToken.None);
                    return await action(ctx);
                });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Organisation: Schreiben fehlgeschlagen.");
            if (typeof(T) == typeof(OperationResult))
            {
                return (T)(object)new OperationResult(false, "Speichern fehlgeschlagen. Bitte erneut versuchen.");
            }

            if (typeof(T) == typeof(CancellationSendResult))
            {
                // The send failure carries the exception message to the user, so a missing
                // offering or an SMTP error becomes visible in the result.
                return (T)(object)new CancellationSendResult(false, "Versand fehlgeschlagen: " + ex.Message, 0, 0, 0);
            }

            throw;
        }
    }

    /// <summary>
    /// Loads all students, offerings, participations and teachers for one request. It adds today's
    /// attendance, pickups, notes, reassignments and course statistics, then derives rosters,
    /// groups and occupancy from them. Each optional table is read in its own try block, so a
    /// missing table leaves that part empty instead of failing the page.
    /// </summary>
    private async Task<Snapshot> LoadSnapshotAsync(ApplicationDbContext ctx, DateTime today, CancellationToken cancellationToken)
    {
        // Saturday and Sunday give null, which leaves no offerings for today, so there are no
        // groups, occupancy rows or daily plans.
        var gtpDay = GetGtpDay(today);
        // Children in a class marked absent are left out everywhere. Children without a class are
        // kept.
        var students = await ctx.Students
            .AsNoTracking()
            .IgnoreAutoIncludes()
            .Include(s => s.SchoolClass)
            .Where(s => s.SchoolClass == null || !s.SchoolClass.Absent)
            .ToListAsync(cancellationToken);

        var offerings = await ctx.Offerings
            .AsNoTracking()
            .IgnoreAutoIncludes()
            .Include(o => o.Teacher)
            .ToListAsync(cancellationToken);

        var participations = await ctx.Participations
            .AsNoTracking()
            .IgnoreAutoIncludes()
            .ToListAsync(cancellationToken);

        var teachers = await ctx.Teachers
            .AsNoTracking()
            .IgnoreAutoIncludes()
            .ToListAsync(cancellationToken);

        // Starts empty, so a missing attendance table leaves every child as not recorded.
        Dictionary<int, AttendanceEntry> attendance = new();
        try
        {
            var entries = await ctx.AttendanceEntries
                .AsNoTracking()
                .IgnoreAutoIncludes()
                .Where(e => e.Date == today)
                .ToListAsync(cancellationToken);

            // With several entries for one child today, the one with the latest RecordedAt wins.
            // For example, present at 08:00 and then picked up at 15:00 gives picked up.
            attendance = entries
                .GroupBy(e => e.StudentId)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(e => e.RecordedAt).First());
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Anwesenheitstabelle nicht lesbar.");
        }

        var pickups = await LoadPickupsAsync(ctx, cancellationToken);
        var notes = await LoadNotesAsync(ctx, today, cancellationToken);
        var reassignments = await LoadReassignmentsAsync(ctx, today, cancellationToken);
        var (courseLast, courseCounts) = await LoadCourseStatsAsync(ctx, cancellationToken);

        // Maps each offering id to its participants' ids. Only offerings with participations get
        // an entry at first.
        var offeringStudents = participations
            .GroupBy(p => p.OfferingId)
            .ToDictionary(g => g.Key, g => g.Select(p => p.StudentId).ToHashSet());

        // Applies today's reassignments to the rosters. For example, child 7 moved from offering 3
        // to offering 5 is removed from 3 and added to 5. A target without an entry gets a new
        // set.
        foreach (var re in reassignments)
        {
            if (offeringStudents.TryGetValue(re.FromOfferingId, out var fromSet))
            {
                fromSet.Remove(re.StudentId);
            }

            if (!offeringStudents.TryGetValue(re.ToOfferingId, out var toSet))
            {
                toSet = [];
                offeringStudents[re.ToOfferingId] = toSet;
            }

            toSet.Add(re.StudentId);
        }

        // The inverse view for today only: for each child, the ids of today's offerings whose
        // adjusted roster contains that child.
        var studentOfferingsToday = new Dictionary<int, HashSet<int>>();
        if (gtpDay.HasValue)
        {
            foreach (var offering in offerings.Where(o => o.Day == gtpDay.Value))
            {
                if (!offeringStudents.TryGetValue(offering.Id, out var ids))
                {
                    continue;
                }

                foreach (var sid in ids)
                {
                    if (!studentOfferingsToday.TryGetValue(sid, out var set))
                    {
                        set = [];
                        studentOfferingsToday[sid] = set;
                    }

                    set.Add(offering.Id);
                }
            }
        }

        var todayOfferings = gtpDay.HasValue
            ? offerings.Where(o => o.Day == gtpDay.Value).ToList()
            : new List<Offering>();

        // Lunch groups only stay when they have participants, while other groups stay even when
        // empty. Groups are ordered Betreuung, Mittagessen, Lernzeit, then the rest, by the label
        // text OfferingTypeLabel produces.
        var groups = todayOfferings
            .Select(o => MapGroup(o, offeringStudents, students, attendance))
            .Where(g => g.Participants > 0 || g.Type != "Mittagessen")
            .OrderBy(g => TypeOrder(g.Type))
            .ThenBy(g => g.Acronym)
            .ToList();

        var occupancy = todayOfferings
            .Select(o =>
            {
                // Occupancy uses the adjusted roster size, so a reassignment can push an offering
                // over its limit.
                var participants = offeringStudents.TryGetValue(o.Id, out var set) ? set.Count : 0;
                var max = o.MaxParticipants;
                string state;
                // A positive limit gives one of four states. With a limit of 20: 21 or more is
                // over, 20 is full, 17 to 19 is tight because 17 ≥ 20 × 0.85, and 16 or fewer is
                // free. A limit of zero or less means open.
                if (max > 0)
                {
                    if (participants > max)
                    {
                        state = "over";
                    }
                    else if (participants == max)
                    {
                        state = "full";
                    }
                    else if (participants >= max * 0.85m)
                    {
                        state = "tight";
                    }
                    else
                    {
                        state = "free";
                    }
                }
                else
                {
                    state = "open";
                }

                var label = state switch
                {
                    "over" => "Überbucht",
                    "full" => "Voll",
                    "tight" => "Fast voll",
                    "free" => "Frei",
                    _ => "Ohne Limit"
                };

                return new OccupancyRowViewModel(
                    o.Id,
                    o.Acronym,
                    string.IsNullOrWhiteSpace(o.Name) ? o.Acronym : o.Name,
                    OfferingTypeLabel(o.OfferingType),
                    DisplayTeacher(o.Teacher),
                    o.Room ?? "—",
                    participants,
                    max,
                    state,
                    label);
            })
            .OrderBy(r => r.State == "over" ? 0 : r.State == "full" ? 1 : r.State == "tight" ? 2 : 3)
            .ThenBy(r => r.Acronym)
            .ToList();

        return new Snapshot(
            students,
            offerings,
            participations,
            teachers,
            attendance,
            pickups,
            notes,
            reassignments,
            offeringStudents,
            studentOfferingsToday,
            groups,
            occupancy,
            courseLast,
            courseCounts);
    }

    private GroupCardViewModel MapGroup(
        Offering offering,
        Dictionary<int, HashSet<int>> offeringStudents,
        List<Student> students,
        Dictionary<int, AttendanceEntry> attendance)
    {
        // An offering without a roster entry gets an empty set, so the card shows zero children.
        offeringStudents.TryGetValue(offering.Id, out var ids);
        ids ??= [];

        var children = students
            .Where(s => ids.Contains(s.Id))
            .OrderBy(s => s.LastName)
            .ThenBy(s => s.FirstName)
            .Select(s =>
            {
                attendance.TryGetValue(s.Id, out var entry);
                var (statusKey, statusLabel) = StatusOf(entry);
                return new GroupParticipantViewModel(
                    s.Id,
                    StudentName(s),
                    s.SchoolClass?.Name ?? "-",
                    statusKey,
                    statusLabel,
                    !string.IsNullOrWhiteSpace(s.AddInfo),
                    s.IsBusChild);
            })
            .ToList();

        return new GroupCardViewModel(
            offering.Id,
            offering.Acronym,
            string.IsNullOrWhiteSpace(offering.Name) ? offering.Acronym : offering.Name,
            OfferingTypeLabel(offering.OfferingType),
            OfferingTime(offering.OfferingType),
            string.IsNullOrWhiteSpace(offering.Room) ? "—" : offering.Room,
            DisplayTeacher(offering.Teacher),
            children.Count,
            offering.MaxParticipants,
            children.Count(c => c.StatusKey is "anwesend" or "abgeholt"),
            children.Count(c => c.StatusKey == "offen"),
            children);
    }

    /// <summary>
    /// For Betreuung, keeps the groups whose teacher matches the display name. When none match, all
    /// groups are returned, so an unmatched name sees everything rather than nothing.
    /// </summary>
    private IReadOnlyList<GroupCardViewModel> FilterGroups(IReadOnlyList<GroupCardViewModel> groups, string displayName, bool betreuungOnly)
    {
        if (!betreuungOnly)
        {
            return groups;
        }

        var own = groups.Where(g => GroupMatchesTeacher(g.Teacher, displayName)).ToList();
        return own.Count > 0 ? own : groups;
    }

    /// <summary>
    /// Uses the same match and the same fallback as FilterGroups on the snapshot's groups. The
    /// result is the ids of the children in those groups.
    /// </summary>
    private static HashSet<int> OwnStudentIds(Snapshot snapshot, string displayName)
    {
        var own = snapshot.Groups.Where(g => GroupMatchesTeacher(g.Teacher, displayName)).ToList();
        var source = own.Count > 0 ? own : snapshot.Groups;
        return source.SelectMany(g => g.Children.Select(c => c.StudentId)).ToHashSet();
    }

    /// <summary>
    /// Matches by substring in either direction, ignoring case under the current culture. For
    /// example, the display name "Anna" matches the teacher "Anna Beispiel". The "—" placeholder
    /// from DisplayTeacher never matches.
    /// </summary>
    private static bool GroupMatchesTeacher(string teacher, string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(teacher) || teacher == "—")
        {
            return false;
        }

        return teacher.Contains(displayName.Trim(), StringComparison.CurrentCultureIgnoreCase)
            || displayName.Contains(teacher, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Checks Name and FullName each way, ignoring case, after trimming the display name. Blank
    /// teacher fields are skipped, and a blank display name never matches.
    /// </summary>
    private static bool TeacherMatches(Teacher teacher, string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return false;
        }

        var wanted = displayName.Trim();
        if ((!string.IsNullOrWhiteSpace(teacher.Name)
                && teacher.Name.Contains(wanted, StringComparison.CurrentCultureIgnoreCase))
            || (!string.IsNullOrWhiteSpace(teacher.FullName)
                && teacher.FullName.Contains(wanted, StringComparison.CurrentCultureIgnoreCase))
            || (!string.IsNullOrWhiteSpace(teacher.Name)
                && wanted.Contains(teacher.Name, StringComparison.CurrentCultureIgnoreCase))
            || (!string.IsNullOrWhiteSpace(teacher.FullName)
                && wanted.Contains(teacher.FullName, StringComparison.CurrentCultureIgnoreCase)))
        {
            return true;
        }

        return false;
    }

    private OperationsKpiViewModel BuildKpis(Snapshot snapshot)
    {
        // Each status is counted once per child, since Attendance holds only the latest entry per
        // child.
        var present = snapshot.Attendance.Values.Count(e => e.Status == AttendanceStatus.PRESENT);
        var absent = snapshot.Attendance.Values.Count(e => e.Status == AttendanceStatus.ABSENT);
        var fetched = snapshot.Attendance.Values.Count(e => e.Status == AttendanceStatus.PICKED_UP);
        // Children with no entry today. Attendance may hold entries for children filtered out of
        // Students, so the difference is kept at zero or above.
        var pending = Math.Max(0, snapshot.Students.Count - snapshot.Attendance.Count);
        var withoutMail = snapshot.Students.Count(s => !ParentEmailHelper.HasAnyValid(s.Email));
        // Counts today's groups whose course record is missing or older than 28 days, the same
        // rule the course overview uses.
        var coursesStale = snapshot.Groups.Count(g =>
        {
            var last = snapshot.CourseLast.TryGetValue(g.OfferingId, out var row) ? row : null;
            return last is null || last < DateTime.Today.AddDays(-28);
        });
        var over = snapshot.Occupancy.Count(r => r.State == "over");

        return new OperationsKpiViewModel(
            present,
            absent,
            fetched,
            pending,
            0,
            over,
            withoutMail,
            coursesStale);
    }

    private ChildSearchHitViewModel MapSearchHit(Student student, Snapshot snapshot)
    {
        snapshot.Attendance.TryGetValue(student.Id, out var attendance);
        var (statusKey, statusLabel) = StatusOf(attendance);

        // The ids are copied into a list so the model keeps today's offering ids. The acronym text
        // follows the order of the loaded offerings, with "—" when there are none.
        var offeringIds = snapshot.StudentOfferingsToday.TryGetValue(student.Id, out var ids)
            ? ids.ToList()
            : new List<int>();

        var labels = offeringIds.Count > 0
            ? string.Join(", ", snapshot.Offerings
                .Where(o => offeringIds.Contains(o.Id))
                .Select(o => o.Acronym))
            : "—";

        return new ChildSearchHitViewModel(
            student.Id,
            StudentName(student),
            student.SchoolClass?.Name ?? "-",
            labels,
            statusLabel,
            statusKey,
            !string.IsNullOrWhiteSpace(student.AddInfo),
            student.IsBusChild,
            offeringIds);
    }

    private static bool MatchesSearch(Student student, string query, Snapshot snapshot)
    {
        // Searches one joined text of first name, last name, class, additional info and bus info,
        // with null parts left empty. A query can therefore also match across a field boundary,
        // such as the end of the last name plus the class.
        var name = $"{student.FirstName} {student.LastName} {student.SchoolClass?.Name} {student.AddInfo} {student.BusInfo}";
        if (name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }

        // Without an offering today, only the name text can match. Otherwise the acronym and name
        // of today's offerings are searched as well.
        if (!snapshot.StudentOfferingsToday.TryGetValue(student.Id, out var ids))
        {
            return false;
        }

        return snapshot.Offerings.Any(o => ids.Contains(o.Id)
            && ($"{o.Acronym} {o.Name}").Contains(query, StringComparison.CurrentCultureIgnoreCase));
    }

    private ChildOfferingViewModel MapChildOffering(Offering offering, DateTime today, bool isToday, bool reassigned)
    {
        // The day shown is the planned weekday. The entry counts as today's when it is in the
        // child's adjusted plan or when its weekday is today.
        return new ChildOfferingViewModel(
            offering.Id,
            offering.Acronym,
            string.IsNullOrWhiteSpace(offering.Name) ? offering.Acronym : offering.Name,
            OfferingTypeLabel(offering.OfferingType),
            DayLabel(offering.Day),
            DisplayTeacher(offering.Teacher),
            offering.Room ?? "—",
            OfferingTime(offering.OfferingType),
            isToday || MatchesOfferingDay(offering.Day, today),
            reassigned);
    }

    /// <summary>Die heute für das Kind gespeicherte Tageswahl im Ganztags-Portal (Eltern-App), falls eine vorliegt.</summary>
    private async Task<ChildDailySelectionViewModel?> TryGetTodayDailySelectionAsync(Student student, CancellationToken cancellationToken)
    {
        // Codes are compared after normalizing, so spacing and case differences between the local
        // record and the portal do not matter.
        var code = NormalizeStudentCode(student.OnlineRegistrationCode);
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        try
        {
            // An unreachable portal simply means no selection is shown. The profile still loads.
            if (!await _onlineParentAppClient.IsAvailableAsync(cancellationToken))
            {
                return null;
            }

            // This code takes the first selection whose code matches from whatever the portal
            // returns. It applies no date filter of its own.
            var selections = await _onlineParentAppClient.GetDailySelectionsAsync(cancellationToken);
            var match = selections.FirstOrDefault(s =>
                string.Equals(NormalizeStudentCode(s.StudentCode), code, StringComparison.Ordinal));
            if (match is null)
            {
                return null;
            }

            var offerings = await _onlineParentAppClient.GetAdHocOfferingsWithStatsAsync(cancellationToken);
            var offering = offerings.FirstOrDefault(o => o.ExternalId == match.OfferingExternalId);
            // A selection whose offering is not in the portal's list still shows, with "–" as
            // acronym and "—" for time, room and teacher.
            var acronym = string.IsNullOrWhiteSpace(offering?.Acronym) ? "–" : offering.Acronym;
            var name = string.IsNullOrWhiteSpace(offering?.Name) ? acronym : offering.Name;
            // Combines the times that exist. "14:30" and "15:30" give "14:30 – 15:30", only an end
            // of "15:30" gives "bis 15:30", only a start gives that start, and neither gives "—".
            var time = offering is null
                ? "—"
                : !string.IsNullOrWhiteSpace(offering.StartTime) || !string.IsNullOrWhiteSpace(offering.EndTime)
                    ? !string.IsNullOrWhiteSpace(offering.EndTime)
                        ? !string.IsNullOrWhiteSpace(offering.StartTime) ? $"{offering.StartTime} – {offering.EndTime}" : $"bis {offering.EndTime}"
                        : offering.StartTime ?? "—"
                    : "—";
            var room = string.IsNullOrWhiteSpace(offering?.Room) ? "—" : offering.Room!;
            var teacher = string.IsNullOrWhiteSpace(offering?.TeacherName) ? "—" : offering.TeacherName!;

            return new ChildDailySelectionViewModel(
                acronym,
                name,
                time,
                room,
                teacher,
                match.SelectedAt == default ? null : match.SelectedAt,
                match.StudentCode);
        }
        catch (Exception ex)
        {
            // Any error from the portal or the mapping is logged as a warning and hides the
            // selection, so the profile still loads.
            _logger.LogWarning(ex, "Heutige Tageswahl für Kind {StudentId} konnte nicht geladen werden.", student.Id);
            return null;
        }
    }

    /// <summary>
    /// Removes spaces, trims and uppercases. For example, " ab 12 " becomes "AB12", and null
    /// becomes an empty string.
    /// </summary>
    private static string NormalizeStudentCode(string? code) => (code ?? "").Replace(" ", "").Trim().ToUpperInvariant();

    /// <summary>
    /// Builds the link from the base address with trailing slashes removed, plus "/tageswahl?code="
    /// and the escaped, uppercased code. The class id is appended as "&amp;classId=5" only when it
    /// is positive. A missing code or base address gives null.
    /// </summary>
    private string? DailyChoiceUrl(Student student)
    {
        var code = student.OnlineRegistrationCode?.Trim();
        var baseUrl = _options.CurrentValue.OnlineParentAppUrl?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        var url = $"{baseUrl}/tageswahl?code={Uri.EscapeDataString(code.ToUpperInvariant())}";
        if (student.SchoolClassId > 0)
        {
            url += $"&classId={student.SchoolClassId}";
        }

        return url;
    }

    /// <summary>
    /// Renders the link as a PNG QR code at medium error correction and 4 pixels per module,
    /// returned as Base64. If rendering fails, the link is still returned without an image.
    /// </summary>
    private (string? url, string? qrCodeBase64) DailyChoice(Student student)
    {
        var url = DailyChoiceUrl(student);
        if (url is null)
        {
            return (null, null);
        }

        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            var bytes = png.GetGraphic(4);
            return (url, Convert.ToBase64String(bytes));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "QR-Code für die Tageswahl konnte nicht erzeugt werden.");
            return (url, null);
        }
    }

    private static ListTableViewModel TableFromGroup(GroupCardViewModel group, bool includeHint)
    {
        var headers = includeHint
            ? (IReadOnlyList<string>)["Kind", "Klasse", "Status", "Hinweis"]
            : (IReadOnlyList<string>)["Kind", "Klasse", "Status"];

        // The hint column prefers the stored-info flag over the bus flag. A child with both shows
        // "Hinweis hinterlegt".
        var rows = group.Children
            .Select(c => includeHint
                ? (IReadOnlyList<string>)[
                    c.StudentName,
                    c.SchoolClass,
                    c.StatusLabel,
                    c.HasAllergyHint ? "Hinweis hinterlegt" : (c.IsBusChild ? "Buskind" : "—")
                ]
                : (IReadOnlyList<string>)[c.StudentName, c.SchoolClass, c.StatusLabel])
            .ToList();

        // The last argument builds a stable anchor such as "gruppe-12" from the offering id.
        return new ListTableViewModel(
            group.Acronym + " – " + group.Name,
            $"{group.Time} · {group.Room} · {group.Teacher} · {group.Participants} Kinder",
            headers,
            rows,
            "gruppe-" + group.OfferingId);
    }

    /// <summary>
    /// A missing entry, or any status other than the three handled, is reported as open with the
    /// "Nicht erfasst" label.
    /// </summary>
    private static (string Key, string Label) StatusOf(AttendanceEntry? entry)
    {
        return entry?.Status switch
        {
            AttendanceStatus.PRESENT => ("anwesend", "Anwesend"),
            AttendanceStatus.ABSENT => ("abwesend", "Abwesend"),
            AttendanceStatus.PICKED_UP => ("abgeholt", "Abgeholt"),
            _ => ("offen", "Nicht erfasst")
        };
    }

    /// <summary>
    /// Groups all pickup contacts by child. If the table cannot be read, an empty map is returned,
    /// so profiles show no contacts.
    /// </summary>
    private static async Task<Dictionary<int, IReadOnlyList<AttendancePickupContact>>> LoadPickupsAsync(ApplicationDbContext ctx, CancellationToken cancellationToken)
    {
        try
        {
            var rows = await ctx.PickupAuthorizations
                .AsNoTracking()
                .IgnoreAutoIncludes()
                .ToListAsync(cancellationToken);

            return rows
                .GroupBy(p => p.StudentId)
                .ToDictionary(
                    g => g.Key,
                    g => (IReadOnlyList<AttendancePickupContact>)g
                        .Select(p => new AttendancePickupContact(
                            p.Name,
                            TrimToNull(p.Relationship),
                            TrimToNull(p.Phone),
                            TrimToNull(p.Note)))
                        .ToList());
        }
        catch
        {
            return new Dictionary<int, IReadOnlyList<AttendancePickupContact>>();
        }
    }

    /// <summary>
    /// Reads today's notes with raw SQL. The LIKE pattern "yyyy-MM-dd%" also matches dates stored
    /// with a time part. With several notes for one child, the last row read wins. Any error gives
    /// an empty map.
    /// </summary>
    private static async Task<Dictionary<int, string>> LoadNotesAsync(ApplicationDbContext ctx, DateTime today, CancellationToken cancellationToken)
    {
        try
        {
            var connection = ctx.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open)
            {
                // Opens the shared connection only when it is closed, so the context's own
                // connection is reused for the raw command.
                await connection.OpenAsync(cancellationToken);
            }

            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT StudentId, Note FROM AttendanceDayNotes WHERE Date LIKE $today";
            var p = command.CreateParameter();
            p.ParameterName = "$today";
            p.Value = today.ToString("yyyy-MM-dd") + "%";
            command.Parameters.Add(p);

            var map = new Dictionary<int, string>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                map[reader.GetInt32(0)] = reader.GetString(1);
            }

            return map;
        }
        catch
        {
            return new Dictionary<int, string>();
        }
    }

    /// <summary>
    /// Only today's rows are read. A read error is logged at debug level and leaves the list empty,
    /// so the rosters stay as planned.
    /// </summary>
    private async Task<List<DayReassignment>> LoadReassignmentsAsync(ApplicationDbContext ctx, DateTime today, CancellationToken cancellationToken)
    {
        try
        {
            return await ctx.DayReassignments
                .AsNoTracking()
                .IgnoreAutoIncludes()
                .Where(r => r.Date == today)
                .ToListAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "DayReassignments nicht lesbar.");
            return [];
        }
    }

    /// <summary>
    /// Computes, per offering, the date of the newest course record and the number of records. A
    /// read error gives empty maps, which makes every course count as never recorded.
    /// </summary>
    private static async Task<(Dictionary<int, DateTime?> last, Dictionary<int, int> counts)> LoadCourseStatsAsync(
        ApplicationDbContext ctx,
        CancellationToken cancellationToken)
    {
        try
        {
            var rows = await ctx.CourseRecords
                .AsNoTracking()
                .IgnoreAutoIncludes()
                .ToListAsync(cancellationToken);

            var last = rows
                .GroupBy(r => r.OfferingId)
                .ToDictionary(g => g.Key, g => (DateTime?)g.Max(x => x.Date));
            var counts = rows
                .GroupBy(r => r.OfferingId)
                .ToDictionary(g => g.Key, g => g.Count());

            return (last, counts);
        }
        catch
        {
            return (new Dictionary<int, DateTime?>(), new Dictionary<int, int>());
        }
    }

    /// <summary>
    /// The CREATE statements use IF NOT EXISTS, so they can run before every read and write. The
    /// unique index on student, date and source offering is what ReassignTodayAsync relies on to
    /// update instead of duplicate.
    /// </summary>
    private static async Task EnsureDayReassignmentsTableAsync(ApplicationDbContext ctx, CancellationToken cancellationToken)
    {
        const string sql = """
            CREATE TABLE IF NOT EXISTS DayReassignments (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                StudentId INTEGER NOT NULL,
                Date TEXT NOT NULL,
                FromOfferingId INTEGER NOT NULL,
                ToOfferingId INTEGER NOT NULL,
                RecordedBy TEXT NOT NULL,
                RecordedAt TEXT NOT NULL,
                RowVersion INTEGER DEFAULT 1,
                FOREIGN KEY (StudentId) REFERENCES Students(Id) ON DELETE CASCADE,
                FOREIGN KEY (FromOfferingId) REFERENCES Offerings(Id) ON DELETE CASCADE,
                FOREIGN KEY (ToOfferingId) REFERENCES Offerings(Id) ON DELETE CASCADE
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_DayReassignments_StudentId_Date_FromOfferingId
            ON DayReassignments (StudentId, Date, FromOfferingId);
            """;
        var connection = ctx.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Each call gets its own context on the configured file. The callers dispose it with await
    /// using.
    /// </summary>
    private static ApplicationDbContext CreateContext(string databasePath)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ApplicationDbContext>();
        optionsBuilder.UseSqlite(DashboardDatabaseAccess.BuildConnectionString(databasePath));
        return new ApplicationDbContext(optionsBuilder.Options);
    }

    /// <summary>
    /// The fallback start page keeps the role flags that GetHomeAsync would compute, but has no
    /// teacher, zero figures and no groups.
    /// </summary>
    private OperationsHomeViewModel EmptyHome(string role, string displayName) =>
        new(
            GetSchoolName(),
            DateTime.Now,
            role,
            string.Equals(role, DashboardRoles.Betreuung, StringComparison.OrdinalIgnoreCase),
            string.Equals(role, DashboardRoles.Admin, StringComparison.OrdinalIgnoreCase) || string.Equals(role, DashboardRoles.Verwaltung, StringComparison.OrdinalIgnoreCase),
            displayName,
            null,
            false,
            new OperationsKpiViewModel(0, 0, 0, 0, 0, 0, 0, 0),
            Array.Empty<GroupCardViewModel>(),
            Array.Empty<OccupancyRowViewModel>());

    /// <summary>
    /// Falls back to the generic product name when no license owner is set.
    /// </summary>
    private string GetSchoolName() => _licenseApiKeyService.GetLicenseOwner() ?? "Ganztagsplaner";

    /// <summary>
    /// Trimming keeps a single name clean when the other part is empty.
    /// </summary>
    private static string StudentName(Student s) => $"{s.FirstName} {s.LastName}".Trim();

    /// <summary>
    /// Prefers the full name and falls back to the short Name. A missing teacher shows as "—",
    /// which GroupMatchesTeacher treats as no teacher.
    /// </summary>
    private static string DisplayTeacher(Teacher? teacher)
    {
        if (teacher is null)
        {
            return "—";
        }

        if (!string.IsNullOrWhiteSpace(teacher.FullName))
        {
            return teacher.FullName;
        }

        return teacher.Name;
    }

    /// <summary>
    /// For example, acronym "AG1" with the name "Chor" on Day.MONDAY gives "AG1 – Chor (Montag)". A
    /// day outside Monday to Friday leaves empty parentheses.
    /// </summary>
    private static string OfferingLabel(Offering o)
    {
        var title = string.IsNullOrWhiteSpace(o.Name) ? o.Acronym : $"{o.Acronym} – {o.Name}";
        var day = DayLabel(o.Day);
        return $"{title} ({day})";
    }

    private static string OfferingTypeLabel(OfferingType type) => type switch
    {
        OfferingType.GROUP_UNTIL_13 => "Betreuung",
        OfferingType.LUNCH => "Mittagessen",
        OfferingType.LEARN_TIME => "Lernzeit",
        OfferingType.AG => "AG",
        _ => type.ToString()
    };

    /// <summary>
    /// Times come from the offering type alone, not from stored data. Unknown types give an empty
    /// string.
    /// </summary>
    private static string OfferingTime(OfferingType type) => type switch
    {
        OfferingType.GROUP_UNTIL_13 => "12:15 – 13:00",
        OfferingType.LUNCH => "13:00 – 13:45",
        OfferingType.LEARN_TIME => "13:45 – 14:30",
        OfferingType.AG => "14:30 – 15:30",
        _ => ""
    };

    /// <summary>
    /// Unknown or empty labels get 9, so they sort after Friday.
    /// </summary>
    private static int DayIndex(string day) => day switch
    {
        "Montag" => 0,
        "Dienstag" => 1,
        "Mittwoch" => 2,
        "Donnerstag" => 3,
        "Freitag" => 4,
        _ => 9
    };

    private static string DayLabel(Day day) => day switch
    {
        Day.MONDAY => "Montag",
        Day.TUESDAY => "Dienstag",
        Day.WEDNESDAY => "Mittwoch",
        Day.THURSDAY => "Donnerstag",
        Day.FRIDAY => "Freitag",
        _ => ""
    };

    private static int TypeOrder(string type) => type switch
    {
        "Betreuung" => 0,
        "Mittagessen" => 1,
        "Lernzeit" => 2,
        _ => 3
    };

    /// <summary>
    /// Maps the calendar weekday to the plan's Day. Weekend days give null, which disables today's
    /// plans everywhere.
    /// </summary>
    private static Day? GetGtpDay(DateTime date) => date.DayOfWeek switch
    {
        DayOfWeek.Monday => Day.MONDAY,
        DayOfWeek.Tuesday => Day.TUESDAY,
        DayOfWeek.Wednesday => Day.WEDNESDAY,
        DayOfWeek.Thursday => Day.THURSDAY,
        DayOfWeek.Friday => Day.FRIDAY,
        _ => null
    };

    private static bool MatchesOfferingDay(Day offeringDay, DateTime date)
    {
        var gd = GetGtpDay(date);
        return gd == offeringDay;
    }

    private static string? TrimToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Fills the bracketed placeholders in the settings text, using a default subject when the
    /// template is null. [Vorname] and [Nachname] are the first and last space-separated parts of
    /// the display name: "Lena Marie Beispiel" gives "Lena" and "Beispiel", and a one-word name
    /// fills both with the same word. [Tag] is the German weekday name, and [Datum] has the form
    /// dd.MM.yyyy.
    /// </summary>
    private static string ReplacePlaceholders(
        string? template,
        CancellationRecipientRow student,
        Offering offering,
        DateTime date,
        string extra)
    {
        var text = template ?? "Ausfall: [Angebot] am [Datum]";
        return text
            .Replace("[Vorname]", student.StudentName.Split(' ').FirstOrDefault() ?? "", StringComparison.Ordinal)
            .Replace("[Nachname]", student.StudentName.Split(' ').LastOrDefault() ?? "", StringComparison.Ordinal)
            .Replace("[Klasse]", student.SchoolClass, StringComparison.Ordinal)
            .Replace("[Angebot]", string.IsNullOrWhiteSpace(offering.Name) ? offering.Acronym : offering.Name, StringComparison.Ordinal)
            .Replace("[Kürzel]", offering.Acronym, StringComparison.Ordinal)
            .Replace("[Tag]", date.ToString("dddd", System.Globalization.CultureInfo.GetCultureInfo("de-DE")), StringComparison.Ordinal)
            .Replace("[Datum]", date.ToString("dd.MM.yyyy"), StringComparison.Ordinal)
            .Replace("[Uhrzeit]", OfferingTime(offering.OfferingType), StringComparison.Ordinal)
            .Replace("[Zusatzinfo]", extra, StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds the mail body. The test-mode banner names the parent address the mail was meant for.
    /// Next come the filled text, a fixed box with date and offering, an extra-information box when
    /// there is such text, and the filled closing. A null body or closing template falls back to
    /// the default subject text.
    /// </summary>
    private static string BuildCancellationHtml(
        AppSettings settings,
        CancellationRecipientRow student,
        Offering offering,
        DateTime date,
        string extra,
        bool testMode)
    {
        var body = ReplacePlaceholders(settings.CancellationNoticeText, student, offering, date, extra);
        var ending = ReplacePlaceholders(settings.CancellationNoticeEnding, student, offering, date, extra);
        var title = string.IsNullOrWhiteSpace(offering.Name) ? offering.Acronym : offering.Name;

        var sb = new StringBuilder();
        sb.Append("<div style='font-family:Segoe UI,sans-serif;color:#1f2937;line-height:1.5'>");
        if (testMode)
        {
            sb.Append("<p style='background:#fff4e5;border:1px solid #ef7d00;padding:10px 12px;border-radius:8px'>");
            // The real parent address is only shown inside the banner. In test mode the mailer
            // decides where the message actually goes.
            sb.Append("<strong>Testmodus</strong> – diese Nachricht wäre an ").Append(HtmlEncode(student.Email)).Append(" gegangen.</p>");
        }

        sb.Append("<p>").Append(ToHtml(body)).Append("</p>");
        sb.Append("<div style='background:#ffebee;border:2px solid #c62828;border-radius:12px;padding:16px;margin:18px 0'>");
        sb.Append("<p style='margin:0 0 8px;color:#c62828;font-weight:800'>Ausfall am ")
            .Append(date.ToString("dddd, dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE")))
            .Append("</p>");
        sb.Append("<p style='margin:0'>Angebot: <strong>").Append(HtmlEncode(title)).Append("</strong> (").Append(HtmlEncode(offering.Acronym)).Append(")</p>");
        sb.Append("</div>");

        if (!string.IsNullOrWhiteSpace(extra))
        {
            sb.Append("<div style='background:#e7efff;border:2px solid #667eea;border-radius:12px;padding:16px;margin:18px 0'>");
            sb.Append("<strong>Hinweis:</strong> ").Append(ToHtml(extra));
            sb.Append("</div>");
        }

        sb.Append("<p>").Append(ToHtml(ending)).Append("</p>");
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Encodes first, then turns newlines into &lt;br/&gt; and removes "**". For example, "Bitte
    /// **beachten**\nDanke" becomes "Bitte beachten&lt;br/&gt;Danke". Placeholder values are filled
    /// in before encoding, so they are encoded together with the template.
    /// </summary>
    private static string ToHtml(string text)
    {
        var encoded = HtmlEncode(text);
        return encoded.Replace("\n", "<br/>", StringComparison.Ordinal).Replace("**", "", StringComparison.Ordinal);
    }

    private static string HtmlEncode(string? value) => System.Net.WebUtility.HtmlEncode(value ?? "");

    /// <summary>
    /// The per-request, in-memory view that the public reads share. Groups, Occupancy,
    /// OfferingStudents and StudentOfferingsToday are derived from the loaded lists and already
    /// include today's reassignments. Participations and Offerings stay as loaded.
    /// </summary>
    private sealed record Snapshot(
        List<Student> Students,
        List<Offering> Offerings,
        List<Participation> Participations,
        List<Teacher> Teachers,
        Dictionary<int, AttendanceEntry> Attendance,
        Dictionary<int, IReadOnlyList<AttendancePickupContact>> Pickups,
        Dictionary<int, string> Notes,
        List<DayReassignment> Reassignments,
        Dictionary<int, HashSet<int>> OfferingStudents,
        Dictionary<int, HashSet<int>> StudentOfferingsToday,
        IReadOnlyList<GroupCardViewModel> Groups,
        IReadOnlyList<OccupancyRowViewModel> Occupancy,
        Dictionary<int, DateTime?> CourseLast,
        Dictionary<int, int> CourseCounts);
}
