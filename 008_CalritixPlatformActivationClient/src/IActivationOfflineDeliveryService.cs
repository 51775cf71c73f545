/*
 * Offline delivery contract in which each method returns a bool for success: one sends a request
 * submission, the other sends an OTP code for a request id.
 */
namespace Calritix.Platform.ActivationClient;

public interface IActivationOfflineDeliveryService
{
    Task<bool> TrySendAsync(
        ActivationRequestSubmission submission,
        CancellationToken cancellationToken = default);

    Task<bool> TrySendOtpVerificationAsync(
        System.Guid requestId,
        string code,
        string displayLabel,
        CancellationToken cancellationToken = default);
}
