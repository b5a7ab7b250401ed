namespace VALRELIO.Dashboard.Service.Models
{
    /// <summary>
    /// Claims of the signed-in dashboard account.
    /// </summary>
    public static class DashboardClaimTypes
    {
        /// <summary>The login name of the account (for log messages).</summary>
        public const string LoginName = "valrelio:login";

        /// <summary>Present on the Gast (guest) login.</summary>
        public const string Guest = "valrelio:guest";
    }

    /// <summary>
    /// Authorization policies of the Verwaltungsoberfläche.
    /// </summary>
    public static class DashboardPolicies
    {
        public const string Admin = "RequireAdmin";
        public const string Verwaltung = "RequireVerwaltung";
        public const string Betreuung = "RequireBetreuung";
    }
}
