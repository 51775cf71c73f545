/*
 * Settings for one storage target. Provider chooses the kind, and one settings block per provider
 * family is always created, whatever Provider holds. Key layout and transfer settings sit beside
 * these blocks. StorageTargetDefaultsOptions.GetTransferDefaults picks the provider-specific
 * transfer entry if there is one, otherwise the general Transfer, and always returns a copy so
 * that the shared defaults are never changed by a caller.
 */
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Shared.Configuration;

public sealed class StorageTargetOptions
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    public StorageProviderKind Provider { get; set; }

    /// <summary>
    /// Each of the five provider blocks starts as an empty instance, so none is null even when
    /// Provider points elsewhere.
    /// </summary>
    public LocalFileSystemTargetOptions LocalFileSystem { get; set; } = new();

    public NetworkShareTargetOptions NetworkShare { get; set; } = new();

    public S3CompatibleTargetOptions S3Compatible { get; set; } = new();

    public AzureBlobTargetOptions AzureBlobStorage { get; set; } = new();

    public CloudDriveTargetOptions CloudDrive { get; set; } = new();

    /// <summary>Object Lock mode for S3 targets, write protection for local and network targets.</summary>
    public StorageImmutabilityMode ImmutabilityMode { get; set; }

    /// <summary>
    /// Null means the target sets no retention of its own.
    /// </summary>
    public int? RetentionDays { get; set; }

    public ObjectKeyOptions ObjectKey { get; set; } = new();

    public bool UseGeneralTransferSettings { get; set; } = true;

    public TransferOptions Transfer { get; set; } = new();

    /// <summary>Set from the provisioning file; such a target is not edited by hand.</summary>
    public bool IsProvisioningManaged { get; set; }

    /// <summary>The "Platform Depolama" target kept in step with the activation licence; it cannot be deleted.</summary>
    public bool IsPlatformManaged { get; set; }
}

public sealed class LocalFileSystemTargetOptions
{
    public string DirectoryPath { get; set; } = string.Empty;
}

public sealed class NetworkShareTargetOptions
{
    public string SharePath { get; set; } = string.Empty;

    public string? UserName { get; set; }

    public string? Password { get; set; }

    public string? Domain { get; set; }
}

public sealed class S3CompatibleTargetOptions
{
    /// <summary>
    /// The defaults address the public Amazon S3 endpoint in us-east-1, so a target for another
    /// S3-compatible service must set ServiceUrl, and usually Region, itself.
    /// </summary>
    public string ServiceUrl { get; set; } = "https://s3.amazonaws.com";

    public string Region { get; set; } = "us-east-1";

    public string BucketName { get; set; } = string.Empty;

    public string Prefix { get; set; } = string.Empty;

    public string AccessKeyId { get; set; } = string.Empty;

    public string SecretAccessKey { get; set; } = string.Empty;

    public bool UseSsl { get; set; } = true;

    public bool ForcePathStyle { get; set; }
}

public sealed class AzureBlobTargetOptions
{
    public string AccountName { get; set; } = string.Empty;

    public string? AccountKey { get; set; }

    public string ContainerName { get; set; } = string.Empty;

    public string BlobPrefix { get; set; } = string.Empty;
}

public sealed class CloudDriveTargetOptions
{
    public string RootFolderId { get; set; } = string.Empty;

    public string FolderPath { get; set; } = string.Empty;

    public string? AccountLabel { get; set; }

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    public string? TenantId { get; set; }

    public string? RefreshToken { get; set; }

    public DateTimeOffset? TokenExpiresAtUtc { get; set; }
}

/// <summary>
/// Object key layout: the template takes {runId}, {yyyy}, {MM} and {dd}; an optional tenant
/// partition and application segment are put in front of it.
/// </summary>
public sealed class ObjectKeyOptions
{
    /// <summary>
    /// The default groups keys into year, month and day folders and puts the run id last.
    /// </summary>
    public string Template { get; set; } = "{yyyy}/{MM}/{dd}/{runId}";

    public bool UseTenantPartition { get; set; }

    public string TenantId { get; set; } = string.Empty;

    public string ApplicationSegment { get; set; } = string.Empty;
}

public sealed class TransferOptions
{
    public int MaxParallelism { get; set; } = 4;

    public int MultipartSizeMegabytes { get; set; } = 8;

    public int RetryCount { get; set; } = 3;

    public int RetryDelaySeconds { get; set; } = 2;

    public int TimeoutSeconds { get; set; } = 300;

    public bool UseChunkedUpload { get; set; } = true;

    /// <summary>
    /// MemberwiseClone gives a fully independent copy because every property is an int or a bool;
    /// adding a reference-type property would make copies share it.
    /// </summary>
    public TransferOptions Clone() => (TransferOptions)MemberwiseClone();
}

public sealed class StorageTargetDefaultsOptions
{
    public TransferOptions Transfer { get; set; } = new();

    /// <summary>Per-provider transfer settings that replace <see cref="Transfer"/> for that provider.</summary>
    public Dictionary<StorageProviderKind, TransferOptions> ProviderTransfers { get; set; } = new();

    /// <summary>
    /// Returns a copy so the caller can adjust it without touching the shared defaults. For
    /// example, if ProviderTransfers holds only AzureBlob with MaxParallelism 2, asking for
    /// AzureBlob gives a copy with 2, and asking for OneDrive gives a copy of Transfer with 4.
    /// </summary>
    public TransferOptions GetTransferDefaults(StorageProviderKind provider)
        => (ProviderTransfers.TryGetValue(provider, out var specific) ? specific : Transfer).Clone();
}
