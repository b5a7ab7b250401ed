/*
 * Immutable records summarising one school's course offerings: header counts plus a list of
 * per-offering rows.
 */
using System;
using System.Collections.Generic;

namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record CourseHealthViewModel(
        string SchoolName,
        DateTime DataTimestamp,
        int OfferingCount,
        int StaleCount,
        int NeverCount,
        IReadOnlyList<CourseHealthRowViewModel> Rows
    );

    /// <summary>
    /// LastEntryAt is nullable. State is a plain string, so its allowed values are not fixed here.
    /// </summary>
    public sealed record CourseHealthRowViewModel(
        int OfferingId,
        string Label,
        string Teacher,
        int Participants,
        int EntryCount,
        DateTime? LastEntryAt,
        string State
    );
}
