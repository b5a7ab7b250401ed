/*
 * Serves the pages, form posts and CSV downloads of a care dashboard, passing query and form
 * values to injected services and returning their results as views, JSON, files or redirects. The
 * signed-in principal decides what is allowed: IsRealUser (authenticated and no guest claim)
 * switches documents, course documentation and history deletion on. RecordedByName supplies the
 * author name written with each change, and an empty name blocks attendance writes. Script callers
 * that send X-Requested-With "fetch" get JSON, while form posts get a TempData message and a
 * redirect that restores the list filters. Every date range goes through ResolveStatisticsPeriod,
 * and both CSV exports escape their cells through Csv.
 */
using System.Security.Claims;
using VALRELIO.Dashboard.Service.Models;
using VALRELIO.Dashboard.Service.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace VALRELIO.Dashboard.Service.Controllers;

/// <summary>
/// This policy applies to every action below; actions that add the Verwaltung policy must satisfy
/// both, and only Error opts out through AllowAnonymous.
/// </summary>
[Authorize(Policy = DashboardPolicies.Betreuung)]
public sealed class DashboardController(
    IDashboardDataService dashboardDataService,
    IWeeklySelectionService weeklySelectionService,
    IAttendanceService attendanceService,
    IBusChildrenService busChildrenService,
    IAttendanceStatisticsService attendanceStatisticsService,
    IDailySelectionHistoryService dailySelectionHistoryService,
    ICourseRecordService courseRecordService,
    IDocumentService documentService,
    IOperationsService operationsService,
    IOnlineParentAppClient onlineParentAppClient) : Controller
{
    /// <summary>
    /// The primary constructor parameters are kept in readonly fields, so all actions of one
    /// request use the same service instances.
    /// </summary>
    private readonly IDashboardDataService _dashboardDataService = dashboardDataService;
    private readonly IWeeklySelectionService _weeklySelectionService = weeklySelectionService;
    private readonly IAttendanceService _attendanceService = attendanceService;
    private readonly IBusChildrenService _busChildrenService = busChildrenService;
    private readonly IAttendanceStatisticsService _attendanceStatisticsService = attendanceStatisticsService;
    private readonly IDailySelectionHistoryService _dailySelectionHistoryService = dailySelectionHistoryService;
    private readonly ICourseRecordService _courseRecordService = courseRecordService;
    private readonly IDocumentService _documentService = documentService;
    private readonly IOperationsService _operationsService = operationsService;
    private readonly IOnlineParentAppClient _onlineParentAppClient = onlineParentAppClient;
    /// <summary>
    /// Loads the dashboard model, then adds operations home data for the current role and user to
    /// ViewData, so the view gets two separate inputs.
    /// </summary>
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var model = await _dashboardDataService.GetDashboardAsync(cancellationToken);

        // Only the presence of the guest claim counts, whatever its value; a guest gets "Gast" as
        // both role and user.
        var isGuest = User.HasClaim(c => c.Type == DashboardClaimTypes.Guest);
        // Rollen- und Benutzerangaben für die Startseite weitergeben.
        var role = isGuest
            ? "Gast"
            : User.FindFirst(ClaimTypes.Role)?.Value ?? DashboardRoles.Verwaltung;
        // A missing name falls back to "Gast", but a whitespace-only name trims to an empty string
        // and is passed on as such.
        var user = isGuest
            ? "Gast"
            : User.Identity?.Name?.Trim() ?? "Gast";
        // The role falls back to Verwaltung when a non-guest principal carries no role claim.
        ViewData["OpsHome"] = await _operationsService.GetHomeAsync(role, user, cancellationToken);
        return View(model);
    }

    /// <summary>
    /// Answers only with JSON, so the caller is a script that reads the success flag and message.
    /// </summary>
    [HttpPost("tageswahl/stornieren")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CancelDailySelection(
        [FromForm] string code,
        CancellationToken cancellationToken)
    {
        // Returns 400 for a missing or blank code before any call to the parent app client.
        if (string.IsNullOrWhiteSpace(code))
        {
            return BadRequest(new { success = false, message = "Der Anmelde-Code fehlt." });
        }

        var cancelled = await _onlineParentAppClient.DeleteDailySelectionAsync(code.Trim(), cancellationToken);

        // A false result from the client is reported as 502, which marks the failure as an
        // upstream one rather than a bad request.
        if (!cancelled)
        {
            return StatusCode(502, new
            {
                success = false,
                message = "Die Wahl konnte gerade nicht storniert werden."
            });
        }

        return Json(new { success = true });
    }

    // Wochenwahl (nur Verwaltung).

    [HttpGet("wochenwahl")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    public async Task<IActionResult> Weekly(
        [FromQuery] string? klasse,
        [FromQuery] string? status,
        CancellationToken cancellationToken)
    {
        var overview = await _weeklySelectionService.GetOverviewAsync(klasse, status, cancellationToken);

        return View(overview);
    }

    /// <summary>
    /// The int route constraint keeps non-numeric ids from matching this route; a numeric id the
    /// service doesn't know gives 404.
    /// </summary>
    [HttpGet("wochenwahl/kind/{studentId:int}")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    public async Task<IActionResult> WeeklyChild(int studentId, CancellationToken cancellationToken)
    {
        var model = await _weeklySelectionService.GetChildAsync(studentId, cancellationToken);

        return model is not null
            ? View(model)
            : NotFound();
    }

    /// <summary>
    /// Open to every Betreuung user; all four filters are optional and go to the service unchanged,
    /// with null meaning no filter.
    /// </summary>
    [HttpGet("anwesenheit")]
    public async Task<IActionResult> Attendance(
        [FromQuery] string? klasse,
        [FromQuery] string? status,
        [FromQuery] string? angebot,
        [FromQuery] string? tagesangebot,
        CancellationToken cancellationToken)
    {
        var overview = await _attendanceService.GetOverviewAsync(
            klasse,
            status,
            angebot,
            tagesangebot,
            cancellationToken);

        // Document lists are added only for personally signed-in users. The with expression copies
        // the overview record with that one property set, and guests get the overview without it.
        if (DocumentsEnabled)
        {
            overview = overview with
            {
                DocumentsByStudentId = await _documentService.GetStudentDocumentsAsync(cancellationToken)
            };
        }

        return View(overview);
    }
    /// <summary>
    /// Needs both the Verwaltung policy and a personal sign-in; a guest session with Verwaltung
    /// rights still gets Forbid.
    /// </summary>
    [HttpGet("dokumente/{documentId:int}")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    public async Task<IActionResult> DocumentDownload(int documentId, CancellationToken cancellationToken)
    {
        if (!DocumentsEnabled)
        {
            return Forbid();
        }
        var file = await _documentService.GetDocumentForDownloadAsync(documentId, cancellationToken);

        if (file is null)
        {
            return NotFound();
        }

        // A blank content type falls back to the generic binary type, and a given one is only
        // trimmed.
        var contentType = string.IsNullOrWhiteSpace(file.ContentType)
            ? "application/octet-stream"
            : file.ContentType.Trim();

        // Der Browser soll den Content-Type nicht erraten.
        Response.Headers["X-Content-Type-Options"] = "nosniff";

        // The stored file name passes through SanitizeFileName before it reaches the download
        // header.
        return File(file.Content, contentType, SanitizeFileName(file.FileName));
    }

    // Dateiname unschädlich machen: Pfadteile weg, ungültige und Kontrollzeichen austauschen.
    private static string SanitizeFileName(string? fileName)
    {
        // GetFileName drops directory parts, so "ordner/bericht.pdf" becomes "bericht.pdf"; a null
        // name becomes an empty string first.
        var name = Path.GetFileName((fileName ?? "").Trim());

        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name on the running platform, or that is a
        // control character, is replaced with an underscore.
        var safe = new string(name.Select(c =>
            invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());

        // An empty or blank result, for example from a null name, becomes "dokument", so the
        // download always has a name.
        return string.IsNullOrWhiteSpace(safe) ? "dokument" : safe;
    }

    // Buskinder.

    [HttpGet("buskinder")]
    public async Task<IActionResult> BusChildren(
        [FromQuery] string? klasse,
        CancellationToken cancellationToken)
    {
        // A null class filter is passed through and left to the service.
        var overview = await _busChildrenService.GetOverviewAsync(klasse, cancellationToken);

        return View(overview);
    }

    // Statistik: Auswertung der erfassten Anwesenheit.

    [HttpGet("statistik")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    public async Task<IActionResult> Statistics(
        [FromQuery] string? von,
        [FromQuery] string? bis,
        CancellationToken cancellationToken)
    {
        // The von and bis strings become a sorted pair of dates, with the last 28 days as the
        // default.
        var (from, to) = ResolveStatisticsPeriod(von, bis);
        var stats = await _attendanceStatisticsService.GetStatisticsAsync(from, to, cancellationToken);

        return View(stats);
    }

    // Tageswahl-Verlauf: wie viele Kinder welches Angebot pro Tag gewählt haben.

    [HttpGet("tageswahl-verlauf")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    public async Task<IActionResult> DailySelectionHistory(
        [FromQuery] string? von,
        [FromQuery] string? bis,
        [FromQuery] int? tag,
        CancellationToken cancellationToken)
    {
        var (from, to) = ResolveStatisticsPeriod(von, bis);
        var history = await _dailySelectionHistoryService.GetHistoryAsync(from, to, tag, cancellationToken);

        // The weekday filter goes to the view separately, because the history model is not shown
        // to carry it.
        ViewData["Weekday"] = tag;

        return View(history);
    }

    [HttpGet("tageswahl-verlauf/export")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    public async Task<IActionResult> DailySelectionHistoryExport(
        [FromQuery] string? von,
        [FromQuery] string? bis,
        [FromQuery] int? tag,
        CancellationToken cancellationToken)
    {
        // Builds the same history as the page for the same parameters, so the export matches what
        // is on screen.
        var (from, to) = ResolveStatisticsPeriod(von, bis);
        var history = await _dailySelectionHistoryService.GetHistoryAsync(from, to, tag, cancellationToken);
        var csv = BuildDailySelectionHistoryCsv(history);
        // The UTF-8 preamble goes in front so spreadsheet programs read umlauts in the
        // semicolon-separated text correctly.
        var bytes = System.Text.Encoding.UTF8.GetPreamble()
            .Concat(System.Text.Encoding.UTF8.GetBytes(csv))
            .ToArray();

        // The file name holds the resolved start and end dates in yyyy-MM-dd form, so swapped or
        // defaulted inputs show up in the name.
        return File(
            bytes,
            "text/csv; charset=utf-8",
            $"tageswahlverlauf_{from:yyyy-MM-dd}_{to:yyyy-MM-dd}.csv");
    }

    // Verlauf löschen: entweder komplett oder nur für den gewählten Zeitraum.

    [HttpPost("tageswahl-verlauf/loeschen")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DailySelectionHistoryDelete(
        [FromForm] string? von,
        [FromForm] string? bis,
        [FromForm] int? tag,
        [FromForm] string? umfang,
        CancellationToken cancellationToken)
    {
        // The period is resolved before the guest check so every redirect, including the
        // rejection, returns to the same filtered view.
        var (from, to) = ResolveStatisticsPeriod(von, bis);

        // Nur eine persönliche Anmeldung darf den Verlauf löschen — kein Gastbetrieb.
        if (!IsRealUser)
        {
            TempData["HistoryDeleteError"] = "Zum Löschen müssen Sie persönlich angemeldet sein.";
            return RedirectToHistory(from, to, tag);
        }

        // Only "alles", in any case, clears the whole history; any other value, null included,
        // limits deletion to the resolved period.
        var wholeHistory = string.Equals(umfang, "alles", StringComparison.OrdinalIgnoreCase);

        // Passing null for both bounds asks the service for an unbounded delete.
        var deleted = wholeHistory
            ? await _dailySelectionHistoryService.DeleteHistoryAsync(null, null, cancellationToken)
            : await _dailySelectionHistoryService.DeleteHistoryAsync(from, to, cancellationToken);

        // A negative count is read as a failed delete, zero as nothing to delete, and a positive
        // count as the number of removed entries.
        if (deleted < 0)
        {
            TempData["HistoryDeleteError"] =
                "Der Verlauf konnte nicht gelöscht werden, weil die Online-Anmeldung gerade nicht erreichbar war.";
        }
        else if (deleted == 0)
        {
            TempData["HistoryDeleteInfo"] =
                "Es war kein gespeicherter Verlauf vorhanden – es wurde nichts gelöscht.";
        }
        else
        {
            TempData["HistoryDeleteInfo"] = wholeHistory
                ? $"Der komplette Tageswahl-Verlauf wurde gelöscht ({deleted} Einträge). Ab der kommenden Nacht wird wieder neu gesammelt."
                : $"Der Verlauf vom {from:dd.MM.yyyy} bis {to:dd.MM.yyyy} wurde gelöscht ({deleted} Einträge).";
        }

        return RedirectToHistory(from, to, tag);
    }

    /// <summary>
    /// Dates go out as yyyy-MM-dd, the format ParseDate tries first, and a null tag is left out of
    /// the query string.
    /// </summary>
    private IActionResult RedirectToHistory(DateTime from, DateTime to, int? tag)
    {
        return RedirectToAction(nameof(DailySelectionHistory), new
        {
            von = from.ToString("yyyy-MM-dd"),
            bis = to.ToString("yyyy-MM-dd"),
            tag
        });
    }

    /// <summary>
    /// Writes a semicolon-separated file in three blocks: key figures, one summary row per
    /// offering, then one row per offering and day. Decimal values use the German comma.
    /// </summary>
    private static string BuildDailySelectionHistoryCsv(DailySelectionHistoryViewModel model)
    {
        var germany = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Tageswahl-Verlauf;{Csv(model.SchoolName)}");
        sb.AppendLine($"Zeitraum;{model.FromDate:dd.MM.yyyy} - {model.ToDate:dd.MM.yyyy}");
        sb.AppendLine($"Tage mit Daten;{model.RecordedDays}");
        sb.AppendLine($"Tagesangebote;{model.OfferingCount}");
        // The count of cancelled offering days is written only when it is above zero, so the
        // header block can have four or five lines.
        if (model.NotHeldEntries > 0)
        {
            sb.AppendLine($"Ausgefallene Angebotstage (nicht gewertet);{model.NotHeldEntries}");
        }
        sb.AppendLine();
        sb.AppendLine("Kürzel;Angebot;Wochentag;Tage stattgefunden;Ausfalltage;Mittel;Min;Max;Auslastung (%)");
        foreach (var row in model.Offerings)
        {
            // Average, minimum and maximum stay empty when an offering has no comparable days, and
            // the fill rate stays empty when it is null. An average of 12.345 is written as
            // "12,3".
            sb.AppendLine(string.Join(';',
                Csv(row.Acronym),
                Csv(row.Name),
                Csv(row.DayLabel),
                row.DaysOffered,
                row.NotHeldDays,
                row.HasComparableDays ? row.AverageCount.ToString("0.0", germany) : "",
                row.HasComparableDays ? row.MinCount.ToString() : "",
                row.HasComparableDays ? row.MaxCount.ToString() : "",
                row.AverageFillPercent?.ToString("0.0", germany) ?? ""));
        }

        // Darunter die Einzelwerte je Tag (Kürzel, Datum, Kinderzahl, Status, Grund).
        sb.AppendLine();
        sb.AppendLine("Einzelne Tage");
        sb.AppendLine("Kürzel;Datum;Kinder;Status;Grund");
        foreach (var row in model.Offerings)
        {
            // Days are sorted by date within each offering, while offerings keep the order the
            // model gives.
            foreach (var point in row.Points.OrderBy(p => p.Date))
            {
                // For a day that did not take place the child count cell stays empty and the
                // status and reason columns explain why.
                sb.AppendLine(string.Join(';',
                    Csv(row.Acronym),
                    point.Date.ToString("dd.MM.yyyy"),
                    point.NotHeld ? "" : point.SelectionCount.ToString(),
                    point.NotHeld ? "fand nicht statt" : "stattgefunden",
                    Csv(point.NotHeldReason ?? "")));
            }
        }

        return sb.ToString();
    }

    [HttpGet("statistik/export")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    public async Task<IActionResult> StatisticsExport(
        [FromQuery] string? von,
        [FromQuery] string? bis,
        CancellationToken cancellationToken)
    {
        // Uses the same period and statistics call as the statistics page, followed by the same
        // UTF-8 preamble step as the history export.
        var (from, to) = ResolveStatisticsPeriod(von, bis);
        var stats = await _attendanceStatisticsService.GetStatisticsAsync(from, to, cancellationToken);

        var csv = BuildStatisticsCsv(stats);
        var bytes = System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(csv)).ToArray();

        return File(
            bytes,
            "text/csv; charset=utf-8",
            $"anwesenheitsstatistik_{from:yyyy-MM-dd}_{to:yyyy-MM-dd}.csv");
    }

    /// <summary>
    /// With both values empty, to is today and from is 27 days earlier, giving 28 days including
    /// both ends. With only bis set, the 28 days end on that date. If von lies after bis, the two
    /// are swapped.
    /// </summary>
    private static (DateTime From, DateTime To) ResolveStatisticsPeriod(string? von, string? bis)
    {
        var to = ParseDate(bis) ?? DateTime.Today;
        var from = ParseDate(von) ?? to.AddDays(-27); // letzte 28 Tage (4 Wochen)

        return from <= to ? (from, to) : (to, from);
    }

    /// <summary>
    /// Tries the invariant yyyy-MM-dd form first and then any form the server's current culture
    /// accepts; both results lose their time part. Blank or unparseable input gives null, which the
    /// caller replaces with its default.
    /// </summary>
    private static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var date))
        {
            return date.Date;
        }

        return DateTime.TryParse(value.Trim(), System.Globalization.CultureInfo.CurrentCulture,
            System.Globalization.DateTimeStyles.None, out date) ? date.Date : null;
    }

    /// <summary>
    /// Writes the overall figures first, then two sections with the same column layout, one grouped
    /// by class and one by offering or group.
    /// </summary>
    private static string BuildStatisticsCsv(AttendanceStatisticsViewModel model)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Anwesenheitsstatistik;{Csv(model.SchoolName)}");
        sb.AppendLine($"Zeitraum;{model.FromDate:dd.MM.yyyy} - {model.ToDate:dd.MM.yyyy}");
        sb.AppendLine($"Erfasste Einträge;{model.TotalEntries}");
        sb.AppendLine($"Erfasste Tage;{model.RecordedDays}");
        // The overall rate uses the German culture so the decimal separator matches the other rate
        // columns.
        sb.AppendLine($"Anwesenheitsquote gesamt (%);{model.OverallPresentRate.ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))}");

        sb.AppendLine();
        AppendGroupSection(sb, "Klasse", model.ClassRows);
        sb.AppendLine();
        AppendGroupSection(sb, "Angebot/Gruppe", model.OfferingRows);

        return sb.ToString();
    }

    /// <summary>
    /// The group label becomes the first header cell, and each row gets its name through Csv, four
    /// counts and a rate with one decimal.
    /// </summary>
    private static void AppendGroupSection(
        System.Text.StringBuilder sb,
        string groupLabel,
        IReadOnlyList<AttendanceStatisticsGroupRow> rows)
    {
        var germany = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

        sb.AppendLine($"{groupLabel};Erfasste Tage;Einträge;Anwesend;Abgeholt;Abwesend;Anwesenheitsquote (%)");
        foreach (var row in rows)
        {
            sb.AppendLine(string.Join(';',
                Csv(row.GroupName),
                row.RecordedDays,
                row.EntryCount,
                row.PresentCount,
                row.PickedUpCount,
                row.AbsentCount,
                row.PresentRate.ToString("0.0", germany)));
        }
    }
    /// <summary>
    /// Every text cell passes through here; the method expects a non-null value, so callers turn
    /// null into "" first.
    /// </summary>
    private static string Csv(string value)
    {
        // Excel deutet Zellen, die mit = + - @ oder Steuerzeichen beginnen, als
        // Formel; ein vorangestelltes Hochkomma verhindert das.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            // The apostrophe is added before the quoting check, so it ends up inside the quotes
            // when both apply.
            value = "'" + value;
        }

        // A cell holding a semicolon, a quote or a line feed is wrapped in quotes with inner
        // quotes doubled. For example, =A"B becomes '=A"B and then "'=A""B".
        return value.Contains(';') || value.Contains('"') || value.Contains('\n')
            ? $"\"{value.Replace("\"", "\"\"")}\""
            : value;
    }

    // Anwesenheit: direkte Erfassung.

    [HttpPost("anwesenheit/status")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetAttendanceStatus(
        [FromForm] int studentId,
        [FromForm] string? status,
        [FromForm] string? eventTime,
        [FromForm] string? reason,
        [FromForm] string? recordedBy,
        [FromForm] string? klasse,
        [FromForm] string? statusFilter,
        [FromForm] string? angebotFilter,
        [FromForm] string? tagesangebotFilter,
        CancellationToken cancellationToken)
    {
        // Es werden keine anonymen Änderungen angenommen.
        var rejected = RejectAnonymousAttendanceWrite();
        // A non-null result is the finished rejection response, either a redirect or a 401, and it
        // ends the action.
        if (rejected is not null)
        {
            return rejected;
        }

        // The author name comes from the signed-in identity, not from the form.
        var result = await _attendanceService.SetStatusAsync(
            new AttendanceUpdateRequest(
                studentId,
                status,
                eventTime,
                reason,
                RecordedByName()),
            cancellationToken);

        // Script callers get the updated row and the new counts so the page can refresh in place
        // without reloading the list.
        if (Request.Headers.XRequestedWith == "fetch")
        {
            return Json(new
            {
                success = result.Success,
                message = result.Message,
                row = result.Row,
                counts = result.Counts
            });
        }

        TempData[result.Success ? "AttendanceSuccess" : "AttendanceError"] = result.Message;

        // Blank filters become null and are dropped from the URL; the form's statusFilter,
        // angebotFilter and tagesangebotFilter map back to the list's query names.
        return RedirectToAction(nameof(Attendance), new
        {
            klasse = string.IsNullOrWhiteSpace(klasse) ? null : klasse,
            status = string.IsNullOrWhiteSpace(statusFilter) ? null : statusFilter,
            angebot = string.IsNullOrWhiteSpace(angebotFilter) ? null : angebotFilter,
            tagesangebot = string.IsNullOrWhiteSpace(tagesangebotFilter) ? null : tagesangebotFilter
        });
    }


    /// <summary>
    /// Follows the same steps as the status post: reject anonymous writers, save, then answer with
    /// JSON or a redirect.
    /// </summary>
    [HttpPost("anwesenheit/bemerkung")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetAttendanceNote(
        [FromForm] int studentId,
        [FromForm] string? note,
        [FromForm] string? klasse,
        [FromForm] string? statusFilter,
        [FromForm] string? angebotFilter,
        [FromForm] string? tagesangebotFilter,
        CancellationToken cancellationToken)
    {
        var rejected = RejectAnonymousAttendanceWrite();
        if (rejected is not null)
        {
            return rejected;
        }

        var result = await _attendanceService.SetNoteAsync(
            new AttendanceNoteRequest(studentId, note, RecordedByName()),
            cancellationToken);

        // The JSON reply returns the stored note so the script can show it as saved.
        if (Request.Headers.XRequestedWith == "fetch")
        {
            return Json(new
            {
                success = result.Success,
                message = result.Message,
                note = result.Note
            });
        }

        TempData[result.Success ? "AttendanceSuccess" : "AttendanceError"] = result.Message;

        return RedirectToAction(nameof(Attendance), new
        {
            klasse = string.IsNullOrWhiteSpace(klasse) ? null : klasse,
            status = string.IsNullOrWhiteSpace(statusFilter) ? null : statusFilter,
            angebot = string.IsNullOrWhiteSpace(angebotFilter) ? null : angebotFilter,
            tagesangebot = string.IsNullOrWhiteSpace(tagesangebotFilter) ? null : tagesangebotFilter
        });
    }

    /// <summary>
    /// Uses the same period rules as the statistics pages to list recorded notes.
    /// </summary>
    [HttpGet("bemerkungen")]
    [Authorize(Policy = DashboardPolicies.Verwaltung)]
    public async Task<IActionResult> Notes(
        [FromQuery] string? von,
        [FromQuery] string? bis,
        CancellationToken cancellationToken)
    {
        var (from, to) = ResolveStatisticsPeriod(von, bis);
        var history = await _attendanceStatisticsService.GetNotesHistoryAsync(from, to, cancellationToken);

        return View(history);
    }

    /// <summary>
    /// A missing list of student ids becomes an empty list before the request is built, so the
    /// service never receives null.
    /// </summary>
    [HttpPost("anwesenheit/status/bulk")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetAttendanceStatusBulk(
        [FromForm] List<int> studentIds,
        [FromForm] string? status,
        [FromForm] string? eventTime,
        [FromForm] string? reason,
        [FromForm] string? recordedBy,
        [FromForm] string? klasse,
        [FromForm] string? statusFilter,
        [FromForm] string? angebotFilter,
        [FromForm] string? tagesangebotFilter,
        CancellationToken cancellationToken)
    {
        var rejected = RejectAnonymousAttendanceWrite();
        if (rejected is not null)
        {
            return rejected;
        }

        var result = await _attendanceService.SetStatusBulkAsync(
            new AttendanceBulkUpdateRequest(
                studentIds ?? [],
                status,
                eventTime,
                reason,
                RecordedByName()),
            cancellationToken);

        // The bulk reply returns all changed rows and the updated counts in one response.
        if (Request.Headers.XRequestedWith == "fetch")
        {
            return Json(new
            {
                success = result.Success,
                message = result.Message,
                rows = result.Rows,
                counts = result.Counts
            });
        }

        TempData[result.Success ? "AttendanceSuccess" : "AttendanceError"] = result.Message;

        return RedirectToAction(nameof(Attendance), new
        {
            klasse = string.IsNullOrWhiteSpace(klasse) ? null : klasse,
            status = string.IsNullOrWhiteSpace(statusFilter) ? null : statusFilter,
            angebot = string.IsNullOrWhiteSpace(angebotFilter) ? null : angebotFilter,
            tagesangebot = string.IsNullOrWhiteSpace(tagesangebotFilter) ? null : tagesangebotFilter
        });
    }

    // Kursdoku und Dokumente: nur bei persönlicher Anmeldung.

    private bool CourseDocumentationEnabled => IsRealUser;
    private bool DocumentsEnabled => IsRealUser;

    // Admin und Verwaltung dürfen auch Einträge anderer Betreuenden korrigieren;
    // eine einfache Betreuungskraft nur die eigenen.
    private bool CanEditForeignCourseRecords =>
        User.IsInRole(DashboardRoles.Admin) || User.IsInRole(DashboardRoles.Verwaltung);

    /// <summary>
    /// Guests get the service's disabled overview, built without a data call, instead of a redirect
    /// or an error.
    /// </summary>
    [HttpGet("kursdoku")]
    public async Task<IActionResult> CourseRecords(
        [FromQuery] int? angebot,
        CancellationToken cancellationToken)
    {
        // Im Gastbetrieb ist diese Seite aus: es wird nur die ausgeschaltete Übersicht angezeigt.
        if (!CourseDocumentationEnabled)
        {
            return View(_courseRecordService.GetDisabledOverview());
        }

        var overview = await _courseRecordService.GetOverviewAsync(angebot, cancellationToken);

        return View(overview);
    }

    /// <summary>
    /// The offering id comes from the query and binds to 0 when absent; guests are sent back to the
    /// overview.
    /// </summary>
    [HttpGet("kursdoku/kind/{studentId:int}")]
    public async Task<IActionResult> CourseRecordChild(
        int studentId,
        [FromQuery] int angebot,
        CancellationToken cancellationToken)
    {
        if (!CourseDocumentationEnabled)
        {
            return RedirectToAction(nameof(CourseRecords));
        }

        var model = await _courseRecordService.GetChildHistoryAsync(angebot, studentId, cancellationToken);

        return model is not null
            ? View(model)
            : NotFound();
    }

    /// <summary>
    /// Course record posts answer guests with Forbid, since their forms come only from the enabled
    /// pages.
    /// </summary>
    [HttpPost("kursdoku/eintrag")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CourseRecordCreate(
        [FromForm] int offeringId,
        [FromForm] int studentId,
        [FromForm] string? datum,
        [FromForm] int? teilnahme,
        [FromForm] int? mitarbeit,
        [FromForm] string? beobachtung,
        [FromForm] string? herkunft,
        CancellationToken cancellationToken)
    {
        if (!CourseDocumentationEnabled)
        {
            return Forbid();
        }

        // The author name is taken from the signed-in identity, as for attendance writes.
        var result = await _courseRecordService.CreateAsync(
            new CourseRecordSaveRequest(
                offeringId,
                studentId,
                datum,
                teilnahme,
                mitarbeit,
                beobachtung,
                RecordedByName()),
            cancellationToken);

        TempData[result.Success ? "CourseRecordSuccess" : "CourseRecordError"] = result.Message;

        // After the save the user returns to the page named by herkunft, keeping the offering and
        // the child.
        return RedirectToCourseRecords(herkunft, offeringId, studentId);
    }

    /// <summary>
    /// The role-based flag lets the service decide whether a record written by someone else may be
    /// changed.
    /// </summary>
    [HttpPost("kursdoku/eintrag/bearbeiten")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CourseRecordUpdate(
        [FromForm] int recordId,
        [FromForm] int offeringId,
        [FromForm] int studentId,
        [FromForm] string? datum,
        [FromForm] int? teilnahme,
        [FromForm] int? mitarbeit,
        [FromForm] string? beobachtung,
        [FromForm] string? herkunft,
        CancellationToken cancellationToken)
    {
        if (!CourseDocumentationEnabled)
        {
            return Forbid();
        }

        var result = await _courseRecordService.UpdateAsync(
            recordId,
            new CourseRecordSaveRequest(
                offeringId,
                studentId,
                datum,
                teilnahme,
                mitarbeit,
                beobachtung,
                RecordedByName()),
            CanEditForeignCourseRecords,
            cancellationToken);

        TempData[result.Success ? "CourseRecordSuccess" : "CourseRecordError"] = result.Message;

        return RedirectToCourseRecords(herkunft, offeringId, studentId);
    }

    [HttpPost("kursdoku/eintrag/loeschen")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CourseRecordDelete(
        [FromForm] int recordId,
        [FromForm] int offeringId,
        [FromForm] int studentId,
        [FromForm] string? herkunft,
        CancellationToken cancellationToken)
    {
        if (!CourseDocumentationEnabled)
        {
            return Forbid();
        }

        // The delete gets the current user's name and the same role flag, so the service can check
        // ownership before removing the record.
        var result = await _courseRecordService.DeleteAsync(
            recordId,
            RecordedByName(),
            CanEditForeignCourseRecords,
            cancellationToken);

        TempData[result.Success ? "CourseRecordSuccess" : "CourseRecordError"] = result.Message;

        return RedirectToCourseRecords(herkunft, offeringId, studentId);
    }

    /// <summary>
    /// Returns an empty name for guests and unauthenticated users and also when the identity has no
    /// name, and that empty name is what blocks attendance writes.
    /// </summary>
    private string RecordedByName()
    {
        if (!IsRealUser)
        {
            return "";
        }

        return User.Identity?.Name?.Trim() ?? "";
    }

    /// <summary>
    /// Counts a user as real only when authenticated and carrying no guest claim of any value.
    /// </summary>
    private bool IsRealUser =>
        User.Identity?.IsAuthenticated == true
        && !User.HasClaim(c => c.Type == DashboardClaimTypes.Guest);

    /// <summary>
    /// Returns null when a name is present. Otherwise fetch callers, compared here
    /// case-insensitively, get 401 with JSON, and form posts get an error message and a redirect to
    /// the unfiltered attendance list.
    /// </summary>
    private IActionResult? RejectAnonymousAttendanceWrite()
    {
        if (!string.IsNullOrWhiteSpace(RecordedByName()))
        {
            return null;
        }

        if (string.Equals(Request.Headers.XRequestedWith, "fetch", StringComparison.OrdinalIgnoreCase))
        {
            return Unauthorized(new { success = false, message = "Zum Erfassen bitte persönlich anmelden." });
        }

        TempData["AttendanceError"] = "Zum Erfassen bitte persönlich anmelden.";

        return RedirectToAction(nameof(Attendance));
    }

    /// <summary>
    /// "kind", in any case, leads back to the child's history for that offering; any other value
    /// leads to the overview filtered by the offering.
    /// </summary>
    private IActionResult RedirectToCourseRecords(string? herkunft, int offeringId, int studentId)
    {
        return string.Equals(herkunft, "kind", StringComparison.OrdinalIgnoreCase)
            ? RedirectToAction(nameof(CourseRecordChild), new { studentId, angebot = offeringId })
            : RedirectToAction(nameof(CourseRecords), new { angebot = offeringId });
    }

    /// <summary>
    /// Opting out of the class policy lets the error page render for users who fail the Betreuung
    /// policy or are not signed in.
    /// </summary>
    [AllowAnonymous]
    public IActionResult Error()
    {
        return View();
    }
}
