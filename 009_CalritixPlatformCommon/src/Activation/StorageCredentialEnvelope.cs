/*
 * Encrypts storage connection settings for one tenant into a Base64 string and decrypts them back.
 * The payload is serialized to JSON and then passed to the shared cipher. The key is derived by
 * HKDF-SHA256 from the client API key, a fixed salt and the tenant ID bytes. Both sides must pass
 * the same API key and tenant, since changing either one changes the derived key.
 */
namespace Calritix.Platform.Common.Activation;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calritix.Platform.Common.Provisioning;

/// <summary>
/// İstemci ApiKey ve TenantId'den HKDF ile türetilen anahtarla depolama kimlik bilgilerini AES-256-GCM ile şifreler.
/// </summary>
public static class StorageCredentialEnvelope
{
    private const int KeyLengthBytes = 32;
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;

    /// <summary>
    /// Changing this salt changes every derived key, so envelopes made with the old value would be
    /// opened with a different key.
    /// </summary>
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("Calritix.Platform.StorageCredentialTransfer.v1");

    private static readonly IProvisioningFileCipher Cipher = new AesGcmProvisioningFileCipher();

    /// <summary>
    /// Base64 nonce || etiket || metin.
    /// </summary>
    public static string Encrypt(string clientApiKey, Guid tenantId, StorageCredentialPayload payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientApiKey);
        ArgumentNullException.ThrowIfNull(payload);

        byte[] key = DeriveKey(clientApiKey, tenantId);

        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(payload);

        ProvisioningCiphertext ct = Cipher.Encrypt(key, plaintext);

        // The layout is 12 nonce bytes, then 16 tag bytes, then the ciphertext. A 100-byte
        // ciphertext gives 128 bytes, which is 172 Base64 characters.
        byte[] combined = new byte[NonceSizeBytes + TagSizeBytes + ct.Ciphertext.Length];
        ct.Nonce.CopyTo(combined, 0);
        ct.Tag.CopyTo(combined, NonceSizeBytes);
        ct.Ciphertext.CopyTo(combined, NonceSizeBytes + TagSizeBytes);

        return Convert.ToBase64String(combined);
    }

    public static StorageCredentialPayload Decrypt(string clientApiKey, Guid tenantId, string encryptedBase64)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientApiKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(encryptedBase64);

        byte[] combined = Convert.FromBase64String(encryptedBase64);
        // The smallest valid envelope is 28 bytes, holding an empty ciphertext. Shorter input
        // cannot contain the nonce and tag.
        if (combined.Length < NonceSizeBytes + TagSizeBytes)
        {
            throw new InvalidDataException("Depolama kimlik bilgisi zarfı bozuk - beklenenden kısa.");
        }

        byte[] nonce = combined[..NonceSizeBytes];
        byte[] tag = combined[NonceSizeBytes..(NonceSizeBytes + TagSizeBytes)];
        byte[] ciphertext = combined[(NonceSizeBytes + TagSizeBytes)..];

        byte[] key = DeriveKey(clientApiKey, tenantId);

        byte[] plaintext = Cipher.Decrypt(key, nonce, tag, ciphertext);

        return JsonSerializer.Deserialize<StorageCredentialPayload>(plaintext)
            ?? throw new InvalidDataException("Depolama kimlik bilgisi zarfı çözülemedi.");
    }

    private static byte[] DeriveKey(string clientApiKey, Guid tenantId)
    {
        byte[] apiKeyBytes = Encoding.UTF8.GetBytes(clientApiKey);
        byte[] tenantIdBytes = tenantId.ToByteArray();

        // The API key is the input keying material and the tenant GUID bytes are the HKDF info,
        // giving a 32-byte key.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, apiKeyBytes, KeyLengthBytes, Salt, tenantIdBytes);
    }
}
