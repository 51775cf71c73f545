/*
 * Backs up one application's configuration as an encrypted object in an S3-compatible bucket. The
 * storage endpoint, credentials and bucket come from the activation claims. On upload, the
 * configuration is serialized to JSON and then encrypted through TenantScopedCloudEnvelope with a
 * fixed purpose, the client API key and the tenant id. The object key is built from the tenant,
 * the subscription, an optional machine id and the application segment. The existence check and
 * download first try the machine-specific key, then fall back to the key without the machine part.
 * Each call creates and disposes its own S3 client, and storage or crypto failures come back as a
 * result, false or null.
 */
using System;

using System.IO;

using System.Net;

using System.Text.Json;

using System.Threading;

using System.Threading.Tasks;

using Amazon.Runtime;

using Amazon.S3;

using Amazon.S3.Model;

using Calritix.Platform.Common.Activation;


namespace Calritix.Platform.Common.Backup;


/// <summary>
/// Message is null on success; otherwise it holds the ineligibility text, the unexpected status
/// code or an exception message.
/// </summary>
public sealed record ApplicationConfigBackupResult(bool Succeeded, string? Message);


/// <summary>
/// Yazılımların tenant-scoped ayar/config paketlerini Depolama Sunucusu üzerine
/// istemci API anahtarı türevli anahtarla şifreleyerek yedekler.
/// </summary>
public sealed partial class ApplicationConfigCloudBackupService
{
    /// <summary>
    /// Passed unchanged to both Encrypt and Decrypt, so an upload and a download of one snapshot
    /// use the same purpose.
    /// </summary>
    private const string SnapshotPurpose = "ApplicationConfigSnapshot.v1";
    /// <summary>
    /// These two constants end every object key, so each application has one object per key, and a
    /// new upload overwrites the previous snapshot.
    /// </summary>
    private const string ConfigSegment = "_config";
    private const string ConfigFileName = "backup-settings.enc";

    /// <summary>
    /// Web defaults are used for both serializing and deserializing, so downloads read property
    /// names the same way uploads wrote them.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Serialization happens before UploadRawAsync's try block, so a serialization error is thrown
    /// instead of becoming a failed result.
    /// </summary>
    public Task<ApplicationConfigBackupResult> UploadAsync<TConfig>(
        ActivationLicenseClaims claims,
        string applicationSegment,
        string clientApiKey,
        TConfig configuration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(configuration, SerializerOptions);
        return UploadRawAsync(claims, applicationSegment, clientApiKey, plaintext, cancellationToken);
    }

