/*
 * Tests the signed activation license file. SignedLicense builds a license from claims and signs
 * it with a fresh RSA key. The license is then written to bytes, read back and checked with
 * RsaActivationLicenseVerifier. The round trip must keep payload, signature and claims intact, a
 * one-bit change must fail verification, and bytes that break the layout must throw
 * InvalidDataException.
 */
using System.Security.Cryptography;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;

namespace Calritix.Platform.Tests;

public class ActivationLicenseTests
{
    /// <summary>
    /// Returns the license with the claims it was built from and the matching public key as PEM, so
    /// a caller can compare claims and verify against the right key. The signature uses SHA-256
    /// with PSS padding over the JSON claim bytes.
    /// </summary>
    private static (ActivationLicense License, ActivationLicenseClaims Claims, string PublicPem) SignedLicense()
    {
        // Key pair made here for the file format only.
        using var rsa = RSA.Create(2048);
        var claims = new ActivationLicenseClaims(Guid.NewGuid(), Guid.NewGuid(), 5, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1),
            StorageServerBucketName: "bucket", SubscriptionId: Guid.NewGuid(), IsTenantAdmin: true);
        var payload = claims.ToJsonBytes();
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return (new ActivationLicense(payload, signature), claims, rsa.ExportSubjectPublicKeyInfoPem());
    }

    [Fact]
    public void FileWrittenAndReadBackVerifies()
    {
        var (license, claims, pem) = SignedLicense();

        var read = ActivationLicenseFileFormat.Read(ActivationLicenseFileFormat.Write(license));

        Assert.Equal(license.Payload, read.Payload);
        Assert.Equal(license.Signature, read.Signature);
        Assert.Equal(claims, ActivationLicenseClaims.FromJsonBytes(read.Payload));
        using var verifier = new RsaActivationLicenseVerifier(pem);
        Assert.True(verifier.Verify(read));
        // A key pair made separately must not verify the same bytes, so Verify depends on the key
        // and not only on the file's structure.
        using var otherKey = RSA.Create(2048);
        using var wrongVerifier = new RsaActivationLicenseVerifier(otherKey.ExportSubjectPublicKeyInfoPem());
        Assert.False(wrongVerifier.Verify(read));
        // Importing a temp-folder path with a fresh GUID name, where no file exists, surfaces
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => new ActivationLicenseFileImporter().Import(Path.Combine(Path.GetTempPath(), $"calritix-test-{Guid.NewGuid():N}.alf")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TamperedFileIsRejected(bool tamperSignature)
    {
        var (license, _, pem) = SignedLicense();
        // Flipping one bit of either the last byte or byte 8, just past the 4 magic bytes and 4
        // length bytes, keeps the layout readable, so Read succeeds and only Verify can reject the
        // change.
        var bytes = ActivationLicenseFileFormat.Write(license);
        // Payload starts after magic and its length; the signature is the file's tail.
        bytes[tamperSignature ? bytes.Length - 1 : 8] ^= 0x01;

        using var verifier = new RsaActivationLicenseVerifier(pem);
        Assert.False(verifier.Verify(ActivationLicenseFileFormat.Read(bytes)));

    }

    [Theory]
    [InlineData(new byte[] { (byte)'A', (byte)'L', (byte)'F', (byte)'2', 0, 0, 0, 0, 0, 0, 0, 0 })] // magic
    [InlineData(new byte[] { (byte)'A', (byte)'L', (byte)'F' })] // shorter than magic
    [InlineData(new byte[] { (byte)'A', (byte)'L', (byte)'F', (byte)'1', 1, 0 })] // length field cut
    [InlineData(new byte[] { (byte)'A', (byte)'L', (byte)'F', (byte)'1', 9, 0, 0, 0, 1, 2 })] // length past end
    [InlineData(new byte[] { (byte)'A', (byte)'L', (byte)'F', (byte)'1', 0xFF, 0xFF, 0xFF, 0xFF })] // negative length
    [InlineData(new byte[] { (byte)'A', (byte)'L', (byte)'F', (byte)'1', 1, 0, 0, 0, 7 })] // signature missing
    public void MalformedFileIsInvalidData(byte[] bytes)
    {
        // The cases are a wrong fourth magic byte, fewer bytes than the magic, two of four length
        // bytes, a length of 9 with 2 payload bytes, an all-0xFF length that reads as -1 as a
        // signed 32-bit value, and a one-byte payload with nothing left for a signature. Each must
        // end in InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ActivationLicenseFileFormat.Read(bytes));
    }
}
