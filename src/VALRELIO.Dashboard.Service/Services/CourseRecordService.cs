/*
 * Stores and reads per-child course observations in a SQLite table called CourseRecords, separate
 * from the attendance data, and shapes them into view models for an overview page and a per-child
 * history. Each public operation reads the current options, opens a fresh ApplicationDbContext
 * inside DashboardDatabaseAccess.RunWithConfiguredIdentityAsync, and creates the table and its
 * indexes if they are missing. Offerings, participations and students come through Entity
 * Framework queries. CourseRecords rows are read and written with raw parameterized commands on
 * the context's own connection. Writes first pass Validate and, for edit and delete, an ownership
 * check. Failures other than cancellation are logged and turned into an empty overview, a null
 * history or an unsuccessful CourseRecordResult.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Entities;
using GarlaDor.Repositories.Context;
using GarlaDor.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace VALRELIO.Dashboard.Service.Services
{
    /// <summary>
    /// Datenzugriff für die Kursdokumentation. Beobachtungen liegen in der eigenen Haltertabelle
    /// "CourseRecords"; der eigentliche Anwesenheitsdatensatz "Record" bleibt unverändert.
    /// </summary>
    public sealed class CourseRecordService : ICourseRecordService
    {
        /// <summary>Höchstlänge von Hinweisen.</summary>
        public const int NoteMaxLength = 2000;

        /// <summary>
        /// Fixed-width text layout for the Date and RecordedAt columns; because every part is
        /// zero-padded, comparing the stored strings sorts them in time order, which the
        /// (OfferingId, Date) index relies on.
        /// </summary>
        private const string DateStorageFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Read through CurrentValue at the start of every operation, so a changed DatabasePath
        /// takes effect on the next call without recreating the service.
        /// </summary>
        private readonly IOptionsMonitor<DashboardOptions> _options;
        private readonly LicenseApiKeyService _licenseApiKeyService;
        private readonly ILogger<CourseRecordService> _logger;

        public CourseRecordService(
            IOptionsMonitor<DashboardOptions> options,
            LicenseApiKeyService licenseApiKeyService,
            ILogger<CourseRecordService> logger)
        {
            _options = options;
            _licenseApiKeyService = licenseApiKeyService;
            _logger = logger;
        }

        /// <summary>
        /// Used when the feature is switched off: the page gets the school name and empty lists,
        /// with FeatureEnabled false and DatabaseAvailable true, and no database is touched.
        /// </summary>
        public CourseRecordOverviewViewModel GetDisabledOverview()
        {
            return new CourseRecordOverviewViewModel(
                GetSchoolName(),
                DateTime.Now,
                FeatureEnabled: false,
                DatabaseAvailable: true,
                Array.Empty<CourseRecordOfferingOption>(),
                SelectedOfferingId: null,
                SelectedOfferingLabel: null,
                Array.Empty<CourseRecordParticipantRow>());
        }

        /// <summary>
        /// Builds the overview in two stages: the offering list with participant counts always, and
        /// the participant table only when offeringId names an existing offering.
        /// </summary>
        public async Task<CourseRecordOverviewViewModel> GetOverviewAsync(int? offeringId, CancellationToken cancellationToken)
        {
            // The options snapshot and normalized path are taken once, so the lambda and the catch
            // block log the same path.
            var options = _options.CurrentValue;
            var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

            try
            {
                return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(
                    options,
                    databasePath,
                    async () =>
                    {
                        // A blank or non-existent path is reported as an unavailable database
                        // instead of letting SQLite create a new empty file there.
                        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                        {
                            _logger.LogWarning("Kursdokumentation: Datenbank nicht erreichbar. DatabasePath={DatabasePath}", databasePath);
                            return EmptyOverview(false);
                        }

                        // The context is disposed when the lambda ends, which also releases the
                        // connection it owns; the table check must run before any CourseRecords
                        // query below.
                        await using var context = CreateContext(databasePath);
                        var connection = await OpenConnectionAsync(context, cancellationToken);
                        await EnsureCourseRecordsTableAsync(connection, cancellationToken);

                        // Offerings are sorted by type, then by acronym, and that order is kept in
                        // the selection list.
                        var offerings = await context.Offerings
                            .AsNoTracking()
                            .IgnoreAutoIncludes()
                            .OrderBy(o => o.OfferingType)
                            .ThenBy(o => o.Acronym)
                            .ToListAsync(cancellationToken);

                        // Every participation row is loaded and grouped in memory into a set of
                        // student ids per offering, so repeated rows for the same child count
                        // once: rows (3,7), (3,7) and (3,9) give offering 3 the set {7, 9} and a
                        // count of 2.
                        var participationsByOffering = (await context.Participations
                                .AsNoTracking()
                                .IgnoreAutoIncludes()
                                .ToListAsync(cancellationToken))
                            .GroupBy(p => p.OfferingId)
                            .ToDictionary(
                                grouping => grouping.Key,
                                grouping => grouping.Select(p => p.StudentId).ToHashSet());

                        var offeringOptions = offerings
                            .Select(o =>
                            {
                                // Offerings without any participation have no dictionary entry, so
                                // participantIds stays null and the count falls back to 0.
                                participationsByOffering.TryGetValue(o.Id, out var participantIds);
                                return new CourseRecordOfferingOption(o.Id, OfferingLabel(o), participantIds?.Count ?? 0);
                            })
                            .ToList();

                        // A null id or an id that matches no loaded offering both end up as null,
                        // so a stale link shows only the selection list.
                        var selected = offeringId.HasValue
                            ? offerings.FirstOrDefault(o => o.Id == offeringId.Value)
                            : null;

                        if (selected == null)
                        {
                            // Noch kein Kurs gewählt: nur die Auswahlliste laden.
                            return new CourseRecordOverviewViewModel(
                                GetSchoolName(),
                                DateTime.Now,
                                FeatureEnabled: true,
                                DatabaseAvailable: true,
                                offeringOptions,
                                SelectedOfferingId: null,
                                SelectedOfferingLabel: null,
                                Array.Empty<CourseRecordParticipantRow>());
                        }

                        // An offering that has no participations gets an empty set here, which
                        // makes the student query below return no rows rather than every student.
                        participationsByOffering.TryGetValue(selected.Id, out var participantIdsOfOffering);
                        participantIdsOfOffering ??= new HashSet<int>();

                        // Only students listed as participants of the chosen offering are loaded,
                        // sorted by last name and then first name, with their class included for
                        // the class column.
                        var students = await context.Students
                            .AsNoTracking()
                            .IgnoreAutoIncludes()
                            .Include(s => s.SchoolClass)
                            .Where(s => participantIdsOfOffering.Contains(s.Id))
                            .OrderBy(s => s.LastName)
                            .ThenBy(s => s.FirstName)
                            .ToListAsync(cancellationToken);

                        // The offering's records are grouped per student so each row can show a
                        // count and the newest entry without querying again for each child.
                        var records = await LoadRecordsForOfferingAsync(connection, selected.Id, cancellationToken);
                        var recordsByStudent = records
                            .GroupBy(r => r.StudentId)
                            .ToDictionary(grouping => grouping.Key, grouping => grouping.ToList());

                        var participants = students
                            .Select(student =>
                            {
                                recordsByStudent.TryGetValue(student.Id, out var studentRecords);
                                // The newest entry is chosen by observation date and, for two
                                // entries on the same day, by the later RecordedAt; a child
                                // without records gets null for every latest value and a count of
                                // 0.
                                var latest = studentRecords?
                                    .OrderByDescending(r => r.Date)
                                    .ThenByDescending(r => r.RecordedAt)
                                    .FirstOrDefault();

                                // Names are joined and trimmed so a missing first or last name
                                // leaves no stray space, and a child without a class is shown as
                                // "-".
                                return new CourseRecordParticipantRow(
                                    student.Id,
                                    $"{student.FirstName} {student.LastName}".Trim(),
                                    student.SchoolClass?.Name ?? "-",
                                    studentRecords?.Count ?? 0,
                                    latest?.Date,
                                    latest?.Participation,
                                    latest?.Engagement,
                                    latest?.Note);
                            })
                            .ToList();

                        return new CourseRecordOverviewViewModel(
                            GetSchoolName(),
                            DateTime.Now,
                            FeatureEnabled: true,
                            DatabaseAvailable: true,
                            offeringOptions,
                            selected.Id,
                            OfferingLabel(selected),
                            participants);
                    });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure apart from cancellation is logged with the path and shown as an
                // empty overview marked as database unavailable; cancellation propagates to the
                // caller.
                _logger.LogError(ex, "Kursdokumentation: Übersicht konnte nicht geladen werden. DatabasePath={DatabasePath}", databasePath);
                return EmptyOverview(false);
            }
        }

        /// <summary>
        /// Returns null when the database file is missing, when the offering or the student does
        /// not exist, or when loading fails, so callers treat all of these the same way.
        /// </summary>
        public async Task<CourseRecordChildViewModel?> GetChildHistoryAsync(int offeringId, int studentId, CancellationToken cancellationToken)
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
                        // Unlike the overview, a missing database here is not logged; it simply
                        // yields null.
                        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                        {
                            return null;
                        }

                        await using var context = CreateContext(databasePath);
                        var connection = await OpenConnectionAsync(context, cancellationToken);
                        await EnsureCourseRecordsTableAsync(connection, cancellationToken);

                        var offering = await context.Offerings
                            .AsNoTracking()
                            .IgnoreAutoIncludes()
                            .FirstOrDefaultAsync(o => o.Id == offeringId, cancellationToken);
                        var student = await context.Students
                            .AsNoTracking()
                            .IgnoreAutoIncludes()
                            .Include(s => s.SchoolClass)
                            .FirstOrDefaultAsync(s => s.Id == studentId, cancellationToken);

                        // Both lookups are done before the check so either one missing ends the
                        // call with null.
                        if (offering == null || student == null)
                        {
                            return null;
                        }

                        // Entries are ordered newest first by date, with RecordedAt breaking ties
                        // on the same day, matching the order used to pick the latest entry in the
                        // overview.
                        var records = await LoadRecordsForStudentAsync(connection, offeringId, studentId, cancellationToken);
                        var entries = records
                            .OrderByDescending(r => r.Date)
                            .ThenByDescending(r => r.RecordedAt)
                            .ToList();

                        return new CourseRecordChildViewModel(
                            GetSchoolName(),
                            DateTime.Now,
                            offering.Id,
                            OfferingLabel(offering),
                            student.Id,
                            $"{student.FirstName} {student.LastName}".Trim(),
                            student.SchoolClass?.Name ?? "-",
                            entries);
                    });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Kursdokumentation: Historie konnte nicht geladen werden. OfferingId={OfferingId}, StudentId={StudentId}", offeringId, studentId);
                return null;
            }
        }

        /// <summary>
        /// Validation runs before any database work, so invalid input never opens a connection; the
        /// parsed date and the trimmed, shortened note come back through out parameters.
        /// </summary>
        public async Task<CourseRecordResult> CreateAsync(CourseRecordSaveRequest request, CancellationToken cancellationToken)
        {
            var validationError = Validate(request, out var date, out var note);
            if (validationError != null)
            {
                return validationError;
            }

            var options = _options.CurrentValue;
            var databasePath = DashboardDatabaseAccess.NormalizePath(options.DatabasePath);

            try
            {
                return await DashboardDatabaseAccess.RunWithConfiguredIdentityAsync(
                    options,
                    databasePath,
                    async () =>
                    {
                        // Each failure path returns a message meant for the user instead of
                        // throwing, so the caller can show it as is.
                        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                        {
                            return new CourseRecordResult(false, "Die GTP-Datenbank ist nicht erreichbar.");
                        }

                        await using var context = CreateContext(databasePath);
                        var connection = await OpenConnectionAsync(context, cancellationToken);
                        await EnsureCourseRecordsTableAsync(connection, cancellationToken);

                        // The child is loaded in full, not just checked for existence, because its
                        // name is needed for the success message.
                        var student = await context.Students
                            .AsNoTracking()
                            .IgnoreAutoIncludes()
                            .FirstOrDefaultAsync(s => s.Id == request.StudentId, cancellationToken);
                        if (student == null)
                        {
                            return new CourseRecordResult(false, "Das Kind wurde nicht gefunden. Bitte laden Sie die Seite neu.");
                        }

                        // Both keys are checked here before inserting; the table's foreign keys
                        // only reject unknown ids when SQLite foreign key enforcement is on for
                        // the connection.
                        var offeringExists = await context.Offerings
                            .AsNoTracking()
                            .IgnoreAutoIncludes()
                            .AnyAsync(o => o.Id == request.OfferingId, cancellationToken);
                        if (!offeringExists)
                        {
                            return new CourseRecordResult(false, "Das Angebot wurde nicht gefunden. Bitte laden Sie die Seite neu.");
                        }

                        // The delegate is handed to SqliteRetryHelper.ExecuteWithRetryAsync with
                        // maxRetries 4 and delayMs 250; each call of the delegate builds its own
                        // command, so a repeated call never adds parameters to an earlier command.
                        await SqliteRetryHelper.ExecuteWithRetryAsync(
                            async () =>
                            {
                                await using var insertCommand = connection.CreateCommand();
                                insertCommand.CommandText = """
                                    INSERT INTO CourseRecords
                                        (StudentId, OfferingId, Date, Participation, Engagement, Note, RecordedBy, RecordedAt, RowVersion)
                                    VALUES
                                        ($studentId, $offeringId, $date, $participation, $engagement, $note, $recordedBy, $recordedAt, 1)
                                    """;
                                AddParameter(insertCommand, "$studentId", request.StudentId);
                                AddParameter(insertCommand, "$offeringId", request.OfferingId);
                                // The date has no time part after Validate, so it is stored with a
                                // time of 00:00:00.
                                AddParameter(insertCommand, "$date", date.ToString(DateStorageFormat));
                                // Null scale values are passed as DBNull.Value so the columns
                                // store SQL NULL.
                                AddParameter(insertCommand, "$participation", request.Participation ?? (object)DBNull.Value);
                                AddParameter(insertCommand, "$engagement", request.Engagement ?? (object)DBNull.Value);
                                // An empty note is stored as NULL, so a cleared note and a missing
                                // note look the same when read back.
                                AddParameter(insertCommand, "$note", string.IsNullOrEmpty(note) ? DBNull.Value : note);
                                AddParameter(insertCommand, "$recordedBy", request.RecordedBy.Trim());
                                // RecordedAt uses local time, the same clock as the future-date
                                // check in Validate; new rows start with RowVersion 1.
                                AddParameter(insertCommand, "$recordedAt", DateTime.Now.ToString(DateStorageFormat));

                                return await insertCommand.ExecuteNonQueryAsync(cancellationToken);
                            },
                            _logger,
                            maxRetries: 4,
                            delayMs: 250,
                            cancellationToken: cancellationToken);

                        _logger.LogInformation(
                            "Kursdokumentation: Eintrag angelegt. StudentId={StudentId}, OfferingId={OfferingId}, Date={Date}, RecordedBy={RecordedBy}",
                            request.StudentId,
                            request.OfferingId,
                            date.ToString("yyyy-MM-dd"),
                            request.RecordedBy);

                        var childName = $"{student.FirstName} {student.LastName}".Trim();
                        // The message shows the observation date in day.month.year form, not the
                        // time of saving.
                        return new CourseRecordResult(true, $"Eintrag für {childName} ({date:dd.MM.yyyy}) gespeichert.");
                    });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Kursdokumentation: Eintrag konnte nicht angelegt werden. StudentId={StudentId}, OfferingId={OfferingId}", request.StudentId, request.OfferingId);
                return new CourseRecordResult(false, "Der Eintrag konnte nicht gespeichert werden. Bitte versuchen Sie es erneut.");
            }
        }

        /// <summary>
        /// Replaces the fields of an existing entry after the same validation as CreateAsync;
        /// canEditForeign lets the caller skip the ownership check.
        /// </summary>
        public async Task<CourseRecordResult> UpdateAsync(int recordId, CourseRecordSaveRequest request, bool canEditForeign, CancellationToken cancellationToken)
        {
            var validationError = Validate(request, out var date, out var note);
            if (validationError != null)
            {
                return validationError;
            }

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
                            return new CourseRecordResult(false, "Die GTP-Datenbank ist nicht erreichbar.");
                        }

                        await using var context = CreateContext(databasePath);
                        var connection = await OpenConnectionAsync(context, cancellationToken);
                        await EnsureCourseRecordsTableAsync(connection, cancellationToken);

                        // The record is read through the shared column reader, so a missing id and
                        // a deleted row both give the same not-found message.
                        var existing = await LoadRecordByIdAsync(connection, recordId, cancellationToken);
                        if (existing == null)
                        {
                            return new CourseRecordResult(false, "Der Eintrag wurde nicht gefunden. Bitte laden Sie die Seite neu.");
                        }

                        // Without the foreign-edit right, the stored author must equal the
                        // requesting user under IsOwner's trimmed, case-insensitive comparison; a
                        // refusal is logged with both names.
                        if (!canEditForeign && !IsOwner(existing.RecordedBy, request.RecordedBy))
                        {
                            _logger.LogWarning(
                                "Kursdokumentation: Bearbeiten fremder Einträge verweigert. RecordId={RecordId}, Besitzer={Owner}, Benutzer={User}",
                                recordId, existing.RecordedBy, request.RecordedBy);
                            return new CourseRecordResult(false, "Sie dürfen nur Ihre eigenen Einträge bearbeiten.");
                        }

                        await SqliteRetryHelper.ExecuteWithRetryAsync(
                            async () =>
                            {
                                await using var updateCommand = connection.CreateCommand();
                                // The update overwrites RecordedBy and RecordedAt with the editing
                                // user and the current time, and adds one to RowVersion; COALESCE
                                // treats a NULL version as 1, so the first edit of such a row
                                // stores 2.
                                updateCommand.CommandText = """
                                    UPDATE CourseRecords SET
                                        Date = $date,
                                        Participation = $participation,
                                        Engagement = $engagement,
                                        Note = $note,
                                        RecordedBy = $recordedBy,
                                        RecordedAt = $recordedAt,
                                        RowVersion = COALESCE(RowVersion, 1) + 1
                                    WHERE Id = $id
                                    """;
                                AddParameter(updateCommand, "$date", date.ToString(DateStorageFormat));
                                AddParameter(updateCommand, "$participation", request.Participation ?? (object)DBNull.Value);
                                AddParameter(updateCommand, "$engagement", request.Engagement ?? (object)DBNull.Value);
                                AddParameter(updateCommand, "$note", string.IsNullOrEmpty(note) ? DBNull.Value : note);
                                AddParameter(updateCommand, "$recordedBy", request.RecordedBy.Trim());
                                AddParameter(updateCommand, "$recordedAt", DateTime.Now.ToString(DateStorageFormat));
                                // StudentId and OfferingId are not part of the update, so an entry
                                // always stays with its original child and offering.
                                AddParameter(updateCommand, "$id", recordId);

                                return await updateCommand.ExecuteNonQueryAsync(cancellationToken);
                            },
                            _logger,
                            maxRetries: 4,
                            delayMs: 250,
                            cancellationToken: cancellationToken);

                        _logger.LogInformation(
                            "Kursdokumentation: Eintrag bearbeitet. RecordId={RecordId}, RecordedBy={RecordedBy}",
                            recordId, request.RecordedBy);

                        // The message uses the new date from the request, not the date the entry
                        // had before.
                        return new CourseRecordResult(true, $"Eintrag vom {date:dd.MM.yyyy} wurde aktualisiert.");
                    });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Kursdokumentation: Eintrag konnte nicht bearbeitet werden. RecordId={RecordId}", recordId);
                return new CourseRecordResult(false, "Der Eintrag konnte nicht gespeichert werden. Bitte versuchen Sie es erneut.");
            }
        }

        /// <summary>
        /// Deletes one entry by id; requestedBy is compared against the stored author unless
        /// canEditForeign is true.
        /// </summary>
        public async Task<CourseRecordResult> DeleteAsync(int recordId, string requestedBy, bool canEditForeign, CancellationToken cancellationToken)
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
                            return new CourseRecordResult(false, "Die GTP-Datenbank ist nicht erreichbar.");
                        }

                        await using var context = CreateContext(databasePath);
                        var connection = await OpenConnectionAsync(context, cancellationToken);
                        await EnsureCourseRecordsTableAsync(connection, cancellationToken);

                        // The existing row is loaded first both for the ownership check and so the
                        // message can show its date after the row is gone.
                        var existing = await LoadRecordByIdAsync(connection, recordId, cancellationToken);
                        if (existing == null)
                        {
                            return new CourseRecordResult(false, "Der Eintrag wurde nicht gefunden. Bitte laden Sie die Seite neu.");
                        }

                        // The rule is the same as in UpdateAsync, with the user name taken from
                        // requestedBy instead of a save request.
                        if (!canEditForeign && !IsOwner(existing.RecordedBy, requestedBy))
                        {
                            _logger.LogWarning(
                                "Kursdokumentation: Löschen fremder Einträge verweigert. RecordId={RecordId}, Besitzer={Owner}, Benutzer={User}",
                                recordId, existing.RecordedBy, requestedBy);
                            return new CourseRecordResult(false, "Sie dürfen nur Ihre eigenen Einträge löschen.");
                        }

                        // Same retry settings as the insert and update: maxRetries 4 and delayMs
                        // 250.
                        await SqliteRetryHelper.ExecuteWithRetryAsync(
                            async () =>
                            {
                                await using var deleteCommand = connection.CreateCommand();
                                deleteCommand.CommandText = "DELETE FROM CourseRecords WHERE Id = $id";
                                AddParameter(deleteCommand, "$id", recordId);

                                return await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
                            },
                            _logger,
                            maxRetries: 4,
                            delayMs: 250,
                            cancellationToken: cancellationToken);

                        _logger.LogInformation("Kursdokumentation: Eintrag gelöscht. RecordId={RecordId}, Benutzer={User}", recordId, requestedBy);

                        // existing.Date comes from the row read before the delete, so it is still
                        // available here.
                        return new CourseRecordResult(true, $"Eintrag vom {existing.Date:dd.MM.yyyy} wurde gelöscht.");
                    });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Kursdokumentation: Eintrag konnte nicht gelöscht werden. RecordId={RecordId}", recordId);
                return new CourseRecordResult(false, "Der Eintrag konnte nicht gelöscht werden. Bitte versuchen Sie es erneut.");
            }
        }

        /// <summary>Prüft die Eingaben; liefert bei Fehlern das Ergebnis, sonst null (Datum/Hinweis per out).</summary>
        private static CourseRecordResult? Validate(CourseRecordSaveRequest request, out DateTime date, out string? note)
        {
            // date gets a default so every early return leaves the out parameter assigned, as C#
            // requires.
            date = default;
            // The note is trimmed and shortened before any check, so even a rejected request hands
            // back the cleaned note; a null note becomes an empty string.
            note = (request.Note ?? "").Trim();
            // Notes longer than NoteMaxLength are cut rather than rejected: a 2500-character note
            // is stored as its first 2000 characters.
            if (note.Length > NoteMaxLength)
            {
                note = note[..NoteMaxLength];
            }

            // A blank RecordedBy means no signed-in user could be attached, and the entry is
            // refused before the values are looked at.
            if (string.IsNullOrWhiteSpace(request.RecordedBy))
            {
                return new CourseRecordResult(false, "Der Eintrag konnte keinem angemeldeten Benutzer zugeordnet werden. Bitte melden Sie sich erneut an.");
            }

            // Both scale values go to CourseRecordScales.IsValid, and one failing value rejects
            // the whole request.
            if (!CourseRecordScales.IsValid(request.Participation) || !CourseRecordScales.IsValid(request.Engagement))
            {
                return new CourseRecordResult(false, "Ungültiger Skalenwert für Teilnahme oder Mitarbeit.");
            }

            // ParseDateInput returns a date without time, so the comparison below works on whole
            // days.
            var parsedDate = ParseDateInput(request.Date);
            if (parsedDate == null)
            {
                return new CourseRecordResult(false, "Bitte geben Sie ein gültiges Datum an.");
            }
            // Today is allowed and tomorrow is refused, because both sides are midnight values in
            // local time.
            if (parsedDate.Value > DateTime.Today)
            {
                return new CourseRecordResult(false, "Das Datum darf nicht in der Zukunft liegen.");
            }

            // An entry needs at least one of participation, engagement or a non-empty note; the
            // note is checked after trimming, so a note of only spaces does not count.
            if (request.Participation == null && request.Engagement == null && string.IsNullOrEmpty(note))
            {
                return new CourseRecordResult(false, "Bitte erfassen Sie mindestens eine Einschätzung oder eine Beobachtung.");
            }

            // The date is assigned only when validation succeeds; a null return means the request
            // is accepted.
            date = parsedDate.Value;
            return null;
        }

        /// <summary>
        /// Accepts the ISO form year-month-day first, independent of culture, and then any form the
        /// current culture can read; the time part is dropped and null means the input is blank or
        /// unreadable.
        /// </summary>
        private static DateTime? ParseDateInput(string? value)
        {
            var text = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // The exact ISO form is tried first so the value sent by an HTML date field is read
            // the same way under every server culture.
            if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var invariant))
            {
                return invariant.Date;
            }
            // The culture-dependent fallback accepts input typed in the local format, for example
            // day.month.year under a German culture.
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var local))
            {
                return local.Date;
            }
            return null;
        }

        /// <summary>
        /// Compares author and user after trimming and ignoring case, with null treated as empty,
        /// so "User1 " and "user1" count as the same person.
        /// </summary>
        private static bool IsOwner(string recordedBy, string? userName)
        {
            return string.Equals((recordedBy ?? "").Trim(), (userName ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each call builds a new context from the connection string made by
        /// DashboardDatabaseAccess.BuildConnectionString; the caller owns it and disposes it.
        /// </summary>
        private static ApplicationDbContext CreateContext(string databasePath)
        {
            var optionsBuilder = new DbContextOptionsBuilder<ApplicationDbContext>();
            optionsBuilder.UseSqlite(DashboardDatabaseAccess.BuildConnectionString(databasePath));
            return new ApplicationDbContext(optionsBuilder.Options);
        }

        /// <summary>
        /// Returns the context's own connection so raw commands and Entity Framework queries use
        /// the same SQLite connection.
        /// </summary>
        private static async Task<DbConnection> OpenConnectionAsync(ApplicationDbContext context, CancellationToken cancellationToken)
        {
            var connection = context.Database.GetDbConnection();
            // Opening only when the connection is not already open makes repeated calls harmless.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync(cancellationToken);
            }

            return connection;
        }

        /// <summary>
        /// Runs three idempotent statements so every operation can call it before touching
        /// CourseRecords; an existing table is left as it is, so columns added to the statement
        /// later are not added to an older table.
        /// </summary>
        private static async Task EnsureCourseRecordsTableAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            await using (var createCommand = connection.CreateCommand())
            {
                // Scale values and the note may be NULL while date, author and timestamp may not;
                // in SQLite the cascade rules only act when foreign key enforcement is on for the
                // connection.
                createCommand.CommandText = """
                    CREATE TABLE IF NOT EXISTS CourseRecords (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        StudentId INTEGER NOT NULL,
                        OfferingId INTEGER NOT NULL,
                        Date TEXT NOT NULL,
                        Participation INTEGER,
                        Engagement INTEGER,
                        Note TEXT,
                        RecordedBy TEXT NOT NULL,
                        RecordedAt TEXT NOT NULL,
                        RowVersion INTEGER DEFAULT 1,
                        FOREIGN KEY (StudentId) REFERENCES Students(Id) ON DELETE CASCADE,
                        FOREIGN KEY (OfferingId) REFERENCES Offerings(Id) ON DELETE CASCADE
                    )
                    """;
                await createCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            // The StudentId index covers lookups of entries for one child.
            await using (var indexChildCommand = connection.CreateCommand())
            {
                indexChildCommand.CommandText = """
                    CREATE INDEX IF NOT EXISTS IX_CourseRecords_StudentId
                    ON CourseRecords (StudentId)
                    """;
                await indexChildCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var indexOfferingCommand = connection.CreateCommand())
            {
                // The combined index matches the per-offering query and its sort by the
                // text-stored date.
                indexOfferingCommand.CommandText = """
                    CREATE INDEX IF NOT EXISTS IX_CourseRecords_OfferingId_Date
                    ON CourseRecords (OfferingId, Date)
                    """;
                await indexOfferingCommand.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        /// <summary>Alle Einträge eines Angebots (jedes Kind, jeder Zeitpunkt).</summary>
        private static async Task<List<CourseRecordRow>> LoadRecordsForOfferingAsync(DbConnection connection, int offeringId, CancellationToken cancellationToken)
        {
            // Selects the same columns in the same order as the other two record queries, because
            // ReadRecordsAsync reads them by position.
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT Id, StudentId, Date, Participation, Engagement, Note, RecordedBy, RecordedAt
                FROM CourseRecords
                WHERE OfferingId = $offeringId
                """;
            AddParameter(command, "$offeringId", offeringId);

            return await ReadRecordsAsync(command, cancellationToken);
        }

        /// <summary>
        /// Loads one child's entries in one offering and maps them to entry view models in the
        /// order the database returns them; the caller sorts them.
        /// </summary>
        private static async Task<List<CourseRecordEntryViewModel>> LoadRecordsForStudentAsync(DbConnection connection, int offeringId, int studentId, CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT Id, StudentId, Date, Participation, Engagement, Note, RecordedBy, RecordedAt
                FROM CourseRecords
                WHERE OfferingId = $offeringId AND StudentId = $studentId
                """;
            AddParameter(command, "$offeringId", offeringId);
            AddParameter(command, "$studentId", studentId);

            var rows = await ReadRecordsAsync(command, cancellationToken);
            // The internal row is copied into the public entry model without StudentId, which the
            // history view does not need.
            return rows.Select(r => new CourseRecordEntryViewModel(r.Id, r.Date, r.Participation, r.Engagement, r.Note, r.RecordedBy, r.RecordedAt)).ToList();
        }

        /// <summary>
        /// Returns the single row for an id or null when there is none.
        /// </summary>
        private async Task<CourseRecordRow?> LoadRecordByIdAsync(DbConnection connection, int recordId, CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT Id, StudentId, Date, Participation, Engagement, Note, RecordedBy, RecordedAt
                FROM CourseRecords
                WHERE Id = $id
                """;
            AddParameter(command, "$id", recordId);

            var rows = await ReadRecordsAsync(command, cancellationToken);
            // Id is the primary key, so the query returns at most one row.
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>
        /// Reads each row by column position: Id, StudentId, Date, Participation, Engagement, Note,
        /// RecordedBy, RecordedAt; any query passed in must select exactly this order.
        /// </summary>
        private static async Task<List<CourseRecordRow>> ReadRecordsAsync(DbCommand command, CancellationToken cancellationToken)
        {
            var rows = new List<CourseRecordRow>();
            // The reader is disposed when the method ends, before the command is reused or
            // disposed by the caller.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Date is reduced to its day; NULL scale values and note stay null, a NULL author
                // becomes an empty string and a NULL RecordedAt becomes DateTime.MinValue.
                rows.Add(new CourseRecordRow(
                    reader.GetInt32(0),
                    reader.GetInt32(1),
                    ParseTimestamp(reader.GetString(2)).Date,
                    reader.IsDBNull(3) ? null : reader.GetInt32(3),
                    reader.IsDBNull(4) ? null : reader.GetInt32(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? "" : reader.GetString(6),
                    reader.IsDBNull(7) ? DateTime.MinValue : ParseTimestamp(reader.GetString(7))));
            }
            return rows;
        }

        /// <summary>
        /// Reads stored timestamps with the invariant culture; text that cannot be read becomes
        /// DateTime.MinValue instead of throwing, which sorts such entries last.
        /// </summary>
        private static DateTime ParseTimestamp(string text)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : DateTime.MinValue;
        }

        /// <summary>
        /// Builds the display name: acronym "AG" with name "Chor" on Monday gives "AG - Chor
        /// (Montag)", a blank name gives "AG (Montag)", and a day with no label gives no
        /// parentheses.
        /// </summary>
        private static string OfferingLabel(Offering offering)
        {
            var title = string.IsNullOrWhiteSpace(offering.Name) ? offering.Acronym : $"{offering.Acronym} - {offering.Name}";
            var day = DayLabel(offering.Day);
            return string.IsNullOrEmpty(day) ? title : $"{title} ({day})";
        }

        /// <summary>
        /// Maps the five weekdays to German names and every other value to an empty string, which
        /// OfferingLabel reads as no day.
        /// </summary>
        private static string DayLabel(VALRELIO.Types.Day day)
        {
            return day switch
            {
                VALRELIO.Types.Day.MONDAY => "Montag",
                VALRELIO.Types.Day.TUESDAY => "Dienstag",
                VALRELIO.Types.Day.WEDNESDAY => "Mittwoch",
                VALRELIO.Types.Day.THURSDAY => "Donnerstag",
                VALRELIO.Types.Day.FRIDAY => "Freitag",
                _ => "",
            };
        }

        /// <summary>
        /// Adds a named parameter whose name must match the placeholder in the SQL text, with the
        /// "$" prefix included.
        /// </summary>
        private static void AddParameter(DbCommand command, string name, object? value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Keeps FeatureEnabled true and sets only DatabaseAvailable, so the page can tell a
        /// database problem apart from a switched-off feature.
        /// </summary>
        private CourseRecordOverviewViewModel EmptyOverview(bool databaseAvailable)
        {
            return new CourseRecordOverviewViewModel(
                GetSchoolName(),
                DateTime.Now,
                FeatureEnabled: true,
                DatabaseAvailable: databaseAvailable,
                Array.Empty<CourseRecordOfferingOption>(),
                SelectedOfferingId: null,
                SelectedOfferingLabel: null,
                Array.Empty<CourseRecordParticipantRow>());
        }

        /// <summary>
        /// Uses the license owner as the page title and a fixed fallback name when none is
        /// returned.
        /// </summary>
        private string GetSchoolName()
        {
            return _licenseApiKeyService.GetLicenseOwner() ?? "Ganztagsplaner";
        }

        /// <summary>
        /// Internal form of one CourseRecords row shared by the loaders; Date holds only the day
        /// and RecordedBy is never null.
        /// </summary>
        private sealed record CourseRecordRow(
            int Id,
            int StudentId,
            DateTime Date,
            int? Participation,
            int? Engagement,
            string? Note,
            string RecordedBy,
            DateTime RecordedAt);
    }
}
