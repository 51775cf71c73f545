using Calritix.Platform.ActivationClient;

namespace Calritix.Backup.Application.Provisioning;

public sealed record ProvisioningEmailSettings(string SmtpHost, int SmtpPort, bool UseSsl, string UserName, string Password, string From);

public sealed record ProvisioningStorageSettings(string Endpoint, string BucketName, string AccessKey, string SecretKey, bool UseSsl);

public sealed record ProvisioningDiagnosticsResult(
    bool Success,
    string FilePath,
    string? ErrorMessage,
    ProvisioningGeneralSettings? General,
    ProvisioningEmailSettings? Email,
    ProvisioningStorageSettings? Storage);

public interface IProvisioningSettingsReader
{
    ProvisioningGeneralSettings? TryReadGeneralSettings();

    ProvisioningDiagnosticsResult Diagnose();
}

/// <summary>
/// Keeps the licence-managed "Platform Depolama" storage target in step with the storage
/// credentials the platform sends (KillSwitchDecision.EncryptedStorageCredentials, a
/// StorageCredentialEnvelope sealed with the client API key and tenant id). Null credentials
/// remove the target.
/// </summary>
public interface IPlatformStorageTargetReconciler
{
    Task ReconcileAsync(string? encryptedStorageCredentials, string clientApiKey, Guid tenantId, CancellationToken cancellationToken = default);
}
