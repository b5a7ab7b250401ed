/*
 * Immutable summary of a school's bus children: per-stop groups of student rows, total and stop
 * counts, the class list and the active class.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record BusChildrenOverviewViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    bool DatabaseAvailable,
    int TotalBusChildren,
    int StopCount,
    int WithoutStopCount,
    IReadOnlyList<string> SchoolClasses,
    string ActiveClass,
    IReadOnlyList<BusStopGroupViewModel> Stops);
