/*
 * Applies create, update, delete and enable/disable commands to backup jobs, database sources,
 * file sources and storage targets. Every command passes a change delegate to UpdateAsync. Under
 * one lock, UpdateAsync loads the whole configuration from the store, lets the delegate validate
 * and edit it, and saves it back. If the delegate throws, nothing is saved. The static helpers
 * share the rules: a blank id creates an item, ids and names compare case-insensitively, names are
 * unique per kind, referenced ids must exist, and items still used by a job cannot be deleted. The
 * lookup helper SameId comes from the query service.
 */
using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Databases;
using Calritix.Backup.Shared.Scheduling;
using static Calritix.Backup.Infrastructure.Configuration.BackupConfigurationQueryService;

namespace Calritix.Backup.Infrastructure.Configuration;

/// <summary>
/// Each command loads the configuration, changes one item and saves it back. A broken rule throws
/// <see cref="InvalidOperationException"/> whose message the editors show as is.
/// </summary>
public sealed class BackupConfigurationCommandService : IBackupConfigurationCommandService
{
    private readonly IBackupConfigurationStore store;
    /// <summary>
    /// Serializes whole load-change-save cycles on this instance. The store's own lock covers a
    /// single load or save, so without this gate two concurrent commands could each load, and the
    /// second save would drop the first command's change.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public BackupConfigurationCommandService(IBackupConfigurationStore store)
    {
        this.store = store;
    }

    public Task<string> SaveBackupJobAsync(SaveBackupJobRequest request, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration =>
        {
            // For a new job, the fresh item is added to the list before the checks below. If a
            // check throws, the save is skipped, so the half-made job is never written.
            var job = FindOrCreate(configuration.Jobs, request.Id, item => item.Id, "Yedekleme işi", newId => new BackupJobOptions { Id = newId });
            // Passing the job's own id excludes it from the clash check, so renaming a job to a
            // different casing of its own name passes.
            var name = RequireUniqueName(request.Name, job.Id, configuration.Jobs, item => item.Id, item => item.Name, "yedekleme işi");
            // The stored ids replace the ones the request sent. Duplicates collapse, and an empty
            // or null list is accepted, which leaves the job with no sources of that kind.
            var databaseSourceIds = RequireExisting(request.DatabaseSourceIds, configuration.DatabaseSources.Select(item => item.Id), "Veritabanı kaynağı");
            var fileSourceIds = RequireExisting(request.FileSystemSourceIds, configuration.FileSystemSources.Select(item => item.Id), "Dosya kaynağı");
            var targetIds = RequireExisting(request.StorageTargetIds, configuration.StorageTargets.Select(item => item.Id), "Hedef");
            // Only the Cron kind requires an expression. For that kind, this check makes sure the
            // Trim below has a non-blank value.
            if (request.ScheduleKind == BackupScheduleKind.Cron && string.IsNullOrWhiteSpace(request.CronExpression))
            {
                throw new InvalidOperationException("Zamanlanmış iş için cron ifadesi zorunludur.");
            }

            try
            {
                // The call is used only to validate the id. A null id throws
                // ArgumentNullException, which is an ArgumentException, so it is also turned into
                // the message below.
                TimeZoneInfo.FindSystemTimeZoneById(request.TimeZoneId);
            }
            catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
            {
                throw new InvalidOperationException($"Saat dilimi bulunamadı: {request.TimeZoneId}", exception);
            }

            var defaults = configuration.JobDefaults;
            job.Name = name;
            job.IsEnabled = request.IsEnabled;
            job.ScheduleKind = request.ScheduleKind;
            job.CronExpression = request.ScheduleKind == BackupScheduleKind.Manual ? null : request.CronExpression!.Trim();
            job.TimeZoneId = request.TimeZoneId;
            // Zero or negative limits fall back to the job defaults. For example, a
            // MaxConcurrentRuns of 0 takes JobDefaults.MaxConcurrentRuns, while a 3 stays 3.
            job.MaxConcurrentRuns = request.MaxConcurrentRuns > 0 ? request.MaxConcurrentRuns : defaults.MaxConcurrentRuns;
            job.MaxParallelism = request.MaxParallelism > 0 ? request.MaxParallelism : defaults.MaxParallelism;
            job.EndDate = request.EndDate;
            job.RetentionDays = request.RetentionDays > 0 ? request.RetentionDays : defaults.RetentionDays;
            job.DatabaseSourceIds = databaseSourceIds;
            job.FileSystemSourceIds = fileSourceIds;
            job.StorageTargetIds = targetIds;
            job.RansomwareProtection = request.RansomwareProtection;
            job.FileBackupMode = request.FileBackupMode;
            // Values of zero or below become 1, the smallest interval the job can store here.
            job.FullBackupIntervalRuns = request.FullBackupIntervalRuns > 0 ? request.FullBackupIntervalRuns : 1;
            // The returned id is the existing id or the newly generated 32-digit hex id, which the
            // caller can use to open the saved item.
            return job.Id;
        }, cancellationToken);

