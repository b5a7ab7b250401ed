using System.Diagnostics;

namespace VALRELIO.Dashboard.Service.Services;

/// <summary>
/// Stellt sicher, dass die Gruppe BUILTIN\Users (S-1-5-32-545) Schreibrechte (Modify)
/// auf dem Verzeichnis der VALRELIO-Datenbank hat. Ohne diese Rechte scheitern alle
/// Schreiboperationen (INSERT/UPDATE), obwohl SELECTs funktionieren, weil SQLite
/// in WAL-Mode eine -shm Shared-Memory-Datei neu anlegt.
/// </summary>
internal static class DatabaseAccessEnsurer
{
    // SID für BUILTIN\Users
    private const string UsersSid = "*S-1-5-32-545";

    public static void EnsureDirectoryAccess(
        string databasePath,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            return;
        }

        string? directory;
        try
        {
            string cleaned = databasePath.Trim();
            if (cleaned.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring("Data Source=".Length).Trim().Trim('"');
            }

            directory = Path.GetDirectoryName(cleaned);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "DatabaseAccessEnsurer: Pfad konnte nicht ermittelt werden: {DatabasePath}",
                databasePath);
            return;
        }

        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        // UNC-Pfade (\\server\share\...) lassen sich per local icacls nicht adressieren,
        // und ein Dienstkonto ohne Rechte kann unter Umständen nicht einmal Existenz/Attribute
        // prüfen. Für UNC-Pfade überspringen wir das Anlegen und icacls; die ACL muss auf
        // dem File-Server (DC/NAS/Samba) einmal sauber gesetzt werden.
        if (IsUncPath(directory))
        {
            logger.LogInformation(
                "DatabaseAccessEnsurer: Netzwerkpfad erkannt ({Directory}), icacls übersprungen. ACLs müssen auf dem File-Server verwaltet werden.",
                directory);
            return;
        }

        try
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                logger.LogInformation(
                    "DatabaseAccessEnsurer: Verzeichnis erstellt: {Directory}", directory);
            }

            // Container-ACE: (OI) neue Objekte, (CI) neue Container, M = Modify
            RunIcacls(directory, "/grant \"*S-1-5-32-545:(OI)(CI)M\"", logger);

            // Alle Datenbank-Dateien im Verzeichnis ebenfalls freigeben
            foreach (string file in Directory.EnumerateFiles(directory))
            {
                string fileName = Path.GetFileName(file);
                if (fileName.StartsWith("db.valrelio", StringComparison.OrdinalIgnoreCase)
                    || fileName.StartsWith("backups.valrelio", StringComparison.OrdinalIgnoreCase))
                {
                    RunIcacls(file, "/grant \"*S-1-5-32-545:M\"", logger);
                }
            }

            logger.LogInformation(
                "DatabaseAccessEnsurer: ACL sichergestellt für {Directory}", directory);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "DatabaseAccessEnsurer: Fehler beim Sicherstellen der ACL für {Directory}",
                directory);
        }
    }

    private static void RunIcacls(
        string target,
        string arguments,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = "icacls",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // Argumente einzeln übergeben - Pfade mit Leerzeichen (z.B. "Program Files")
            // oder abschließendem Backslash werden so korrekt gequotet.
            startInfo.ArgumentList.Add(target);
            foreach (string argument in arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                startInfo.ArgumentList.Add(argument.Trim('"'));
            }

            using Process? process = Process.Start(startInfo);

            if (process == null)
            {
                return;
            }

            process.WaitForExit(15000);

            if (process.ExitCode != 0)
            {
                string stdout = process.StandardOutput.ReadToEnd().Trim();
                string stderr = process.StandardError.ReadToEnd().Trim();
                logger.LogWarning(
                    "icacls ExitCode={ExitCode} für {Target} {Args}. stdout={Stdout} stderr={Stderr}",
                    process.ExitCode, target, arguments, stdout, stderr);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "icacls konnte nicht ausgeführt werden für {Target}",
                target);
        }
    }

    /// <summary>
    /// Erkennt UNC-Pfade (\\server\share\...) inklusive der Extended-Form \\?\UNC\...
    /// und führenden Whitespace. Lokale Pfade (C:\..., D:\...) gelten nicht als UNC.
    /// </summary>
    internal static bool IsUncPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string trimmed = path.Trim();

        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return true;
        }

        if (trimmed.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
