/*
 * Two-step quota contract: ReserveAsync books estimated bytes for a run id and machine
 * fingerprint, and FinishAsync reports the actual bytes written against a reservation id.
 */
namespace Calritix.Platform.ActivationClient;

/// <summary>
/// Depolama kotası ayırma ve tamamlama istemcisi.
/// </summary>
public interface IStorageQuotaReservationClient
{
    Task<StorageQuotaReservationResult> ReserveAsync(
        Guid subscriptionId,
        string runId,
        long estimatedBytes,
        string machineFingerprint,
        CancellationToken cancellationToken = default);

    Task<bool> FinishAsync(
        Guid subscriptionId,
        Guid reservationId,
        long actualBytesWritten,
        CancellationToken cancellationToken = default);
}
