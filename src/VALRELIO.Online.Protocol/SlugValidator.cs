/*
 * Checks and cleans the short identifiers used as slugs. IsValid accepts 3 to 40 lowercase letters
 * or digits, in groups joined by single hyphens, and refuses reserved words regardless of case.
 * Normalize maps free input onto that character set but checks neither length nor reserved words,
 * so its result still has to pass IsValid.
 */
using System.Text.RegularExpressions;

namespace VALRELIO.Online.Protocol;

public static class SlugValidator
{
    public const int MinLength = 3;

    public const int MaxLength = 40;

    /// <summary>
    /// Forbids leading, trailing and doubled hyphens: "kita-nord" matches, while "-kita" and
    /// "kita--nord" do not.
    /// </summary>
    private static readonly Regex Allowed = new("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.Compiled);

    public static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "account",
        "admin",
        "api",
        "tunnel",
        "static",
        "health",
        "status",
    };

    public static bool IsValid(string? slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            return false;
        }

        if (slug.Length is < MinLength or > MaxLength)
        {
            return false;
        }

        if (!Allowed.IsMatch(slug))
        {
            return false;
        }

        if (Reserved.Contains(slug))
        {
            return false;
        }

        return true;
    }

    public static string Normalize(string? slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            return string.Empty;
        }

        var value = slug.Trim().ToLowerInvariant()
            .Replace('_', '-')
            .Replace(' ', '-');

        // Example: " Kita_Nord  Süd " becomes "kita-nord--süd", here "kita-nord--sd", and after
        // collapsing the hyphens "kita-nord-sd".
        value = Regex.Replace(value, "[^a-z0-9-]", string.Empty);
        value = Regex.Replace(value, "-{2,}", "-");
        return value.Trim('-');
    }
}
