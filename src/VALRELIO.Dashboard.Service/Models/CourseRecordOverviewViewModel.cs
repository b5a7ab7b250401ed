/*
 * Immutable records describing a course-record overview page. The page record bundles status
 * flags, the offering choices, nullable selected-offering fields and the participant rows.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record CourseRecordOverviewViewModel(
  string SchoolName,
  DateTime DataTimestamp,
  bool FeatureEnabled,
  bool DatabaseAvailable,
  IReadOnlyList<CourseRecordOfferingOption> Offerings,
  int? SelectedOfferingId,
  string? SelectedOfferingLabel,
  IReadOnlyList<CourseRecordParticipantRow> Participants);

public sealed record CourseRecordOfferingOption(int OfferingId, string Label, int ParticipantCount);

/// <summary>
/// The Last* fields are nullable, so a row can carry no last-entry values.
/// </summary>
public sealed record CourseRecordParticipantRow(
  int StudentId,
  string StudentName,
  string SchoolClass,
  int EntryCount,
  DateTime? LastDate,
  int? LastParticipation,
  int? LastEngagement,
  string? LastNote);
