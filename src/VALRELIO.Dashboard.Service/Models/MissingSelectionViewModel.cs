/*
 * Describes a student missing a selection, with hint, data source, optional daily-choice link and
 * zero-default StudentId.
 */
namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record MissingSelectionViewModel(
        string StudentName,
        string StudentCode,
        string SchoolClass,
        string MissingArea,
        string Hint,
        string DataSource,
        string DailyChoiceUrl = null,
        int StudentId = 0);
}
