/*
 * Holds one row of an offering list: display strings, a participant count with an optional cap, a
 * preview text, per-participant details and an optional teacher color that drives chip styling.
 */
namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record OfferingListItemViewModel(
        string Acronym,
        string Name,
        string Type,
        string Day,
        string Time,
        string Room,
        string Teacher,
        int Participants,
        int? MaxParticipants,
        string ParticipantPreview,
        IReadOnlyList<ParticipantViewModel> ParticipantDetails,
        string TeacherColor = null)
    {
        /// <summary>
        /// A whitespace-only color counts as absent, so the chip class and style both fall back.
        /// </summary>
        public bool HasTeacherColor => !string.IsNullOrWhiteSpace(TeacherColor);
        public string TeacherChipClass => HasTeacherColor ? "teacher-chip has-color" : "teacher-chip";
        /// <summary>
        /// For example, TeacherColor "#3a7" yields "--teacher-color:#3a7"; without a color this is
        /// null.
        /// </summary>
        public string TeacherChipStyle => HasTeacherColor ? $"--teacher-color:{TeacherColor}" : null;
    }
}
