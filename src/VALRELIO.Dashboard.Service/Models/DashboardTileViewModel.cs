using System.Collections.Generic;

namespace VALRELIO.Dashboard.Service.Models
{
    /// <summary>
    /// Kachel des Dashboards mit ihren Kennzahlen.
    /// </summary>
    public sealed record DashboardTileViewModel(
        string Anchor,
        string Title,
        string Description,
        string DataSource,
        string Color,
        string Icon,
        IReadOnlyList<DashboardFactViewModel> Facts);

    /// <summary>Eine Kennzahl einer Kachel.</summary>
    public sealed record DashboardFactViewModel(string Value, string Label);
}
