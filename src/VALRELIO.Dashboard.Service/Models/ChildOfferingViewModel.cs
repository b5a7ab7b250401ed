namespace VALRELIO.Dashboard.Service.Models;

/// <summary>
/// View model for one offering row in the dashboard's child offerings box.
/// </summary>
/// <param name="OfferingId">Id of the offering.</param>
/// <param name="Acronym">Offering's acronym.</param>
/// <param name="Name">Offering's name.</param>
/// <param name="Type">Offering's type as shown in the UI.</param>
/// <param name="Day">The offering's weekday text.</param>
/// <param name="Teacher">Teacher of the offering; empty when nothing is known.</param>
/// <param name="Room">Room of the offering; empty when nothing is known.</param>
/// <param name="Time">The offering's time slot; empty when nothing is known.</param>
/// <param name="IsToday">Whether this offering takes place today.</param>
/// <param name="IsReassignedToday">True when this offering was replaced by another one for today.</param>
public sealed record ChildOfferingViewModel(
    int OfferingId,
    string Acronym,
    string Name,
    string Type,
    string Day,
    string Teacher,
    string Room,
    string Time,
    bool IsToday,
    bool IsReassignedToday)
{
}
