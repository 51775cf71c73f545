/*
 * Encrypts and decrypts provisioning payloads with AES-GCM, using a fresh random 12-byte nonce on
 * each Encrypt call and a 16-byte tag; ciphertext length equals plaintext length.
 */
using System.Security.Cryptography;

namespace Calritix.Platform.Common.Provisioning;

public sealed class AesGcmProvisioningFileCipher : IProvisioningFileCipher
{
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;

    public ProvisioningCiphertext Encrypt(byte[] key, byte[] plaintext)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSizeBytes];

        using var gcm = new AesGcm(key, TagSizeBytes);
        gcm.Encrypt(nonce, plaintext, ciphertext, tag);

        return new ProvisioningCiphertext(nonce, tag, ciphertext);
    }

    public byte[] Decrypt(byte[] key, byte[] nonce, byte[] tag, byte[] ciphertext)
    {
        var plaintext = new byte[ciphertext.Length];

        using var gcm = new AesGcm(key, TagSizeBytes);
        // Throws a CryptographicException when the tag does not authenticate the key, nonce and
        // ciphertext, so no plaintext is returned for altered input.
        gcm.Decrypt(nonce, ciphertext, tag, plaintext);

        return plaintext;
    }
}
