/*
 * Hashes and checks numeric PINs with PBKDF2 over SHA-256. Hash draws a fresh 16-byte salt and
 * returns the derived key and salt as Base64. Verify re-derives with the stored salt and compares
 * in fixed time. Both go through Derive, so these parameters must stay unchanged for stored hashes
 * to keep verifying.
 */
using System.Security.Cryptography;
using System.Text;

namespace Headend.Adult;

/// <summary>
/// Hash PBKDF2-SHA256 peste PIN + sare aleatorie, comparat in timp constant.
/// </summary>
public static class PinHasher
{
    /// <summary>
    /// Changing any of these makes existing stored hashes fail verification.
    /// </summary>
    private const int Iterations = 200_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>6-12 cifre.</summary>
    public const int MinLength = 6;
    public const int MaxLength = 12;

    /// <summary>
    /// "123456" passes, "12345" is too short and "12a456" fails; non-ASCII digits are rejected too.
    /// </summary>
    public static bool IsValidFormat(string? pin)
        => pin is { Length: >= MinLength and <= MaxLength } && pin.All(char.IsAsciiDigit);

    public static (string Hash, string Salt) Hash(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return (Convert.ToBase64String(Derive(pin, salt)), Convert.ToBase64String(salt));
    }

    public static bool Verify(string? pin, string? hash, string? salt)
    {
        // Missing input returns false instead of throwing.
        if (pin is null || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt))
            return false;
        try
        {
            var expected = Convert.FromBase64String(hash);
            var actual = Derive(pin, Convert.FromBase64String(salt));
            // Arrays of different lengths compare as unequal.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The PIN is encoded as UTF-8 before derivation.
    /// </summary>
    private static byte[] Derive(string pin, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
}
