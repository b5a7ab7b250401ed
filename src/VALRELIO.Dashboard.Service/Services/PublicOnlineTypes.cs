/*
 * Declares immutable records for a publication run: offerings with their selection counts, active
 * student selections, parent selections, per-date history rows and the result of a history delete.
 * These records only carry data; being records, they compare by value.
 */
namespace VALRELIO.Dashboard.Service.Services;

/// <summary>
/// Arbeitsgemeinschaft eines Publikationslaufs mit Auswahlstatistik.
/// </summary>
public sealed record PublishedAdHocOfferingWithStatsDto(
    int ExternalId,
    string Acronym,
    string Name,
    string Emoji,
    int OfferingType,
    int DayOfWeek,
    string StartTime,
    string EndTime,
    string AdditionalInformation,
    string Room,
    string TeacherName,
    long SelectionsCount,
    int? MaxParticipants,
    IReadOnlyList<int> AllowedSchoolClassIds);

/// <summary>
/// Aktive Schülerauswahl für einen Publikationslauf.
/// </summary>
public sealed record DailySelectionDto(
    string StudentCode,
    int OfferingExternalId,
    DateTime SelectedAt);

/// <summary>
/// Holds, for one student code, the list of selected offering ids and when it was last updated.
/// </summary>
public sealed record ParentSelectionDto(
    string StudentCode,
    IReadOnlyList<int> SelectedOfferingIds,
    DateTime UpdatedAt);

/// <summary>
/// One row per date and offering; NotHeldReason is nullable alongside the NotHeld flag.
/// </summary>
public sealed record DailySelectionHistoryRowDto(
    DateTime Date,
    int OfferingExternalId,
    string Acronym,
    string Name,
    int DayOfWeek,
    int SelectionCount,
    int? MaxParticipants,
    bool NotHeld,
    string? NotHeldReason);

/// <summary>
/// Carries a single integer count named Deleted.
/// </summary>
public sealed record HistoryDeleteResultDto(int Deleted);
