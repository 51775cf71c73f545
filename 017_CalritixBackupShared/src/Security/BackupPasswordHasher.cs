/*
 * Turns a password into a SecurityPasswordOptions entry that holds a base64 PBKDF2-SHA256 hash, a
 * base64 salt and an iteration count. It also checks a candidate password against such an entry.
 * Verify recomputes with the entry's own salt, iteration count and hash length, so entries made
 * with other settings still verify.
 */
using System.Security.Cryptography;
using System.Text;
using Calritix.Backup.Shared.Configuration;

namespace Calritix.Backup.Shared.Security;

/// <summary>
/// Hashes the explorer-access and download passwords with PBKDF2-SHA256 and a random salt; the
/// plain password is never stored.
/// </summary>
public static class BackupPasswordHasher
{
    private const int SaltSizeBytes = 16;
    private const int HashSizeBytes = 32;
    private const int DefaultIterations = 100_000;

    public static SecurityPasswordOptions Hash(string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        var hash = Derive(password, salt, DefaultIterations);
        return new SecurityPasswordOptions
        {
            Hash = Convert.ToBase64String(hash),
            Salt = Convert.ToBase64String(salt),
            Iterations = DefaultIterations
        };
    }

    /// <summary>
    /// Only checks that values are present; base64 decoding and length checks happen in Verify.
    /// </summary>
    public static bool IsConfigured(SecurityPasswordOptions? options)
        => options is not null
           && !string.IsNullOrWhiteSpace(options.Hash)
           && !string.IsNullOrWhiteSpace(options.Salt)
           && options.Iterations > 0;

    /// <summary>False for an unconfigured or damaged entry and for an empty password.</summary>
    public static bool Verify(string? password, SecurityPasswordOptions? options)
    {
        if (string.IsNullOrEmpty(password) || !IsConfigured(options))
        {
            return false;
        }

        byte[] salt;
        byte[] expected;
        try
        {
            // options is not null here because IsConfigured has passed.
            salt = Convert.FromBase64String(options!.Salt);
            expected = Convert.FromBase64String(options.Hash);
        }
        catch (FormatException)
        {
            return false;
        }

        // An empty stored hash is treated as damaged rather than passed on to PBKDF2.
        if (expected.Length == 0)
        {
            return false;
        }

        // Derives as many bytes as the stored hash holds, which is 32 for entries made by Hash.
        var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, options.Iterations, HashAlgorithmName.SHA256, expected.Length);
        // FixedTimeEquals takes the same time wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, HashSizeBytes);
}
