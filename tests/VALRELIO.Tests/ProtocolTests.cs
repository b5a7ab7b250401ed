/*
 * Exercises the password, slug and secret helpers of the protocol layer: hashing and verification,
 * policy checks and strength rating, slug validation and normalisation, and how unprotection
 * treats plain and prefixed values. Each test calls the static helpers directly, with no shared
 * state between tests.
 */
using VALRELIO.Online.Protocol;

namespace VALRELIO.Tests;

public class ProtocolTests
{
    [Fact]
    public void PasswordHashVerifiesOnlyTheSamePassword()
    {
        var stored = PasswordHasher.Hash("Sommer-Ferien24");
        // The stored form starts with the algorithm and iteration count, so a hash in any other
        // format, like the md5 string below, is expected to fail verification.
        Assert.StartsWith("pbkdf2-sha256$120000$", stored);
        Assert.True(PasswordHasher.Verify("Sommer-Ferien24", stored));
        // Verification is case-sensitive: changing only the first letter must fail.
        Assert.False(PasswordHasher.Verify("sommer-ferien24", stored));
        Assert.False(PasswordHasher.Verify("Sommer-Ferien24", "md5$1$a$b"));
        // Two hashes of one password must differ, so equal passwords cannot be spotted by
        // comparing stored values.
        Assert.NotEqual(stored, PasswordHasher.Hash("Sommer-Ferien24"));
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("Kurz1!", false)]
    [InlineData("1234567890123", false)]
    [InlineData("Baaad-Passwort1", false)]
    [InlineData("Schule-muster-2024", false)]
    [InlineData("Gartenzaun-17", true)]
    public void PasswordPolicyRules(string password, bool valid)
    {
        // Every row is validated against the same second argument, "muster"; the row that contains
        // it is expected to fail.
        Assert.Equal(valid, PasswordPolicy.Validate(password, "muster").IsValid);
    }

    [Fact]
    public void PasswordStrengthGrowsWithLengthAndClasses()
    {
        Assert.Equal(PasswordStrength.Weak, PasswordPolicy.Strength("abcdefghij"));
        Assert.Equal(PasswordStrength.Medium, PasswordPolicy.Strength("Abcdefghijklmn1"));
        Assert.Equal(PasswordStrength.Strong, PasswordPolicy.Strength("Abcdefgh-ijk1"));
    }

    [Fact]
    public void SlugIsCheckedAndNormalised()
    {
        Assert.True(SlugValidator.IsValid("grundschule-nord"));
        Assert.False(SlugValidator.IsValid("admin"));
        Assert.False(SlugValidator.IsValid("ab"));
        Assert.False(SlugValidator.IsValid("Schule_Nord"));
        Assert.Equal("schule-nord", SlugValidator.Normalize("  Schule__Nord! "));
    }

    [Fact]
    public void UnprotectPassesPlainValuesThrough()
    {
        Assert.Equal("klartext", SecretProtector.Unprotect("klartext"));
        Assert.False(SecretProtector.IsProtected("klartext"));
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows, a prefixed value that cannot be unprotected is expected to come back
            // empty rather than throw.
            Assert.Equal(string.Empty, SecretProtector.Unprotect(SecretProtector.Prefix + "AAAA"));
        }
    }
}
