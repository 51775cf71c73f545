/*
 * Wraps LocalSecretProtector's Protect and Unprotect, passing the same fixed purpose string to
 * both so they pair.
 */
using Calritix.Platform.Common.Security;

namespace Calritix.Ded.Desktop.Licensing;

public static class ProtectedLocalText
{
    private const string Purpose = "EvvaTix.Erp.Ded.CalritixKesintiTakip.v1";

    public static string Protect(string plainText) => LocalSecretProtector.Protect(Purpose, plainText);

    public static string Unprotect(string protectedText) => LocalSecretProtector.Unprotect(Purpose, protectedText);
}
