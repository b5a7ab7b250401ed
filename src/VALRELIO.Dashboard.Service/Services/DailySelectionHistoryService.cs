/*
 * Builds the daily-selection history page from rows fetched from the online parent app. If the
 * service is unreachable or the fetch fails, the page gets no rows and is marked offline. The rows
 * can be filtered to one weekday. They are then grouped into per-offering statistics and
 * per-weekday averages, and the page also shows the most and least chosen offerings and the
 * average fill rate. A separate call deletes history in a date range.
 */
using VALRELIO.Dashboard.Service.Models;

namespace VALRELIO.Dashboard.Service.Services;

/// <summary>
/// Tageswahl-Verlauf aus den Verlaufszeilen der Online-Anmeldung: je Tagesangebot die Kinderzahl pro Tag,
/// Mittel, Minimum, Maximum und Auslastung über die Tage, an denen es stattfand. Wochentage: 0 = Montag.
/// </summary>
public sealed class DailySelectionHistoryService : IDailySelectionHistoryService
{
    /// <summary>
    /// The array index is the weekday number from the rows (0 = Monday); IndexOf on a label also
    /// gives the sort key, and the "-" label gets -1 and so sorts first.
    /// </summary>
    private static readonly string[] DayLabels = ["Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag", "Sonntag"];

    private readonly IOnlineParentAppClient _onlineParentAppClient;
    private readonly LicenseApiKeyService _licenseApiKeyService;
    private readonly ILogger<DailySelectionHistoryService> _logger;

    public DailySelectionHistoryService(
        IOnlineParentAppClient onlineParentAppClient,
        LicenseApiKeyService licenseApiKeyService,
        ILogger<DailySelectionHistoryService> logger)
    {
        _onlineParentAppClient = onlineParentAppClient;
        _licenseApiKeyService = licenseApiKeyService;
        _logger = logger;
    }

    public async Task<DailySelectionHistoryViewModel> GetHistoryAsync(DateTime from, DateTime to, int? weekday, CancellationToken cancellationToken)
    {
        bool online;
        IReadOnlyList<DailySelectionHistoryRowDto> rows;
        try
        {
            // Any failure of the availability check or the fetch, except cancellation, leaves the
            // page empty and marked offline; cancellation still propagates.
            online = await _onlineParentAppClient.IsAvailableAsync(cancellationToken);
            rows = online
                ? await _onlineParentAppClient.GetDailySelectionHistoryAsync(from, to, cancellationToken)
                : Array.Empty<DailySelectionHistoryRowDto>();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Tageswahl-Verlauf konnte nicht geladen werden.");
            online = false;
            rows = Array.Empty<DailySelectionHistoryRowDto>();
        }

        // The filter runs before every aggregate, so RecordedDays, counts and averages all refer
        // to the chosen weekday only.
        if (weekday.HasValue)
        {
            rows = rows.Where(r => r.DayOfWeek == weekday.Value).ToList();
        }

        // Offerings are grouped by external id, then ordered by weekday and then by acronym; the
        // stable ordering also decides ties for MostChosen and LeastChosen below.
        var offerings = rows
            .GroupBy(r => r.OfferingExternalId)
            .Select(BuildOfferingRow)
            .OrderBy(o => Array.IndexOf(DayLabels, o.DayLabel))
            .ThenBy(o => o.Acronym, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Only offerings with HasComparableDays take part in MostChosen and LeastChosen; with a
        // single such offering, both are the same offering.
        var comparable = offerings.Where(o => o.HasComparableDays).ToList();
        var fills = offerings.Where(o => o.AverageFillPercent.HasValue).Select(o => o.AverageFillPercent!.Value).ToList();

        // Rows for days not held are left out, and the total is divided by distinct dates: Monday
        // rows of 10 and 12 on one date and 8 on another give 30 / 2 = 15.0. A group is never
        // empty, so days is at least 1.
        var weekdayRows = rows
            .Where(r => !r.NotHeld)
            .GroupBy(r => r.DayOfWeek)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var days = g.Select(r => r.Date.Date).Distinct().Count();
                return new DailySelectionHistoryWeekdayRow(g.Key, DayLabel(g.Key), Math.Round(g.Sum(r => r.SelectionCount) / (double)days, 1), days);
            })
            .ToList();

        return new DailySelectionHistoryViewModel(
            SchoolName: _licenseApiKeyService.GetLicenseOwner() ?? "Ganztagsplaner",
            DataTimestamp: DateTime.Now,
            FromDate: from,
            ToDate: to,
            OnlineAvailable: online,
            HasData: rows.Count > 0,
            RecordedDays: rows.Select(r => r.Date.Date).Distinct().Count(),
            OfferingCount: offerings.Count,
            MostChosen: comparable.OrderByDescending(o => o.AverageCount).FirstOrDefault(),
            LeastChosen: comparable.OrderBy(o => o.AverageCount).FirstOrDefault(),
            AverageFillPercent: fills.Count > 0 ? Math.Round(fills.Average(), 1) : null,
            Offerings: offerings,
            WeekdayRows: weekdayRows,
            NotHeldEntries: rows.Count(r => r.NotHeld));
    }

    /// <summary>
    /// Returns whatever count the client reports, or -1 on failure; null bounds are passed on
    /// unchanged.
    /// </summary>
    public async Task<int> DeleteHistoryAsync(DateTime? from, DateTime? to, CancellationToken cancellationToken)
    {
        try
        {
            return await _onlineParentAppClient.DeleteDailySelectionHistoryAsync(from, to, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Tageswahl-Verlauf konnte nicht gelöscht werden.");
            return -1;
        }
    }

    /// <summary>
    /// Name, acronym and weekday come from the latest row, so a renamed offering shows its current
    /// name. Days not held are excluded from the statistics but kept in Points. The fill rate
    /// averages per-day percentages over days with a positive maximum: 15 of 20 and 10 of 20 give
    /// (75 + 50) / 2 = 62.5.
    /// </summary>
    private static DailySelectionHistoryOfferingRow BuildOfferingRow(IGrouping<int, DailySelectionHistoryRowDto> group)
    {
        var ordered = group.OrderBy(r => r.Date).ToList();
        // A group from GroupBy always has at least one row, so ^1 is valid.
        var latest = ordered[^1];
        var held = ordered.Where(r => !r.NotHeld).ToList();
        var withMax = held.Where(r => r.MaxParticipants is > 0).ToList();

        return new DailySelectionHistoryOfferingRow(
            OfferingExternalId: group.Key,
            Acronym: latest.Acronym,
            Name: latest.Name,
            DayLabel: DayLabel(latest.DayOfWeek),
            DaysOffered: held.Count,
            AverageCount: held.Count > 0 ? Math.Round(held.Average(r => r.SelectionCount), 1) : 0,
            MinCount: held.Count > 0 ? held.Min(r => r.SelectionCount) : 0,
            MaxCount: held.Count > 0 ? held.Max(r => r.SelectionCount) : 0,
            AverageFillPercent: withMax.Count > 0 ? Math.Round(withMax.Average(r => r.SelectionCount * 100.0 / r.MaxParticipants!.Value), 1) : null,
            Points: ordered.Select(r => new DailySelectionHistoryPoint(r.Date.Date, r.SelectionCount, r.MaxParticipants, r.NotHeld, r.NotHeldReason)).ToList(),
            NotHeldDays: ordered.Count - held.Count);
    }

    private static string DayLabel(int dayOfWeek) => dayOfWeek >= 0 && dayOfWeek < DayLabels.Length ? DayLabels[dayOfWeek] : "-";
}
