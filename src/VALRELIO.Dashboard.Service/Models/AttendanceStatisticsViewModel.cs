/*
 * Immutable records holding a school's attendance statistics for a date range, with totals,
 * database and archive availability flags, and breakdowns by class and by offering.
 */
using System;
using System.Collections.Generic;

namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record AttendanceStatisticsViewModel(
        string SchoolName,
        DateTime DataTimestamp,
        bool DatabaseAvailable,
        bool ArchiveAvailable,
        DateTime FromDate,
        DateTime ToDate,
        int TotalEntries,
        int RecordedDays,
        double OverallPresentRate,
        IReadOnlyList<AttendanceStatisticsGroupRow> ClassRows,
        IReadOnlyList<AttendanceStatisticsGroupRow> OfferingRows);

    /// <summary>
    /// One row type serves both the class and the offering lists, splitting a group's entries into
    /// present, picked-up and absent counts.
    /// </summary>
    public sealed record AttendanceStatisticsGroupRow(
        string GroupName,
        int RecordedDays,
        int EntryCount,
        int PresentCount,
        int PickedUpCount,
        int AbsentCount,
        double PresentRate);
}
