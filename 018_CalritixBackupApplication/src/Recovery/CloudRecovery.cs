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
}
