/*
 * Wraps the static ProtectedLocalText helper in an instance class, passing Protect and Unprotect
 * calls straight through unchanged.
 */
namespace Calritix.Ded.Desktop.Licensing;

/// <summary>
/// Yerel şifreli metin koruyucu.
/// </summary>
public sealed class ProtectedDataTextProtector
{
    public string Protect(string plainText) => ProtectedLocalText.Protect(plainText);
    public string Unprotect(string protectedText) => ProtectedLocalText.Unprotect(protectedText);
}
