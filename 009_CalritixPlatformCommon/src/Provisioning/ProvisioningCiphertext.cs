/*
 * Holds the three AES-GCM outputs of Encrypt as separate arrays.
 */
namespace Calritix.Platform.Common.Provisioning;

public sealed record ProvisioningCiphertext(byte[] Nonce, byte[] Tag, byte[] Ciphertext);
