/*
 * Encrypts and decrypts arbitrary byte arrays with a key bound to a purpose name, a client API key
 * and a tenant, and returns raw bytes rather than Base64. The purpose is folded into the HKDF
 * salt. As a result, the same API key and tenant give a separate key for each purpose, and data
 * sealed under one purpose is opened with a different key under any other.
 */
namespace Calritix.Platform.Common.Activation;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Calritix.Platform.Common.Provisioning;

/// <summary>
/// Amaç adına göre ayrılan, istemci ApiKey ve TenantId'den türetilen anahtarla rastgele baytları AES-256-GCM ile şifreler.
/// </summary>
public static class TenantScopedCloudEnvelope
{
    private const int KeyLengthBytes = 32;
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;

    private static readonly IProvisioningFileCipher Cipher = new AesGcmProvisioningFileCipher();

    public static byte[] Encrypt(string purpose, string clientApiKey, Guid tenantId, byte[] plaintext)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientApiKey);
        ArgumentNullException.ThrowIfNull(plaintext);

        byte[] key = DeriveKey(purpose, clientApiKey, tenantId);
        ProvisioningCiphertext ct = Cipher.Encrypt(key, plaintext);

        // Uses the same nonce, tag and ciphertext layout as StorageCredentialEnvelope, so a
        // 10-byte ciphertext gives a 38-byte envelope.
        byte[] combined = new byte[NonceSizeBytes + TagSizeBytes + ct.Ciphertext.Length];
        ct.Nonce.CopyTo(combined, 0);
        ct.Tag.CopyTo(combined, NonceSizeBytes);
        ct.Ciphertext.CopyTo(combined, NonceSizeBytes + TagSizeBytes);
        return combined;
    }

    public static byte[] Decrypt(string purpose, string clientApiKey, Guid tenantId, byte[] envelope)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientApiKey);
        ArgumentNullException.ThrowIfNull(envelope);

        if (envelope.Length < NonceSizeBytes + TagSizeBytes)
        {
            throw new InvalidDataException("Bulut zarfı bozuk - beklenenden kısa.");
        }

        // The AsSpan slices are copied out with ToArray so the cipher receives separate arrays.
        byte[] nonce = envelope.AsSpan(0, NonceSizeBytes).ToArray();
        byte[] tag = envelope.AsSpan(NonceSizeBytes, TagSizeBytes).ToArray();
        byte[] ciphertext = envelope.AsSpan(NonceSizeBytes + TagSizeBytes).ToArray();

        byte[] key = DeriveKey(purpose, clientApiKey, tenantId);
        return Cipher.Decrypt(key, nonce, tag, ciphertext);
    }

    private static byte[] DeriveKey(string purpose, string clientApiKey, Guid tenantId)
    {
        byte[] apiKeyBytes = Encoding.UTF8.GetBytes(clientApiKey);
        // For example, purpose backup gives the salt
        // Calritix.Platform.TenantScopedCloudEnvelope.v1.backup. Purpose strings are matched
        // exactly, including case and whitespace.
        byte[] salt = Encoding.UTF8.GetBytes($"Calritix.Platform.TenantScopedCloudEnvelope.v1.{purpose}");
        byte[] tenantIdBytes = tenantId.ToByteArray();

        return HKDF.DeriveKey(HashAlgorithmName.SHA256, apiKeyBytes, KeyLengthBytes, salt, tenantIdBytes);
    }
}
