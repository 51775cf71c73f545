namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Abonelik depolama kullanımını sorgulayan istemci.
/// </summary>
public interface IPlatformStorageUsageClient
{
    /// <summary>
    /// Usage is queried per subscription together with the caller's machine fingerprint.
    /// </summary>
    Task<PlatformStorageUsageResult> GetStorageUsageAsync(
        Guid subscriptionId,
        string machineFingerprint,
        CancellationToken cancellationToken = default);
}
