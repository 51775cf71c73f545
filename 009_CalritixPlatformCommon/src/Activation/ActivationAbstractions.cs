/*
 * Contracts for checking an activation license and producing a machine fingerprint string.
 */
namespace Calritix.Platform.Common.Activation;

public interface IActivationLicenseVerifier
{
  bool Verify(ActivationLicense license);
}

public interface IMachineFingerprintProvider
{
  string GetFingerprint();
}
