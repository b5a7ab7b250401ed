/*
 * Declares the operations for daily work: home page, child search and profile, pickups, offering
 * cancellations, lists, occupancy, reassignments and health pages for codes and courses.
 * Page-building calls receive the caller's role and display name, and permissions arrive as
 * boolean flags. Changing calls take an optional recordedBy name, and removals use only an id.
 * Cancellation uses two calls with the same offering, date and text, a preview and then the send.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VALRELIO.Dashboard.Service.Models;

namespace VALRELIO.Dashboard.Service.Services
{
    public interface IOperationsService
    {
        Task<OperationsHomeViewModel> GetHomeAsync(string role, string? displayName, CancellationToken cancellationToken);

        Task<ChildSearchResultViewModel> SearchChildrenAsync(string? query, string role, string? displayName, CancellationToken cancellationToken);

        /// <summary>
        /// Three separate flags let the caller switch contact visibility, pickup editing and daily
        /// selection cancelling independently for one profile.
        /// </summary>
        Task<ChildProfileViewModel?> GetChildAsync(int studentId, string role, string? displayName, bool canSeeContacts, bool canEditPickup, bool canCancelDailySelection, CancellationToken cancellationToken);

        Task<OperationResult> SavePickupAsync(PickupSaveRequest request, string? recordedBy, CancellationToken cancellationToken);

        Task<OperationResult> DeletePickupAsync(int pickupId, CancellationToken cancellationToken);

        Task<CancellationPageViewModel> GetCancellationPageAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Takes the same inputs as SendCancellationAsync, which can therefore send what was
        /// previewed.
        /// </summary>
        Task<CancellationPreviewViewModel> PreviewCancellationAsync(int offeringId, DateTime date, string? additionalInformation, CancellationToken cancellationToken);

        Task<CancellationSendResult> SendCancellationAsync(int offeringId, DateTime date, string? additionalInformation, string? recordedBy, CancellationToken cancellationToken);

        Task<ListsPageViewModel> GetListsAsync(string role, string? displayName, CancellationToken cancellationToken);

        Task<OccupancyPageViewModel> GetOccupancyAsync(CancellationToken cancellationToken);

        /// <summary>
        /// canWrite is supplied by the caller, as with the flags on GetChildAsync.
        /// </summary>
        Task<ReassignmentPageViewModel> GetReassignmentPageAsync(bool canWrite, CancellationToken cancellationToken);

        Task<OperationResult> ReassignTodayAsync(ReassignRequest request, string? recordedBy, CancellationToken cancellationToken);

        Task<OperationResult> ClearReassignmentAsync(int reassignmentId, CancellationToken cancellationToken);

        Task<CodesHealthViewModel> GetCodesHealthAsync(CancellationToken cancellationToken);

        Task<CourseHealthViewModel> GetCourseHealthAsync(CancellationToken cancellationToken);
    }
}
