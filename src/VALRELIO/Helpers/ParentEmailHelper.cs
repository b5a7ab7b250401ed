/*
 * Parses, validates and joins the single text field in which one or more parent addresses are
 * stored. Parse splits and deduplicates without validating, the Valid variants filter with
 * IsSingleValid, and Join writes a list back in the "; " form that Parse can read again.
 */
using System.Net.Mail;

namespace VALRELIO.Helpers;

/// <summary>
/// Parses one or two parent email addresses stored as a single field (e.g. "a@x.de; b@x.de" or "a@x.de, b@x.de").
/// </summary>
public static class ParentEmailHelper
{
    private static readonly char[] Separators = { ';', ',', ' ', '\t', '\r', '\n' };

    public static IReadOnlyList<string> Parse(string? emailField)
    {
        if (string.IsNullOrWhiteSpace(emailField))
            return Array.Empty<string>();

        var parts = emailField.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (trimmed.Length == 0)
                continue;

            // Duplicates are compared ignoring case, and the first spelling and the original order
            // are kept.
            if (!seen.Add(trimmed))
                continue;

            result.Add(trimmed);
        }

        return result;
    }

    /// <summary>First address as stored primary (for CSV export columns Verantw1/Verantw2 handled by callers).</summary>
    public static string? Primary(string? emailField)
    {
        var list = Parse(emailField);
        return list.Count > 0 ? list[0] : null;
    }

    /// <summary>Only syntactically valid addresses.</summary>
    public static IReadOnlyList<string> ParseValid(string? emailField)
    {
        return Parse(emailField).Where(IsSingleValid).ToList();
    }

    public static bool HasAnyValid(string? emailField)
    {
        return ParseValid(emailField).Count > 0;
    }

    public static bool AreAllValid(string? emailField)
    {
        var list = Parse(emailField);
        // An empty field does not count as all valid.
        return list.Count > 0 && list.All(IsSingleValid);
    }

    public static string? Join(IEnumerable<string>? addresses)
    {
        if (addresses == null)
            return null;

        var unique = addresses
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Returns null rather than an empty string when no usable address remains.
        return unique.Count > 0 ? string.Join("; ", unique) : null;
    }

    public static bool IsSingleValid(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        try
        {
            var addr = new MailAddress(email.Trim());
            return string.Equals(addr.Address, email.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any exception from MailAddress counts as invalid.
            return false;
        }
    }
}
