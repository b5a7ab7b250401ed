using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace VALRELIO.Online.Protocol;

/// <summary>
/// Schuetzt lokal gespeicherte Geheimnisse (den API-Schluessel im
/// erfragungs-dashboard-Profil, eine SMTP-Oeffnung, ein Tunnel-Token) gegen Diebstahl
/// vom ausgeschalteten Datentraeger. DPAPI (Umfang <c>LocalMachine</c>) kann die Datei
/// nur auf demselben Rechner entschluesseln. Ein entwendeter Datentraeger liefert
/// nur Geschwaetz.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecretProtector
{
    /// <summary>Kennzeichnung geschuetzter Werte in einer lokalen Profildatei.</summary>
    public const string Prefix = "DPAPI:";

    /// <summary>
    /// Zusaetzlicher Schluessel (Entropy) fuer DPAPI. Er verhindert, dass ein
    /// verschluesselter Wert von einem anderen Programm auf demselben Rechner
    /// ohne diesen Schluessel entschluesselt werden kann.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VALRELIO-Dashboard-Secrets-2026");

    /// <summary>Verschluesselt einen Klartext zu <see cref="Prefix"/> plus Base64.</summary>
    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain))
        {
            return string.Empty;
        }

        var data = Encoding.UTF8.GetBytes(plain);
        var protectedData = ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(protectedData);
    }

    /// <summary>
    /// Entschluesselt einen Wert. Werte ohne <see cref="Prefix"/> gelten als Alt-Klartext
    /// (aeltere Profile ohne DPAPI) und kommen unveraendert zurueck; ein Wert, der nicht
    /// entschluesselt werden kann (fremder Rechner, beschaedigt), ergibt leeren Text.
    /// </summary>
    public static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (!value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return value;
        }

        try
        {
            var protectedData = Convert.FromBase64String(value[Prefix.Length..]);
            var data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Erkennt einen von <see cref="Protect"/> verschluesselten Wert.</summary>
    public static bool IsProtected(string value) =>
        !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);
}
