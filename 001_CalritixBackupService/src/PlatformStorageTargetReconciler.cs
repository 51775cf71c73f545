using Calritix.Backup.Application.Configuration;
using Calritix.Backup.Application.Provisioning;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Storage;
using Calritix.Platform.Common.Activation;

namespace Calritix.Backup.Service;

/// <summary>
/// Keeps the licence-managed "Platform Depolama" S3 target of the configuration equal to the
/// storage credentials the platform sends; without credentials the target is removed.
/// </summary>
public sealed class PlatformStorageTargetReconciler : IPlatformStorageTargetReconciler
{
    /// <summary>
    /// Id and Name are used only when the target is created. The existing target is found by
    /// IsPlatformManaged, not by Id.
    /// </summary>
    private const string TargetId = "platform-storage";
    private const string TargetName = "Platform Depolama";

    private readonly IBackupConfigurationStore configurationStore;
    private readonly ILogger<PlatformStorageTargetReconciler> logger;

    public PlatformStorageTargetReconciler(IBackupConfigurationStore configurationStore, ILogger<PlatformStorageTargetReconciler> logger)
    {
        this.configurationStore = configurationStore;
        this.logger = logger;
    }

    public async Task ReconcileAsync(string? encryptedStorageCredentials, string clientApiKey, Guid tenantId, CancellationToken cancellationToken = default)
    {
        var configuration = await this.configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var existing = configuration.StorageTargets.FirstOrDefault(target => target.IsPlatformManaged);
        // Missing or blank credentials remove the managed target. Nothing is saved when there is
        // no such target.
        if (string.IsNullOrWhiteSpace(encryptedStorageCredentials))
        {
            if (existing is not null)
            {
                configuration.StorageTargets.Remove(existing);
                await this.configurationStore.SaveAsync(configuration, cancellationToken).ConfigureAwait(false);
                this.logger.LogInformation("\"{Target}\" hedefi kaldırıldı: platform depolama bilgisi göndermedi.", existing.Name);
            }

            return;
        }

        var credentials = StorageCredentialEnvelope.Decrypt(clientApiKey, tenantId, encryptedStorageCredentials);
        var serviceUrl = Uri.TryCreate(credentials.Endpoint, UriKind.Absolute, out var endpoint) && endpoint.Scheme is "http" or "https"
            ? credentials.Endpoint
            : (credentials.UseSsl ? "https://" : "http://") + credentials.Endpoint;
        var s3 = existing?.S3Compatible;
        // When every compared field already matches, the save is skipped, so a check with
        // unchanged credentials doesn't rewrite the settings file.
        if (s3 is not null
            && existing!.Provider == StorageProviderKind.GenericS3Compatible
            && s3.ServiceUrl == serviceUrl
            && s3.BucketName == credentials.BucketName
            && s3.AccessKeyId == credentials.AccessKey
            && s3.SecretAccessKey == credentials.SecretKey
            && s3.UseSsl == credentials.UseSsl)
        {
            return;
        }

        // ObjectKey with the tenant partition is set only when the target is created. A later,
        // different tenantId leaves it as it was.
        var target = existing ?? new StorageTargetOptions
        {
            Id = TargetId,
            Name = TargetName,
            IsPlatformManaged = true,
            ObjectKey = new ObjectKeyOptions { UseTenantPartition = true, TenantId = tenantId.ToString("D") },
        };
        target.Provider = StorageProviderKind.GenericS3Compatible;
        target.S3Compatible.ServiceUrl = serviceUrl;
        target.S3Compatible.BucketName = credentials.BucketName;
        target.S3Compatible.AccessKeyId = credentials.AccessKey;
        target.S3Compatible.SecretAccessKey = credentials.SecretKey;
        target.S3Compatible.UseSsl = credentials.UseSsl;
        target.S3Compatible.ForcePathStyle = true;
        if (existing is null)
        {
            configuration.StorageTargets.Add(target);
        }

        await this.configurationStore.SaveAsync(configuration, cancellationToken).ConfigureAwait(false);
        this.logger.LogInformation("\"{Target}\" hedefi platformun depolama bilgisiyle güncellendi.", target.Name);
    }
}
