/*
 * Immutable record grouping student rows under one bus stop, with a separately stored count.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record BusStopGroupViewModel(
    string BusStop,
    int ChildCount,
    IReadOnlyList<BusChildRowViewModel> Children);
