/*
 * Settings for the internet tunnel, held in DashboardOptions.Internet; the tunnel is off by
 * default because Enabled starts false.
 */
namespace VALRELIO.Dashboard.Service.Models
{
    public sealed class InternetOptions
    {
        public const string SectionName = "Internet";
        public bool Enabled { get; set; }
        public string RelayUrl { get; set; } = "wss://router.planner.example/tunnel";
        public string SchoolToken { get; set; } = "";
        public string SchoolSlug { get; set; } = "";
    }
}
