/*
 * A CryptographicException that also carries a LocalSecretKeyFailure code, so callers can branch
 * on the cause.
 */
using System.Security.Cryptography;

namespace Calritix.Platform.Common.Security;

public sealed class LocalSecretKeyException(LocalSecretKeyFailure failure, string message, Exception? innerException = null)
    : CryptographicException(message, innerException)
{
    public LocalSecretKeyFailure Failure { get; } = failure;
}
