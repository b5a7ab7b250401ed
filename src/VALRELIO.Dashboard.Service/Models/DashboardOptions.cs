namespace VALRELIO.Dashboard.Service.Models
{
    /// <summary>
    /// Einstellungen für das lokal installierte Dashboard auf einem Schul-Server.
    /// </summary>
    public sealed class DashboardOptions
    {
        /// <summary>Name des Konfigurationsabschnitts in appsettings.json.</summary>
        public const string SectionName = "Dashboard";

        /// <summary>Pfad zur Datenbankdatei.</summary>
        public string DatabasePath { get; set; } = @"C:\ProgramData\VALRELIO\db.valrelio";

        /// <summary>Optionaler Windows-Benutzername für den Datei-Zugriff auf UNC-Datenbankpfade.</summary>
        public string DatabaseNetworkUsername { get; set; } = "";

        /// <summary>Optionales Windows-Passwort für den Datei-Zugriff auf UNC-Datenbankpfade.</summary>
        public string DatabaseNetworkPassword { get; set; } = "";

        /// <summary>Optionaler direkter Pfad zur Lizenzdatei.</summary>
        public string LicenseFilePath { get; set; } = "";

        /// <summary>Optionaler Lizenzschlüssel.</summary>
        public string LicenseKey { get; set; } = "";

        /// <summary>Ob für das Dashboard eine Anmeldung erforderlich ist.</summary>
        public bool RequireLogin { get; set; }

        /// <summary>Ob Demodaten angezeigt werden, wenn keine Livedaten verfügbar sind.</summary>
        public bool UseDemoDataWhenUnavailable { get; set; }

        /// <summary>Lokaler Port des Dashboards.</summary>
        public int Port { get; set; } = 8080;

        /// <summary>URL der Online-Elternanwendung.</summary>
        public string OnlineParentAppUrl { get; set; } = "https://planner.example/online";

        /// <summary>Internet-Tunnel-Konfiguration.</summary>
        public InternetOptions Internet { get; set; } = new();

        /// <summary>Aufbewahrungsdauer für Archivdaten in Tagen.</summary>
        public int ArchiveRetentionDays { get; set; } = 400;
    }
}
