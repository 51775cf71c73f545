namespace Calritix.Backup.Application.Recovery;

/// <summary>What the platform storage holds for this installation: a settings snapshot, a run history, or both.</summary>
public sealed record CloudRecoveryOffer(bool HasSettingsOffer, bool HasHistoryOffer)
{
    public bool HasAnyOffer => HasSettingsOffer || HasHistoryOffer;
}

/// <summary>Holds back job scheduling until a pending cloud recovery is applied or declined.</summary>
public interface ICloudRecoveryGate
{
    Task WaitForResolutionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The licence check hands over the platform storage this installation may use (null when the
    /// platform gave none) and the client API key its snapshots are sealed with; with nothing to
    /// offer from it the gate resolves.
    /// </summary>
    Task UsePlatformStorageAsync(Calritix.Platform.Common.Activation.ActivationLicenseClaims? storageClaims, string? clientApiKey, CancellationToken cancellationToken);
}
