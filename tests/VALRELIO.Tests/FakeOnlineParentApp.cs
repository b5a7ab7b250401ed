/*
 * Reads hand back whatever a test put into the public lists, and the delete calls only record
 * their arguments. A test therefore arranges server data first and inspects the requested
 * deletions afterwards. The lists are returned as they are, not copied.
 */
using VALRELIO.Dashboard.Service.Services;

namespace VALRELIO.Tests;

/// <summary>Test double of the online parent app client, for the tests of what lies behind the licence check.</summary>
public sealed class FakeOnlineParentApp : IOnlineParentAppClient
{
    public List<ParentSelectionDto> ParentSelections { get; } = new();
    public List<DailySelectionHistoryRowDto> History { get; } = new();
    public List<DailySelectionDto> DailySelections { get; } = new();
    public List<PublishedAdHocOfferingWithStatsDto> AdHocOfferings { get; } = new();
    public List<string> CancelledCodes { get; } = new();
    public List<(DateTime? From, DateTime? To)> HistoryDeletes { get; } = new();
    public int DeletedCount { get; set; }

    /// <summary>
    /// Always reports the service as reachable.
    /// </summary>
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken) => Task.FromResult(true);
    public Task<IReadOnlyList<PublishedAdHocOfferingWithStatsDto>> GetAdHocOfferingsWithStatsAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<PublishedAdHocOfferingWithStatsDto>>(AdHocOfferings);
    public Task<IReadOnlyList<DailySelectionDto>> GetDailySelectionsAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<DailySelectionDto>>(DailySelections);
    /// <summary>
    /// Keeps only rows whose date lies within from and to, both ends included.
    /// </summary>
    public Task<IReadOnlyList<DailySelectionHistoryRowDto>> GetDailySelectionHistoryAsync(DateTime from, DateTime to, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<DailySelectionHistoryRowDto>>(History.Where(r => r.Date >= from && r.Date <= to).ToList());
    /// <summary>
    /// Records the range and returns DeletedCount as set by the test; History itself is left
    /// unchanged.
    /// </summary>
    public Task<int> DeleteDailySelectionHistoryAsync(DateTime? from, DateTime? to, CancellationToken cancellationToken)
    {
        HistoryDeletes.Add((from, to));
        return Task.FromResult(DeletedCount);
    }
    public Task<IReadOnlyList<ParentSelectionDto>> GetParentSelectionsAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<ParentSelectionDto>>(ParentSelections);
    /// <summary>
    /// Records the code and always reports success.
    /// </summary>
    public Task<bool> DeleteDailySelectionAsync(string studentCode, CancellationToken cancellationToken)
    {
        CancelledCodes.Add(studentCode);
        return Task.FromResult(true);
    }
}
