/*
 * Checks new or changed passwords against fixed rules and rates their strength for display in a
 * form. Validate tests, in this order, emptiness, the length bounds, digits-only content, runs of
 * three identical characters and whether the optional context slug appears. It returns the German
 * message of the first rule that fails. Only a password that passes every rule is rated, through
 * Strength, with the class count Validate has already computed.
 */
using System.Text.RegularExpressions;

namespace VALRELIO.Online.Protocol;

/// <summary>
/// Einheitliche Passwort-Regeln für alle Einrichtungen (Einrichter).
/// </summary>
public static class PasswordPolicy
{
    /// <summary>Mindestlänge in Zeichen.</summary>
    public const int MinLength = 10;

    /// <summary>Maximallänge in Zeichen.</summary>
    public const int MaxLength = 256;

    private static readonly Regex Lower = new("[a-z]", RegexOptions.Compiled);
    private static readonly Regex Upper = new("[A-Z]", RegexOptions.Compiled);
    private static readonly Regex Digit = new("[0-9]", RegexOptions.Compiled);
    /// <summary>
    /// Any character outside ASCII letters and digits counts as a symbol, including spaces and
    /// umlauts such as "ä".
    /// </summary>
    private static readonly Regex Symbol = new(@"[^a-zA-Z0-9]", RegexOptions.Compiled);

    /// <summary>Prüft ein Neu-/Änderungspasswort.</summary>
    public static PasswordValidationResult Validate(string password, string? contextSlug = null)
    {
        // A null password is treated like an empty one, so it fails here instead of throwing.
        if (string.IsNullOrEmpty(password))
        {
            return PasswordValidationResult.Fail("Das Passwort darf nicht leer sein.");
        }

        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as two.
        if (password.Length < MinLength)
        {
            return PasswordValidationResult.Fail($"Das Passwort muss mindestens {MinLength} Zeichen lang sein.");
        }

        if (password.Length > MaxLength)
        {
            return PasswordValidationResult.Fail($"Das Passwort darf höchstens {MaxLength} Zeichen lang sein.");
        }

        // Counts how many of the four character classes occur, from 0 to 4; the count never makes
        // a password fail, it only feeds the strength.
        var classes = 0;
        if (Lower.IsMatch(password))
        {
            classes++;
        }

        if (Upper.IsMatch(password))
        {
            classes++;
        }

        if (Digit.IsMatch(password))
        {
            classes++;
        }

        if (Symbol.IsMatch(password))
        {
            classes++;
        }

        // Reine Ziffernfolgen (Geburtstage o.Ä.) sind leicht zu erraten.
        if (Digit.IsMatch(password) &&
            !Lower.IsMatch(password) && !Upper.IsMatch(password) && !Symbol.IsMatch(password))
        {
            // Example: "2024123199" has only the digit class and fails here even though it passes
            // both length checks.
            return PasswordValidationResult.Fail("Das Passwort darf nicht nur aus Ziffern bestehen.");
        }

        // With a run length of 3, "Passwort111x" fails because of "111", while "Passwort11x"
        // passes.
        if (HasRepeatingRun(password, 3))
        {
            return PasswordValidationResult.Fail("Das Passwort enthält eine zu lange Zeichenwiederholung.");
        }

        // The comparison ignores case, so the slug "kita" rejects "MeineKITA2024!"; a null or
        // blank slug skips the check.
        if (!string.IsNullOrWhiteSpace(contextSlug) &&
            password.Contains(contextSlug, StringComparison.OrdinalIgnoreCase))
        {
            return PasswordValidationResult.Fail("Das Passwort darf den Einrichtungs-Kürzel nicht enthalten.");
        }

        // Passes the class count from above so Strength does not rerun the four regexes.
        return PasswordValidationResult.Ok(Strength(password, classes));
    }

    /// <summary>Stärke-Schätzung (Länge + Zeichenklassen) für die Anzeige im Formular.</summary>
    public static PasswordStrength Strength(string password, int? knownClasses = null)
    {
        // When no count is passed, as from a form, the classes are counted afresh here.
        var classes = knownClasses ?? CountClasses(password);
        var score = 0;
        // The score runs from 0 to 5, one point each for at least 10 characters, at least 14
        // characters, at least three classes, all four classes and a symbol.
        if (password.Length >= MinLength)
        {
            score++;
        }

        if (password.Length >= 14)
        {
            score++;
        }

        if (classes >= 3)
        {
            score++;
        }

        if (classes >= 4)
        {
            score++;
        }

        if (Symbol.IsMatch(password))
        {
            score++;
        }

        // Example: "Sommerzeit24" has 12 characters and three classes, so score 2 gives Weak;
        // "Sommer-Zeit24" has 13 characters, four classes and a symbol, so score 4 gives Strong.
        return score switch
        {
            <= 2 => PasswordStrength.Weak,
            3 => PasswordStrength.Medium,
            _ => PasswordStrength.Strong,
        };
    }

    /// <summary>
    /// Runs the same four checks as Validate, for calls to Strength without a known count.
    /// </summary>
    private static int CountClasses(string password)
    {
        var classes = 0;
        if (Lower.IsMatch(password))
        {
            classes++;
        }

        if (Upper.IsMatch(password))
        {
            classes++;
        }

        if (Digit.IsMatch(password))
        {
            classes++;
        }

        if (Symbol.IsMatch(password))
        {
            classes++;
        }

        return classes;
    }

    /// <summary>Erkennt Läufe aus identischen aufeinanderfolgenden Zeichen ("aaaa").</summary>
    private static bool HasRepeatingRun(string password, int minLength)
    {
        // A string shorter than minLength cannot hold such a run.
        if (password.Length < minLength)
        {
            return false;
        }

        // run is the length of the current streak of equal characters, starting at one for the
        // first character.
        var run = 1;
        for (var i = 1; i < password.Length; i++)
        {
            if (password[i] == password[i - 1])
            {
                run++;
                // Returns as soon as a streak reaches minLength, without scanning the rest.
                if (run >= minLength)
                {
                    return true;
                }
            }
            else
            {
                // A differing character starts a new streak of length one.
                run = 1;
            }
        }

        return false;
    }
}

/// <summary>Grobe Stärke-Stufe für die Anzeige im Passwort-Formular.</summary>
public enum PasswordStrength
{
    Weak,

    Medium,

    Strong,
}

/// <summary>
/// Failed results always carry Weak, so Strength only means something when IsValid is true.
/// </summary>
public readonly record struct PasswordValidationResult(bool IsValid, string? Error, PasswordStrength Strength)
{
    public static PasswordValidationResult Ok(PasswordStrength strength) =>
        new(true, null, strength);

    public static PasswordValidationResult Fail(string error) =>
        new(false, error, PasswordStrength.Weak);
}
