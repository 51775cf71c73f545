using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Infrastructure.Storage;

/// <summary>
/// Azure Blob Storage with the account key: blobs under the target's prefix, block uploads in
/// parts of the transfer settings, and a blob immutability policy (unlocked for governance,
/// locked for compliance) for the retention days where immutability is chosen.
/// </summary>
public sealed class AzureBlobStorageProvider : IStorageProvider
{
    public IReadOnlyCollection<StorageProviderKind> SupportedKinds { get; } = [StorageProviderKind.AzureBlob];

    public async Task TestAsync(StorageTargetOptions target, CancellationToken cancellationToken = default)
        => await CreateContainer(target).GetPropertiesAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

    public async Task UploadAsync(StorageTargetOptions target, string objectKey, string sourceFilePath, CancellationToken cancellationToken = default)
    {
        var transfer = target.Transfer;
        var partBytes = Math.Max(1, transfer.MultipartSizeMegabytes) * 1024L * 1024;
        var options = new BlobUploadOptions
        {
            TransferOptions = new StorageTransferOptions
            {
                MaximumConcurrency = Math.Max(1, transfer.MaxParallelism),
                MaximumTransferSize = transfer.UseChunkedUpload ? partBytes : null,
                InitialTransferSize = transfer.UseChunkedUpload ? partBytes : 5000L * 1024 * 1024,
            },
        };
        if (target.ImmutabilityMode != StorageImmutabilityMode.None && target.RetentionDays is > 0)
        {
            options.ImmutabilityPolicy = new BlobImmutabilityPolicy
            {
                ExpiresOn = DateTimeOffset.UtcNow.AddDays(target.RetentionDays.Value),
                PolicyMode = target.ImmutabilityMode == StorageImmutabilityMode.Compliance ? BlobImmutabilityPolicyMode.Locked : BlobImmutabilityPolicyMode.Unlocked,
            };
        }

        await Blob(target, objectKey).UploadAsync(sourceFilePath, options, cancellationToken).ConfigureAwait(false);
    }

    public async Task DownloadAsync(StorageTargetOptions target, string objectKey, string destinationFilePath, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationFilePath))!);
        await Blob(target, objectKey).DownloadToAsync(destinationFilePath, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
        => await Blob(target, objectKey).DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots, cancellationToken: cancellationToken).ConfigureAwait(false);

    public async Task<bool> ExistsAsync(StorageTargetOptions target, string objectKey, CancellationToken cancellationToken = default)
    {
        Response<bool> exists = await Blob(target, objectKey).ExistsAsync(cancellationToken).ConfigureAwait(false);
        return exists.Value;
    }

    private static BlobClient Blob(StorageTargetOptions target, string objectKey)
    {
        var prefix = target.AzureBlobStorage.BlobPrefix.Replace('\\', '/').Trim('/');
        var key = objectKey.Replace('\\', '/').TrimStart('/');
        return CreateContainer(target).GetBlobClient(prefix.Length == 0 ? key : $"{prefix}/{key}");
    }

    private static BlobContainerClient CreateContainer(StorageTargetOptions target)
    {
        var azure = target.AzureBlobStorage;
        if (string.IsNullOrWhiteSpace(azure.AccountName) || string.IsNullOrWhiteSpace(azure.AccountKey) || string.IsNullOrWhiteSpace(azure.ContainerName))
        {
            throw new InvalidOperationException("Azure hedefi için hesap adı, hesap anahtarı ve container adı zorunludur.");
        }

        var transfer = target.Transfer;
        var options = new BlobClientOptions();
        options.Retry.MaxRetries = Math.Max(0, transfer.RetryCount);
        options.Retry.Delay = TimeSpan.FromSeconds(Math.Max(1, transfer.RetryDelaySeconds));
        options.Retry.NetworkTimeout = TimeSpan.FromSeconds(transfer.TimeoutSeconds > 0 ? transfer.TimeoutSeconds : 300);
        var account = azure.AccountName.Trim();
        return new BlobContainerClient(
            new Uri($"https://{account}.blob.core.windows.net/{azure.ContainerName.Trim()}"),
            new StorageSharedKeyCredential(account, azure.AccountKey.Trim()),
            options);
    }
}
