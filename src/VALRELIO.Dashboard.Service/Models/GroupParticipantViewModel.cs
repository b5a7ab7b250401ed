/*
 * Immutable record of one group participant, with status plus allergy and bus flags.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record GroupParticipantViewModel(
    int StudentId,
    string StudentName,
    string SchoolClass,
    string StatusKey,
    string StatusLabel,
    bool HasAllergyHint,
    bool IsBusChild);
