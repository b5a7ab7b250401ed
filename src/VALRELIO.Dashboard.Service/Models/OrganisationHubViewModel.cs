/*
 * Immutable record pairing a school name and data timestamp with operations KPIs.
 */
using System;

namespace VALRELIO.Dashboard.Service.Models
{
    public sealed record OrganisationHubViewModel(
        string SchoolName,
        DateTime DataTimestamp,
        OperationsKpiViewModel Kpis);
}
