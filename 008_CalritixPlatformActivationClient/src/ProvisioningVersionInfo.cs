/*
 * These records are deserialized from the provisioning update service: one is the version probe,
 * and the other is the content response carrying the encrypted file text with its version.
 */
using System.Text.Json.Serialization;

namespace Calritix.Platform.ActivationClient;

public sealed record ProvisioningVersionInfo(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("publishedAtUtc")] DateTimeOffset? PublishedAtUtc);

public sealed record ProvisioningContentResult(
    [property: JsonPropertyName("encFileContent")] string EncFileContent,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("publishedAtUtc")] DateTimeOffset? PublishedAtUtc);
