/*
 * Declares the single cancellable call that supplies the complete view model for the
 * administration dashboard.
 */
using System.Threading;
using System.Threading.Tasks;
using VALRELIO.Dashboard.Service.Models;

namespace VALRELIO.Dashboard.Service.Services
{
    /// <summary>
    /// Daten fuer die Verwaltungsoberflaeche.
    /// </summary>
    public interface IDashboardDataService
    {
        Task<DashboardViewModel> GetDashboardAsync(CancellationToken cancellationToken);
    }
}
