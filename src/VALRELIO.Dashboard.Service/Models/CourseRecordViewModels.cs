namespace VALRELIO.Dashboard.Service.Models;

using System;
using System.Collections.Generic;

/// <summary>
/// Read-only view model for a single entry of the course record book (Kursbuch).
/// One entry belongs to exactly one offering and one student and represents what
/// was done in one lesson with that student.
/// </summary>
public sealed record CourseRecordEntryViewModel(
    int Id,
    DateTime Date,
    int? Participation,
    int? Engagement,
    string Note,
    string RecordedBy,
    DateTime RecordedAt);

/// <summary>
/// Child entry of the course record book view: all for one child of one
/// offering, each with its own list of course record entries.
/// </summary>
public sealed record CourseRecordChildViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    int OfferingId,
    string OfferingLabel,
    int StudentId,
    string StudentName,
    string SchoolClass,
    IReadOnlyList<CourseRecordEntryViewModel> Entries);

/// <summary>
/// Create/update request for a course record entry. One request saves exactly
/// one entry: one child (StudentId) on one date in one offering.
/// Date is the ISO date (e.g. "2026-02-14").
/// </summary>
public sealed record CourseRecordSaveRequest(
    int OfferingId,
    int StudentId,
    string Date,
    int? Participation,
    int? Engagement,
    string Note,
    string RecordedBy);

/// <summary>
/// Plain success/message result of a course record write operation.
/// </summary>
public sealed record CourseRecordResult(bool Success, string Message);

/// <summary>
/// Fixed value scales for the Participation/Engagement fields of a course record
/// entry, so frontends display a shared, validated gradation instead of each one
/// shipping its own hardcoded list and label set. Values are 1..3 when set, null
/// when no valid assessment was given.
/// </summary>
public static class CourseRecordScales
{
    public static readonly IReadOnlyList<(int Value, string Label)> Participation =
    [
        (1, "regelmäßig"),
        (2, "unregelmäßig"),
        (3, "selten"),
    ];

    public static readonly IReadOnlyList<(int Value, string Label)> Engagement =
    [
        (1, "sehr engagiert"),
        (2, "engagiert"),
        (3, "zurückhaltend"),
    ];

    public static string ParticipationLabel(int? value) => value switch
    {
        1 => "regelmäßig",
        2 => "unregelmäßig",
        3 => "selten",
        _ => "keine Angabe",
    };

    public static string EngagementLabel(int? value) => value switch
    {
        1 => "sehr engagiert",
        2 => "engagiert",
        3 => "zurückhaltend",
        _ => "keine Angabe",
    };

    /// <summary>Badge CSS class for a 1..3 scale value: 1 = green, 2 = orange, 3 = red.</summary>
    public static string BadgeClass(int? value) => value switch
    {
        1 => "green",
        2 => "orange",
        3 => "red",
        _ => "",
    };

    /// <summary>
    /// Whether a write request's assessment is one of the allowed 1..3 values.
    /// null means "no assessment" and is always valid; anything else outside
    /// 1..3 is invalid.
    /// </summary>
    public static bool IsValid(int? value) => value is null or >= 1 and <= 3;
}
