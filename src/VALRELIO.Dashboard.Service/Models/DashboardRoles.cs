namespace VALRELIO.Dashboard.Service.Models
{
    /// <summary>
    /// Verbindliche Dashboard-Rollen.
    /// </summary>
    public static class DashboardRoles
    {
        /// <summary>Administratorrolle.</summary>
        public const string Admin = "Admin";

        /// <summary>Verwaltungsrolle.</summary>
        public const string Verwaltung = "Verwaltung";

        /// <summary>Betreuungsrolle.</summary>
        public const string Betreuung = "Betreuung";

        /// <summary>Alle bekannten Rollen.</summary>
        public static readonly string[] All = { Admin, Verwaltung, Betreuung };
    }
}
