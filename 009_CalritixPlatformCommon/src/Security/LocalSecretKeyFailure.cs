/*
 * Reasons why a local secret key or its protected data could not be used.
 */
namespace Calritix.Platform.Common.Security;

public enum LocalSecretKeyFailure
{
  KeyMissing,
  KeyCorrupted,
  KeyMismatch,
  AccessDenied,
  DataCorrupted
}
