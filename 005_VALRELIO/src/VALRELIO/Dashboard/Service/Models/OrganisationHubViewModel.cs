using System;

namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record OrganisationHubViewModel(
        string SchoolName,
        DateTime DataTimestamp,
        OperationsKpiViewModel Kpis);

    public sealed record OperationsKpiViewModel(
        int ActiveStudentsCount,
        int TeachersOnShiftCount,
        int UnassignedStudentsCount,
        int PendingPickupsCount,
        int ActiveGroupsCount,
        int ActiveOfferingsCount);
}
