/*
 * Immutable records nesting into one read-only view: a child's detail holds days, and each day
 * holds its offerings.
 */
using System;
using System.Collections.Generic;

namespace VALRELIO.Dashboard.Service.Models
{
    /// <summary>
    /// Room and Teacher may be null, and Time stays an unparsed string.
    /// </summary>
    public sealed record WeeklySelectionOfferingViewModel(
        int OfferingId,
        string Acronym,
        string Name,
        string Type,
        string Time,
        string? Room,
        string? Teacher,
        bool IsUnknown);

    public sealed record WeeklySelectionDayViewModel(
        string ShortDayName,
        string FullDayName,
        IReadOnlyList<WeeklySelectionOfferingViewModel> Offerings);

    /// <summary>
    /// HasCode is set on its own, and nothing here ties it to whether StudentCode is null.
    /// </summary>
    public sealed record WeeklySelectionChildDetailViewModel(
        int StudentId,
        string StudentName,
        string SchoolClass,
        string? StudentCode,
        bool HasCode,
        bool HasSubmitted,
        DateTime? SubmittedAt,
        IReadOnlyList<WeeklySelectionDayViewModel> Days);
}
