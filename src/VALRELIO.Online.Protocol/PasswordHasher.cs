/*
 * Derives and checks password hashes with PBKDF2-SHA256, keeping algorithm, iteration count, salt
 * and hash together in one dollar-separated string. Hash draws a fresh random salt and formats the
 * result. Verify parses such a string, reuses its iteration count and salt, and recomputes the
 * hash through ComputeHash for a fixed-time comparison.
 */
using System.Security.Cryptography;
using System.Text;

namespace VALRELIO.Online.Protocol;

/// <summary>
/// PBKDF2-SHA256-Passwort-Hashing im Format
/// <c>pbkdf2-sha256$&lt;iter&gt;$&lt;saltBase64&gt;$&lt;hashBase64&gt;</c>.
/// </summary>
public static class PasswordHasher
{
    /// <summary>
    /// First segment of the stored format; Verify rejects any string whose first segment differs.
    /// </summary>
    private const string Algorithm = "pbkdf2-sha256";
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>Iterationen (120 000).</summary>
    private const int Iterations = 120_000;

    public static string Hash(string secret)
    {
        // A new 16-byte salt per call, so hashing the same secret twice gives different strings.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = ComputeHash(secret, salt, Iterations);
        // Base64 never contains '$', so Verify can split the result into exactly four segments.
        return $"{Algorithm}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string secret, string stored)
    {
        if (string.IsNullOrEmpty(stored))
        {
            return false;
        }

        var parts = stored.Split('$');
        if (parts.Length != 4 || parts[0] != Algorithm)
        {
            return false;
        }

        // The iteration count comes from the stored string, not the constant, so hashes made with
        // another count still verify.
        if (!int.TryParse(parts[1], out var iterations))
        {
            return false;
        }

        Span<byte> salt = stackalloc byte[SaltBytes];
        Span<byte> expected = stackalloc byte[HashBytes];
        try
        {
            // The spans hold exactly 16 and 32 bytes; a segment that decodes to more bytes makes
            // TryFromBase64String return false.
            if (!Convert.TryFromBase64String(parts[2], salt, out _) ||
                !Convert.TryFromBase64String(parts[3], expected, out _))
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        var actual = ComputeHash(secret, salt.ToArray(), iterations);
        // Compares every byte instead of stopping at the first difference.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static byte[] ComputeHash(string secret, byte[] salt, int iterations)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(
            Encoding.UTF8.GetBytes(secret),
            salt,
            iterations,
            HashAlgorithmName.SHA256);
        // Derives exactly HashBytes bytes, matching the length of the expected span in Verify.
        return pbkdf2.GetBytes(HashBytes);
    }
}
