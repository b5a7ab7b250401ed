/*
 * Immutable records for a child search: one result with its query and scope, holding a list of
 * per-student hits.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record ChildSearchResultViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    string Query,
    bool RestrictedToOwnGroups,
    IReadOnlyList<ChildSearchHitViewModel> Hits);

/// <summary>
/// Today's offerings come both as display text and as a list of ids.
/// </summary>
public sealed record ChildSearchHitViewModel(
    int StudentId,
    string StudentName,
    string SchoolClass,
    string TodayOfferings,
    string StatusLabel,
    string StatusKey,
    bool HasAllergyHint,
    bool IsBusChild,
    IReadOnlyList<int> TodayOfferingIds);
