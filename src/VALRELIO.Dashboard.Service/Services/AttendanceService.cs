/*
 * Builds the dashboard's attendance list for today and records status changes and one-line day
 * notes for children in a SQLite database, partly through EF Core and partly through raw SQL on
 * the context's own connection. The public methods read the current options and create a fresh
 * context inside DashboardDatabaseAccess.RunWithConfiguredIdentityAsync. They check that the
 * database file exists and, except for note writes, that AttendanceEntries exists. Errors other
 * than cancellation are logged and become failure results, or only a log entry for the nightly
 * reset. Before today's list is built, entries and notes of earlier days are copied into
 * AttendanceArchive and then deleted, so the live tables keep only today. Ad-hoc bookings from the
 * online parent app are matched to children by normalized registration code.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using GarlaDor.Extensions;
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Entities;
using VALRELIO.Types;
using GarlaDor.Repositories.Context;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace VALRELIO.Dashboard.Service.Services;

/// <summary>
/// Reads and records the attendance of the children on the dashboard.
///
/// Tables involved:
/// - AttendanceEntries (client schema): one row per child and day.
/// - AttendanceArchive (created by this service with CREATE TABLE IF NOT EXISTS): snapshot
///   of past days, bounded by the configured retention.
/// - AttendanceDayNotes (created by this service on the first note): one-line day notes.
///
/// As long as AttendanceEntries does not exist, the overview and status updates report the
/// table as unavailable.
/// </summary>
public sealed class AttendanceService : IAttendanceService
{
    // Status keys used in query values and requests; the UI labels come from StatusLabel.
    public const string StatusPresent = "anwesend";
    public const string StatusAbsent = "abwesend";
    public const string StatusPickedUp = "abgeholt";
    public const string StatusUnrecorded = "offen";
    /// <summary>
    /// Accepted only by SetStatusAsync; SetStatusBulkAsync maps just the three real statuses and
    /// rejects this key as unknown.
    /// </summary>
    public const string StatusReset = "zuruecksetzen";
    // Special value for the ad-hoc filter: children without an ad-hoc booking today.
    public const string AdHocFilterNone = "ohne";

    // Maximum length of a one-line day note.
    public const int NoteMaxLength = 500;

    // Status value of archive rows that only carry a day note (no attendance entry that day).
    public const int ArchiveStatusNoteOnly = -1;

    /// <summary>
    /// Read through CurrentValue at the start of each call, so changed settings such as
    /// DatabasePath or ArchiveRetentionDays apply to the next request without a new instance.
    /// </summary>
    private readonly IOptionsMonitor<DashboardOptions> _options;
    /// <summary>
    /// Used only by GetSchoolName to fill the school name of overview models.
    /// </summary>
    private readonly LicenseApiKeyService _licenseApiKeyService;
    // Source of today's ad-hoc offerings and bookings from the online parent app.
    private readonly IOnlineParentAppClient _onlineParentAppClient;
    /// <summary>
    /// Shared by all methods; the helpers below also pass it to SqliteRetryHelper so retried writes
    /// are logged.
    /// </summary>
    private readonly ILogger<AttendanceService> _logger;

    /// <summary>
    /// Holds only injected services and no per-request state; every database access builds and
    /// disposes its own context.
    /// </summary>
    public AttendanceService(
        IOptionsMonitor<DashboardOptions> options,
        LicenseApiKeyService licenseApiKeyService,
        IOnlineParentAppClient onlineParentAppClient,
        ILogger<AttendanceService> logger)
    {
        // The options monitor is kept rather than a snapshot, so later reads of CurrentValue see
        // configuration changes.
        _options = options;
        _licenseApiKeyService = licenseApiKeyService;
        _onlineParentAppClient = onlineParentAppClient;
        _logger = logger;
    }

    /// <summary>
    /// Returns today's list with status counts and filter choices. The order of steps matters:
    /// archive old days, load children, entries, notes, pickups and ad-hoc bookings, compute the
    /// counts on the unfiltered list, then apply the class, status, offering and ad-hoc filters in
    /// that order. Filter values that don't match anything are cleared, so the returned Active
    /// fields only echo filters that were really applied.
    /// </summary>
    public async Task<AttendanceOverviewViewModel> GetOverviewAsync(string? schoolClass, string? status, string? offering, string? adHocOffering, CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        // The path is normalized once and used both for the file check and for building the
        // connection string in CreateContext.
        var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);
        // Loaded before the database work and outside the try block; LoadTodaysAdHocDataAsync
        // catches its own errors (except cancellation) and returns an empty result, so the parent
        // app never breaks the page.
        var adHocToday = await LoadTodaysAdHocDataAsync(cancellationToken);

        try
        {
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(options, databasePath, async () =>
            {
                // Both flags false lets the view tell a missing file apart from a missing table.
                if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                {
                    _logger.LogWarning("Anwesenheit: Datenbank nicht erreichbar. DatabasePath={DatabasePath}", databasePath);
                    return EmptyOverview(databaseAvailable: false, tableAvailable: false);
                }

                // One context per call; await using disposes it, and with it the connection that
                // the raw SQL helpers opened, when the delegate returns.
                await using var context = CreateContext(databasePath);

                if (!await AttendanceTableExistsAsync(context, cancellationToken))
                {
                    _logger.LogWarning("Anwesenheit: Tabelle AttendanceEntries existiert noch nicht (Client-Schema-Upgrade ausstehend).");
                    // The database is reachable but the table is missing, so only the table flag
                    // is false.
                    return EmptyOverview(databaseAvailable: true, tableAvailable: false);
                }

                // Earlier days are archived and removed before today's list is built.
                await ArchiveAndPurgeOldEntriesAsync(context, cancellationToken);

                // The class is included because its Name feeds the row and the sort order; the
                // ordering gives rows by class, then last name, then first name.
                var students = await context.Students.IgnoreAutoIncludes()
                    .AsNoTracking()
                    .Include(s => s.SchoolClass)
                    // Children of absent school classes are not part of the attendance list.
                    .Where(s => (s.SchoolClass == null || !s.SchoolClass.Absent))
                    .OrderBy(s => s.SchoolClass.Name)
                    .ThenBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .ToListAsync(cancellationToken);

                var today = DateTime.Today;
                // Matches Date exactly against midnight of today, so only entries stored with a
                // date-only value count for today.
                var entries = await context.AttendanceEntries.IgnoreAutoIncludes()
                    .AsNoTracking()
                    .Where(e => e.Date == today)
                    .ToListAsync(cancellationToken);

                // Guards against several entries for one child on the same day: the one with the
                // latest RecordedAt wins, so ToDictionary never sees a duplicate key.
                var entriesByStudentId = entries
                    .GroupBy(e => e.StudentId)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(e => e.RecordedAt).First());

                // One-line day notes and pickup contacts per child.
                var notesByStudentId = await LoadNotesForDateAsync(context, today, cancellationToken);
                // Returns an empty dictionary when PickupAuthorizations cannot be read, so rows
                // then get an empty contact list.
                var pickupsByStudentId = await LoadPickupAuthorizationsAsync(context, cancellationToken);

                var rows = students.Select(student =>
                {
                    entriesByStudentId.TryGetValue(student.Id, out var entry);
                    notesByStudentId.TryGetValue(student.Id, out var note);
                    pickupsByStudentId.TryGetValue(student.Id, out var pickups);
                    // Children without a registration code get null here, because FindSelection
                    // rejects an empty normalized code.
                    var adHoc = adHocToday.FindSelection(student.OnlineRegistrationCode);
                    // A child without an entry gets a null status, which StatusKey turns into the
                    // unrecorded key.
                    var key = StatusKey(entry?.Status);
                    // Whitespace-only EventTime, Reason and RecordedBy become null so the view
                    // only has to test for null.
                    return new AttendanceRowViewModel(
                        StudentId: student.Id,
                        StudentName: $"{student.FirstName} {student.LastName}".Trim(),
                        SchoolClass: student.SchoolClass?.Name ?? "-",
                        StatusKey: key,
                        StatusLabel: StatusLabel(key),
                        EventTime: string.IsNullOrWhiteSpace(entry?.EventTime) ? null : entry!.EventTime,
                        Reason: string.IsNullOrWhiteSpace(entry?.Reason) ? null : entry!.Reason,
                        RecordedBy: string.IsNullOrWhiteSpace(entry?.RecordedBy) ? null : entry!.RecordedBy,
                        RecordedAt: entry?.RecordedAt,
                        Note: note?.Note,
                        NoteRecordedBy: note?.RecordedBy,
                        NoteRecordedAt: note?.RecordedAt,
                        PickupContacts: pickups ?? (IReadOnlyList<AttendancePickupContact>)Array.Empty<AttendancePickupContact>(),
                        AdHocOfferingId: adHoc?.ExternalId,
                        AdHocOfferingLabel: adHoc?.Label,
                        AdHocOfferingDetail: adHoc?.Detail,
                        AdHocOfferingEmoji: adHoc?.Emoji);
                }).ToList();

                // The four counts are taken before any filter is applied, so the header totals
                // always describe the whole list. Example: 25 children, 12 present, 3 absent, 4
                // picked up leave 6 unrecorded, whatever class is selected.
                var presentCount = rows.Count(r => r.StatusKey == StatusPresent);
                var absentCount = rows.Count(r => r.StatusKey == StatusAbsent);
                var pickedUpCount = rows.Count(r => r.StatusKey == StatusPickedUp);
                var unrecordedCount = rows.Count(r => r.StatusKey == StatusUnrecorded);

                // Also built before filtering so the class choice keeps every class; children
                // without a class appear under "-".
                var schoolClasses = rows.Select(r => r.SchoolClass).Distinct().OrderBy(x => x).ToList();

                // Today's offerings with the number of registered children for the offering filter.
                var (todaysOfferings, studentIdsByOfferingId) = await LoadTodaysOfferingsAsync(context, cancellationToken);

                // Class and status filters compare case-insensitively against the display class
                // name and the status key.
                if (!string.IsNullOrWhiteSpace(schoolClass))
                {
                    rows = rows.Where(r => r.SchoolClass.Equals(schoolClass, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                if (!string.IsNullOrWhiteSpace(status))
                {
                    rows = rows.Where(r => r.StatusKey.Equals(status, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // Ad-hoc counts refer to the rows after the class and status filters,
                // before the offering filters are applied.
                var adHocCounts = rows.Where(r => r.AdHocOfferingId.HasValue).GroupBy(r => r.AdHocOfferingId!.Value).ToDictionary(g => g.Key, g => g.Count());
                // The offerings from LoadTodaysAdHocDataAsync carry a count of zero; the with
                // expression puts in the number of filtered rows booked on each one, zero when
                // none.
                var adHocOfferingsToday = adHocToday.Offerings
                    .Select(o => o with { ParticipantCount = adHocCounts.GetValueOrDefault(o.OfferingId) })
                    .ToList();
                // Number of rows after the class and status filters that have no ad-hoc booking
                // today, shown next to the no-booking filter choice.
                var adHocTotalCount = rows.Count(r => !r.AdHocOfferingId.HasValue);

                // Applies only when the value parses as an integer and that offering has
                // participants today; anything else, such as text or an offering nobody attends,
                // clears the filter so ActiveOffering comes back null.
                if (int.TryParse(offering, out var offeringId) && studentIdsByOfferingId.TryGetValue(offeringId, out var offeringStudentIds))
                {
                    rows = rows.Where(r => offeringStudentIds.Contains(r.StudentId)).ToList();
                }
                else
                {
                    // Clearing the argument here is what tells the view that no offering filter is
                    // active.
                    offering = null;
                }

                // Ad-hoc filter, independent of the offering filter above. AdHocFilterNone
                // selects the children without an ad-hoc booking today.
                if (string.Equals(adHocOffering, AdHocFilterNone, StringComparison.OrdinalIgnoreCase))
                {
                    rows = rows.Where(r => !r.AdHocOfferingId.HasValue).ToList();
                }
                else if (int.TryParse(adHocOffering, out var adHocId) && adHocOfferingsToday.Any(o => o.OfferingId == adHocId))
                {
                    rows = rows.Where(r => r.AdHocOfferingId == adHocId).ToList();
                }
                else
                {
                    adHocOffering = null;
                }

                // Children holds the fully filtered rows, while the counts, class list and
                // offering lists describe the unfiltered day.
                return new AttendanceOverviewViewModel(
                    SchoolName: GetSchoolName(),
                    DataTimestamp: DateTime.Now,
                    DatabaseAvailable: true,
                    TableAvailable: true,
                    PresentCount: presentCount,
                    AbsentCount: absentCount,
                    PickedUpCount: pickedUpCount,
                    UnrecordedCount: unrecordedCount,
                    SchoolClasses: schoolClasses,
                    TodaysOfferings: todaysOfferings,
                    TodaysAdHocOfferings: adHocOfferingsToday,
                    ActiveClass: schoolClass,
                    ActiveStatus: status,
                    ActiveOffering: offering,
                    ActiveAdHocOffering: adHocOffering,
                    UnselectedAdHocCount: adHocTotalCount,
                    Children: rows);
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter above and propagates to the caller; every
            // other error yields the same empty model as a missing database.
            _logger.LogError(ex, "Anwesenheitsübersicht konnte nicht geladen werden. DatabasePath={DatabasePath}", databasePath);
            return EmptyOverview(databaseAvailable: false, tableAvailable: false);
        }
    }

    /// <summary>
    /// Sets, changes or resets one child's status for today and returns the updated row plus fresh
    /// counts. A name is required, the status key must be one of the three statuses or the reset
    /// key, and the child must exist. Writing goes through ApplyStatusAsync, which only tracks the
    /// change; this method saves it.
    /// </summary>
    public async Task<AttendanceUpdateResult> SetStatusAsync(AttendanceUpdateRequest request, CancellationToken cancellationToken)
    {
        // The editor's name is required before anything else is checked, so a missing name wins
        // over an unknown status.
        var recordedBy = (request.RecordedBy ?? "").Trim();
        if (string.IsNullOrWhiteSpace(recordedBy))
        {
            return new AttendanceUpdateResult(
                Success: false,
                Message: "Bitte geben Sie Ihren Namen an, bevor Sie einen Status setzen.",
                Row: null,
                Counts: null);
        }

        // Keys are trimmed and lowercased, so " Anwesend " matches StatusPresent.
        var statusKey = (request.Status ?? "").Trim().ToLowerInvariant();
        // Reset deletes today's entry so the child shows as unrecorded again;
        // a missing entry is not an error.
        var isReset = statusKey == StatusReset;
        // The cast on the first arm makes the switch type nullable so unknown keys can fall
        // through to null.
        var parsedStatus = statusKey switch
        {
            StatusPresent => (AttendanceStatus?)AttendanceStatus.PRESENT,
            StatusAbsent => AttendanceStatus.ABSENT,
            StatusPickedUp => AttendanceStatus.PICKED_UP,
            _ => null
        };

        // A reset needs no parsed status; any other key must map to one of the three statuses.
        if (!isReset && !parsedStatus.HasValue)
        {
            return new AttendanceUpdateResult(
                Success: false,
                Message: "Unbekannter Anwesenheitsstatus.",
                Row: null,
                Counts: null);
        }

        var options = _options.CurrentValue;
        var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

        try
        {
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(options, databasePath, async () =>
            {
                // Reported as a failed result, unlike the overview, which logs and returns an
                // empty model.
                if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                {
                    return new AttendanceUpdateResult(
                        Success: false,
                        Message: "Die GTP-Datenbank ist nicht erreichbar.",
                        Row: null,
                        Counts: null);
                }

                await using var context = CreateContext(databasePath);

                if (!await AttendanceTableExistsAsync(context, cancellationToken))
                {
                    return new AttendanceUpdateResult(
                        Success: false,
                        Message: "Die Anwesenheitstabelle existiert noch nicht. Bitte starten Sie einmal den aktualisierten Ganztagsplaner am PC, damit das Schema erweitert wird.",
                        Row: null,
                        Counts: null);
                }

                // Loaded without tracking and handed on to ApplyStatusAsync so it does not query
                // the child a second time.
                var student = await context.Students.IgnoreAutoIncludes()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Id == request.StudentId, cancellationToken);

                if (student is null)
                {
                    return new AttendanceUpdateResult(
                        Success: false,
                        Message: "Das Kind wurde nicht gefunden. Bitte laden Sie die Seite neu.",
                        Row: null,
                        Counts: null);
                }

                var studentName = $"{student.FirstName} {student.LastName}".Trim();

                // Reset removes today's entry instead of writing a status, so the child falls back
                // to unrecorded.
                if (isReset)
                {
                    var today = DateTime.Today;
                    // Tracked query (no AsNoTracking), which Remove needs to delete the loaded
                    // entity on save.
                    var existing = await context.AttendanceEntries.IgnoreAutoIncludes()
                        .FirstOrDefaultAsync(
                            e => e.StudentId == request.StudentId && e.Date == today,
                            cancellationToken);

                    if (existing is not null)
                    {
                        context.AttendanceEntries.Remove(existing);
                        // SaveChanges runs through SqliteRetryHelper so a busy database is
                        // retried; it runs only when there was something to remove.
                        await SqliteRetryHelper.ExecuteWithRetryAsync(() => context.SaveChangesAsync(cancellationToken), _logger);
                        _logger.LogInformation("Anwesenheit zurückgesetzt: StudentId={StudentId}, RecordedBy={RecordedBy}", request.StudentId, recordedBy);
                    }

                    var resetMessage = $"Status für {studentName} wurde zurückgesetzt.";
                    // The returned row always shows the unrecorded state, whether or not an entry
                    // existed before.
                    var resetRow = new AttendanceRowUpdate(
                        StudentId: request.StudentId,
                        StatusKey: StatusUnrecorded,
                        StatusLabel: StatusLabel(StatusUnrecorded),
                        EventTime: null,
                        Reason: null,
                        RecordedBy: null,
                        RecordedAtLabel: null);

                    // Counts are read back from the database after the save so they include this
                    // change.
                    var resetCounts = await CountTodayAsync(context, cancellationToken);
                    return new AttendanceUpdateResult(true, resetMessage, resetRow, resetCounts);
                }

                // autoFillTime is true, so a pickup without a time gets the current time. The
                // loaded student is passed, so the row can only come back null if no student is
                // given.
                var applied = await ApplyStatusAsync(context, request.StudentId, parsedStatus!.Value,
                    statusKey, request.EventTime, request.Reason, recordedBy, autoFillTime: true,
                    student: student, cancellationToken: cancellationToken);

                var (row, name) = applied;
                if (row is null)
                {
                    return new AttendanceUpdateResult(
                        Success: false,
                        Message: "Das Kind wurde nicht gefunden. Bitte laden Sie die Seite neu.",
                        Row: null,
                        Counts: null);
                }

                // Persists what ApplyStatusAsync added to or changed in the change tracker.
                await SqliteRetryHelper.ExecuteWithRetryAsync(() => context.SaveChangesAsync(cancellationToken), _logger);

                _logger.LogInformation("Anwesenheit gespeichert: StudentId={StudentId}, Status={Status}, RecordedBy={RecordedBy}", request.StudentId, parsedStatus, recordedBy);

                // Uses the normalized key, so the message shows the UI label, not the raw input.
                var message = $"{studentName}: {StatusLabel(statusKey)} gespeichert.";
                var updatedRow = row;
                // Counted after the save so the new status is already included.
                var counts = await CountTodayAsync(context, cancellationToken);

                return new AttendanceUpdateResult(true, message, updatedRow, counts);
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Anwesenheitsstatus konnte nicht gespeichert werden. StudentId={StudentId}", request.StudentId);
            return new AttendanceUpdateResult(false, "Der Status konnte nicht gespeichert werden. Bitte versuchen Sie es erneut.", null, null);
        }
    }

    /// <summary>
    /// Applies one status to several children in a single save. Reset is not supported here,
    /// duplicate IDs are ignored, unknown children are skipped, and only when none of the IDs match
    /// does the call fail.
    /// </summary>
    public async Task<AttendanceBulkUpdateResult> SetStatusBulkAsync(AttendanceBulkUpdateRequest request, CancellationToken cancellationToken)
    {
        var recordedBy = (request.RecordedBy ?? "").Trim();
        if (string.IsNullOrWhiteSpace(recordedBy))
        {
            return new AttendanceBulkUpdateResult(
                Success: false,
                Message: "Bitte geben Sie Ihren Namen an, bevor Sie einen Status setzen.",
                Rows: Array.Empty<AttendanceRowUpdate>(),
                Counts: null);
        }

        // Same key normalization as in SetStatusAsync.
        var statusKey = (request.Status ?? "").Trim().ToLowerInvariant();
        var parsedStatus = statusKey switch
        {
            StatusPresent => (AttendanceStatus?)AttendanceStatus.PRESENT,
            StatusAbsent => AttendanceStatus.ABSENT,
            StatusPickedUp => AttendanceStatus.PICKED_UP,
            _ => null
        };

        // Only the three real statuses are accepted; the reset key ends here as unknown.
        if (!parsedStatus.HasValue)
        {
            return new AttendanceBulkUpdateResult(
                Success: false,
                Message: "Unbekannter Anwesenheitsstatus.",
                Rows: Array.Empty<AttendanceRowUpdate>(),
                Counts: null);
        }

        // A null or empty selection is rejected before touching the database.
        if (request.StudentIds is null || request.StudentIds.Count == 0)
        {
            return new AttendanceBulkUpdateResult(
                Success: false,
                Message: "Es wurden keine Kinder ausgewählt.",
                Rows: Array.Empty<AttendanceRowUpdate>(),
                Counts: null);
        }

        var options = _options.CurrentValue;
        var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

        try
        {
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(options, databasePath, async () =>
            {
                if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                {
                    return new AttendanceBulkUpdateResult(
                        Success: false,
                        Message: "Die GTP-Datenbank ist nicht erreichbar.",
                        Rows: Array.Empty<AttendanceRowUpdate>(),
                        Counts: null);
                }

                await using var context = CreateContext(databasePath);

                if (!await AttendanceTableExistsAsync(context, cancellationToken))
                {
                    return new AttendanceBulkUpdateResult(
                        Success: false,
                        Message: "Die Anwesenheitstabelle existiert noch nicht. Bitte starten Sie einmal den aktualisierten Ganztagsplaner am PC, damit das Schema erweitert wird.",
                        Rows: Array.Empty<AttendanceRowUpdate>(),
                        Counts: null);
                }

                var rows = new List<AttendanceRowUpdate>();
                var names = new List<string>();

                // Distinct matters: ApplyStatusAsync looks up the stored entry by query, so a
                // repeated ID before saving would add a second new entry for the same child.
                foreach (var studentId in request.StudentIds.Distinct())
                {
                    // student is null, so ApplyStatusAsync loads each child itself and returns a
                    // null row for IDs that don't exist.
                    var applied = await ApplyStatusAsync(context, studentId, parsedStatus!.Value,
                        statusKey, request.EventTime, request.Reason, recordedBy, autoFillTime: true,
                        student: null, cancellationToken: cancellationToken);

                    var (row, name) = applied;
                    // Unknown children are skipped silently; they don't make the whole batch fail.
                    if (row is null)
                    {
                        continue;
                    }
                    rows.Add(row);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                }

                // Fails only when none of the IDs matched a child; nothing has been saved at this
                // point.
                if (rows.Count == 0)
                {
                    return new AttendanceBulkUpdateResult(
                        Success: false,
                        Message: "Keines der ausgewählten Kinder konnte gefunden werden. Bitte laden Sie die Seite neu.",
                        Rows: Array.Empty<AttendanceRowUpdate>(),
                        Counts: null);
                }

                // One SaveChanges for all tracked changes, so every child's entry is written in
                // the same save.
                await SqliteRetryHelper.ExecuteWithRetryAsync(() => context.SaveChangesAsync(cancellationToken), _logger);

                _logger.LogInformation("Anwesenheit (Sammelaktion): {Count} Kinder auf {Status} gesetzt, RecordedBy={RecordedBy}",
                    rows.Count, parsedStatus, recordedBy);

                // Up to three names are listed, for example "A, B – Anwesend gespeichert."; with
                // four or more the message gives only the number of children.
                var message = names.Count <= 3
                    ? $"{string.Join(", ", names)} – {StatusLabel(statusKey)} gespeichert."
                    : $"{names.Count} Kinder – {StatusLabel(statusKey)} gespeichert.";

                // Counts are re-read after the save so they include the whole batch.
                var counts = await CountTodayAsync(context, cancellationToken);
                return new AttendanceBulkUpdateResult(true, message, rows, counts);
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Sammelaktion Anwesenheit konnte nicht gespeichert werden.");
            return new AttendanceBulkUpdateResult(false, "Der Status konnte nicht gespeichert werden. Bitte versuchen Sie es erneut.", Array.Empty<AttendanceRowUpdate>(), null);
        }
    }

    /// <summary>
    /// Saves, replaces or removes today's one-line note for a child with raw SQL. An empty note
    /// after trimming deletes it, and longer text is cut to NoteMaxLength. The notes table is
    /// created on first use, and both writes go through SqliteRetryHelper.
    /// </summary>
    public async Task<AttendanceNoteResult> SetNoteAsync(AttendanceNoteRequest request, CancellationToken cancellationToken)
    {
        // Notes without an editor name are recorded under a guest marker.
        var recordedBy = (request.RecordedBy ?? "").Trim();
        if (string.IsNullOrWhiteSpace(recordedBy))
        {
            recordedBy = "Gast";
        }

        // Trimmed first, then cut; 600 characters of text keep only the first 500.
        var note = (request.Note ?? "").Trim();
        if (note.Length > NoteMaxLength)
        {
            // Range syntax keeps characters 0 to 499.
            note = note[..NoteMaxLength];
        }

        var options = _options.CurrentValue;
        var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

        try
        {
            return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(options, databasePath, async () =>
            {
                if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                {
                    return new AttendanceNoteResult(false, "Die GTP-Datenbank ist nicht erreichbar.", null);
                }

                await using var context = CreateContext(databasePath);

                var student = await context.Students.IgnoreAutoIncludes()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Id == request.StudentId, cancellationToken);
                if (student is null)
                {
                    return new AttendanceNoteResult(false, "Das Kind wurde nicht gefunden. Bitte laden Sie die Seite neu.", null);
                }
                var studentName = $"{student.FirstName} {student.LastName}".Trim();

                // Raw commands run on the context's own connection, which has to be opened by hand
                // when EF has not opened it yet.
                var connection = context.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync(cancellationToken);
                }

                // Runs before every write, because the upsert below needs the table and its unique
                // index on (StudentId, Date).
                await EnsureNotesTableAsync(connection, cancellationToken);

                // Concurrent writes can fail with SQLITE_BUSY_SNAPSHOT (517);
                // SqliteRetryHelper repeats the command.
                var dateText = DateTime.Today.ToString("yyyy-MM-dd");
                // Captured once so the stored timestamp and the returned HH:mm label are the same
                // moment.
                var recordedAt = DateTime.Now;

                // An empty note means remove; a day without a note has no row rather than an empty
                // one.
                if (string.IsNullOrEmpty(note))
                {
                    // The delegate builds a new command on each attempt, so a retry never reuses a
                    // command that failed.
                    await SqliteRetryHelper.ExecuteWithRetryAsync(async () =>
                    {
                        await using var deleteCommand = connection.CreateCommand();
                        deleteCommand.CommandText = "DELETE FROM AttendanceDayNotes WHERE StudentId = $studentId AND Date = $date";
                        AddParameter(deleteCommand, "$studentId", request.StudentId);
                        AddParameter(deleteCommand, "$date", dateText);
                        return await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
                    }, _logger, cancellationToken: cancellationToken);
                    _logger.LogInformation("Tages-Bemerkung entfernt: StudentId={StudentId}, RecordedBy={RecordedBy}", request.StudentId, recordedBy);
                    return new AttendanceNoteResult(true, "Bemerkung für " + studentName + " wurde entfernt.", new AttendanceNoteUpdate(request.StudentId, null, null, null));
                }

                // Insert-or-update on the (StudentId, Date) unique index, so a child has at most
                // one note per day and a second save replaces the first.
                await SqliteRetryHelper.ExecuteWithRetryAsync(async () =>
                {
                    await using var upsertCommand = connection.CreateCommand();
                    // The excluded.* values are the ones from the attempted insert, which
                    // overwrite the stored note, editor and time.
                    upsertCommand.CommandText =
                        "INSERT INTO AttendanceDayNotes (Date, StudentId, Note, RecordedBy, RecordedAt)\r\n" +
                        "VALUES ($date, $studentId, $note, $recordedBy, $recordedAt)\r\n" +
                        "ON CONFLICT (StudentId, Date) DO UPDATE SET\r\n" +
                        "    Note = excluded.Note,\r\n" +
                        "    RecordedBy = excluded.RecordedBy,\r\n" +
                        "    RecordedAt = excluded.RecordedAt";
                    AddParameter(upsertCommand, "$date", dateText);
                    AddParameter(upsertCommand, "$studentId", request.StudentId);
                    AddParameter(upsertCommand, "$note", note);
                    AddParameter(upsertCommand, "$recordedBy", recordedBy);
                    // Stored as text in the same format that ParseTimestamp reads back with the
                    // invariant culture.
                    AddParameter(upsertCommand, "$recordedAt", recordedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                    return await upsertCommand.ExecuteNonQueryAsync(cancellationToken);
                }, _logger, cancellationToken: cancellationToken);

                _logger.LogInformation("Tages-Bemerkung gespeichert: StudentId={StudentId}, RecordedBy={RecordedBy}", request.StudentId, recordedBy);

                // Returns the stored, possibly shortened note so the page shows exactly what was
                // saved.
                return new AttendanceNoteResult(true, "Bemerkung für " + studentName + " gespeichert.", new AttendanceNoteUpdate(request.StudentId, note, recordedBy, recordedAt.ToString("HH:mm")));
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Tages-Bemerkung konnte nicht gespeichert werden. StudentId={StudentId}", request.StudentId);
            return new AttendanceNoteResult(false, "Die Bemerkung konnte nicht gespeichert werden. Bitte versuchen Sie es erneut.", null);
        }
    }

    // -------------------------------------------------------------------
    // Write operation
    // -------------------------------------------------------------------

    /// <summary>
    /// Adds or updates today's entry of a child in the change tracker and returns the updated row
    /// and the child's name. Saving is the caller's responsibility. A pickup without a time gets
    /// the current time when autoFillTime is set.
    /// </summary>
    private async Task<(AttendanceRowUpdate? Row, string Name)> ApplyStatusAsync(
        ApplicationDbContext context,
        int studentId,
        AttendanceStatus parsedStatus,
        string statusKey,
        string? eventTime,
        string? reason,
        string recordedBy,
        bool autoFillTime,
        Student? student,
        CancellationToken cancellationToken)
    {
        // Loaded only when the caller did not pass the child; a missing child returns a null row
        // and an empty name.
        student ??= await context.Students.IgnoreAutoIncludes()
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == studentId, cancellationToken);

        if (student is null)
        {
            return (null, "");
        }

        var studentName = $"{student.FirstName} {student.LastName}".Trim();
        var today = DateTime.Today;

        // Tracked query, so the property changes below are saved by the caller's SaveChanges.
        var existing = await context.AttendanceEntries.IgnoreAutoIncludes()
            .FirstOrDefaultAsync(e => e.StudentId == studentId && e.Date == today, cancellationToken);

        // Bad or empty times become null. Example: "8:5" becomes "08:05".
        var resolvedTime = NormalizeTime(eventTime);
        // Example: a pickup saved at 15:42 without a time gets "15:42". Other statuses without a
        // time keep null.
        if (autoFillTime && parsedStatus == AttendanceStatus.PICKED_UP && string.IsNullOrWhiteSpace(resolvedTime))
        {
            resolvedTime = DateTime.Now.ToString("HH:mm");
        }

        // No entry yet for today: a new one is added to the tracker, to be inserted on the
        // caller's save.
        if (existing is null)
        {
            existing = new AttendanceEntry
            {
                StudentId = studentId,
                Date = today
            };
            context.AttendanceEntries.Add(existing);
        }

        // All fields are overwritten, so a new status clears the time and reason of the previous
        // one unless new values are given.
        existing.Status = parsedStatus;
        existing.EventTime = resolvedTime;
        // Stored as an empty string rather than null; the returned row maps blank reasons to null.
        existing.Reason = (reason ?? "").Trim();
        existing.RecordedBy = recordedBy;
        // Refreshed on every change, which makes this entry the latest one when the overview or
        // the archive picks one entry per child and day.
        existing.RecordedAt = DateTime.Now;

        // Built from the tracked entity before saving, so the row reflects what will be written.
        var row = new AttendanceRowUpdate(
            StudentId: studentId,
            StatusKey: statusKey,
            StatusLabel: StatusLabel(statusKey),
            EventTime: string.IsNullOrWhiteSpace(existing.EventTime) ? null : existing.EventTime,
            Reason: string.IsNullOrWhiteSpace(existing.Reason) ? null : existing.Reason,
            RecordedBy: existing.RecordedBy,
            RecordedAtLabel: existing.RecordedAt.ToString("HH:mm"));

        return (row, studentName);
    }

    // -------------------------------------------------------------------
    // Helper
    // -------------------------------------------------------------------

    private static ApplicationDbContext CreateContext(string databasePath)
    {
        // Each call builds its own options and context from the normalized path; the context is
        // not pooled or shared between requests.
        var optionsBuilder = new DbContextOptionsBuilder<ApplicationDbContext>();
        optionsBuilder.UseSqlite(DashboardDatabaseAccess.BuildConnectionString(databasePath));
        return new ApplicationDbContext(optionsBuilder.Options);
    }

    /// <summary>
    /// Today's offerings (GTP weekday, see GetGtpDay) with the number of registered children
    /// for the offering filter, plus the child IDs per offering. Children are counted once
    /// per offering; offerings without participants are left out.
    /// </summary>
    private static async Task<(IReadOnlyList<AttendanceOfferingOption> Options, Dictionary<int, HashSet<int>> StudentIdsByOfferingId)> LoadTodaysOfferingsAsync(
        ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // Saturday and Sunday have no Day value, so weekend days get no offerings and no filter.
        var today = GetGtpDay(DateTime.Today);
        if (today is null)
        {
            return (Array.Empty<AttendanceOfferingOption>(), new Dictionary<int, HashSet<int>>());
        }

        // Sorted by type and acronym, which sets the order of the filter choices.
        var offerings = await context.Offerings.IgnoreAutoIncludes()
            .AsNoTracking()
            .Where(o => o.Day == today.Value)
            .OrderBy(o => o.OfferingType)
            .ThenBy(o => o.Acronym)
            .ToListAsync(cancellationToken);

        var offeringIds = offerings.Select(o => o.Id).ToList();

        // One query for all offerings instead of one per offering.
        var participations = await context.Participations.IgnoreAutoIncludes()
            .AsNoTracking()
            .Where(p => offeringIds.Contains(p.OfferingId))
            .ToListAsync(cancellationToken);

        // Turning student IDs into a HashSet counts each child only once per offering, even when
        // it has several participation rows.
        var studentIdsByOfferingId = participations
            .GroupBy(p => p.OfferingId)
            .ToDictionary(g => g.Key, g => g.Select(p => p.StudentId).ToHashSet());

        // The option list drops offerings without participants, while the dictionary keeps every
        // offering that has any.
        var options = offerings
            .Select(o =>
            {
                studentIdsByOfferingId.TryGetValue(o.Id, out var studentIds);
                // Example: acronym "AG" with name "Chess" becomes "AG - Chess"; without a name
                // only "AG" is shown.
                var label = string.IsNullOrWhiteSpace(o.Name) ? o.Acronym : $"{o.Acronym} - {o.Name}";
                return new AttendanceOfferingOption(o.Id, label, studentIds?.Count ?? 0);
            })
            .Where(o => o.ParticipantCount > 0)
            .ToList();

        // The ID dictionary is returned as well because the offering filter in GetOverviewAsync
        // needs the child IDs, not just the counts.
        return (options, studentIdsByOfferingId);
    }

    /// <summary>
    /// Today's ad-hoc offerings of the online parent app with the bookings indexed by the
    /// child's registration code, to show each child's booking in the attendance list.
    /// Best-effort: if the parent app is unavailable, the result is empty.
    /// </summary>
    private async Task<AdHocTodayData> LoadTodaysAdHocDataAsync(CancellationToken cancellationToken)
    {
        // On a weekend no ad-hoc data is requested at all.
        var today = GetGtpDay(DateTime.Today);
        if (today is null)
        {
            return AdHocTodayData.Empty;
        }

        try
        {
            // The availability check runs first, so an unreachable parent app costs no further
            // requests.
            if (!await _onlineParentAppClient.IsAvailableAsync(cancellationToken))
            {
                return AdHocTodayData.Empty;
            }

            // Offerings of all weekdays come back; only those whose DayOfWeek equals the integer
            // value of today's Day are kept, ordered by start time and acronym.
            var stored = await _onlineParentAppClient.GetAdHocOfferingsWithStatsAsync(cancellationToken);
            var offerings = stored
                .Where(o => o.DayOfWeek == (int)today.Value)
                .OrderBy(o => o.StartTime)
                .ThenBy(o => o.Acronym)
                .ToList();

            if (offerings.Count == 0)
            {
                return AdHocTodayData.Empty;
            }

            // Selections are only requested when today has at least one ad-hoc offering.
            var selections = await _onlineParentAppClient.GetDailySelectionsAsync(cancellationToken);
            // If the same ExternalId appears more than once, the first offering is kept so
            // ToDictionary never throws.
            var offeringByExternalId = offerings
                .GroupBy(o => o.ExternalId)
                .ToDictionary(g => g.Key, g => g.First());

            // Ordinal keys are enough because NormalizeCode has already uppercased them.
            var selectionByCode = new Dictionary<string, AdHocSelectionInfo>(StringComparer.Ordinal);
            // Ascending SelectedAt means the most recent selection of a child is written last and
            // therefore kept.
            foreach (var selection in selections.OrderBy(s => s.SelectedAt))
            {
                // Selections with an empty code or for an offering that is not on today's list are
                // ignored.
                var code = NormalizeCode(selection.StudentCode);
                if (!string.IsNullOrEmpty(code) && offeringByExternalId.TryGetValue(selection.OfferingExternalId, out var offering))
                {
                    // A later selection overwrites an earlier one.
                    selectionByCode[code] = new AdHocSelectionInfo(
                        offering.ExternalId,
                        AdHocLabel(offering),
                        AdHocDetail(offering),
                        string.IsNullOrWhiteSpace(offering.Emoji) ? null : offering.Emoji);
                }
            }

            // Counts start at zero; GetOverviewAsync fills them from the filtered rows.
            var optionsList = offerings.Select(o => new AttendanceOfferingOption(o.ExternalId, AdHocLabel(o), ParticipantCount: 0)).ToList();

            return new AdHocTodayData(optionsList, selectionByCode);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any error except cancellation degrades to no ad-hoc data, logged as a warning, so
            // the attendance list still loads.
            _logger.LogWarning(ex, "Tagesangebote für die Anwesenheitsliste konnten nicht geladen werden.");
            return AdHocTodayData.Empty;
        }
    }

    /// <summary>
    /// Today's ad-hoc offerings and the bookings indexed by registration code.
    /// </summary>
    private sealed record AdHocTodayData(
        IReadOnlyList<AttendanceOfferingOption> Offerings,
        IReadOnlyDictionary<string, AdHocSelectionInfo> SelectionByCode)
    {
        /// <summary>
        /// A single shared instance for every "nothing available" case; its collections are empty.
        /// </summary>
        public static AdHocTodayData Empty { get; } = new(Array.Empty<AttendanceOfferingOption>(), new Dictionary<string, AdHocSelectionInfo>());

        /// <summary>
        /// Normalizes the code the same way as the dictionary keys, so " ab12 " finds a selection
        /// stored for "AB12".
        /// </summary>
        public AdHocSelectionInfo? FindSelection(string? onlineRegistrationCode)
        {
            var code = NormalizeCode(onlineRegistrationCode);
            return string.IsNullOrEmpty(code) ? null : SelectionByCode.GetValueOrDefault(code);
        }
    }

    /// <summary>
    /// What the overview row needs from a booking: offering ID, label, detail text and an optional
    /// emoji.
    /// </summary>
    private sealed record AdHocSelectionInfo(int ExternalId, string Label, string? Detail, string? Emoji);

    /// <summary>
    /// A note row as read from AttendanceDayNotes, with Date and RecordedAt already parsed.
    /// </summary>
    private sealed record DayNoteRow(DateTime Date, int StudentId, string Note, string RecordedBy, DateTime RecordedAt);

    /// <summary>Display label of an ad-hoc offering: acronym plus name, if it differs.</summary>
    private static string AdHocLabel(PublishedAdHocOfferingWithStatsDto offering)
    {
        // Example: acronym "Choir" and name "choir" give just "Choir", because equal texts are
        // compared ignoring case.
        var name = (offering.Name ?? "").Trim();
        return string.IsNullOrWhiteSpace(name) || name.Equals(offering.Acronym, StringComparison.OrdinalIgnoreCase)
            ? offering.Acronym
            : $"{offering.Acronym} - {name}";
    }

    /// <summary>Detail text of an offering (time, room, teacher).</summary>
    private static string? AdHocDetail(PublishedAdHocOfferingWithStatsDto offering)
    {
        // Only non-empty parts are collected, in the order time, room, teacher.
        var parts = new List<string>();
        var time = TimeRange(offering.StartTime, offering.EndTime);
        if (!string.IsNullOrWhiteSpace(time))
        {
            parts.Add(time);
        }
        if (!string.IsNullOrWhiteSpace(offering.Room))
        {
            parts.Add($"Raum {offering.Room.Trim()}");
        }
        if (!string.IsNullOrWhiteSpace(offering.TeacherName))
        {
            parts.Add(offering.TeacherName.Trim());
        }

        // Example: "14:00 - 15:00 Uhr · Raum 12 · teacher name"; with no parts at all the result
        // is null.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>Time window, open on either side.</summary>
    private static string TimeRange(string? startTime, string? endTime)
    {
        // Example: "14:00" and "15:30" give "14:00 - 15:30 Uhr"; only a start gives "ab 14:00
        // Uhr"; only an end gives "bis 15:30 Uhr".
        var start = (startTime ?? "").Trim();
        var end = (endTime ?? "").Trim();
        if (start.Length == 0 && end.Length == 0)
        {
            return "";
        }
        // Checked after the both-empty case, so a missing end always means an open-ended window.
        if (end.Length == 0)
        {
            return $"ab {start} Uhr";
        }
        return start.Length > 0 ? $"{start} - {end} Uhr" : $"bis {end} Uhr";
    }

    /// <summary>
    /// Trims and uppercases with the invariant culture, so registration codes match regardless of
    /// case or surrounding spaces.
    /// </summary>
    private static string NormalizeCode(string? code) => (code ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Maps Monday to Friday to the Day enum; weekends give null, which the offering loaders treat
    /// as "no offerings today".
    /// </summary>
    private static Day? GetGtpDay(DateTime date) => date.DayOfWeek switch
    {
        DayOfWeek.Monday => (Day?)Day.MONDAY,
        DayOfWeek.Tuesday => Day.TUESDAY,
        DayOfWeek.Wednesday => Day.WEDNESDAY,
        DayOfWeek.Thursday => Day.THURSDAY,
        DayOfWeek.Friday => Day.FRIDAY,
        _ => null
    };

    /// <summary>
    /// Counts today's recorded statuses from the database and derives the unrecorded number; used
    /// after writes so the page can update its header without reloading.
    /// </summary>
    private static async Task<AttendanceCounts> CountTodayAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        var today = DateTime.Today;
        // Only entries of children whose class is not absent are counted, the same children the
        // overview lists.
        var groups = await context.AttendanceEntries.IgnoreAutoIncludes()
            .AsNoTracking()
            .Where(e => e.Date == today)
            .Where(e => e.Student.SchoolClass == null || !e.Student.SchoolClass.Absent)
            .GroupBy(e => e.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);

        // A status with no entries has no group and counts as zero.
        var present = groups.FirstOrDefault(x => x.Status == AttendanceStatus.PRESENT)?.Count ?? 0;
        var absent = groups.FirstOrDefault(x => x.Status == AttendanceStatus.ABSENT)?.Count ?? 0;
        var pickedUp = groups.FirstOrDefault(x => x.Status == AttendanceStatus.PICKED_UP)?.Count ?? 0;
        // Children of absent school classes count neither as recorded nor as unrecorded, as on the page.
        var leadCount = await context.Students.IgnoreAutoIncludes()
            .AsNoTracking()
            .Where(s => s.SchoolClass == null || !s.SchoolClass.Absent)
            .CountAsync(cancellationToken);

        // Example: 20 listed children minus 8 present, 2 absent and 3 picked up gives 7
        // unrecorded; Math.Max keeps the result at zero or above.
        var unrecorded = Math.Max(leadCount - present - absent - pickedUp, 0);

        return new AttendanceCounts(present, absent, pickedUp, unrecorded);
    }

    /// <summary>
    /// Checks the SQLite catalog instead of querying the table, so a missing table gives false
    /// rather than an exception.
    /// </summary>
    private static async Task<bool> AttendanceTableExistsAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // Opening the connection here leaves it open for the raw SQL helpers used later on the
        // same context.
        var connection = context.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='AttendanceEntries'";

        var result = await command.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalar returns null when the catalog query finds no row; DBNull is treated as
        // missing as well.
        return result is not null && result is not DBNull;
    }

    /// <summary>
    /// Nightly reset: moves earlier days into the archive and deletes them from the entries
    /// and day notes. Called without an HTTP request, e.g. from a timer hosted service.
    /// </summary>
    public async Task PerformNightlyResetAsync(CancellationToken cancellationToken)
    {
        // Same setup as the request methods, but outcomes are only logged because nobody waits for
        // a result.
        var options = _options.CurrentValue;
        var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

        try
        {
            // The delegate needs a return type, so object? is used and null is returned on every
            // path.
            await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync<object?>(options, databasePath, async () =>
            {
                // A missing file or table skips the reset and logs at information level, not as an
                // error.
                if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                {
                    _logger.LogInformation("Nächtlicher Anwesenheits-Reset übersprungen: Datenbank nicht erreichbar. DatabasePath={DatabasePath}", databasePath);
                    return null;
                }

                await using var context = CreateContext(databasePath);

                if (!await AttendanceTableExistsAsync(context, cancellationToken))
                {
                    _logger.LogInformation("Nächtlicher Anwesenheits-Reset übersprungen: Tabelle AttendanceEntries existiert noch nicht.");
                    return null;
                }

                // The same routine the overview runs before building today's list, so running it
                // more than once on a day does nothing further.
                await ArchiveAndPurgeOldEntriesAsync(context, cancellationToken);
                return null;
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Nächtlicher Anwesenheits-Reset fehlgeschlagen. DatabasePath={DatabasePath}", databasePath);
        }
    }

    /// <summary>
    /// Archives entries and day notes before today into AttendanceArchive (with retry on
    /// SQLite busy errors), then deletes them from AttendanceEntries and AttendanceDayNotes.
    /// The archive write is an upsert, so a failed cleanup is simply repeated on the next call.
    /// Errors are logged and swallowed.
    /// </summary>
    private async Task ArchiveAndPurgeOldEntriesAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // Every failure except cancellation is caught here, so callers such as GetOverviewAsync
        // still build today's list when archiving fails.
        try
        {
            var today = DateTime.Today;
            // Untracked read of all earlier entries; they are deleted later by a bulk statement,
            // not through the change tracker.
            var oldEntries = await context.AttendanceEntries.IgnoreAutoIncludes()
                .AsNoTracking()
                .Where(e => e.Date < today)
                .ToListAsync(cancellationToken);

            // Returns an empty list when the notes table doesn't exist yet.
            var oldNotes = await LoadOldNotesAsync(context, today, cancellationToken);
            // Nothing before today: no archive table work and no retention cleanup happen.
            if (oldEntries.Count == 0 && oldNotes.Count == 0)
            {
                return;
            }

            // Archiving runs first and under retry; if it throws, the catch below is reached
            // before any delete, so no unarchived data is removed.
            await SqliteRetryHelper.ExecuteWithRetryAsync(
                () => ArchiveEntriesAsync(context, oldEntries, oldNotes, cancellationToken),
                _logger,
                cancellationToken: cancellationToken);

            // ExecuteDeleteAsync issues one DELETE statement in the database with the same "before
            // today" cutoff as the read above.
            var deleted = await context.AttendanceEntries.IgnoreAutoIncludes()
                .Where(e => e.Date < today)
                .ExecuteDeleteAsync(cancellationToken);

            // Runs only when old notes were read, which also means the notes table exists.
            if (oldNotes.Count > 0)
            {
                var connection = context.Database.GetDbConnection();
                await using var deleteNotesCommand = connection.CreateCommand();
                deleteNotesCommand.CommandText = "DELETE FROM AttendanceDayNotes WHERE Date < $today";
                AddParameter(deleteNotesCommand, "$today", today.ToString("yyyy-MM-dd"));
                await deleteNotesCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            // Logs only when something was actually removed.
            if (deleted > 0 || oldNotes.Count > 0)
            {
                _logger.LogInformation("Anwesenheit: {Count} Einträge und {NoteCount} Bemerkungen vergangener Tage archiviert und entfernt (nächtlicher Reset)", deleted, oldNotes.Count);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Anwesenheit: Alte Einträge konnten nicht archiviert/entfernt werden");
        }
    }

    /// <summary>
    /// Creates AttendanceArchive if needed and writes the old entries and day notes into it,
    /// one transaction per day. Existing archive rows are overwritten (upsert); note-only rows
    /// (status -1) only update their note fields. Afterwards archive rows beyond the configured
    /// retention are deleted.
    /// </summary>
    private async Task ArchiveEntriesAsync(ApplicationDbContext context, IReadOnlyList<AttendanceEntry> oldEntries, IReadOnlyList<DayNoteRow> oldNotes, CancellationToken cancellationToken)
    {
        // All children that appear in old entries or old notes, each once, so the class lookup is
        // done with one query.
        var studentIds = oldEntries.Select(e => e.StudentId).Concat(oldNotes.Select(n => n.StudentId)).Distinct().ToList();
        var students = await context.Students.IgnoreAutoIncludes()
            .AsNoTracking()
            .Include(s => s.SchoolClass)
            .Where(s => studentIds.Contains(s.Id))
            .ToListAsync(cancellationToken);

        // Class names are copied into the archive as text; a child without a class gets "", which
        // is written as NULL.
        var classByStudentId = students.ToDictionary(s => s.Id, s => s.SchoolClass?.Name ?? "");

        var connection = context.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        // Table, note columns and indexes must exist before the upserts, which rely on the unique
        // (StudentId, Date) index.
        await ExecuteArchiveDdlAsync(connection, cancellationToken);

        // Notes are grouped by day, and within a day by child, keeping the note with the latest
        // RecordedAt.
        var notesByDate = oldNotes
            .GroupBy(n => n.Date.Date)
            .ToDictionary(g => g.Key, g => g.GroupBy(n => n.StudentId).ToDictionary(sg => sg.Key, sg => sg.OrderByDescending(n => n.RecordedAt).First()));

        var entryDates = oldEntries.Select(e => e.Date.Date);
        // Every day that has entries or notes, once, in ascending order, so each day gets its own
        // transaction.
        var allDates = entryDates.Concat(notesByDate.Keys).Distinct().OrderBy(d => d);

        var entriesByDate = oldEntries
            .GroupBy(e => e.Date.Date)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Each day is committed on its own: an error rolls back only the current day, and when the
        // retry runs the whole method again, days already written are just overwritten by the
        // upsert.
        foreach (var date in allDates)
        {
            // Offering labels are taken from the offerings currently stored for that date's
            // weekday, not from a record of that day.
            var offeringsByStudentId = await LoadOfferingLabelsByStudentAsync(context, date, cancellationToken);
            var dateText = date.ToString("yyyy-MM-dd");

            // Per child only the latest entry of the day.
            var entriesToArchive = entriesByDate.TryGetValue(date, out var dayEntries)
                ? dayEntries.GroupBy(e => e.StudentId).Select(g => g.OrderByDescending(e => e.RecordedAt).First()).ToList()
                : new List<AttendanceEntry>();
            // Days with entries but no notes get an empty dictionary, so the lookups below need no
            // null checks.
            notesByDate.TryGetValue(date, out var notesForDate);
            notesForDate ??= new Dictionary<int, DayNoteRow>();

            // Microsoft.Data.Sqlite requires every command on a connection with an open
            // transaction to be bound to it, hence the Transaction assignments below.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

            foreach (var entry in entriesToArchive)
            {
                classByStudentId.TryGetValue(entry.StudentId, out var schoolClassName);
                offeringsByStudentId.TryGetValue(entry.StudentId, out var offeringLines);
                // A note by the same child on the same day is stored in the same archive row as
                // the entry.
                notesForDate.TryGetValue(entry.StudentId, out var note);

                await using var insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                // On a second archive run for the same child and day, every column except the key
                // is replaced with the current values.
                insertCommand.CommandText =
                    "INSERT INTO AttendanceArchive\r\n" +
                    "    (Date, StudentId, SchoolClass, Offerings, Status, EventTime, Reason, RecordedBy, RecordedAt,\r\n" +
                    "     Note, NoteRecordedBy, NoteRecordedAt)\r\n" +
                    "VALUES\r\n" +
                    "    ($date, $studentId, $schoolClass, $offerings, $status, $eventTime, $reason, $recordedBy, $recordedAt,\r\n" +
                    "     $note, $noteRecordedBy, $noteRecordedAt)\r\n" +
                    "ON CONFLICT (StudentId, Date) DO UPDATE SET\r\n" +
                    "    SchoolClass = excluded.SchoolClass,\r\n" +
                    "    Offerings = excluded.Offerings,\r\n" +
                    "    Status = excluded.Status,\r\n" +
                    "    EventTime = excluded.EventTime,\r\n" +
                    "    Reason = excluded.Reason,\r\n" +
                    "    RecordedBy = excluded.RecordedBy,\r\n" +
                    "    RecordedAt = excluded.RecordedAt,\r\n" +
                    "    Note = excluded.Note,\r\n" +
                    "    NoteRecordedBy = excluded.NoteRecordedBy,\r\n" +
                    "    NoteRecordedAt = excluded.NoteRecordedAt";
                AddParameter(insertCommand, "$date", dateText);
                AddParameter(insertCommand, "$studentId", entry.StudentId);
                // Blank class names and empty offering lists become NULL in the archive.
                AddParameter(insertCommand, "$schoolClass", string.IsNullOrWhiteSpace(schoolClassName) ? DBNull.Value : schoolClassName);
                // Several offerings are stored as one text value, one label per line.
                AddParameter(insertCommand, "$offerings", offeringLines is { Count: > 0 } ? string.Join("\n", offeringLines) : DBNull.Value);
                AddParameter(insertCommand, "$status", (int)entry.Status);
                AddParameter(insertCommand, "$eventTime", string.IsNullOrWhiteSpace(entry.EventTime) ? DBNull.Value : entry.EventTime);
                AddParameter(insertCommand, "$reason", string.IsNullOrWhiteSpace(entry.Reason) ? DBNull.Value : entry.Reason);
                // RecordedBy is NOT NULL in the archive, so a missing name is stored as an empty
                // string.
                AddParameter(insertCommand, "$recordedBy", entry.RecordedBy ?? "");
                AddParameter(insertCommand, "$recordedAt", entry.RecordedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                // Without a note on that day the three note columns stay NULL.
                AddParameter(insertCommand, "$note", note is null ? DBNull.Value : note.Note);
                AddParameter(insertCommand, "$noteRecordedBy", note is null ? DBNull.Value : note.RecordedBy);
                AddParameter(insertCommand, "$noteRecordedAt", note is null ? DBNull.Value : note.RecordedAt.ToString("yyyy-MM-dd HH:mm:ss"));

                await insertCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            // Children already archived with an entry above; their notes are already in those
            // rows.
            var archivedStudentIds = entriesToArchive.Select(e => e.StudentId).ToHashSet();
            // The remaining notes belong to children without an entry that day and become
            // note-only rows.
            foreach (var noteOnly in notesForDate.Values.Where(n => !archivedStudentIds.Contains(n.StudentId)))
            {
                classByStudentId.TryGetValue(noteOnly.StudentId, out var schoolClassName);
                offeringsByStudentId.TryGetValue(noteOnly.StudentId, out var offeringLines);

                await using var insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                // EventTime and Reason are NULL. On conflict only the note columns change, so an
                // attendance row already archived for that child and day keeps its status.
                insertCommand.CommandText =
                    "INSERT INTO AttendanceArchive\r\n" +
                    "    (Date, StudentId, SchoolClass, Offerings, Status, EventTime, Reason, RecordedBy, RecordedAt,\r\n" +
                    "     Note, NoteRecordedBy, NoteRecordedAt)\r\n" +
                    "VALUES\r\n" +
                    "    ($date, $studentId, $schoolClass, $offerings, $status, NULL, NULL, $recordedBy, $recordedAt,\r\n" +
                    "     $note, $noteRecordedBy, $noteRecordedAt)\r\n" +
                    "ON CONFLICT (StudentId, Date) DO UPDATE SET\r\n" +
                    "    Note = excluded.Note,\r\n" +
                    "    NoteRecordedBy = excluded.NoteRecordedBy,\r\n" +
                    "    NoteRecordedAt = excluded.NoteRecordedAt";
                AddParameter(insertCommand, "$date", dateText);
                AddParameter(insertCommand, "$studentId", noteOnly.StudentId);
                AddParameter(insertCommand, "$schoolClass", string.IsNullOrWhiteSpace(schoolClassName) ? DBNull.Value : schoolClassName);
                AddParameter(insertCommand, "$offerings", offeringLines is { Count: > 0 } ? string.Join("\n", offeringLines) : DBNull.Value);
                // The note-only marker, so readers of the archive can tell these rows from real
                // statuses.
                AddParameter(insertCommand, "$status", ArchiveStatusNoteOnly);
                // RecordedBy and RecordedAt are NOT NULL, so the note's editor and time fill them.
                AddParameter(insertCommand, "$recordedBy", noteOnly.RecordedBy);
                AddParameter(insertCommand, "$recordedAt", noteOnly.RecordedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                AddParameter(insertCommand, "$note", noteOnly.Note);
                AddParameter(insertCommand, "$noteRecordedBy", noteOnly.RecordedBy);
                AddParameter(insertCommand, "$noteRecordedAt", noteOnly.RecordedAt.ToString("yyyy-MM-dd HH:mm:ss"));

                await insertCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            // Only after the commit do the rows of this day become visible; the entries and notes
            // are deleted by the caller after all days are done.
            await transaction.CommitAsync(cancellationToken);
            // The first number counts archived rows of the day including note-only rows; the
            // second counts all notes of that day.
            _logger.LogInformation("Anwesenheit: {Count} Einträge ({NoteCount} mit Bemerkung) für {Date} ins Archiv übernommen",
                entriesToArchive.Count + notesForDate.Values.Count(n => !archivedStudentIds.Contains(n.StudentId)),
                notesForDate.Count, dateText);
        }

        // Retention: archive rows older than the configured number of days (at least one) are deleted.
        var retentionDays = Math.Max(1, _options.CurrentValue.ArchiveRetentionDays);
        // Example: with 30 retention days every archive row dated more than 30 days before today
        // is deleted. Values below 1 are raised to 1 by Math.Max.
        var cutoff = DateTime.Today.AddDays(-retentionDays).ToString("yyyy-MM-dd");
        await using var deleteCommand = connection.CreateCommand();
        // Dates are yyyy-MM-dd text, whose text order equals date order, so a text comparison
        // works as a date comparison.
        deleteCommand.CommandText = "DELETE FROM AttendanceArchive WHERE Date < $cutoff";
        AddParameter(deleteCommand, "$cutoff", cutoff);
        var outdated = await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
        if (outdated > 0)
        {
            _logger.LogInformation("Anwesenheits-Archiv: {Count} Einträge älter als {RetentionDays} Tage gelöscht (Aufbewahrungsbegrenzung)", outdated, retentionDays);
        }
    }

    /// <summary>
    /// Creates the archive table if needed, adds missing note columns and creates its two indexes.
    /// </summary>
    private static async Task ExecuteArchiveDdlAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        // IF NOT EXISTS makes the statement harmless on every run; an existing table is left as it
        // is.
        await using var createCommand = connection.CreateCommand();
        createCommand.CommandText =
            "CREATE TABLE IF NOT EXISTS AttendanceArchive (\r\n" +
            "    Id INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
            "    Date TEXT NOT NULL,\r\n" +
            "    StudentId INTEGER NOT NULL,\r\n" +
            "    SchoolClass TEXT,\r\n" +
            "    Offerings TEXT,\r\n" +
            "    Status INTEGER NOT NULL DEFAULT 0,\r\n" +
            "    EventTime TEXT,\r\n" +
            "    Reason TEXT,\r\n" +
            "    RecordedBy TEXT NOT NULL,\r\n" +
            "    RecordedAt TEXT NOT NULL,\r\n" +
            "    Note TEXT,\r\n" +
            "    NoteRecordedBy TEXT,\r\n" +
            "    NoteRecordedAt TEXT\r\n" +
            ")";
        // The table must exist before its columns are checked and indexes are created.
        await createCommand.ExecuteNonQueryAsync(cancellationToken);

        // Older archive tables lack the note columns; SQLite has no ADD COLUMN IF NOT EXISTS,
        // hence the check via PRAGMA table_info.
        await AddMissingArchiveColumnsAsync(connection, cancellationToken);

        // This unique index is the conflict target of the archive upserts; without it SQLite
        // rejects ON CONFLICT (StudentId, Date).
        await using var indexCommand = connection.CreateCommand();
        indexCommand.CommandText =
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_AttendanceArchive_StudentId_Date\r\n" +
            "ON AttendanceArchive (StudentId, Date)";
        await indexCommand.ExecuteNonQueryAsync(cancellationToken);

        // A second index on Date alone serves the retention delete, which filters only by date.
        await using var indexDateCommand = connection.CreateCommand();
        indexDateCommand.CommandText =
            "CREATE INDEX IF NOT EXISTS IX_AttendanceArchive_Date\r\n" +
            "ON AttendanceArchive (Date)";
        await indexDateCommand.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Adds whichever of the three note columns the existing archive table lacks, as nullable TEXT
    /// columns.
    /// </summary>
    private static async Task AddMissingArchiveColumnsAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        // Column names are compared ignoring case, as SQLite does.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var info = connection.CreateCommand())
        {
            info.CommandText = "PRAGMA table_info(AttendanceArchive)";
            await using var reader = await info.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                existing.Add(reader.GetString(reader.GetOrdinal("name")));
            }
        }

        // Only these fixed names are put into the ALTER statement; column names cannot be passed
        // as parameters.
        string[] required = { "Note", "NoteRecordedBy", "NoteRecordedAt" };
        foreach (var column in required.Where(c => !existing.Contains(c)))
        {
            await using var alter = connection.CreateCommand();
            // Each missing column needs its own ALTER TABLE, because SQLite adds one column per
            // statement.
            alter.CommandText = $"ALTER TABLE AttendanceArchive ADD COLUMN {column} TEXT";
            await alter.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Creates AttendanceDayNotes if needed: one one-line note per child and day.
    /// </summary>
    private static async Task EnsureNotesTableAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        // Created lazily on the first note write; the readers treat a missing table as "no notes".
        await using var createCommand = connection.CreateCommand();
        createCommand.CommandText =
            "CREATE TABLE IF NOT EXISTS AttendanceDayNotes (\r\n" +
            "    Id INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
            "    Date TEXT NOT NULL,\r\n" +
            "    StudentId INTEGER NOT NULL,\r\n" +
            "    Note TEXT NOT NULL,\r\n" +
            "    RecordedBy TEXT NOT NULL,\r\n" +
            "    RecordedAt TEXT NOT NULL\r\n" +
            ")";
        await createCommand.ExecuteNonQueryAsync(cancellationToken);

        // The unique index makes (StudentId, Date) the conflict target of the upsert in
        // SetNoteAsync.
        await using var indexCommand = connection.CreateCommand();
        indexCommand.CommandText =
            "CREATE UNIQUE INDEX IF NOT EXISTS IX_AttendanceDayNotes_StudentId_Date\r\n" +
            "ON AttendanceDayNotes (StudentId, Date)";
        await indexCommand.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Reads all notes of one day keyed by child; used by the overview for today.
    /// </summary>
    private async Task<Dictionary<int, DayNoteRow>> LoadNotesForDateAsync(ApplicationDbContext context, DateTime date, CancellationToken cancellationToken)
    {
        try
        {
            var connection = context.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync(cancellationToken);
            }

            await using var command = connection.CreateCommand();
            // The date is matched as yyyy-MM-dd text, the same format SetNoteAsync writes.
            command.CommandText = "SELECT StudentId, Note, RecordedBy, RecordedAt\r\nFROM AttendanceDayNotes\r\nWHERE Date = $date";
            AddParameter(command, "$date", date.ToString("yyyy-MM-dd"));

            var notes = new Dictionary<int, DayNoteRow>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var studentId = reader.GetInt32(0);
                // One row per child and day is guaranteed by the unique index; the dictionary
                // assignment would keep the last row if there were more.
                notes[studentId] = new DayNoteRow(date, studentId, reader.GetString(1), reader.GetString(2), ParseTimestamp(reader.GetString(3)));
            }

            return notes;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
        {
            // The table does not exist before the first note is written.
            return new Dictionary<int, DayNoteRow>();
        }
    }

    /// <summary>
    /// Reads all notes dated before today, for archiving; the caller deletes them afterwards.
    /// </summary>
    private async Task<List<DayNoteRow>> LoadOldNotesAsync(ApplicationDbContext context, DateTime today, CancellationToken cancellationToken)
    {
        try
        {
            var connection = context.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync(cancellationToken);
            }

            await using var command = connection.CreateCommand();
            // Text comparison on yyyy-MM-dd, so "before today" is a plain string comparison.
            command.CommandText = "SELECT Date, StudentId, Note, RecordedBy, RecordedAt\r\nFROM AttendanceDayNotes\r\nWHERE Date < $today";
            AddParameter(command, "$today", today.ToString("yyyy-MM-dd"));

            var notes = new List<DayNoteRow>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Date and RecordedAt are parsed from text; a text that doesn't parse becomes
                // DateTime.MinValue.
                notes.Add(new DayNoteRow(ParseDateText(reader.GetString(0)), reader.GetInt32(1), reader.GetString(2), reader.GetString(3), ParseTimestamp(reader.GetString(4))));
            }

            return notes;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1)
        {
            // The table does not exist before the first note is written.
            return new List<DayNoteRow>();
        }
    }

    /// <summary>
    /// Authorized pickup contacts per child from the table PickupAuthorizations, ordered by name.
    /// Contacts without a name are skipped. If the table cannot be read (e.g. an older client
    /// schema without it), the error is logged at debug level and the result is empty.
    /// </summary>
    private async Task<Dictionary<int, List<AttendancePickupContact>>> LoadPickupAuthorizationsAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        try
        {
            var connection = context.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync(cancellationToken);
            }

            await using var command = connection.CreateCommand();
            // Sorted by name ignoring case in SQL; contacts are appended in reader order, so each
            // child's list comes out sorted.
            command.CommandText = "SELECT StudentId, Name, Relationship, Phone, Note\r\nFROM PickupAuthorizations\r\nORDER BY Name COLLATE NOCASE";

            var pickups = new Dictionary<int, List<AttendancePickupContact>>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var studentId = reader.GetInt32(0);
                // Every column except StudentId may be NULL; a NULL name becomes "" so the check
                // below can skip it.
                var contact = new AttendancePickupContact(
                    Name: reader.IsDBNull(1) ? "" : reader.GetString(1),
                    Relationship: reader.IsDBNull(2) ? null : reader.GetString(2),
                    Phone: reader.IsDBNull(3) ? null : reader.GetString(3),
                    Note: reader.IsDBNull(4) ? null : reader.GetString(4));
                // A contact without a name is left out of the list.
                if (string.IsNullOrWhiteSpace(contact.Name))
                {
                    continue;
                }
                if (!pickups.TryGetValue(studentId, out var list))
                {
                    list = new List<AttendancePickupContact>();
                    pickups[studentId] = list;
                }
                // The list stored in the dictionary is changed in place, so later contacts of the
                // same child are appended to it.
                list.Add(contact);
            }

            return pickups;
        }
        catch (SqliteException ex)
        {
            // Any SQLite error, for example a missing table, is logged only at debug level, and
            // the overview shows no contacts.
            _logger.LogDebug("Abholberechtigte: Tabelle PickupAuthorizations nicht lesbar ({Message}) - Anzeige bleibt leer.", ex.Message);
            return new Dictionary<int, List<AttendancePickupContact>>();
        }
    }

    /// <summary>
    /// Reads stored timestamp text with the invariant culture; text that cannot be parsed gives
    /// DateTime.MinValue instead of an exception.
    /// </summary>
    private static DateTime ParseTimestamp(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : DateTime.MinValue;

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form and returns midnight of that day, or
    /// DateTime.MinValue otherwise.
    /// </summary>
    private static DateTime ParseDateText(string text) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value.Date : DateTime.MinValue;

    /// <summary>
    /// Labels of the offerings on the GTP weekday of the given date, per child, for the
    /// offering snapshot column of the archive.
    /// </summary>
    private static async Task<Dictionary<int, List<string>>> LoadOfferingLabelsByStudentAsync(ApplicationDbContext context, DateTime date, CancellationToken cancellationToken)
    {
        // A weekend date has no offerings, so children get no offering list in the archive.
        var day = GetGtpDay(date);
        if (day is null)
        {
            return new Dictionary<int, List<string>>();
        }

        var offerings = await context.Offerings.IgnoreAutoIncludes()
            .AsNoTracking()
            .Where(o => o.Day == day.Value)
            .ToListAsync(cancellationToken);

        if (offerings.Count == 0)
        {
            return new Dictionary<int, List<string>>();
        }

        // Same label rule as in LoadTodaysOfferingsAsync: acronym, plus " - name" when a name is
        // set.
        var labelByOfferingId = offerings.ToDictionary(
            o => o.Id,
            o => string.IsNullOrWhiteSpace(o.Name) ? o.Acronym : $"{o.Acronym} - {o.Name}");

        var offeringIds = offerings.Select(o => o.Id).ToList();
        var participations = await context.Participations.IgnoreAutoIncludes()
            .AsNoTracking()
            .Where(p => offeringIds.Contains(p.OfferingId))
            .ToListAsync(cancellationToken);

        // Per child the labels are de-duplicated and sorted, for example "B - x" and "A" become
        // "A", "B - x"; the indexer cannot miss because participations are limited to these
        // offerings.
        return participations
            .GroupBy(p => p.StudentId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(p => labelByOfferingId[p.OfferingId]).Distinct().OrderBy(x => x).ToList());
    }

    /// <summary>
    /// Works on the plain DbCommand from EF's connection; callers pass DBNull.Value where the
    /// column should be NULL.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// Shared by the missing-file, missing-table and error paths; only the two flags differ, and
    /// all lists are empty.
    /// </summary>
    private AttendanceOverviewViewModel EmptyOverview(bool databaseAvailable, bool tableAvailable)
    {
        return new AttendanceOverviewViewModel(
            SchoolName: GetSchoolName(),
            DataTimestamp: DateTime.Now,
            DatabaseAvailable: databaseAvailable,
            TableAvailable: tableAvailable,
            PresentCount: 0,
            AbsentCount: 0,
            PickedUpCount: 0,
            UnrecordedCount: 0,
            SchoolClasses: Array.Empty<string>(),
            TodaysOfferings: Array.Empty<AttendanceOfferingOption>(),
            TodaysAdHocOfferings: Array.Empty<AttendanceOfferingOption>(),
            ActiveClass: null,
            ActiveStatus: null,
            ActiveOffering: null,
            ActiveAdHocOffering: null,
            UnselectedAdHocCount: 0,
            Children: Array.Empty<AttendanceRowViewModel>());
    }

    /// <summary>
    /// Uses the license owner when known, otherwise a fixed fallback name.
    /// </summary>
    private string GetSchoolName()
    {
        return _licenseApiKeyService.GetLicenseOwner() ?? "Ganztagsplaner";
    }

    /// <summary>
    /// Turns free-form time input into HH:mm, or null when it is empty or cannot be parsed.
    /// </summary>
    private static string? NormalizeTime(string? time)
    {
        var text = (time ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Seconds are dropped: "14:30:45" becomes "14:30", and "abc" becomes null.
        return TimeSpan.TryParse(text, out var value) ? $"{value.Hours:00}:{value.Minutes:00}" : null;
    }

    /// <summary>
    /// A missing entry (null) and any status other than the three known ones both map to the
    /// unrecorded key.
    /// </summary>
    private static string StatusKey(AttendanceStatus? status) => status switch
    {
        AttendanceStatus.PRESENT => StatusPresent,
        AttendanceStatus.ABSENT => StatusAbsent,
        AttendanceStatus.PICKED_UP => StatusPickedUp,
        _ => StatusUnrecorded
    };

    // UI status labels; the status keys stay unchanged.
    private static string StatusLabel(string statusKey) => statusKey switch
    {
        StatusPresent => "Anwesend",
        StatusAbsent => "Abwesend",
        StatusPickedUp => "Abgeholt",
        _ => "Nicht erfasst"
    };
}
