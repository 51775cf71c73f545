/*
 * Tests three encryption paths. TenantScopedCloudEnvelope and StorageCredentialEnvelope seal data
 * under a key string and a tenant id. On the third path, AesGcmProvisioningFileCipher output is
 * framed by ProvisioningFileFormat and read back by ProvisioningFileImporter. Each must decrypt
 * with the inputs it was sealed with and fail with CryptographicException when any input differs,
 * while truncated or wrongly tagged input must fail earlier with InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.Common.Provisioning;

namespace Calritix.Platform.Tests;

public class EnvelopeTests
{
    /// <summary>
    /// One random tenant is shared by the tests in this class, and a fresh Guid.NewGuid() elsewhere
    /// gives a tenant that differs from it.
    /// </summary>
    private static readonly Guid Tenant = Guid.NewGuid();

    [Fact]
    public void TenantScopedCloudEnvelopeRoundTripAndWrongKey()
    {
        var plain = Encoding.UTF8.GetBytes("yedek içeriği");
        var sealedBytes = TenantScopedCloudEnvelope.Encrypt("backup", "api-key", Tenant, plain);

        Assert.Equal(plain, TenantScopedCloudEnvelope.Decrypt("backup", "api-key", Tenant, sealedBytes));
        // The first argument is compared case-sensitively: "Backup" in place of "backup" fails
        // decryption.
        Assert.ThrowsAny<CryptographicException>(() => TenantScopedCloudEnvelope.Decrypt("Backup", "api-key", Tenant, sealedBytes));
        Assert.ThrowsAny<CryptographicException>(() => TenantScopedCloudEnvelope.Decrypt("backup", "other-key", Tenant, sealedBytes));
        Assert.ThrowsAny<CryptographicException>(() => TenantScopedCloudEnvelope.Decrypt("backup", "api-key", Guid.NewGuid(), sealedBytes));
        // A 27-byte prefix is rejected as malformed before decryption is tried, so a caller can
        // tell truncation apart from a wrong key.
        Assert.Throws<InvalidDataException>(() => TenantScopedCloudEnvelope.Decrypt("backup", "api-key", Tenant, sealedBytes[..27]));
    }

    [Fact]
    public void StorageCredentialEnvelopeRoundTripAndWrongKey()
    {
        var payload = new StorageCredentialPayload("s3.example.test", "bucket", "access", "secret", true);
        var sealedText = StorageCredentialEnvelope.Encrypt("api-key", Tenant, payload);

        Assert.Equal(payload, StorageCredentialEnvelope.Decrypt("api-key", Tenant, sealedText));
        Assert.ThrowsAny<CryptographicException>(() => StorageCredentialEnvelope.Decrypt("api-key", Guid.NewGuid(), sealedText));
        Assert.ThrowsAny<CryptographicException>(() => StorageCredentialEnvelope.Decrypt("other-key", Tenant, sealedText));
        // Base64 text of 27 zero bytes is too short to be an envelope, so it gives
        // InvalidDataException rather than a cryptographic failure.
        Assert.Throws<InvalidDataException>(() => StorageCredentialEnvelope.Decrypt("api-key", Tenant, Convert.ToBase64String(new byte[27])));
    }

    [Fact]
    public void ProvisioningFileRoundTripThroughImporter()
    {
        var cipher = new AesGcmProvisioningFileCipher();
        var key = RandomNumberGenerator.GetBytes(32);
        var plain = Encoding.UTF8.GetBytes("""{"server":"db"}""");
        var ct = cipher.Encrypt(key, plain);
        var bytes = ProvisioningFileFormat.Write(new ProvisioningFile(Tenant, ct.Nonce, ct.Tag, ct.Ciphertext));
        var path = Path.Combine(Path.GetTempPath(), $"calritix-test-{Guid.NewGuid():N}.enc");
        try
        {
            var importer = new ProvisioningFileImporter(cipher);
            // Import before the file exists must throw FileNotFoundException, and the finally
            // block deletes the file even when an assertion fails.
            Assert.Throws<FileNotFoundException>(() => importer.Import(path, key));

            File.WriteAllBytes(path, bytes);

            // The frame adds a fixed 48 bytes, and AES-GCM ciphertext is as long as the plaintext.
            // The 15-byte JSON here therefore gives a 63-byte file.
            Assert.Equal(48 + plain.Length, bytes.Length);
            Assert.Equal(Tenant, ProvisioningFileFormat.Read(bytes).TenantId);
            Assert.Equal(plain, importer.Import(path, key));
            // A random 32-byte key fails the GCM tag check, so Import throws rather than returning
            // wrong bytes.
            Assert.ThrowsAny<CryptographicException>(() => importer.Import(path, RandomNumberGenerator.GetBytes(32)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("APV1")]
    [InlineData("short")]
    public void MalformedProvisioningFileIsInvalidData(string kind)
    {
        var bytes = ProvisioningFileFormat.Write(new ProvisioningFile(Tenant, new byte[12], new byte[16], []));
        // The test starts from a valid 48-byte file with empty ciphertext. It then either
        // overwrites the first four bytes with "APV1" or cuts the file to 47 bytes, one short of
        // that smallest file.
        bytes = kind == "APV1" ? [.. "APV1"u8, .. bytes[4..]] : bytes[..47];

        Assert.Throws<InvalidDataException>(() => ProvisioningFileFormat.Read(bytes));
    }
}
