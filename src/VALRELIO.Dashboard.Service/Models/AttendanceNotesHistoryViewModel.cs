namespace VALRELIO.Dashboard.Service.Models;

/// <summary>
/// Gesamtansicht der Anwesenheitsnotizen über einen Datumsbereich hinweg.
/// </summary>
public sealed record AttendanceNotesHistoryViewModel(
    string SchoolName,
    DateTime DataTimestamp,
    bool DatabaseAvailable,
    DateTime FromDate,
    DateTime ToDate,
    IReadOnlyList<AttendanceNoteHistoryRow> Rows);

/// <summary>Eine Zeile in der Notizen-Historie (Datum + Schüler + Klasse + Text + Autor + Zeitstempel).</summary>
public sealed record AttendanceNoteHistoryRow(
    DateTime Date,
    string StudentName,
    string SchoolClass,
    string Note,
    string? RecordedBy,
    string RecordedAtLabel);
