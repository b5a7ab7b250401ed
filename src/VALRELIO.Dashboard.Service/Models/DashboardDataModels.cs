/*
 * Immutable records that carry dashboard data: flags describing which data sources are available,
 * and a weekly selection overview. The overview holds per-child rows, and each row holds per-day
 * summaries of offering acronyms.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record InfoCardViewModel(string Title, string Text);

public sealed record DashboardSourceState(
    bool UsesDemoData,
    bool LocalDatabaseAvailable,
    bool OnlineParentAppAvailable,
    string? Message);

/// <summary>
/// The counts, timestamps and filter strings are separate fields, and no check here ties them to
/// the Children list.
/// </summary>
public sealed record WeeklySelectionOverviewViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    int ChildrenTotal,
    int SubmittedCount,
    int OpenCount,
    DateTime? LastSubmittedAt,
    IReadOnlyList<string> SchoolClasses,
    string ActiveClass,
    string ActiveStatus,
    IReadOnlyList<WeeklySelectionChildRowViewModel> Children);

/// <summary>
/// HasCode and StudentCode are set independently, so a null code with HasCode true is not ruled
/// out.
/// </summary>
public sealed record WeeklySelectionChildRowViewModel(
    int StudentId,
    string StudentName,
    string SchoolClass,
    string? StudentCode,
    bool HasCode,
    bool HasSubmitted,
    DateTime? SubmittedAt,
    IReadOnlyList<WeeklySelectionDaySummaryViewModel> Days);

public sealed record WeeklySelectionDaySummaryViewModel(
    string ShortDayName,
    string FullDayName,
    IReadOnlyList<string> OfferingAcronyms);
