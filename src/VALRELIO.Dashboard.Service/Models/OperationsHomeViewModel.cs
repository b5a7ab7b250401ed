
/*
 * Immutable records that bundle what an operations home page shows: school and role details, a set
 * of counts, the viewer's group cards and a list of occupancy rows, with the nested records held
 * as references.
 */
#nullable enable
namespace VALRELIO.Dashboard.Service.Models;

public sealed record OperationsHomeViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    string Role,
    bool IsBetreuung,
    bool IsManagement,
    string? DisplayName,
    string? MatchedTeacherName,
    bool TeacherMatched,
    OperationsKpiViewModel Kpis,
    IReadOnlyList<GroupCardViewModel> MyGroups,
    IReadOnlyList<OccupancyRowViewModel> TightOfferings);

/// <summary>
/// Plain integer counts; nothing here computes or checks them.
/// </summary>
public sealed record OperationsKpiViewModel(
    int Present, int Absent, int PickedUp, int Unrecorded,
    int OpenWeeklyChoices,
    int OverbookedOfferings,
    int MissingParentEmail,
    int StaleCourseDocs);

/// <summary>
/// MaxParticipants is nullable, while Participants always holds a value.
/// </summary>
public sealed record GroupCardViewModel(
    int OfferingId,
    string Acronym,
    string Name,
    string Type,
    string Time,
    string? Room,
    string? Teacher,
    int Participants,
    int? MaxParticipants,
    int PresentCount,
    int UnrecordedCount,
    IReadOnlyList<GroupParticipantViewModel> Children);
