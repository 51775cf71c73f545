/*
 * Stores backup objects in S3-compatible buckets through AWSSDK.S3, building a new AmazonS3Client
 * for each operation from the target's credentials, endpoint and transfer settings. FullKey puts
 * the target prefix on each key, and the client's timeout and retry count follow the transfer
 * options. Uploads go through TransferUtility, which switches to multipart above a size threshold
 * and can attach an Object Lock mode and retain-until date.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Infrastructure.Storage;

/// <summary>
/// Every S3-compatible target (Backblaze B2, Huawei OBS, generic S3) through AWSSDK.S3: service
/// URL, region, path style, SSL, key prefix, multipart parts of the transfer settings, and
/// Object Lock (governance or compliance for the retention days) where immutability is chosen.
/// </summary>
public sealed class S3CompatibleStorageProvider : IStorageProvider
{
    private const string AwsDefaultServiceUrl = "https://s3.amazonaws.com";

    public IReadOnlyCollection<StorageProviderKind> SupportedKinds { get; } =
        [StorageProviderKind.BackblazeB2, StorageProviderKind.HuaweiObs, StorageProviderKind.GenericS3Compatible];

    public async Task TestAsync(StorageTargetOptions target, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(target);
        var bucket = target.S3Compatible.BucketName;
        // A list call with MaxKeys 1 under the prefix checks credentials, endpoint and bucket
        // without reading any data.
        await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket, Prefix = FullKey(target, string.Empty), MaxKeys = 1 }, cancellationToken).ConfigureAwait(false);
        if (target.ImmutabilityMode != StorageImmutabilityMode.None)
        {
            var lockConfiguration = await client.GetObjectLockConfigurationAsync(new GetObjectLockConfigurationRequest { BucketName = bucket }, cancellationToken).ConfigureAwait(false);
            // When immutability is chosen, a bucket with no lock configuration, or one not
            // enabled, fails the test.
            if (lockConfiguration.ObjectLockConfiguration?.ObjectLockEnabled != ObjectLockEnabled.Enabled)
            {
                throw new InvalidOperationException($"'{bucket}' bucket'ında Object Lock etkin değil; değişmezlik modu kullanılamaz.");
            }
        }
    }

    public async Task UploadAsync(StorageTargetOptions target, string objectKey, string sourceFilePath, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(target);
        var transfer = target.Transfer;
        // The configured part size is raised to at least 5 MiB: a setting of 0 or 3 gives 5 MiB,
        // and 16 gives 16 MiB.
        var partSize = Math.Max(5, transfer.MultipartSizeMegabytes) * 1024L * 1024;
        // Without chunked upload the file goes in one request up to the provider's single-put limit.
        var singlePutLimit = transfer.UseChunkedUpload ? partSize : 5L * 1024 * 1024 * 1024;
        var request = new TransferUtilityUploadRequest
        {
            BucketName = target.S3Compatible.BucketName,
            Key = FullKey(target, objectKey),
            FilePath = sourceFilePath,
            PartSize = Math.Max(partSize, (new FileInfo(sourceFilePath).Length / 10000) + 1),
        };
        if (target.ImmutabilityMode != StorageImmutabilityMode.None && target.RetentionDays is > 0)
        {
            // Compliance maps to a compliance lock, and every other non-None mode maps to
            // governance. The retain-until date counts from upload time; without positive
            // retention days, no lock fields are sent.
            request.ObjectLockMode = target.ImmutabilityMode == StorageImmutabilityMode.Compliance ? ObjectLockMode.Compliance : ObjectLockMode.Governance;
            request.ObjectLockRetainUntilDate = DateTime.UtcNow.AddDays(target.RetentionDays.Value);
        }

        // Files below MinSizeBeforePartUpload go in one request. ConcurrentServiceRequests caps
        // parallel part uploads at MaxParallelism, with a minimum of 1.
        using var utility = new TransferUtility(client, new TransferUtilityConfig { ConcurrentServiceRequests = Math.Max(1, transfer.MaxParallelism), MinSizeBeforePartUpload = singlePutLimit });
        await utility.UploadAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task DownloadAsync(StorageTargetOptions target, string objectKey, string destinationFilePath, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(target);
        // GetFullPath gives even a bare file name a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationFilePath))!);
        using var response = await client.GetObjectAsync(target.S3Compatible.BucketName, FullKey(target, objectKey), cancellationToken).ConfigureAwait(false);
        await using var output = File.Create(destinationFilePath);
        await response.ResponseStream.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(target);
        await client.DeleteObjectAsync(target.S3Compatible.BucketName, FullKey(target, objectKey), cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> ExistsAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(target);
        try
        {
            // The metadata call reads only headers; a 404 means the object is missing, and other
            // errors propagate.
            await client.GetObjectMetadataAsync(target.S3Compatible.BucketName, FullKey(target, objectKey), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (AmazonS3Exception exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    /// <summary>The target's prefix, then the engine's object key.</summary>
    internal static string FullKey(StorageTargetOptions target, string objectKey)
    {
        // Backslashes become slashes and slashes are trimmed: prefix "/bk\x/" with key "\a/b"
        // gives "bk/x/a/b". An empty prefix leaves the key unchanged, and an empty key gives
        // "bk/x/", so listings stay inside the prefix folder.
        var prefix = target.S3Compatible.Prefix.Replace('\\', '/').Trim('/');
        var key = objectKey.Replace('\\', '/').TrimStart('/');
        return prefix.Length == 0 ? key : key.Length == 0 ? prefix + "/" : $"{prefix}/{key}";
    }

    private static AmazonS3Client CreateClient(StorageTargetOptions target)
    {
        var options = target.S3Compatible;
        // Bucket, access key and secret must be non-blank; the keys are trimmed before use.
        if (string.IsNullOrWhiteSpace(options.BucketName) || string.IsNullOrWhiteSpace(options.AccessKeyId) || string.IsNullOrWhiteSpace(options.SecretAccessKey))
        {
            throw new InvalidOperationException("S3 hedefi için bucket adı, access key ve secret key zorunludur.");
        }

        var transfer = target.Transfer;
        var immutable = target.ImmutabilityMode != StorageImmutabilityMode.None;
        var config = new AmazonS3Config
        {
            ServiceURL = ServiceUrl(target),
            AuthenticationRegion = string.IsNullOrWhiteSpace(options.Region) ? null : options.Region.Trim(),
            ForcePathStyle = options.ForcePathStyle,
            UseHttp = !options.UseSsl,
            Timeout = TimeSpan.FromSeconds(transfer.TimeoutSeconds > 0 ? transfer.TimeoutSeconds : 300),
            MaxErrorRetry = Math.Max(0, transfer.RetryCount),
            // Many S3-compatible services reject the SDK's default checksums; Object Lock needs them.
            RequestChecksumCalculation = immutable ? RequestChecksumCalculation.WHEN_SUPPORTED : RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
        };
        return new AmazonS3Client(new BasicAWSCredentials(options.AccessKeyId.Trim(), options.SecretAccessKey.Trim()), config);
    }

    /// <summary>The entered URL (scheme from the SSL setting when it has none); B2 and OBS left on the AWS default get their own region endpoint.</summary>
    private static string ServiceUrl(StorageTargetOptions target)
    {
        var options = target.S3Compatible;
        var url = options.ServiceUrl?.Trim() ?? string.Empty;
        // A blank URL, or one equal to the AWS default apart from case and a trailing slash, is
        // replaced. The BackblazeB2 and HuaweiObs kinds get a host built from their region, and
        // other kinds keep the AWS default.
        if (url.Length == 0 || string.Equals(url.TrimEnd('/'), AwsDefaultServiceUrl, StringComparison.OrdinalIgnoreCase))
        {
            url = target.Provider switch
            {
                StorageProviderKind.BackblazeB2 => $"s3.{options.Region}.backblazeb2.com",
                StorageProviderKind.HuaweiObs => $"obs.{options.Region}.myhuaweicloud.com",
                _ => url.Length == 0 ? AwsDefaultServiceUrl : url,
            };
        }

        return url.Contains("://", StringComparison.Ordinal) ? url : (options.UseSsl ? "https://" : "http://") + url;
    }
}
