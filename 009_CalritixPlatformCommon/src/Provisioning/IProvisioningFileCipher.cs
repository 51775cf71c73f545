/*
 * Cipher contract for provisioning files: Encrypt returns a ProvisioningCiphertext, while Decrypt
 * takes key, nonce, tag and ciphertext separately.
 */
using System.Security.Cryptography;

namespace Calritix.Platform.Common.Provisioning;

public interface IProvisioningFileCipher
{
  ProvisioningCiphertext Encrypt( byte[] key, byte[] plaintext );

  byte[] Decrypt( byte[] key, byte[] nonce, byte[] tag, byte[] ciphertext );
}
