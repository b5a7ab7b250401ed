using System;
using System.IO;

namespace VALRELIO.Utils
{
    /// <summary>
    /// Provides helper methods for accessing application data directories
    /// Centralizes directory path management for consistent data storage
    /// </summary>
    public class DirectoryHelper
    {
        /// <summary>
        /// Returns the standard application data directory path where the database file is stored
        /// On server/machine level, this is typically C:\ProgramData\GTP
        /// </summary>
        /// <returns>The path to the application's data directory</returns>
        public static string DataDirectory() {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GTP");
        }

        /// <summary>
        /// Returns the backup directory path based on backup type
        /// For automatic backups: Database/Backups/MachineName/
        /// For manual backups: Database/Backups/MachineName/Manual/ (next to database)
        /// </summary>
        /// <param name="databasePath">The database path to base the backup directory on</param>
        /// <param name="isAutomaticBackup">True for automatic backups, false for manual backups</param>
        /// <returns>The path to the appropriate backup directory</returns>
        public static string BackupDirectory(string databasePath = null, bool isAutomaticBackup = false) {
            string backupPath;

            // Database-relative backup directory
            if (!string.IsNullOrEmpty(databasePath)) {
                // Get the directory where the database file is located
                string databaseDirectory = Path.GetDirectoryName(Path.GetFullPath(databasePath));

                if (!string.IsNullOrEmpty(databaseDirectory)) {
                    // Create backup directory structure
                    backupPath = Path.Combine(databaseDirectory, "Backups");

                    if (isAutomaticBackup) {
                        // For automatic backups: use machine name directly under Backups
                        string sanitizedMachineName = SanitizeFolderName(Environment.MachineName);
                        backupPath = Path.Combine(backupPath, sanitizedMachineName);
                    } else {
                        // For manual backups: Backups/MachineName/Manual/
                        string sanitizedMachineName = SanitizeFolderName(Environment.MachineName);
                        backupPath = Path.Combine(backupPath, sanitizedMachineName, "Manual");
                    }
                } else {
                    // Fallback to legacy backup directory
                    backupPath = Path.Combine(DataDirectory(), "Backup");
                }
            } else {
                // Legacy fallback for compatibility
                backupPath = Path.Combine(DataDirectory(), "Backup");
            }

            // Ensure the backup directory exists
            if (!Directory.Exists(backupPath)) {
                Directory.CreateDirectory(backupPath);
            }

            return backupPath;
        }

        /// <summary>
        /// Returns the standard backup directory path where database backups are stored
        /// DEPRECATED: Use the overload with isAutomaticBackup parameter instead
        /// This method is kept for compatibility and uses the legacy backup directory
        /// </summary>
        /// <returns>The path to the backup directory</returns>
        [Obsolete("Use BackupDirectory(string databasePath, bool isAutomaticBackup) instead for database-relative backups")]
        public static string BackupDirectory() {
            return BackupDirectory(null, false);
        }

        /// <summary>
        /// Sanitizes a folder name to be safe for file system use
        /// Removes or replaces invalid characters
        /// </summary>
        /// <param name="folderName">The folder name to sanitize</param>
        /// <returns>A sanitized folder name safe for file system use</returns>
        private static string SanitizeFolderName(string folderName) {
            if (string.IsNullOrEmpty(folderName))
                return "Unknown";

            // Remove or replace invalid characters for Windows file system
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidChars) {
                folderName = folderName.Replace(c, '_');
            }

            // Replace spaces with underscores for cleaner folder names
            folderName = folderName.Replace(' ', '_');

            // Remove or replace characters that could be problematic
            folderName = folderName.Replace(':', '-');
            folderName = folderName.Replace('/', '-');
            folderName = folderName.Replace('\\', '-');

            // Ensure the folder name isn't too long (Windows has path length limits)
            if (folderName.Length > 30) {
                folderName = folderName.Substring(0, 30);
            }

            return folderName;
        }
    }
}
