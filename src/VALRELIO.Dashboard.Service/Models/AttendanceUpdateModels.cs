/*
 * Immutable records carry attendance changes for one student or many, and the results that come
 * back: a success flag, a message, the changed rows and optional status tallies.
 */
using System.Collections.Generic;

namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record AttendanceUpdateRequest(
        int StudentId,
        string Status,
        string EventTime,
        string Reason,
        string RecordedBy);

    /// <summary>
    /// Row and Counts default to null, so a result can be built from Success and Message alone.
    /// </summary>
    public sealed record AttendanceUpdateResult(
        bool Success,
        string Message,
        AttendanceRowUpdate? Row = null,
        AttendanceCounts? Counts = null);

    public sealed record AttendanceBulkUpdateRequest(
        IReadOnlyList<int> StudentIds,
        string Status,
        string EventTime,
        string Reason,
        string RecordedBy);

    /// <summary>
    /// Rows has no default and must always be supplied.
    /// </summary>
    public sealed record AttendanceBulkUpdateResult(
        bool Success,
        string Message,
        IReadOnlyList<AttendanceRowUpdate> Rows,
        AttendanceCounts? Counts = null);

    public sealed record AttendanceCounts(
        int Present,
        int Absent,
        int PickedUp,
        int Unrecorded);

    /// <summary>
    /// EventTime, Reason and RecordedBy are nullable here, unlike on the requests.
    /// </summary>
    public sealed record AttendanceRowUpdate(
        int StudentId,
        string StatusKey,
        string StatusLabel,
        string? EventTime,
        string? Reason,
        string? RecordedBy,
        string RecordedAtLabel);
}
