/*
 * Fixed service name, URL path base and default file locations for the dashboard service; the
 * config file and the log folder both derive from one base directory.
 */
using System;
using System.Security.Principal;

namespace VALRELIO.Dashboard.Service.Models
{
    public static class DashboardConstants
    {
        public const string ServiceName = "VALRELIODashboardService";
        public const string PathBase = "/XXUBF";
        /// <summary>
        /// Recomputed on every read from the machine-wide application data folder, so the config
        /// path and log directory below always follow it.
        /// </summary>
        public static string DefaultConfigDirectory { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"VALRELIO","Dashboard"); } }
        public static string DefaultConfigPath { get { return System.IO.Path.Combine(DefaultConfigDirectory,"appsettings.production.json"); } }
        public static string DefaultLogDirectory { get { return System.IO.Path.Combine(DefaultConfigDirectory,"Logs"); } }
    }

}
