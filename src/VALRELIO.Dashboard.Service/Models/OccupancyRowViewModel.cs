namespace VALRELIO.Dashboard.Service.Models;

/// <summary>One line of the occupancy page — already resolved teacher / room /
/// full state string for the View.</summary>
public sealed record OccupancyRowViewModel(
    int OfferingId,
    string Acronym,
    string Name,
    string Type,
    string Teacher,
    string Room,
    int Participants,
    int? MaxParticipants,
    string State,
    string StateLabel);
