/*
 * Immutable record holding one student's row: id, name, class and bus stop.
 */
namespace VALRELIO.Dashboard.Service.Models;

public sealed record BusChildRowViewModel(
    int StudentId,
    string StudentName,
    string SchoolClass,
    string BusStop);