    public Task DeleteBackupJobAsync(string id, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration =>
        {
            // Jobs are not referenced by other items, so a job is removed without a usage check.
            // The id is returned exactly as the caller passed it.
            configuration.Jobs.Remove(Find(configuration.Jobs, id, item => item.Id, "Yedekleme işi"));
            return id;
        }, cancellationToken);

    public Task SetBackupJobEnabledAsync(string id, bool isEnabled, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration => Find(configuration.Jobs, id, item => item.Id, "Yedekleme işi").IsEnabled = isEnabled, cancellationToken);

    public Task<string> SaveDatabaseSourceAsync(SaveDatabaseSourceRequest request, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration =>
        {
            var source = FindOrCreate(configuration.DatabaseSources, request.Id, item => item.Id, "Veritabanı kaynağı", newId => new DatabaseSourceOptions { Id = newId });
            source.Name = RequireUniqueName(request.Name, source.Id, configuration.DatabaseSources, item => item.Id, item => item.Name, "veritabanı kaynağı");
            source.IsEnabled = request.IsEnabled;
            source.Provider = request.Provider;
            // A timeout of zero or below is stored as 3600 seconds.
            source.BackupCommandTimeoutSeconds = request.BackupCommandTimeoutSeconds > 0 ? request.BackupCommandTimeoutSeconds : 3600;
            source.SharedBackupPath = string.IsNullOrWhiteSpace(request.SharedBackupPath) ? null : request.SharedBackupPath.Trim();
            source.Compress = request.Compress;
            source.Encrypt = request.Encrypt;
            // The connection is rebuilt as a whole. Unlike the storage target secrets, the
            // password is stored exactly as sent, null included.
            source.Connection = new DatabaseConnectionOptions
            {
                Host = request.Host.Trim(),
                Port = request.Port,
                UserName = request.UserName,
                Password = request.Password,
                UseIntegratedSecurity = request.UseIntegratedSecurity,
                EncryptConnection = request.EncryptConnection,
                TrustServerCertificate = request.TrustServerCertificate,
                DatabaseNames = CleanList(request.DatabaseNames),
            };
            return source.Id;
        }, cancellationToken);

    public Task DeleteDatabaseSourceAsync(string id, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration =>
        {
            var source = Find(configuration.DatabaseSources, id, item => item.Id, "Veritabanı kaynağı");
            EnsureUnused(configuration, job => job.DatabaseSourceIds, source.Id, "Veritabanı kaynağı");
            configuration.DatabaseSources.Remove(source);
            return id;
        }, cancellationToken);

    public Task SetDatabaseSourceEnabledAsync(string id, bool isEnabled, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration => Find(configuration.DatabaseSources, id, item => item.Id, "Veritabanı kaynağı").IsEnabled = isEnabled, cancellationToken);

    public Task<string> SaveFileSourceAsync(SaveFileSourceRequest request, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration =>
        {
            var includePaths = CleanList(request.IncludePaths);
            // The check runs on the cleaned list, so a request that contains only blank paths is
            // rejected too.
            if (includePaths.Count == 0)
            {
                throw new InvalidOperationException("En az bir klasör ya da dosya seçilmelidir.");
            }

            var source = FindOrCreate(configuration.FileSystemSources, request.Id, item => item.Id, "Dosya kaynağı", newId => new FileSystemSourceOptions { Id = newId });
            source.Name = RequireUniqueName(request.Name, source.Id, configuration.FileSystemSources, item => item.Id, item => item.Name, "dosya kaynağı");
            source.IsEnabled = request.IsEnabled;
            source.IncludePaths = includePaths;
            // Exclude patterns go through the same cleaning, but an empty list is allowed.
            source.ExcludePatterns = CleanList(request.ExcludePatterns);
            source.FollowSymlinks = request.FollowSymlinks;
            source.PreserveEmptyDirectories = request.PreserveEmptyDirectories;
            source.Compress = request.Compress;
            source.Encrypt = request.Encrypt;
            return source.Id;
        }, cancellationToken);

    public Task DeleteFileSourceAsync(string id, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration =>
        {
            var source = Find(configuration.FileSystemSources, id, item => item.Id, "Dosya kaynağı");
            EnsureUnused(configuration, job => job.FileSystemSourceIds, source.Id, "Dosya kaynağı");
            configuration.FileSystemSources.Remove(source);
            return id;
        }, cancellationToken);

