/*
 * Immutable records describing selection history over a date range: the summary model holds
 * offering rows and weekday rows, and each offering row holds dated points with a selection count,
 * an optional participant cap and a not-held flag with an optional reason.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record DailySelectionHistoryViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    DateTime FromDate,
    DateTime ToDate,
    bool OnlineAvailable,
    bool HasData,
    int RecordedDays,
    int OfferingCount,
    DailySelectionHistoryOfferingRow? MostChosen,
    DailySelectionHistoryOfferingRow? LeastChosen,
    double? AverageFillPercent,
    IReadOnlyList<DailySelectionHistoryOfferingRow> Offerings,
    IReadOnlyList<DailySelectionHistoryWeekdayRow> WeekdayRows,
    int NotHeldEntries);

public sealed record DailySelectionHistoryOfferingRow(
    int OfferingExternalId,
    string Acronym,
    string Name,
    string DayLabel,
    int DaysOffered,
    double AverageCount,
    int MinCount,
    int MaxCount,
    double? AverageFillPercent,
    IReadOnlyList<DailySelectionHistoryPoint> Points,
    int NotHeldDays)
{
    /// <summary>
    /// True only when DaysOffered is above zero, so a row with zero or negative DaysOffered reports
    /// no comparable days.
    /// </summary>
    public bool HasComparableDays => DaysOffered > 0;
}

public sealed record DailySelectionHistoryPoint(
    DateTime Date,
    int SelectionCount,
    int? MaxParticipants,
    bool NotHeld,
    string? NotHeldReason);
