namespace Calritix.Platform.ActivationClient;

/// <summary>
/// License Server'ın bayi kendi-kendine anahtar alma endpoint'lerini çağıran istemci.
/// </summary>
public interface ITenantSelfActivationClient
{
    Task<TenantSelfActivationOtpChallenge> RequestOtpAsync(
        Guid tenantId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// challengeId comes from the challenge returned by RequestOtpAsync. productCode and
    /// machineFingerprint may be null.
    /// </summary>
    Task<TenantSelfActivationResult> ConfirmAsync(
        Guid tenantId,
        Guid challengeId,
        string code,
        string? productCode,
        string? machineFingerprint = null,
        CancellationToken cancellationToken = default);
}
