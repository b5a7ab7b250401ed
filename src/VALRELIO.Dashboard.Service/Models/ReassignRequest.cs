/*
 * Immutable request to move a student from one offering to another by id.
 */
namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record ReassignRequest(
        int StudentId,
        int FromOfferingId,
        int ToOfferingId);
}
