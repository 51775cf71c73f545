/*
 * Checks a license's signature over its raw payload bytes with an RSA public key imported from
 * PEM, using SHA-256 and PSS padding. Each instance owns its key and disposes it.
 */
namespace Calritix.Platform.Common.Activation;

using System;
using System.Security.Cryptography;

public sealed class RsaActivationLicenseVerifier : IActivationLicenseVerifier, IDisposable
{
    private readonly RSA publicKey;

    public RsaActivationLicenseVerifier(string publicKeyPem)
    {
        publicKey = RSA.Create();
        publicKey.ImportFromPem(publicKeyPem);
    }

    public bool Verify(ActivationLicense license) =>
        publicKey.VerifyData(
            license.Payload,
            license.Signature,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);

    public void Dispose() =>
        publicKey.Dispose();
}