    public Task SetFileSourceEnabledAsync(string id, bool isEnabled, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration => Find(configuration.FileSystemSources, id, item => item.Id, "Dosya kaynağı").IsEnabled = isEnabled, cancellationToken);

    /// <summary>
    /// Secrets sent as null (Azure key, client secret, refresh token) keep the stored value, so
    /// saving without a new sign-in keeps the linked account.
    /// </summary>
    public Task<string> SaveStorageTargetAsync(SaveStorageTargetRequest request, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration =>
        {
            var target = FindOrCreate(configuration.StorageTargets, request.Id, item => item.Id, "Hedef", newId => new StorageTargetOptions { Id = newId });
            target.Name = RequireUniqueName(request.Name, target.Id, configuration.StorageTargets, item => item.Id, item => item.Name, "hedef");
            target.IsEnabled = request.IsEnabled;
            target.Provider = request.Provider;
            // Settings for every provider kind are rebuilt on each save, whatever Provider is
            // chosen, so the fields of unused providers are overwritten with what the request
            // sent.
            target.LocalFileSystem = new LocalFileSystemTargetOptions { DirectoryPath = request.LocalDirectoryPath.Trim() };
            target.NetworkShare = new NetworkShareTargetOptions
            {
                SharePath = request.NetworkSharePath.Trim(),
                UserName = NullIfBlank(request.NetworkUserName),
                Password = NullIfBlank(request.NetworkPassword),
                Domain = NullIfBlank(request.NetworkDomain),
            };
            target.S3Compatible = new S3CompatibleTargetOptions
            {
                ServiceUrl = request.ServiceUrl.Trim(),
                Region = request.Region.Trim(),
                BucketName = request.BucketName.Trim(),
                Prefix = request.Prefix.Trim(),
                AccessKeyId = request.AccessKeyId.Trim(),
                SecretAccessKey = request.SecretAccessKey,
                UseSsl = request.UseSsl,
                ForcePathStyle = request.ForcePathStyle,
            };
            target.ImmutabilityMode = request.ImmutabilityMode;
            // The object-lock retention is stored in the target's RetentionDays.
            target.RetentionDays = request.ObjectLockRetentionDays;
            target.AzureBlobStorage = new AzureBlobTargetOptions
            {
                AccountName = request.AzureAccountName.Trim(),
                AccountKey = request.AzureAccountKey ?? target.AzureBlobStorage.AccountKey,
                ContainerName = request.AzureContainerName.Trim(),
                BlobPrefix = request.AzureBlobPrefix.Trim(),
            };
            // The old cloud settings are read before the object is replaced, because the
            // null-means-keep fallbacks below need them.
            var storedCloud = target.CloudDrive;
            target.CloudDrive = new CloudDriveTargetOptions
            {
                RootFolderId = request.CloudRootFolderId.Trim(),
                FolderPath = request.CloudFolderPath.Trim(),
                AccountLabel = request.CloudAccountLabel ?? storedCloud.AccountLabel,
                ClientId = request.CloudClientId,
                ClientSecret = request.CloudClientSecret ?? storedCloud.ClientSecret,
                TenantId = request.CloudTenantId,
                RefreshToken = request.CloudRefreshToken ?? storedCloud.RefreshToken,
                TokenExpiresAtUtc = request.CloudRefreshToken is null ? storedCloud.TokenExpiresAtUtc : request.CloudTokenExpiresAtUtc,
            };
            target.UseGeneralTransferSettings = request.UseGeneralTransferSettings;
            // These values are saved as given. On the next load the file store replaces them with
            // the provider defaults if UseGeneralTransferSettings is on.
            target.Transfer = new TransferOptions
            {
                MaxParallelism = request.MaxParallelism > 0 ? request.MaxParallelism : 1,
                MultipartSizeMegabytes = request.MultipartSizeMegabytes,
                RetryCount = request.RetryCount,
                RetryDelaySeconds = request.RetryDelaySeconds,
                TimeoutSeconds = request.TimeoutSeconds,
                UseChunkedUpload = request.UseChunkedUpload,
            };
            target.ObjectKey = new ObjectKeyOptions
            {
                Template = request.ObjectKeyTemplate.Trim(),
                UseTenantPartition = request.ObjectKeyUseTenantPartition,
                TenantId = request.ObjectKeyTenantId.Trim(),
                ApplicationSegment = request.ObjectKeyApplicationSegment.Trim(),
            };
            return target.Id;
        }, cancellationToken);

