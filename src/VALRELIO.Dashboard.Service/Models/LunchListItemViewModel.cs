/*
 * Holds one student's lunch entry as display strings; StudentId defaults to zero.
 */
namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record LunchListItemViewModel(
        string StudentName,
        string SchoolClass,
        string Group,
        string Time,
        string Note,
        int StudentId = 0);
}
