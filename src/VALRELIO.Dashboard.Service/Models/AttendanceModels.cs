using System;
using System.Collections.Generic;

namespace VALRELIO.Dashboard.Service.Models;

/// <summary>
/// View model describing a single attendance entry rendered on the Razor pages.
/// </summary>
public sealed record AttendanceRowViewModel(
    int StudentId,
    string StudentName,
    string SchoolClass,
    string StatusKey,
    string StatusLabel,
    string EventTime,
    string Reason,
    string RecordedBy,
    DateTime? RecordedAt,
    string Note,
    string NoteRecordedBy,
    DateTime? NoteRecordedAt,
    IReadOnlyList<AttendancePickupContact> PickupContacts,
    int? AdHocOfferingId = null,
    string AdHocOfferingLabel = null,
    string AdHocOfferingDetail = null,
    string AdHocOfferingEmoji = null);

/// <summary>
/// Pickup contact metadata exposed to the UI.
/// </summary>
public sealed record AttendancePickupContact(
    string Name,
    string Relationship,
    string Phone,
    string Note);

/// <summary>
/// Request payload for updating an attendance note.
/// </summary>
public sealed record AttendanceNoteRequest(int StudentId, string Note, string RecordedBy);

/// <summary>
/// Response returned after attempting to persist an attendance note.
/// </summary>
public sealed record AttendanceNoteResult(bool Success, string Message, AttendanceNoteUpdate Note = null);

/// <summary>
/// Normalized data describing the outcome of the note upsert.
/// </summary>
public sealed record AttendanceNoteUpdate(
    int StudentId,
    string Note,
    string RecordedBy,
    string RecordedAtLabel);
