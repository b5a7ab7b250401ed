/*
 * Holds one participant with selection context and time; class, id and code are optional.
 */
namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record ParticipantViewModel(string Name, string Context, DateTime? SelectedAt, string SchoolClass = "", int? StudentId = null, string StudentCode = null)
    {
        /// <summary>
        /// True only for the exact, case-sensitive "Tageswahl" context with a non-blank student
        /// code.
        /// </summary>
        public bool CanCancelDailySelection =>
            string.Equals(Context, "Tageswahl", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(StudentCode);
    }
}
