/*
 * Storage connection settings that are serialized to JSON inside StorageCredentialEnvelope.
 */
namespace Calritix.Platform.Common.Activation;

public sealed record StorageCredentialPayload(string Endpoint, string BucketName, string AccessKey, string SecretKey, bool UseSsl);
