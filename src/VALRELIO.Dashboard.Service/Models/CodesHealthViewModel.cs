/*
 * Immutable records describing a school's student code and email status: one summary with totals
 * and three row lists, where each row describes one student.
 */
using System;
using System.Collections.Generic;

namespace VALRELIO.Dashboard.Service.Models
{
    /// <summary>
    /// The counts are plain fields and are not derived from the lists, so nothing here keeps them
    /// consistent.
    /// </summary>
    public sealed record CodesHealthViewModel(
        string SchoolName,
        DateTime DataTimestamp,
        int ChildrenTotal,
        int MissingCodeCount,
        int MissingEmailCount,
        int BothMissingCount,
        IReadOnlyList<CodesHealthRowViewModel> MissingCode,
        IReadOnlyList<CodesHealthRowViewModel> MissingEmail,
        IReadOnlyList<CodesHealthRowViewModel> AllChildren
    );

    /// <summary>
    /// HasCode and HasEmail are separate flags next to the nullable Code, CodeUrl and Email values.
    /// </summary>
    public sealed record CodesHealthRowViewModel(
        int StudentId,
        string StudentName,
        string SchoolClass,
        bool HasCode,
        bool HasEmail,
        string? Code,
        string? CodeUrl,
        string? Email
    );
}
