using System.Security.Cryptography;
using System.Text;
using BCrypt.Net;

namespace Calritix.Ded.Desktop.Security;

/// <summary>
/// Kestakip kullanıcı şifrelerinin bcrypt ile saklanması için yardımcılar. Format ayrımı,
/// geriye dönük uyumu korumak için önemli: eski kurulumlardaki düz metin şifreler girişte
/// çalışmaya devam eder ve başarılı eşleştirmeden hemen sonra sessizce yükseltilir.
/// </summary>
public static class PasswordHashing
{
    /// <summary>
    /// bcrypt hashes begin with "$2", as in "$2a$" or "$2b$". Any other non-empty value is treated
    /// as legacy plain text.
    /// </summary>
    public static bool IsHashed(string? storedValue)
        => !string.IsNullOrEmpty(storedValue) && storedValue.StartsWith("$2", StringComparison.Ordinal);

    public static string Hash(string plainPassword)
        => BCrypt.Net.BCrypt.HashPassword(plainPassword);

    /// <summary>
    /// İstenen şifrenin saklanan değerle eşleşip eşleşmediğini döndürür. Saklanan değer
    /// düz metinse (geçiş öncesi satır) doğrudan karşılaştırılır ve <paramref name="upgradedHash"/>
    /// bcrypt hash'iyle doldurulur; böylece arayan kod (LegacyDatabaseLoginService) satırı
    /// sessizce yükseltebilir.
    /// </summary>
    public static bool Verify(string? storedValue, string providedPassword, out string? upgradedHash)
    {
        upgradedHash = null;
        // A null or empty stored value always fails, whatever password is given.
        if (string.IsNullOrEmpty(storedValue)) return false;

        if (IsHashed(storedValue))
        {
            return BCrypt.Net.BCrypt.Verify(providedPassword, storedValue, false, HashType.SHA384);
        }

        // This is an ordinal, case-sensitive comparison against the trimmed input.
        var legacyMatch = string.Equals(storedValue, providedPassword.Trim(), StringComparison.Ordinal);
        if (!legacyMatch) return false;

        upgradedHash = Hash(storedValue);
        return true;
    }

    /// <summary>
    /// Unsalted SHA-256 in uppercase hex, so the result is always 64 characters whatever the code
    /// length.
    /// </summary>
    public static string HashResetCode(string code)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));
}
