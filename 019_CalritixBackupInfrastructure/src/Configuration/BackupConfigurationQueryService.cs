/*
 * Turns the stored backup configuration into read models for the editors. Each method loads a
 * fresh copy from the store: the snapshot gives summaries of all jobs, sources and targets plus
 * the defaults, and the detail methods return one item or null when the id is unknown. The shared
 * SameId helper does the case-insensitive id comparison, and the command service uses it as well.
 * The job summary works out whether the job can run from the enabled state of the items it
 * references.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Databases;
using Calritix.Backup.Shared.Storage;

namespace Calritix.Backup.Infrastructure.Configuration;

public sealed class BackupConfigurationQueryService : IBackupConfigurationQueryService
{
    private readonly IBackupConfigurationStore store;

    public BackupConfigurationQueryService(IBackupConfigurationStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// Every call reads the store again, so two calls can see different data if a command saves in
    /// between.
    /// </summary>
    public async Task<BackupConfigurationSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var configuration = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        return new BackupConfigurationSnapshot(
            configuration.Jobs.Select(job => ToSummary(job, configuration)).ToList(),
            configuration.DatabaseSources.Select(source => new DatabaseSourceSummary(
                source.Id,
                source.Name,
                source.IsEnabled,
                source.Provider,
                source.Connection.Port is { } port ? $"{source.Connection.Host}:{port}" : source.Connection.Host,
                source.Connection.DatabaseNames.ToList())).ToList(),
            configuration.FileSystemSources.Select(source => new FileSourceSummary(
                source.Id,
                source.Name,
                source.IsEnabled,
                source.IncludePaths.Count,
                source.ExcludePatterns.Count,
                source.Compress,
                source.Encrypt)).ToList(),
            configuration.StorageTargets.Select(target => new StorageTargetSummary(
                target.Id,
                target.Name,
                target.IsEnabled,
                target.Provider,
                DescribeLocation(target),
                target.ImmutabilityMode != StorageImmutabilityMode.None,
                target.Transfer.MaxParallelism,
                target.IsProvisioningManaged,
                target.IsPlatformManaged)).ToList(),
            configuration.JobDefaults,
            configuration.FileSourceDefaults,
            configuration.StorageTargetDefaults);
    }

    /// <summary>
    /// Unlike the command service, an unknown id gives null here instead of an exception.
    /// </summary>
    public async Task<BackupJobDetail?> GetBackupJobAsync(string id, CancellationToken cancellationToken = default)
    {
        var configuration = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        var job = configuration.Jobs.FirstOrDefault(item => SameId(item.Id, id));
        return job is null
            ? null
            : new BackupJobDetail(
                job.Id,
                job.Name,
                job.IsEnabled,
                job.ScheduleKind,
                job.CronExpression,
                job.TimeZoneId,
                job.MaxConcurrentRuns,
                job.MaxParallelism,
                job.EndDate,
                job.RetentionDays,
                job.DatabaseSourceIds.ToList(),
                job.FileSystemSourceIds.ToList(),
                job.StorageTargetIds.ToList(),
                job.RansomwareProtection,
                job.FileBackupMode,
                job.FullBackupIntervalRuns);
    }

    public async Task<DatabaseSourceDetail?> GetDatabaseSourceAsync(string id, CancellationToken cancellationToken = default)
    {
        var configuration = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        var source = configuration.DatabaseSources.FirstOrDefault(item => SameId(item.Id, id));
        if (source is null)
        {
            // Returns null for an unknown id. The password is returned as stored so the editor can
            // show it.
            return null;
        }

        var connection = source.Connection;
        return new DatabaseSourceDetail(
            source.Id,
            source.Name,
            source.IsEnabled,
            source.Provider,
            connection.Host,
            connection.Port,
            connection.DatabaseNames.ToList(),
            connection.UserName,
            connection.Password,
            connection.UseIntegratedSecurity,
            connection.EncryptConnection,
            connection.TrustServerCertificate,
            source.BackupCommandTimeoutSeconds,
            source.SharedBackupPath,
            source.Compress,
            source.Encrypt);
    }

    public async Task<FileSourceDetail?> GetFileSourceAsync(string id, CancellationToken cancellationToken = default)
    {
        var configuration = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        var source = configuration.FileSystemSources.FirstOrDefault(item => SameId(item.Id, id));
        return source is null
            ? null
            : new FileSourceDetail(
                source.Id,
                source.Name,
                source.IsEnabled,
                source.IncludePaths.ToList(),
                source.ExcludePatterns.ToList(),
                source.FollowSymlinks,
                source.PreserveEmptyDirectories,
                source.Compress,
                source.Encrypt);
    }

    /// <summary>
    /// Secrets are returned as stored. Null share credentials become empty strings here, and the
    /// command service turns blanks back into null on save.
    /// </summary>
    public async Task<StorageTargetDetail?> GetStorageTargetAsync(string id, CancellationToken cancellationToken = default)
    {
        var configuration = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        var target = configuration.StorageTargets.FirstOrDefault(item => SameId(item.Id, id));
        if (target is null)
        {
            return null;
        }

        var share = target.NetworkShare;
        var s3 = target.S3Compatible;
        var azure = target.AzureBlobStorage;
        var cloud = target.CloudDrive;
        var transfer = target.Transfer;
        return new StorageTargetDetail(
            target.Id,
            target.Name,
            target.IsEnabled,
            target.Provider,
            target.LocalFileSystem.DirectoryPath,
            share.SharePath,
            share.UserName ?? string.Empty,
            share.Password ?? string.Empty,
            share.Domain ?? string.Empty,
            s3.ServiceUrl,
            s3.Region,
            s3.BucketName,
            s3.Prefix,
            s3.AccessKeyId,
            s3.SecretAccessKey,
            s3.UseSsl,
            s3.ForcePathStyle,
            transfer.MaxParallelism,
            target.ImmutabilityMode,
            target.RetentionDays,
            azure.AccountName,
            azure.AccountKey,
            azure.ContainerName,
            azure.BlobPrefix,
            cloud.RootFolderId,
            cloud.FolderPath,
            cloud.AccountLabel,
            cloud.ClientId,
            cloud.ClientSecret,
            cloud.TenantId,
            cloud.RefreshToken,
            cloud.TokenExpiresAtUtc,
            target.UseGeneralTransferSettings,
            transfer.MultipartSizeMegabytes,
            transfer.RetryCount,
            transfer.RetryDelaySeconds,
            transfer.TimeoutSeconds,
            transfer.UseChunkedUpload,
            target.ObjectKey.Template,
            target.ObjectKey.UseTenantPartition,
            target.ObjectKey.TenantId,
            target.ObjectKey.ApplicationSegment,
            target.IsProvisioningManaged,
            target.IsPlatformManaged);
    }

    /// <summary>
    /// Compares ids with ordinal rules and ignores case, so "ABC" matches "abc". A null right side
    /// matches only a null left side.
    /// </summary>
    internal static bool SameId(string left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A job can run when it is enabled and has at least one enabled source and one enabled
    /// target; ids of deleted items are not counted.
    /// </summary>
    private static BackupJobSummary ToSummary(BackupJobOptions job, BackupConfiguration configuration)
    {
        // The filter runs over the configuration's items, so a job that lists the same id twice,
        // such as "a" and "A", still counts that source once.
        var databaseSources = configuration.DatabaseSources.Where(source => job.DatabaseSourceIds.Any(id => SameId(source.Id, id))).ToList();
        var fileSources = configuration.FileSystemSources.Where(source => job.FileSystemSourceIds.Any(id => SameId(source.Id, id))).ToList();
        var targets = configuration.StorageTargets.Where(target => job.StorageTargetIds.Any(id => SameId(target.Id, id))).ToList();
        // One enabled source of either kind is enough.
        var hasActiveSource = databaseSources.Any(source => source.IsEnabled) || fileSources.Any(source => source.IsEnabled);
        var hasActiveTarget = targets.Any(target => target.IsEnabled);
        return new BackupJobSummary(
            job.Id,
            job.Name,
            job.IsEnabled,
            job.ScheduleKind,
            job.CronExpression,
            databaseSources.Count,
            fileSources.Count,
            targets.Count,
            job.IsEnabled && hasActiveSource && hasActiveTarget,
            databaseSources.Any(source => !source.IsEnabled) || fileSources.Any(source => !source.IsEnabled),
            targets.Any(target => !target.IsEnabled));
    }

    /// <summary>
    /// Any provider kind not listed falls to the S3 arm and is shown as bucket/prefix. For cloud
    /// drives, a label "Work" with the path "/Backups" gives "Work: /Backups".
    /// </summary>
    private static string DescribeLocation(StorageTargetOptions target) => target.Provider switch
    {
        StorageProviderKind.LocalFileSystem => target.LocalFileSystem.DirectoryPath,
        StorageProviderKind.NetworkShareSmb => target.NetworkShare.SharePath,
        StorageProviderKind.AzureBlob => JoinSegments(target.AzureBlobStorage.AccountName, target.AzureBlobStorage.ContainerName, target.AzureBlobStorage.BlobPrefix),
        StorageProviderKind.OneDrive or StorageProviderKind.OneDriveBusiness or StorageProviderKind.GoogleDrive =>
            string.IsNullOrWhiteSpace(target.CloudDrive.AccountLabel)
                ? target.CloudDrive.FolderPath
                : $"{target.CloudDrive.AccountLabel}: {target.CloudDrive.FolderPath}",
        _ => JoinSegments(target.S3Compatible.BucketName, target.S3Compatible.Prefix),
    };

    /// <summary>
    /// Drops blank segments, trims slashes from both ends of the rest, and joins them with '/'. For
    /// example, ("acct", "/data/", "") gives "acct/data".
    /// </summary>
    private static string JoinSegments(params string[] segments)
        => string.Join('/', segments.Where(segment => !string.IsNullOrWhiteSpace(segment)).Select(segment => segment.Trim('/')));
}
