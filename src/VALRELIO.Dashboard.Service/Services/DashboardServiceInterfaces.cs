/*
 * Declares the service contracts behind the attendance, statistics, bus children, course record,
 * weekly selection and daily selection history pages. Calls return page view models or result
 * objects, and every Task-returning method takes a CancellationToken; GetDisabledOverview is the
 * only synchronous member. Permission decisions arrive as boolean parameters, so the caller
 * determines them rather than the service.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VALRELIO.Dashboard.Service.Models;
using Microsoft.Extensions.Logging;

namespace VALRELIO.Dashboard.Service.Services
{
    /// <summary>
    /// Anwesenheitsübersicht und -bearbeitung.
    /// </summary>
    public interface IAttendanceService
    {
        /// <summary>
        /// The class filter is required here, while the status and offering filters are optional.
        /// </summary>
        Task<AttendanceOverviewViewModel> GetOverviewAsync(string schoolClass, string? status, string? offering, string? adHocOffering, CancellationToken cancellationToken);

        Task<AttendanceUpdateResult> SetStatusAsync(AttendanceUpdateRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Several children at once, same rules as <see cref="SetStatusAsync"/> per child.
        /// </summary>
        Task<AttendanceBulkUpdateResult> SetStatusBulkAsync(AttendanceBulkUpdateRequest request, CancellationToken cancellationToken);

        Task<AttendanceNoteResult> SetNoteAsync(AttendanceNoteRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Takes nothing but the token and returns no result.
        /// </summary>
        Task PerformNightlyResetAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Auswertung der Anwesenheit und der Notizen.
    /// </summary>
    public interface IAttendanceStatisticsService
    {
        /// <summary>
        /// Both statistics calls take the same from/to date range.
        /// </summary>
        Task<AttendanceStatisticsViewModel> GetStatisticsAsync(DateTime from, DateTime to, CancellationToken cancellationToken);

        Task<AttendanceNotesHistoryViewModel> GetNotesHistoryAsync(DateTime from, DateTime to, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Listen der Bus-Kinder.
    /// </summary>
    public interface IBusChildrenService
    {
        Task<BusChildrenOverviewViewModel> GetOverviewAsync(string? schoolClass, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Kursdokumentation.
    /// </summary>
    public interface ICourseRecordService
    {
        /// <summary>
        /// Synchronous and parameterless, unlike the other members.
        /// </summary>
        CourseRecordOverviewViewModel GetDisabledOverview();

        /// <summary>
        /// A null offeringId is accepted.
        /// </summary>
        Task<CourseRecordOverviewViewModel> GetOverviewAsync(int? offeringId, CancellationToken cancellationToken);

        /// <summary>
        /// The nullable result allows null to be returned.
        /// </summary>
        Task<CourseRecordChildViewModel?> GetChildHistoryAsync(int offeringId, int studentId, CancellationToken cancellationToken);

        Task<CourseRecordResult> CreateAsync(CourseRecordSaveRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// canEditForeign comes from the caller, so updating and deleting records of other people
        /// is allowed or refused by the caller's decision; Delete also receives the requesting
        /// name.
        /// </summary>
        Task<CourseRecordResult> UpdateAsync(int recordId, CourseRecordSaveRequest request, bool canEditForeign, CancellationToken cancellationToken);

        Task<CourseRecordResult> DeleteAsync(int recordId, string? requestedBy, bool canEditForeign, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Anzeige der Wochenwahlen.
    /// </summary>
    public interface IWeeklySelectionService
    {
        Task<WeeklySelectionOverviewViewModel> GetOverviewAsync(string? schoolClass, string? status, CancellationToken cancellationToken);

        Task<WeeklySelectionChildDetailViewModel?> GetChildAsync(int studentId, CancellationToken cancellationToken);
    }

    /// <summary>
    /// History contract: reads by date range with an optional weekday filter, and deletes with
    /// optional bounds, returning an int.
    /// </summary>
    public interface IDailySelectionHistoryService
    {
        Task<DailySelectionHistoryViewModel> GetHistoryAsync(DateTime from, DateTime to, int? weekday, CancellationToken cancellationToken);

        Task<int> DeleteHistoryAsync(DateTime? from, DateTime? to, CancellationToken cancellationToken);
    }
}
