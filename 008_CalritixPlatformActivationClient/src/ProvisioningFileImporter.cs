/*
 * Reads an encrypted provisioning file, splits it into nonce, tag and ciphertext through
 * ProvisioningFileFormat, and returns the bytes the injected cipher decrypts with the caller's
 * key.
 */
using Calritix.Platform.Common.Provisioning;

namespace Calritix.Platform.ActivationClient;

public sealed class ProvisioningFileImporter : IProvisioningFileImporter
{
    private readonly IProvisioningFileCipher cipher;

    public ProvisioningFileImporter(IProvisioningFileCipher cipher)
    {
        this.cipher = cipher;
    }

    public byte[] Import(string filePath, byte[] key)
    {
        // A missing file raises FileNotFoundException carrying the path before any read is
        // attempted.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Provizyon dosyası bulunamadı.", filePath);
        }
        var bytes = File.ReadAllBytes(filePath);
        var file = ProvisioningFileFormat.Read(bytes);
        return cipher.Decrypt(key, file.Nonce, file.Tag, file.Ciphertext);
    }
}
