namespace VALRELIO.Dashboard.Service.Models;

/// <summary>One today-row in the reassignment panel: who moved, from where
/// to where, recorded by whom.</summary>
public sealed record ReassignmentRowViewModel(
    int Id,
    int StudentId,
    string StudentName,
    string SchoolClass,
    string FromLabel,
    string ToLabel,
    string RecordedBy);

/// <summary>One activity the panel's "Add to" dropdown can target.</summary>
public sealed record ReassignmentOfferingOption(int OfferingId, string Label);

/// <summary>Whole page payload of the reassignment panel.</summary>
public sealed record ReassignmentPageViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    bool CanWrite,
    string WriteHint,
    IReadOnlyList<ReassignmentRowViewModel> TodayMoves,
    IReadOnlyList<ReassignmentOfferingOption> Offerings,
    IReadOnlyList<ChildSearchHitViewModel> Children);
