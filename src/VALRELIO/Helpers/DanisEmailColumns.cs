/*
 * Finds the e-mail columns of a DaNiS pupil CSV by their header text, merges them into one stored
 * address field, and splits that field back into two export columns. Headers are normalized before
 * matching. CollectJoined takes every matching cell of a row through ParentEmailHelper.Parse and
 * Join. SplitForExport reverses the stored field into its first two addresses.
 */
namespace VALRELIO.Helpers;

/// <summary>
/// Erkennung und Auswertung der vorhandenen eMail-Spalten in der DaNiS-Kinderdatei.
/// </summary>
public static class DanisEmailColumns
{
    /// <summary>
    /// Matching happens after NormalizeHeader, so each entry is lower case with no umlauts, dots,
    /// hyphens, underscores or spaces. Only the bare "mail" entry is not also caught by the
    /// heuristic in IsEmailHeader.
    /// </summary>
    private static readonly string[] NormalizedEmailHeaders =
    {
        "verantw1email", "verantw2email", "verantw3email",
        "schueleremail", "schuleremail",
        "eltern1email", "eltern2email", "elternemail", "elternmail",
        "mutteremail", "vateremail",
        "email", "emailadresse", "mail",
        "parentemail", "parent1email", "parent2email"
    };

    public static string NormalizeHeader(string header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return "";

        // Lowercasing comes before the umlaut replacement, so capital umlauts are folded too:
        // "Schüler-E-Mail" becomes "schueleremail" and "Verantw1.EMail" becomes "verantw1email".
        return header.Trim()
            .ToLowerInvariant()
            .Replace("ä", "ae")
            .Replace("ö", "oe")
            .Replace("ü", "ue")
            .Replace("ß", "ss")
            .Replace(".", "")
            .Replace("_", "")
            .Replace("-", "")
            .Replace(" ", "");
    }

    public static bool IsEmailHeader(string header)
    {
        var normalized = NormalizeHeader(header);
        if (normalized.Length == 0)
            return false;

        if (NormalizedEmailHeaders.Any(known => known == normalized))
            return true;

        // Heuristik für abweichende Export-Varianten
        return normalized.Contains("email") ||
               (normalized.Contains("mail") && (normalized.Contains("verantw") || normalized.Contains("eltern") || normalized.Contains("schueler")));
    }

    /// <summary>
    /// Liest alle Emails aus den CSV-Spaltenköpfen (nicht nur Verantw1/2).
    /// </summary>
    public static string? CollectJoined(string[] headers, string[] parts)
    {
        if (headers == null || parts == null)
            return null;

        var collected = new List<string>();

        for (var i = 0; i < headers.Length; i++)
        {
            // A cell is read only when the row has a value at that index, so short rows skip the
            // missing columns.
            if (!IsEmailHeader(headers[i]) || i >= parts.Length)
                continue;

            var raw = parts[i]?.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            foreach (var address in ParentEmailHelper.Parse(raw))
            {
                // An entry is skipped only when it is both invalid and has no "@", so a malformed
                // entry that contains "@" is still kept.
                if (!ParentEmailHelper.IsSingleValid(address) && !address.Contains("@"))
                    continue;

                if (!collected.Any(e => string.Equals(e, address, StringComparison.OrdinalIgnoreCase)))
                    collected.Add(address);
            }
        }

        return ParentEmailHelper.Join(collected);
    }

    /// <summary>
    /// Teilt eine gespeicherte Email auf Verantw1/Verantw2 für den Export auf.
    /// </summary>
    public static void SplitForExport(string? emailField, out string verantw1, out string verantw2)
    {
        // Addresses beyond the second are not exported, and missing ones become empty strings,
        // including for a null field.
        var list = ParentEmailHelper.Parse(emailField);
        verantw1 = list.Count > 0 ? list[0] : "";
        verantw2 = list.Count > 1 ? list[1] : "";
    }
}
