/*
 * Holds the license fields carried in a signed activation payload, and converts them to and from
 * UTF-8 JSON using the default System.Text.Json options.
 */
namespace Calritix.Platform.Common.Activation;

using System;
using System.IO;
using System.Text.Json;

public sealed record ActivationLicenseClaims(
    Guid TenantId,
    Guid ProductId,
    int MaxUsers,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    string? StorageServerEndpoint = null,
    string? StorageServerBucketName = null,
    string? StorageServerAccessKey = null,
    string? StorageServerSecretKey = null,
    bool? StorageServerUseSsl = null,
    Guid? SubscriptionId = null,
    string? ActivationKey = null,
    bool IsTenantAdmin = false,
    Guid? TenantMachineId = null)
{
    public byte[] ToJsonBytes() =>
        JsonSerializer.SerializeToUtf8Bytes(this);

    /// <summary>
    /// A literal JSON null makes the deserializer return null, which is turned into
    /// InvalidDataException here. Malformed JSON throws from the serializer itself.
    /// </summary>
    public static ActivationLicenseClaims FromJsonBytes(byte[] json) =>
        JsonSerializer.Deserialize<ActivationLicenseClaims>(json) ?? throw new InvalidDataException("Aktivasyon claim'leri çözülemedi.");
}
