/*
 * Contract for the connection to the parent app: an availability check, reads of ad-hoc offerings
 * with statistics, daily selections, their history and parent selections, and two deletions. Reads
 * return read-only lists of DTOs; history deletion takes optional date bounds and returns an int,
 * while single deletion is keyed by a student code string and reports success as a bool.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace VALRELIO.Dashboard.Service.Services
{
    /// <summary>
    /// Schnittstelle zur Eltern-App.
    /// </summary>
    public interface IOnlineParentAppClient
    {
        Task<bool> IsAvailableAsync(CancellationToken cancellationToken);

        Task<IReadOnlyList<PublishedAdHocOfferingWithStatsDto>> GetAdHocOfferingsWithStatsAsync(CancellationToken cancellationToken);

        Task<IReadOnlyList<DailySelectionDto>> GetDailySelectionsAsync(CancellationToken cancellationToken);

        Task<IReadOnlyList<DailySelectionHistoryRowDto>> GetDailySelectionHistoryAsync(DateTime from, DateTime to, CancellationToken cancellationToken);

        Task<int> DeleteDailySelectionHistoryAsync(DateTime? from, DateTime? to, CancellationToken cancellationToken);

        Task<IReadOnlyList<ParentSelectionDto>> GetParentSelectionsAsync(CancellationToken cancellationToken);

        Task<bool> DeleteDailySelectionAsync(string studentCode, CancellationToken cancellationToken);
    }
}
