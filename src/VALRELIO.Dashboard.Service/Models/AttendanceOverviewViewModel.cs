namespace VALRELIO.Dashboard.Service.Models;

// Grouped by theme: KPI summary, filter options, and table rows.
/// <summary>
/// ViewModel is the full page state for /attendance (filter bar + KPIs + table).
/// </summary>
public sealed record AttendanceOverviewViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    bool DatabaseAvailable,
    bool TableAvailable,
    int PresentCount,
    int AbsentCount,
    int PickedUpCount,
    int UnrecordedCount,
    IReadOnlyList<string> SchoolClasses,
    IReadOnlyList<AttendanceOfferingOption> TodaysOfferings,
    IReadOnlyList<AttendanceOfferingOption> TodaysAdHocOfferings,
    string ActiveClass,
    string ActiveStatus,
    string? ActiveOffering,
    string? ActiveAdHocOffering,
    int UnselectedAdHocCount,
    IReadOnlyList<AttendanceRowViewModel> Children,
    IReadOnlyDictionary<int, IReadOnlyList<StudentDocumentInfo>>? DocumentsByStudentId = null);

/// <summary>
/// Option items for the "Offering" and "Ad-hoc" dropdown selectors.
/// </summary>
public sealed record AttendanceOfferingOption(
    int OfferingId,
    string Label,
    int ParticipantCount);
