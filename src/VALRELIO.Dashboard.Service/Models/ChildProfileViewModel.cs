namespace VALRELIO.Dashboard.Service.Models;

/// <summary>
/// Die für einen Tag gewählte Aktivität (Tageswahl).
/// </summary>
public sealed record ChildDailySelectionViewModel(
    string? Acronym,
    string? Name,
    string? Time,
    string? Room,
    string? Teacher,
    DateTime? SelectedAt,
    string? StudentCode
);

/// <summary>
/// View model des Kinderprofils.
/// </summary>
public sealed record ChildProfileViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    int StudentId,
    string StudentName,
    string? SchoolClass,
    string? AddInfo,
    string? ParentEmail,
    bool HasValidEmail,
    bool HasOnlineCode,
    bool IsBusChild,
    string? BusStop,
    string AttendanceStatusKey,
    string AttendanceStatusLabel,
    string? AttendanceReason,
    string? PickedUpAt,
    string? DayNote,
    IReadOnlyList<ChildOfferingViewModel> TodayOfferings,
    IReadOnlyList<ChildOfferingViewModel> WeekOfferings,
    IReadOnlyList<AttendancePickupContact> PickupContacts,
    bool CanEditPickup,
    bool CanSeeContacts,
    string? DailyChoiceUrl,
    string? DailyChoiceQrPng,
    string? ForbiddenMessage,
    ChildDailySelectionViewModel? TodayDailySelection = null,
    bool CanCancelDailySelection = false
);
