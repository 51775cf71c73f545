/*
 * Parsed provisioning file: tenant identifier plus AES-GCM nonce, tag and ciphertext.
 */
namespace Calritix.Platform.Common.Provisioning;

public sealed record ProvisioningFile(Guid TenantId, byte[] Nonce, byte[] Tag, byte[] Ciphertext);
