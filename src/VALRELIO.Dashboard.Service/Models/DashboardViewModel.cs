/*
 * Immutable record bundling everything one dashboard view shows: school name, data timestamp,
 * today's relevant student count, tiles, offering and lunch lists, and the data source state.
 */
using VALRELIO.Dashboard.Service.Services;
using System;
using System.Collections.Generic;

namespace VALRELIO.Dashboard.Service.Models
{
    /// <summary>
    /// Record equality compares these list properties by reference, not by content.
    /// </summary>
    public sealed record DashboardViewModel(
        string SchoolName,
        DateTime DataTimestamp,
        int RelevantStudentsToday,
        IReadOnlyList<DashboardTileViewModel> Tiles,
        IReadOnlyList<OfferingListItemViewModel> DailyOfferings,
        IReadOnlyList<MissingSelectionViewModel> MissingSelections,
        IReadOnlyList<LunchListItemViewModel> LunchItems,
        IReadOnlyList<OfferingListItemViewModel> Offerings,
        IReadOnlyList<InfoCardViewModel> OfferingHighlights,
        DashboardSourceState SourceState);
}
