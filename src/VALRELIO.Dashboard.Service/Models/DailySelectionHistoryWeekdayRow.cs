using System;

namespace VALRELIO.Dashboard.Service.Models
{
    /// <summary>
    /// Anwesenheitshistorie eines einzelnen Wochentags.
    /// </summary>
    public sealed record DailySelectionHistoryWeekdayRow(
        int DayOfWeek,
        string DayLabel,
        double AverageCount,
        int DaysOffered);
}
