namespace VALRELIO.Dashboard.Service.Models;

/// <summary>Ein Dashboard-Nutzer mit Passwort-Hash (nur für die Anmeldung).</summary>
public sealed record DashboardUser(long Id, string LoginName, string DisplayName, string PasswordHash, string Role);

/// <summary>Ein Dashboard-Nutzer ohne Passwort-Hash (Benutzerverwaltung).</summary>
public sealed record DashboardUserSummary(long Id, string LoginName, string DisplayName, string Role, DateTime? UpdatedAt);

/// <summary>Ergebnis einer schreibenden Benutzerverwaltungs-Aktion mit anzeigbarer Meldung.</summary>
public sealed record DashboardUserWriteResult(bool Success, string Message)
{
    public static DashboardUserWriteResult Ok(string message) => new(true, message);

    public static DashboardUserWriteResult Fail(string message) => new(false, message);
}