    public Task DeleteStorageTargetAsync(string id, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration =>
        {
            var target = Find(configuration.StorageTargets, id, item => item.Id, "Hedef");
            // The platform-managed check comes before the usage check, so such a target is refused
            // even when no job uses it.
            if (target.IsPlatformManaged)
            {
                throw new InvalidOperationException("\"Platform Depolama\" hedefi aktivasyon lisansından otomatik yönetiliyor, silinemez.");
            }

            // Deleting is refused while any job still lists the target. The error message names
            // every such job so the user knows which jobs to edit first.
            EnsureUnused(configuration, job => job.StorageTargetIds, target.Id, "Hedef");
            configuration.StorageTargets.Remove(target);
            return id;
        }, cancellationToken);

    public Task SetStorageTargetEnabledAsync(string id, bool isEnabled, CancellationToken cancellationToken = default)
        => UpdateAsync(configuration => Find(configuration.StorageTargets, id, item => item.Id, "Hedef").IsEnabled = isEnabled, cancellationToken);

    /// <summary>
    /// Runs one change under the gate. SaveAsync is reached only when the change returns normally,
    /// so any exception the change throws leaves the stored configuration untouched. Cancellation
    /// while waiting for the gate throws before anything is loaded.
    /// </summary>
    private async Task<T> UpdateAsync<T>(Func<BackupConfiguration, T> change, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var configuration = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
            var result = change(configuration);
            await store.SaveAsync(configuration, cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally
        {
            // The release is in finally, so a failed load, change or save does not leave later
            // commands waiting forever.
            gate.Release();
        }
    }

    /// <summary>
    /// Looks up an id case-insensitively, and throws the user-facing not-found message instead of
    /// returning null.
    /// </summary>
    private static T Find<T>(List<T> items, string id, Func<T, string> idOf, string kind)
        => items.FirstOrDefault(item => SameId(idOf(item), id))
           ?? throw new InvalidOperationException($"{kind} bulunamadı (silinmiş olabilir).");

    /// <summary>A blank id adds a new item with a fresh id; a given id must exist.</summary>
    private static T FindOrCreate<T>(List<T> items, string? id, Func<T, string> idOf, string kind, Func<string, T> create)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            return Find(items, id, idOf, kind);
        }

        // The N format gives 32 hex digits without hyphens. The new item gets no other values
        // here, and the caller fills it in.
        var created = create(Guid.NewGuid().ToString("N"));
        items.Add(created);
        return created;
    }

    private static string RequireUniqueName<T>(string? name, string ownId, IEnumerable<T> items, Func<T, string> idOf, Func<T, string> nameOf, string kind)
    {
        // A null name and a name made only of spaces both trim to empty and are rejected.
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            throw new InvalidOperationException("Ad zorunludur.");
        }

        // Names are compared trimmed and case-insensitively, skipping the item with ownId. For
        // example, a stored name "Nightly " clashes with a new "nightly".
        if (items.Any(item => !SameId(idOf(item), ownId) && string.Equals(nameOf(item).Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"\"{trimmed}\" adında başka bir {kind} zaten var.");
        }

        return trimmed;
    }

    /// <summary>
    /// Checks that every requested id exists. The result uses the stored spelling, keeps the
    /// request's order and keeps each id once; for example, ["ABC", "abc"] with a stored "abc"
    /// gives ["abc"]. The first unknown id throws.
    /// </summary>
    private static List<string> RequireExisting(IReadOnlyList<string>? ids, IEnumerable<string> existingIds, string kind)
    {
        var known = existingIds.ToList();
        var result = new List<string>();
        foreach (var id in ids ?? [])
        {
            var match = known.FirstOrDefault(existing => SameId(existing, id))
                ?? throw new InvalidOperationException($"{kind} bulunamadı: {id}");
            if (!result.Contains(match, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(match);
            }
        }

        return result;
    }

    private static void EnsureUnused(BackupConfiguration configuration, Func<BackupJobOptions, List<string>> idsOf, string id, string kind)
    {
        // Collects the names of all jobs that reference the id, compared case-insensitively, so
        // the message can list every one of them.
        var jobNames = configuration.Jobs.Where(job => idsOf(job).Any(item => SameId(item, id))).Select(job => job.Name).ToList();
        if (jobNames.Count > 0)
        {
            throw new InvalidOperationException($"{kind} şu yedekleme işlerinde kullanılıyor, önce işlerden çıkarın: {string.Join(", ", jobNames)}");
        }
    }

    /// <summary>
    /// Drops null and blank entries, trims the rest, and removes duplicates case-insensitively,
    /// keeping the first spelling. For example, [" a ", "A", ""] becomes ["a"].
    /// </summary>
    private static List<string> CleanList(IEnumerable<string>? values)
        => (values ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Unlike CleanList, this does not trim a non-blank value.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
