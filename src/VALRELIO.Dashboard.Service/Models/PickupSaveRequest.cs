/*
 * Immutable save request for a student's pickup contact, with a nullable pickup id and nullable
 * text fields.
 */
namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record PickupSaveRequest(
        int StudentId,
        int? PickupId,
        string? Name,
        string? Relationship,
        string? Phone,
        string? Note);
}