    public async Task<ApplicationConfigBackupResult> UploadRawAsync(
        ActivationLicenseClaims claims,
        string applicationSegment,
        string clientApiKey,
        byte[] plaintext,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationSegment);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientApiKey);
        ArgumentNullException.ThrowIfNull(plaintext);

        // When the claims are not eligible, the call fails without contacting storage.
        if (!IsEligible(claims))
            return new ApplicationConfigBackupResult(false,
                "Bu abonelikte henüz bir Depolama Sunucusu atanmamış.");

        try
        {
            var encrypted = TenantScopedCloudEnvelope.Encrypt(
                SnapshotPurpose, clientApiKey, claims.TenantId, plaintext);

            // A new client is created for every call and disposed when the method returns.
            using var client = CreateClient(claims);
            using var stream = new MemoryStream(encrypted, writable: false);
            var objectKey = BuildObjectKey(applicationSegment, claims);
            // AutoCloseStream is false because the using declaration above already owns disposal
            // of the memory stream.
            var response = await client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = claims.StorageServerBucketName!,
                Key = objectKey,
                InputStream = stream,
                AutoCloseStream = false
            }, cancellationToken).ConfigureAwait(false);

            // Only 200 and 201 count as success; any other code is reported in the message.
            return response.HttpStatusCode is HttpStatusCode.OK or HttpStatusCode.Created
                ? new ApplicationConfigBackupResult(true, null)
                : new ApplicationConfigBackupResult(false,
                    $"Beklenmeyen durum kodu: {response.HttpStatusCode}");
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, becomes a failed result instead of
            // propagating.
            return new ApplicationConfigBackupResult(false, ex.Message);
        }
    }

    public async Task<bool> HasSnapshotAsync(
        ActivationLicenseClaims claims,
        string applicationSegment,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationSegment);
        if (!IsEligible(claims))
            return false;

        try
        {
            using var client = CreateClient(claims);
            // When TenantMachineId is null, this key already lacks the machine part, so the
            // HasValue check below skips a second identical request.
            if (await ObjectExistsAsync(client, claims.StorageServerBucketName!,
                    BuildObjectKey(applicationSegment, claims, includeClientSegment: true), cancellationToken)
                .ConfigureAwait(false))
            {
                return true;
            }

            return claims.TenantMachineId.HasValue
                && await ObjectExistsAsync(client, claims.StorageServerBucketName!,
                        BuildObjectKey(applicationSegment, claims, includeClientSegment: false), cancellationToken)
                    .ConfigureAwait(false);
        }
        catch
        {
            // Any error, including non-404 storage errors and cancellation, is reported as "no
            // snapshot".
            return false;
        }
    }

    public async Task<TConfig?> DownloadAsync<TConfig>(
        ActivationLicenseClaims claims,
        string applicationSegment,
        string clientApiKey,
        CancellationToken cancellationToken = default)
        where TConfig : class
    {
        // Returns null when no snapshot is found; JSON deserialization errors are not caught here.
        var plaintext = await DownloadRawAsync(claims, applicationSegment, clientApiKey, cancellationToken)
            .ConfigureAwait(false);
        return plaintext is null
            ? null
            : JsonSerializer.Deserialize<TConfig>(plaintext, SerializerOptions);
    }

    public async Task<byte[]?> DownloadRawAsync(
        ActivationLicenseClaims claims,
        string applicationSegment,
        string clientApiKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationSegment);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientApiKey);

        if (!IsEligible(claims)) return null;

        try
        {
            using var client = CreateClient(claims);
            var encrypted = await TryGetObjectBytesAsync(client, claims.StorageServerBucketName!,
                    BuildObjectKey(applicationSegment, claims, includeClientSegment: true), cancellationToken)
                .ConfigureAwait(false);

            // This is the same fallback as in HasSnapshotAsync, from the machine-specific key to
            // the subscription-wide one.
            if (encrypted is null && claims.TenantMachineId.HasValue)
            {
                encrypted = await TryGetObjectBytesAsync(client, claims.StorageServerBucketName!,
                        BuildObjectKey(applicationSegment, claims, includeClientSegment: false), cancellationToken)
                    .ConfigureAwait(false);
            }

            // Decryption runs inside the try block, so a decryption failure also returns null.
            return encrypted is null
                ? null
                : TenantScopedCloudEnvelope.Decrypt(SnapshotPurpose, clientApiKey, claims.TenantId, encrypted);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Example: tenant T, subscription S, machine M and segment "crm" give
    /// "tenants/T/subscriptions/S/clients/M/apps/crm/_config/backup-settings.enc". With no machine
    /// id, or with includeClientSegment false, the "clients/M/" part is dropped.
    /// </summary>
    private static string BuildObjectKey(
        string applicationSegment,
        ActivationLicenseClaims claims,
        bool includeClientSegment = true)
    {
        var clientSegment = includeClientSegment && claims.TenantMachineId is { } clientId
            ? $"clients/{clientId}/"
            : string.Empty;

        return
            $"tenants/{claims.TenantId}/subscriptions/{claims.SubscriptionId}/" +
            $"{clientSegment}apps/{applicationSegment}/{ConfigSegment}/{ConfigFileName}";
    }

    /// <summary>
    /// Path-style addressing puts the bucket in the URL path rather than the host name. HTTP is
    /// used only when StorageServerUseSsl is explicitly false; a null value means HTTPS.
    /// </summary>
    private static AmazonS3Client CreateClient(ActivationLicenseClaims claims)
    {
        var config = new AmazonS3Config
        {
            ServiceURL = claims.StorageServerEndpoint!,
            ForcePathStyle = true,
            UseHttp = !(claims.StorageServerUseSsl ?? true)
        };

        return new AmazonS3Client(
            new BasicAWSCredentials(
                claims.StorageServerAccessKey!,
                claims.StorageServerSecretKey!),
            config);
    }

    /// <summary>
    /// Issues a metadata request. Only a 404 maps to false; other storage errors propagate to the
    /// caller's catch.
    /// </summary>
    private static async Task<bool> ObjectExistsAsync(
        AmazonS3Client client,
        string bucketName,
        string objectKey,
        CancellationToken cancellationToken)
    {
        try
        {
            await client.GetObjectMetadataAsync(bucketName, objectKey, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    /// <summary>
    /// Buffers the whole object body in memory. A 404 yields null, and any other storage error
    /// propagates to the caller.
    /// </summary>
    private static async Task<byte[]?> TryGetObjectBytesAsync(
        AmazonS3Client client,
        string bucketName,
        string objectKey,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.GetObjectAsync(bucketName, objectKey, cancellationToken)
                .ConfigureAwait(false);
            using var memory = new MemoryStream();
            await response.ResponseStream.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
            return memory.ToArray();
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }
}
