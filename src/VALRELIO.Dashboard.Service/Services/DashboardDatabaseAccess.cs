/*
 * Resolves the planner's SQLite database path and connection string. When the path is a UNC share
 * on Windows and a network account is configured, the database work runs inside an impersonation
 * context. The credentials obtained by LogonUser are then used for network access to the share.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using VALRELIO.Dashboard.Service.Models;

namespace VALRELIO.Dashboard.Service.Services;

/// <summary>
/// Zugriff auf die Planer-Datenbank: Pfad aus der Konfiguration, Verbindungszeichenfolge und – für eine
/// Datenbank auf einer Windows-Freigabe – Ausführung unter dem konfigurierten Netzwerkkonto.
/// </summary>
public static class DashboardDatabaseAccess
{
    /// <summary>
    /// With this logon type, the token uses the given credentials only for outgoing network
    /// connections, and local access keeps the service's own identity.
    /// </summary>
    private const int Logon32LogonNewCredentials = 9;
    private const int Logon32ProviderWinnt50 = 3;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string user, string? domain, string password, int logonType, int logonProvider, out SafeAccessTokenHandle token);

    /// <summary>Entfernt Leerraum, Anführungszeichen und ein vorangestelltes "Data Source=".</summary>
    public static string NormalizePath(string? databasePath)
    {
        // Example: ` Data Source="%PROGRAMDATA%\P\db.sqlite" ` is trimmed, loses the prefix, loses
        // its quotes, and then the variable is expanded.
        var path = (databasePath ?? "").Trim();
        if (path.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
        {
            path = path["Data Source=".Length..].Trim();
        }

        return Environment.ExpandEnvironmentVariables(path.Trim('"'));
    }

    public static bool IsUncPath(string? path) => DatabaseAccessEnsurer.IsUncPath(path);

    public static string BuildConnectionString(string databasePath)
        => new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();

    /// <summary>
    /// Führt die Aktion für einen UNC-Pfad unter Windows mit DatabaseNetworkUsername/-Password aus (nur für
    /// den Netzwerkzugriff), sonst direkt.
    /// </summary>
    public static Task<T> RunWithConfiguredIdentityAsync<T>(DashboardOptions options, string databasePath, Func<Task<T>> action)
    {
        // Any of these cases runs the action directly under the service account: not Windows, a
        // local path, or no network user configured.
        if (!OperatingSystem.IsWindows() || !IsUncPath(databasePath) || string.IsNullOrWhiteSpace(options.DatabaseNetworkUsername))
        {
            return action();
        }

        var user = options.DatabaseNetworkUsername.Trim();
        string? domain = null;
        var separator = user.IndexOf('\\');
        if (separator > 0)
        {
            domain = user[..separator];
            user = user[(separator + 1)..];
        }

        // A missing password is sent as an empty string; a failed logon becomes a Win32Exception
        // carrying the Windows error code.
        if (!LogonUser(user, domain, options.DatabaseNetworkPassword ?? "", Logon32LogonNewCredentials, Logon32ProviderWinnt50, out var token))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Anmeldung mit dem Netzwerkkonto der Datenbank fehlgeschlagen.");
        }

        // The token goes to RunImpersonatedAsync, which owns it and closes it.
        return RunImpersonatedAsync(token, action);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static async Task<T> RunImpersonatedAsync<T>(SafeAccessTokenHandle token, Func<Task<T>> action)
    {
        // The token is disposed only after the awaited action finishes, even if it throws.
        using (token)
        {
            return await WindowsIdentity.RunImpersonatedAsync(token, action);
        }
    }
}
